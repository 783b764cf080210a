namespace KillerPDF.Services;

/// <summary>
/// Where the note about skipped pictures goes without changing the sentence for an ordinary save.
/// </summary>
internal static class PicturesSkippedNote
{
    /// <summary>
    /// A count of zero or less leaves the status unchanged. The format receives the count as {0}.
    /// </summary>
    internal static string Append(string status, int skipped, string format)
        => skipped > 0 ? status + " " + string.Format(format, skipped) : status;
}

/// <summary>A saved copy and how many pictures it left out, answered as one value.</summary>
internal readonly record struct SavedCopy(string Path, int SkippedPictures)
{
    internal string Note(string status, string format)
        => PicturesSkippedNote.Append(status, SkippedPictures, format);
}
