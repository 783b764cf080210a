using System.IO;
using System.Text;

namespace KillerLauncher;

/// <summary>
/// The update handoff's tiny argument protocol. The flag means "relaunch me as
/// soon as the files are in place" and the optional <c>/reopen:</c> payload
/// names the document to put back in front of the user afterwards.
/// </summary>
internal static class UpdateRelaunchArguments
{
    /// <summary>
    /// Encode always emits this flag, with or without a document to reopen.
    /// </summary>
    internal const string Relaunch = "/relaunch";

    const string ReopenPrefix = "/reopen:";

    /// <summary>True when the arguments ask for a post-update relaunch.</summary>
    internal static bool Requested(IEnumerable<string> args) =>
        args.Any(a => string.Equals(a, Relaunch, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The document to reopen after an update, or null when none was recorded
    /// or the payload is not a sane local path.
    /// </summary>
    internal static string? ReopenFile(IEnumerable<string> args)
    {
        // Only the first /reopen: argument counts, and the prefix match ignores case. Matching
        // Relaunch above also ignores case.
        var payload = args.FirstOrDefault(a =>
            a.StartsWith(ReopenPrefix, StringComparison.OrdinalIgnoreCase));
        if (payload is null) return null;

        try
        {
            // Base64 text has no spaces or quotes, so the payload survives command-line splitting
            // as one argument. A malformed payload throws FormatException and yields null. A path
            // decoding to empty or holding invalid path characters is dropped rather than opened.
            var path = Encoding.UTF8.GetString(Convert.FromBase64String(
                payload[ReopenPrefix.Length..]));
            // Never hand the launcher something that cannot be a single local path.
            return path.Length != 0 && path.IndexOfAny(Path.GetInvalidPathChars()) < 0
                ? path
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Arguments for relaunching the installed app, carrying the document that
    /// is open right now so the update never loses the user's place. The path
    /// travels base64-encoded: it can hold spaces and CommandLineToArgvW escaping.
    /// </summary>
    internal static string Encode(string? reopenFile) =>
        string.IsNullOrEmpty(reopenFile)
            ? Relaunch
            : Relaunch + " " + ReopenPrefix +
              Convert.ToBase64String(Encoding.UTF8.GetBytes(reopenFile));
}
