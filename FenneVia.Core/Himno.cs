namespace FenneVia.Core
{
    /// <summary>
    /// One hymn of the list, as HimnosTitulosFull.json holds it. Estrofas stays empty until
    /// <see cref="HymnRepository.LoadFull"/> fills it for the chosen version.
    /// </summary>
    public sealed class Himno
    {
        /// <summary>The number as the hymnal writes it; favourites and settings are keyed by it.</summary>
        public string NumeroHimno { get; set; } = "";
        public string TituloHimno { get; set; } = "";
        /// <summary>Number in the old hymnal, "" when none.</summary>
        public string Old { get; set; } = "";
        /// <summary>Slide count of the base version.</summary>
        public int Slides { get; set; }
        public List<string> NotesPages { get; set; } = new();
        /// <summary>The alternate versions; the base version "" is not listed.</summary>
        public List<HymnVersion> Versions { get; set; } = new();
        public List<string> Estrofas { get; set; } = new();
        /// <summary>0-based place in the list, set by the repository. The list is numbered from 1 in
        /// order, so Find(Index + 1) is this same hymn: the viewer finds a playing track's hymn so.</summary>
        public int Index { get; set; }

        public int Number => int.TryParse(NumeroHimno, out var n) ? n : 0;

        /// <summary>The heading the viewer shows, e.g. "12. Santo, santo, santo".</summary>
        public string Titulo => $"{Number}. {TituloHimno}";

        public bool HasVersions => Versions.Count > 0;

        /// <summary>The version when it is one of <see cref="Versions"/>, else the base "".</summary>
        public string ValidVersion(string? version) =>
            Versions.Any(v => v.Version == version) ? version! : "";

        /// <summary>"" → first → … → last → "".</summary>
        public string NextVersion(string? version)
        {
            var at = Versions.FindIndex(v => v.Version == ValidVersion(version));
            return at + 1 < Versions.Count ? Versions[at + 1].Version : "";
        }

        /// <summary>What the version button shows: the base is version 1.</summary>
        public static string VersionLabel(string version) => version.Length == 0 ? "1" : version;

        /// <summary>Base name of the files and server addresses of that version, e.g. "012" or "012_2".</summary>
        public string FileName(string? version) =>
            ValidVersion(version) is { Length: > 0 } v ? $"{NumeroHimno}_{v}" : NumeroHimno;

        public int SlidesOf(string? version) =>
            Versions.Find(v => v.Version == version)?.Slides ?? Slides;
    }
}
