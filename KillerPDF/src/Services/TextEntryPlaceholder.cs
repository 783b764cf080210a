using System.Collections.Generic;
using System.Windows;

namespace KillerPDF.Services;

/// <summary>
/// Recognises a non-interactive "fill in here" placeholder among the nearby text
/// fragments so a single click on it can open a text box over that field. Callers supply
/// the fragments already gathered from the rendered page.
/// </summary>
internal static class TextEntryPlaceholder
{
    /// <summary>
    /// A text fragment's display string and its page-space bounds.
    /// </summary>
    internal readonly record struct Candidate(string Text, Rect Bounds);

    /// <summary>
    /// The bounds of the placeholder marker clicked at <paramref name="click"/>, or null.
    /// The click must fall inside the marker's bounds grown by a small slop; among those,
    /// the marker nearest the click wins.
    /// </summary>
    internal static Rect? FindNearest(IEnumerable<Candidate> candidates, Point click)
    {
        Rect? best = null;
        double bestDist = double.MaxValue;
        foreach (var (text, bounds) in candidates)
        {
            // Empty bounds are skipped before Inflate, which throws on an empty Rect.
            if (!IsPlaceholder(text) || bounds.IsEmpty) continue;
            var probe = bounds;
            // The slop grows with the marker's height, with at least 8 across and 6 down. For
            // example, a 20-high marker gets 15 on each side and 12 above and below.
            probe.Inflate(System.Math.Max(8, bounds.Height * 0.75), System.Math.Max(6, bounds.Height * 0.6));
            if (!probe.Contains(click)) continue;

            // The distance is to the marker's edges and is zero inside it. Among equally near
            // markers, the earlier candidate is kept.
            double dx = click.X < bounds.Left ? bounds.Left - click.X
                : click.X > bounds.Right ? click.X - bounds.Right : 0;
            double dy = click.Y < bounds.Top ? bounds.Top - click.Y
                : click.Y > bounds.Bottom ? click.Y - bounds.Bottom : 0;
            // The squared distance is enough for comparing and avoids a square root.
            double dist = dx * dx + dy * dy;
            if (dist < bestDist) { best = bounds; bestDist = dist; }
        }
        return best;
    }

    /// <summary>
    /// True when a text fragment is a fill-in marker: apart from whitespace, only
    /// characters a form line is drawn from - underscores, dots, bullets, ellipses and
    /// dashes - and at least four of them.
    /// </summary>
    internal static bool IsPlaceholder(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        int marks = 0, other = 0;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c)) continue;
            // Whitespace never counts toward the four marks, so "_ _" fails with only two marks.
            if (c is '_' or '-' or '.' or '·' or '‐' or '‑' or '•' or '․' or '…') marks++;
            else other++;
        }
        // A lone dot is a full stop and a short dash a hyphen: both are ordinary text.
        return marks >= 4 && other == 0;
    }
}
