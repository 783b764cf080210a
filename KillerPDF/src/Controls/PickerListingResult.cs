/*
 * Immutable outcome of one folder read: the rows, whether the folder exists, whether the listing
 * is complete, and an optional error message.
 */
using System.Collections.Generic;

namespace KillerPDF.Controls;

public sealed class PickerListingResult
{
    public PickerListingResult(IReadOnlyList<PickerEntry> entries, bool exists, bool complete, string error = null)
    {
        Entries = entries;
        Exists = exists;
        Complete = complete;
        Error = error;
    }

    public IReadOnlyList<PickerEntry> Entries { get; }
    public bool Exists { get; }
    public bool Complete { get; }
    public string Error { get; }
}
