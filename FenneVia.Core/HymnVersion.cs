namespace FenneVia.Core
{
    /// <summary>An alternate slide set of a hymn.</summary>
    public sealed class HymnVersion
    {
        /// <summary>
        /// DownloadItem.For adds one item per version, using this value in titles and file names.
        /// </summary>
        public string Version { get; set; } = "";
        public int Slides { get; set; }
    }
}
