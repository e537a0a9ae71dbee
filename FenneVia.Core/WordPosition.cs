#nullable enable

namespace FenneVia.Core;

/// <summary>
/// Where a spoken word lives in the displayed lyrics: which stanza, the word's
/// position inside that stanza (0-based), and its character span within that
/// stanza's text.
/// </summary>
public readonly record struct WordPosition(int Stanza, int WordInStanza, int Start, int Length);
