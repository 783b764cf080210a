using System;
using System.Collections.Generic;
using System.Linq;

namespace KillerPDF.Controls;

/// <summary>
/// One control group on a tools bar, named for the collapse ladder. <paramref name="Width"/> is its full inline footprint;
/// <paramref name="CompactWidth"/>, when set, is the footprint under the bar's compact representation.
/// </summary>
public sealed record ToolOptionsGroupSpec(string Id, double Width, double? CompactWidth = null, bool OverflowOnly = false);

/// <summary>
/// Outcome of <see cref="ToolOptionsLayout.Assign"/>: which group ids stay <see cref="Inline"/>, which land in the
/// overflow popup (<see cref="Overflow"/>), and whether compact widths are in use.
/// </summary>
public sealed record ToolOptionsAssignment(IReadOnlyList<string> Inline, IReadOnlyList<string> Overflow, bool Compact);

/// <summary>
/// The tools bar's collapse decision, pure. <see cref="Assign"/> covers the ladder:
/// <list type="number">
/// <item>compact — when the layout does not fit, groups with a compact width use it;</item>
/// <item>shed — when the compact layout still does not fit, groups shed into the overflow popup in the tool's
/// <see cref="ToolOptionsCatalog.ShedOrder"/>;</item>
/// <item>tail — if the bar is still over budget, the remaining groups shed from the end, keeping the first;</item>
/// </list>
/// Groups marked <see cref="ToolOptionsGroupSpec.OverflowOnly"/> always go to the overflow popup.
/// </summary>
public static class ToolOptionsLayout
{
    /// <summary>Total horizontal padding budgeted for a tools bar's content.</summary>
    public const double Padding = 16.0;

    /// <summary>Width budgeted for the separator between adjacent inline groups.</summary>
    public const double Separator = 17.0;

    /// <summary>Width of the overflow button.</summary>
    public const double OverflowButton = 34.0;

    /// <summary>
    /// Priority-ordered collapse decision. <paramref name="groups"/> are in declaration order and
    /// <paramref name="shedOrder"/> names the groups shed first. <paramref name="available"/> is the bar's inner width.
    /// </summary>
    public static ToolOptionsAssignment Assign(double available, IReadOnlyList<ToolOptionsGroupSpec> groups,
        IReadOnlyList<string> shedOrder)
    {
        // OverflowOnly groups start out shed, so they never reach the inline row whatever the
        // width.
        HashSet<string> shed = new(groups.Where(g => g.OverflowOnly).Select(g => g.Id));
        bool compact = false;

        double RowWidth()
        {
            double width = Padding;
            int inline = 0;
            foreach (ToolOptionsGroupSpec group in groups)
            {
                if (shed.Contains(group.Id)) continue;
                width += compact && group.CompactWidth != null ? group.CompactWidth.Value : group.Width;
                inline++;
            }
            // Separators sit only between inline groups: for 3 groups, 2 × 17 = 34.
            width += Separator * Math.Max(0, inline - 1);
            // The overflow button is counted as soon as one group is shed, so shedding the first
            // group can add more width (34) than it saves.
            if (shed.Count > 0) width += OverflowButton;
            return width;
        }

        // Compact mode turns on only if the full-width row overflows and some still-inline group
        // has a compact width; it is never turned off again, even if shedding later frees room.
        if (RowWidth() > available && groups.Any(g => g.CompactWidth != null && !shed.Contains(g.Id))) compact = true;

        foreach (string id in shedOrder)
        {
            if (RowWidth() <= available) break;
            // Shed ids that name no group in this bar are skipped, costing nothing but a loop
            // turn.
            if (groups.Any(g => g.Id == id)) shed.Add(id);
        }

        // Tail pass: shed from the last group backwards, but the loop stops at i > 0, so the first
        // group always stays inline even if the row still exceeds the available width.
        for (int i = groups.Count - 1; i > 0 && RowWidth() > available; i--)
            shed.Add(groups[i].Id);

        return new ToolOptionsAssignment(
            groups.Where(g => !shed.Contains(g.Id)).Select(g => g.Id).ToArray(),
            groups.Where(g => shed.Contains(g.Id)).Select(g => g.Id).ToArray(),
            compact);
    }
}
