namespace FenneVia.Core.Tests;

/// <summary>A fresh folder under the system temp folder, removed with its contents.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("fennevia-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>Settings stored in this folder, with every storage root pointing here too.</summary>
    public AppSettings Settings(string language = "es")
    {
        var settings = AppSettings.Load(File("settings.json"));
        settings.UseSystemLanguage = false;
        settings.Language = language;
        foreach (var type in new[] { Globals.Cantado, Globals.Instrumental, Globals.Alternativos, Globals.Notas })
            settings.SetStorageRoot(type, Path);
        return settings;
    }

    public static void MakeDonor(AppSettings settings) =>
        settings.DonorState = settings.DonorState with { Pin = "ABCD1234", UntilMs = Donor.NowMs() + 86_400_000 };

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
