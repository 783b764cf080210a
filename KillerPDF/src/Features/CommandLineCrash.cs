using System.IO;

namespace KillerPDF.Features;

internal static class CommandLineCrash
{
    // Returns false only when no console writer was installed for this command execution.
    internal static TextWriter? Console { get; set; }
    internal static bool TryReport(Exception exception, string logPath)
    {
        var writer = Console;
        if (writer is null)
        {
            return false;
        }
        // Line breaks are collapsed so the report stays on one console line. For example, "a\r\nb"
        // becomes "a b".
        var reason = exception.Message.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
        try
        {
            writer.WriteLine("KillerPDF stopped unexpectedly: " + reason + " Details: " + logPath);
        }
        catch
        {
            // A failing console writer is ignored.
        }
        // True even when the write threw, because a writer was installed.
        return true;
    }
}
