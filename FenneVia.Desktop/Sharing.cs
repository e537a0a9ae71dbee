using System;
using FenneVia.Core;
using System.Windows;

namespace FenneVia.Desktop;

/// <summary>Shares a hymn by copying its link or text to the Windows clipboard and reporting the
/// result through the toast. If the clipboard cannot be written, the toast shows the composed
/// text instead.</summary>
public static class Sharing
{
    public static void Share(Himno hymn, bool linkOnly, ToastPresenter toast)
    {
        string language = AppServices.Language;
        string payload = linkOnly ? HymnShare.Url(language, hymn.NumeroHimno) : HymnShare.Text(hymn, language);
        try
        {
            Clipboard.SetText(payload);
            // The same confirmation key is used whether a link or full text was copied.
            toast.Show(Strings.T("hymn_link_copied"));
        }
        catch (Exception)
        {
            // Clipboard failures land here, so the composed payload becomes the notice itself and
            // the user can still read or copy it by hand.
            toast.Show(payload);
        }
    }
}
