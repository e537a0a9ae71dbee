using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenneVia.Core;

/// <summary>
/// Portuguese content edition on the media server.
///
/// The new edition is served from its own folder and listed under its own scope,
/// while "pt" stays the language of personal files and preference keys. Downloads
/// of the old edition are swept away once at app start.
/// </summary>
public static class PortugueseEdition
{
    public const string ListsScope = "ptNew";
    public const string RemoteFolder = "pt/new";
    public const string PrefSwept = "PtNewEditionDownloadsSwept";
    public const string PrefHadOld = "PtNewEditionHadOld";
    public const string PrefNoticeShown = "PtNewEditionNoticeShown";
    public const string Doomed = ".old-edition";
    private const string OldScope = "pt";

    /// <summary>Where each content language's own stored things live on the server.</summary>
    public static string ListsScopeFor(string language) => language == OldScope ? ListsScope : language;
    /// <summary>
    /// Only "pt" is redirected; every other language uses its own code.
    /// </summary>
    public static string RemoteFolderFor(string language) => language == OldScope ? RemoteFolder : language;

    /// <summary>ES has one more download type than the other languages: sheet music.</summary>
    public static bool HasSheetMusic(string language) => language == "es";

    /// <summary>English is the only language with no slide pictures.</summary>
    public static bool HasSlides(string language) => language != "en";

    /// <summary>English has a single audio type, the other languages two.</summary>
    public static bool HasBothAudioTypes(string language) => language != "en";

    /// <summary>
    /// Where the old edition's downloads live, for the sweep: under the app's data
    /// folder and under every storage folder the old edition's preferences name.
    /// </summary>
    public static List<string> OldDownloadFolders(AppSettings settings, string defaultDataDir)
    {
        var roots = new List<string>();
        // Roots are compared ignoring case, so the same folder is not listed twice. Blank
        // preference values are skipped.
        AddRoot(defaultDataDir);
        foreach (var type in new[] { "Cantado", "AlternateImgs", "NotesImgs" })
            AddRoot(settings.GetString(OldScope + Globals.StoragePrefFor(type), ""));
        var folders = new List<string>();
        foreach (var root in roots)
            foreach (var type in new[] { "Cantado", "AlternateImgs", "NotesImgs" })
                folders.Add(Path.Combine(root, LocalFiles.DownloadDir, OldScope + type));
        return folders;

        void AddRoot(string root)
        {
            if (!string.IsNullOrWhiteSpace(root)
                && !roots.Contains(root, StringComparer.OrdinalIgnoreCase)) roots.Add(root);
        }
    }

    /// <summary>
    /// Call once at app start, before the UI reads anything from storage.
    /// The old edition's folders are moved aside and then deleted in the background.
    /// The returned task completes when the folders are gone.
    /// </summary>
    public static Task OnAppStart(AppSettings settings, string defaultDataDir)
    {
        var doomed = new List<string>();
        try
        {
            if (!settings.GetBool(PrefSwept, false))
            {
                // Whether "FirstTime4" exists decides if there is anything to sweep. That answer
                // is stored for later starts.
                var had = settings.Has("FirstTime4");
                settings.SetBool(PrefHadOld, had);
                // Folders are touched only when the PrefHadOld write succeeded. Otherwise a later
                // start could not resume deleting them.
                if (had && settings.LastSaveSucceeded)
                    foreach (var folder in OldDownloadFolders(settings, defaultDataDir))
                    {
                        TakeAway(folder, doomed);
                        // Also takes up a folder moved aside by an earlier start that did not
                        // finish.
                        if (Directory.Exists(folder + Doomed) && !doomed.Contains(folder + Doomed)) doomed.Add(folder + Doomed);
                    }
                // a stored default of notes pictures becomes the other picture type
                const string typeKey = "ptDefaultHimnoType";
                if (settings.GetString(typeKey, "") == "NotesImgs")
                    settings.SetString(typeKey, "AlternateImgs");
                // Set last; an exception before it leaves the whole pass to run again at the next
                // start.
                settings.SetBool(PrefSwept, true);
            }
            else if (settings.GetBool(PrefHadOld, false))
            {
                // the sweep's deleting was cut off; take up the folders it did move aside
                foreach (var folder in OldDownloadFolders(settings, defaultDataDir))
                    if (Directory.Exists(folder + Doomed)) doomed.Add(folder + Doomed);
            }
        }
        catch (Exception)
        {
            // housekeeping must never bar the start of the app
        }
        // With nothing to delete, no thread is started.
        if (doomed.Count == 0) return Task.CompletedTask;

        // Awaiting code continues off the sweep thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // A background thread never keeps the process alive.
            new Thread(() =>
            {
                foreach (var path in doomed) DeleteRecursively(path);
                done.TrySetResult();
            })
            { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "pt-old-edition-sweep" }.Start();
        }
        catch (Exception)
        {
            // The task still completes if the thread cannot start. The moved folders stay for the
            // next start to pick up.
            done.TrySetResult();
        }
        return done.Task;
    }

    /// <summary>
    /// Moves the folder aside when it is there, deleting it only if it cannot be moved.
    /// </summary>
    static void TakeAway(string folder, List<string> doomed)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            var aside = folder + Doomed;
            try
            {
                // Moving is quick, so the old folder is gone before the UI reads storage; the slow
                // delete comes later.
                Directory.Move(folder, aside);
                doomed.Add(aside);
            }
            catch (Exception)
            {
                DeleteRecursively(folder);
            }
        }
        catch (Exception)
        {
            // housekeeping does not disturb the start
        }
    }

    /// <summary>Deletes entry by entry, so a failed removal of one does not stop the rest.</summary>
    static void DeleteRecursively(string folder)
    {
        try
        {
            foreach (var sub in Directory.EnumerateDirectories(folder))
            {
                if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0)
                    Directory.Delete(sub, recursive: false);   // going into the linking folders would delete what they point at
                else
                    DeleteRecursively(sub);
            }
            foreach (var file in Directory.EnumerateFiles(folder))
                try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
                catch (Exception) { }
            // Non-recursive, so it fails while anything is left inside; that failure is caught.
            Directory.Delete(folder);
        }
        catch (Exception)
        {
            // left behind
        }
    }

    /// <summary>
    /// Whether the one-time notice about the edition change is still owed: the user had
    /// the old edition, has not seen the notice and has Portuguese as the content language.
    /// </summary>
    public static bool OwesNotice(AppSettings settings)
        => settings.GetBool(PrefHadOld, false) && !settings.GetBool(PrefNoticeShown, false) && settings.Language == OldScope;

    public static void MarkNoticeShown(AppSettings settings) => settings.SetBool(PrefNoticeShown, true);
}
