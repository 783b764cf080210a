using System.Windows;

namespace KillerPDF.Services;

/// <summary>
/// Asks before a dialog writes over a file that is already there, and checks again just before
/// the write that the file is still the one the user agreed to replace: a long wait in between
/// (another prompt, a slow step) can let some other program write it.
/// </summary>
internal static class OutputOverwrite
{
    /// <summary>
    /// True to go on: the file does not exist, or the user agreed to replace it. The approved
    /// revision is the file as it stood then (null for a file that was not there).
    /// </summary>
    internal static bool Confirm(Window owner, string path, out FileRevision? approved)
    {
        approved = null;
        if (!File.Exists(path))
            return true;
        if (KillerDialog.Show(owner, string.Format(L("Str_Overwrite_Confirm"), path), owner.Title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning, owner: true,
                defaultResult: MessageBoxResult.No) != MessageBoxResult.Yes)
            return false;
        approved = FileRevision.Capture(path);
        return true;
    }

    /// <summary>False, after telling the user, when the file changed or appeared since it was approved.</summary>
    internal static bool StillAsApproved(Window owner, string path, FileRevision? approved)
    {
        if (!FileRevision.ConflictsWith(approved, path))
            return true;
        KillerDialog.Show(owner, string.Format(L("Str_Overwrite_Changed"), path), owner.Title,
            MessageBoxButton.OK, MessageBoxImage.Warning, owner: true);
        return false;
    }

    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;
}
