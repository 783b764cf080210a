/*
 * Pure decision rules for the file picker: whether accept is allowed, whether Shift opens a new
 * window, and whether Enter on the list enters a folder.
 */
using System;
using System.IO;

namespace KillerPDF.Controls;

/// <summary>When the picker may accept, and how keys act on the list.</summary>
internal static class PickerAcceptRule
{
    public static bool CanAccept(bool listingBusy, bool listingAvailable, bool accepting, bool folderMode, string typedName)
    {
        // Never accept while a listing is still loading or while an accept is already under way.
        if (listingBusy || accepting)
            return false;
        if (listingAvailable)
            return true;
        // Without a usable listing, folder mode cannot accept, and file mode goes on to judge the
        // typed name.
        if (folderMode)
            return false;
        // Surrounding spaces and double quotes are stripped, so a pasted quoted path can still
        // qualify.
        string name = (typedName ?? "").Trim().Trim('"');
        return name.Length > 0
            && name.IndexOfAny(Path.GetInvalidPathChars()) < 0
            && IsFullyQualified(name);
    }

    public static bool OpensInNewWindow(bool shiftHeld, bool openMode) => shiftHeld && openMode;

    public static bool ListEnterOpensFolder(int selectedCount, bool firstIsFolder) => selectedCount == 1 && firstIsFolder;

    private static bool IsFullyQualified(string path)
    {
        // UNC form needs non-empty server and share segments after the leading pair.
        // \\server\share passes, but \\server does not.
        if (path.StartsWith("\\\\") || path.StartsWith("//"))
        {
            string[] parts = path.Substring(2).Split(new[] { '\\', '/' }, StringSplitOptions.None);
            return parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0;
        }
        // Drive form needs a letter, a colon and a separator, so a drive-relative "C:file" is
        // rejected.
        return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
    }
}
