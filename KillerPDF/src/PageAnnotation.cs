using System;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Effects;

namespace KillerPDF;

public abstract class PageAnnotation
{
    public int PageIndex { get; set; }
    /// <summary>Whether this annotation is shown.</summary>
    public bool IsVisible { get; set; } = true;
    // ── Layers panel ─────────────────────────────────────────────────────────────
    // Per-annotation flags for the Layers panel. They live here so undo/redo/copy carry them along.
    // GroupId links annotations that belong to one group; PairId links a chained pair.
    public bool IsMovementLocked { get; set; }
    public string GroupId { get; set; } = "";
    public string PairId { get; set; } = "";
    // ─────────────────────────────────────────────────────────────────────────────

    // ── Persistent history identity ─────────────────────────────────────────────
    internal Guid HistoryId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Defaults to true, matching IsVisible.
    /// </summary>
    public bool PairVisible { get; set; } = true;
    public bool PairMovementLocked { get; set; }
    /// <summary>True once a second annotation has been chained to this one.</summary>
    public bool PairLinked { get; set; }

    /// <summary>Copies the history identity from source onto this annotation.</summary>
    internal virtual void CopyHistoryIdentityFrom(PageAnnotation source)
    {
        // A shared HistoryId makes both instances count as one annotation to undo; otherwise each
        // keeps its own new Guid.
        HistoryId = source.HistoryId;
    }

    /// <summary>Copies the per-annotation layer flags from source onto this annotation.</summary>
    internal void CopyLayerStateFrom(PageAnnotation source)
    {
        // Copies only the flags. GroupId, PairId and HistoryId are left as they are.
        IsVisible = source.IsVisible; IsMovementLocked = source.IsMovementLocked;
        PairVisible = source.PairVisible; PairMovementLocked = source.PairMovementLocked; PairLinked = source.PairLinked;
    }
}
