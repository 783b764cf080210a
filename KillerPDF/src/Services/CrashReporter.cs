using System.Text;

namespace KillerPDF.Services;

/// <summary>
/// Keeps a record of a failure as a text file under the user's local application data
/// (<c>KillerPDF\Crashes</c>), one file a capture: when and where it happened and every exception
/// in the chain. Folder names are scrubbed out, so the record can be sent on as it is.
/// </summary>
internal static class CrashReporter
{
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KillerPDF", "Crashes");

    /// <summary>Writes the record and returns its path.</summary>
    internal static string Capture(Exception exception, string context)
    {
        var text = new StringBuilder();
        text.AppendLine($"KillerPDF {typeof(CrashReporter).Assembly.GetName().Version}");
        text.AppendLine($"Time    : {DateTime.UtcNow:O}");
        text.AppendLine($"Context : {context}");
        text.AppendLine($"System  : {Environment.OSVersion}, {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        // The inner exceptions often hold the actual cause, so the whole chain is written.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            text.AppendLine();
            CrashExceptionText.Append(text, current);
        }

        Directory.CreateDirectory(Folder);
        // The random part keeps two captures in the same second apart.
        string path = Path.Combine(Folder, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.txt");
        AtomicFileOutput.Write(path, Encoding.UTF8.GetBytes(CrashTextScrub.Paths(text.ToString())));
        return path;
    }
}
