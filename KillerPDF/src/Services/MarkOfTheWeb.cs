namespace KillerPDF.Services;

/// <summary>Mark-of-the-Web is Explorer's "was this file downloaded from outside the machine"
/// flag, an alternate data stream named `Zone.Identifier`. Stamping a written file with it makes
/// Windows treat the file exactly as it treats a download.</summary>
internal static class MarkOfTheWeb
{
    /// <summary>The value an Explorer download writes into the stream — only `ZoneId=3`
    /// ("Internet") carries MOTW semantics; zone 0 (local), 1 (intranet), 2 (trusted) and 4
    /// (restricted) are not the signal being faked here.</summary>
    internal const string ZoneIdentifier = "[ZoneTransfer]\r\nZoneId=3\r\n";

    /// <summary>Stamps <paramref name="path"/> with the MOTW alternate data stream, overwriting
    /// any existing Mark and doing nothing for a non-Windows run. Returns whether the stream could
    /// be written: file systems without alternate data stream support reject the write, and the
    /// caller then reports that the file does not carry the Mark rather than a save failure.</summary>
    internal static bool TryApply(string path)
    {
        // Alternate data streams exist only on Windows file systems, so any other platform reports
        // the file as unmarked.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            // The "path:stream" form addresses the named stream of the same file, and WriteAllText
            // replaces whatever the stream held.
            File.WriteAllText(path + ":Zone.Identifier", ZoneIdentifier);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only these exception types mean "no Mark"; any other exception propagates to the
            // caller as a real failure.
            return false;
        }
    }
}
