using System;
using System.Collections.Generic;
using System.Linq;

namespace KillerPDF.Services;

/// <summary>
/// Caller-owned Manual-zoom continuation for a large document. This records the
/// true-zoom request plus its ordered edits and resolves the concrete display value
/// only against whatever display factor is current when the caller applies the
/// result — never one remembered before an await. Every step is clamped
/// individually, so repeated opposite-direction edits can never replay a clamp
/// decision made earlier.
/// </summary>
internal sealed class DeferredManualZoom
{
    /// <summary>
    /// Scales and steps are kept in arrival order because multiplying and adding do not commute
    /// once clamping sits between them.
    /// </summary>
    private readonly List<(bool IsScale, double Value)> _operations = [];

    internal DeferredManualZoom(double trueZoom)
    {
        if (!double.IsFinite(trueZoom) || trueZoom <= 0) throw new ArgumentOutOfRangeException(nameof(trueZoom));
        TrueZoom = trueZoom;
    }

    internal double TrueZoom { get; }
    internal bool HasOperations => _operations.Count != 0;

    internal void QueueScale(double scale)
    {
        // Zero and infinity are allowed here; any extreme result is clamped to the range when it
        // is resolved.
        if (double.IsNaN(scale) || scale < 0) throw new ArgumentOutOfRangeException(nameof(scale));
        _operations.Add((true, scale));
    }

    internal void QueueStep(double amount)
    {
        if (!double.IsFinite(amount)) throw new ArgumentOutOfRangeException(nameof(amount));
        _operations.Add((false, amount));
    }

    /// <summary>Concrete Manual value for the CURRENT display factor; a display factor
    /// of zero or below is a caller error.</summary>
    internal double Resolve(double displayFactor, double min, double max)
    {
        if (!double.IsFinite(displayFactor) || displayFactor <= 0)
            throw new ArgumentOutOfRangeException(nameof(displayFactor));
        // The true zoom is divided by the display factor only now, so a factor that changed while
        // waiting still gives the right value.
        return ResolveFromInternal(TrueZoom / displayFactor, min, max);
    }

    /// <summary>Applies the queued edits to <paramref name="initialZoom"/>, clamping
    /// it and every step to the range from <paramref name="min"/> to
    /// <paramref name="max"/>.</summary>
    internal double ResolveFromInternal(double initialZoom, double min, double max)
    {
        if (double.IsNaN(initialZoom) || initialZoom < 0) throw new ArgumentOutOfRangeException(nameof(initialZoom));
        if (!double.IsFinite(min) || min <= 0) throw new ArgumentOutOfRangeException(nameof(min));
        if (!double.IsFinite(max) || max < min) throw new ArgumentOutOfRangeException(nameof(max));
        // The clamp after each step makes a result depend on order: from 2 with max 3, +2 then -2
        // gives 1, not 2.
        var zoom = Math.Clamp(initialZoom, min, max);
        foreach (var (isScale, value) in _operations)
            zoom = Math.Clamp(isScale ? zoom * value : zoom + value, min, max);
        return zoom;
    }
}
