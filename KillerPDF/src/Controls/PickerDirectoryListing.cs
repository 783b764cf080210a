/*
 * Reads one folder into PickerEntry rows and reports the outcome as a PickerListingResult. Reading
 * stops early after MaximumEntries items or ten seconds. An IO or access failure on a single entry
 * skips that entry and marks the result incomplete, while such a failure while opening or
 * enumerating keeps the entries already gathered. Cancellation through the token is not caught
 * here and reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;

namespace KillerPDF.Controls;

/// <summary>Reads a folder's entries for the picker, bounded in count and time.</summary>
public static class PickerDirectoryListing
{
    public const int MaximumEntries = 10000;

    public static PickerListingResult Read(string directory, bool showHidden, CancellationToken token)
    {
        var entries = new List<PickerEntry>();
        bool complete = true;
        string error = null;
        try
        {
            token.ThrowIfCancellationRequested();
            var info = new DirectoryInfo(directory);
            if (!info.Exists)
                return new PickerListingResult(entries, false, false, null);

            int count = 0;
            var clock = Stopwatch.StartNew();
            foreach (FileSystemInfo item in info.EnumerateFileSystemInfos())
            {
                token.ThrowIfCancellationRequested();
                // Items are counted before the hidden filter, so skipped items also use up the
                // limit. Passing either bound returns the rows so far as incomplete, with the
                // system message for that Win32 code.
                if (++count > MaximumEntries || clock.Elapsed > TimeSpan.FromSeconds(10))
                    return new PickerListingResult(entries, true, false, new Win32Exception(234).Message);
                try
                {
                    // With showHidden off, items flagged Hidden or System, and names starting with
                    // a dot, are left out.
                    if (!showHidden
                        && ((item.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0
                            || item.Name.StartsWith(".", StringComparison.Ordinal)))
                        continue;
                    bool isFolder = (item.Attributes & FileAttributes.Directory) != 0;
                    // Folders report size 0, while files read Length through the FileInfo cast.
                    entries.Add(new PickerEntry(item.Name, item.FullName, isFolder,
                        isFolder ? 0L : ((FileInfo)item).Length, item.LastWriteTime));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Later entry errors overwrite earlier ones, so only the last message
                    // survives.
                    complete = false;
                    error = ex.Message;
                }
            }
            return new PickerListingResult(entries, true, complete, error);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
        {
            // An invalid or unsupported path is treated like a missing folder: empty rows and no
            // error.
            return new PickerListingResult(new List<PickerEntry>(), false, false, null);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
        {
            // An enumeration failure keeps Exists true and the rows read so far, and marks the
            // result incomplete.
            return new PickerListingResult(entries, true, false, ex.Message);
        }
    }
}
