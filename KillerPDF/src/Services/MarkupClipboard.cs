using System.Runtime.InteropServices;

namespace KillerPDF.Services;

/// <summary>The session-only private clipboard for page markups (comments, measurements,
/// redaction boxes), shared by every document window; stamped from the Windows clipboard's own
/// change counter so anything copied to the clipboard outside this app invalidates it.</summary>
internal sealed class MarkupClipboard
{
    private readonly List<PageAnnotation> _items = new();
    private uint _sequence;

    internal IReadOnlyList<PageAnnotation> Items => _items;

    internal void Set(IEnumerable<PageAnnotation> items, uint systemSequence)
    {
        _items.Clear();
        _items.AddRange(items);
        // The sequence read at copy time is kept with the items, so a later comparison shows
        // whether the Windows clipboard changed since.
        _sequence = systemSequence;
    }

    /// <summary>Markups stay valid only while the Windows clipboard is UNCHANGED since the copy —
    /// anything pushed by another program invalidates them.</summary>
    internal bool IsCurrent(uint systemSequence) => _items.Count > 0 && _sequence == systemSequence;

    /// <summary>
    /// The Windows counter rises on every clipboard change by any program, so equal values mean
    /// nothing was copied in between.
    /// </summary>
    internal static uint SystemSequence() => GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
}
