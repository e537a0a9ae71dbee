namespace FenneVia.Core;

/// <summary>What is shared of a hymn: its link on the web version, or its whole text.</summary>
public static class HymnShare
{
    public const string WebVersion = "https://hymnal.example";

    public static string Url(string language, string numero) => $"{WebVersion}/{language}/{numero}";

    /// <summary>"hymn_share_text" in that language, the stanzas, and the link.</summary>
    public static string Text(Himno hymn, string language)
        => string.Format(Strings.T("hymn_share_text", language), hymn.Number, hymn.TituloHimno)
           + "\n\n" + string.Join("\n\n", hymn.Estrofas)
           + "\n\n" + Url(language, hymn.NumeroHimno);
}
