using System.Diagnostics;

namespace KillerPDF.Services;

/// <summary>
/// Opens a web address in the default browser. It passes the same allow-list as a document's
/// links (http, https and mailto), so nothing but a web page or a mail message is ever started.
/// </summary>
internal static class WebLink
{
    internal static void Open(string url)
    {
        if (ExternalLink.LaunchTarget(url) is not { } target)
            return;
        // A missing browser or a refused start is swallowed: a link never takes its caller down.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
