namespace KillerPDF.Controls;

/// <summary>A drawing tool's look: highlight, line and draw colors, opacity and
/// stroke width. The whole look is one record, so a borrowed look and the look
/// at the end compare as one value through the record's equality instead of
/// field by field.</summary>
internal sealed record DrawToolLook(
    System.Windows.Media.Color Highlight,
    System.Windows.Media.Color Line,
    System.Windows.Media.Color Draw,
    byte Opacity,
    double Width)
{
    /// <summary>Settles the tool's own look against what changed since the last
    /// synced state: each color is settled channel by channel, and opacity and
    /// stroke width keep the tool's value unless the current value moved away
    /// from the synced one.</summary>
    internal static DrawToolLook Settle(
        DrawToolLook toolLook, DrawToolLook synced, DrawToolLook current)
        => new(
            Settle(toolLook.Highlight, synced.Highlight, current.Highlight),
            Settle(toolLook.Line, synced.Line, current.Line),
            Settle(toolLook.Draw, synced.Draw, current.Draw),
            current.Opacity == synced.Opacity ? toolLook.Opacity : current.Opacity,
            current.Width == synced.Width ? toolLook.Width : current.Width);

    /// <summary>One stored color: if R, G and B are unchanged against the synced
    /// color the tool's RGB is kept, otherwise the current RGB; alpha is settled
    /// the same way on its own.</summary>
    private static System.Windows.Media.Color Settle(
        System.Windows.Media.Color toolColor, System.Windows.Media.Color synced, System.Windows.Media.Color current)
    {
        // RGB moves as one unit: changing any single channel takes all three current channels,
        // e.g. tool (10,20,30), synced (0,0,0), current (0,5,0) gives (0,5,0).
        System.Windows.Media.Color rgb = current.R == synced.R && current.G == synced.G && current.B == synced.B
            ? toolColor
            : current;
        // Alpha is settled apart from RGB, so an opacity-only change keeps the tool's hue.
        return System.Windows.Media.Color.FromArgb(
            current.A == synced.A ? toolColor.A : current.A,
            rgb.R,
            rgb.G,
            rgb.B);
    }
}

/// <summary>Bookkeeping for a borrowed drawing-tool look
/// (<see cref="DrawToolLook"/>): Borrow records the tool's look, Note records the
/// last synced look, Peek reads the settled look without ending the borrowing,
/// and Release settles once and ends the borrowing.</summary>
internal sealed class DrawLookLease
{
    private DrawToolLook? _toolLook;

    /// <summary>The last synced look, against which changes are detected when
    /// settling.</summary>
    private DrawToolLook? _synced;

    internal bool IsActive => _toolLook != null;

    internal void Borrow(DrawToolLook current)
    {
        // A second Borrow while already active folds changes made since the last Note into the
        // kept look instead of replacing it, so nested borrowing never loses the tool's look; with
        // no Note yet the first borrowed look stays.
        _toolLook = _toolLook != null && _synced != null
            ? DrawToolLook.Settle(_toolLook, _synced, current)
            : _toolLook ?? current;
    }

    internal void Note(DrawToolLook current) => _synced = current;

    /// <summary>
    /// Same settling as Release, but the lease stays active.
    /// </summary>
    internal DrawToolLook Peek(DrawToolLook current) =>
        _toolLook is { } toolLook
            ? DrawToolLook.Settle(toolLook, _synced ?? current, current)
            : current;

    internal DrawToolLook? Release(DrawToolLook current)
    {
        if (_toolLook is not { } toolLook)
        {
            return null;
        }

        // Without a Note, the current look serves as the synced one, so nothing counts as changed
        // and the tool's look comes back whole.
        DrawToolLook synced = _synced ?? current;
        // Both fields are cleared before settling, so a second Release returns null rather than
        // settling again.
        _toolLook = null;
        _synced = null;
        return DrawToolLook.Settle(toolLook, synced, current);
    }
}
