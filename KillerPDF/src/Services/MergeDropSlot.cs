using System;
using System.Collections.Generic;
using System.Windows;

namespace KillerPDF.Services;

/// The slot a drag would land in, before the model changes: the insertion index (in the list as it
/// is now, 0..count) and where to draw the insertion line.
internal readonly record struct MergeDropTarget(int Index, double X, double Top, double Bottom);

/// Maps a cursor position to an insertion slot in a wrapped left-to-right, top-to-bottom grid.
/// Tiles whose tops lie within half a unit form one row; the cursor's row is the first one whose
/// following row starts below it. A drop below the last row lands after the final tile. Within a
/// row, a drop before a tile's middle inserts there; past the row's last middle, after that tile.
internal static class MergeDropSlot
{
    internal static MergeDropTarget Find(IReadOnlyList<Rect> tiles, Point at)
    {
        // The half-unit tolerance absorbs layout rounding so tiles on one visual line aren't split
        // into rows.
        const double sameRow = 0.5; // tops within half a unit are one row
        if (tiles.Count == 0)
            return new MergeDropTarget(0, 0, 0, 0);
        var rows = new List<(int From, int To)>();
        var rowStart = 0;
        // Running to Count closes the final row; rows are grouped against the row's first tile,
        // relying on tiles in layout order.
        for (var i = 1; i <= tiles.Count; i++)
        {
            if (i == tiles.Count || Math.Abs(tiles[i].Top - tiles[rowStart].Top) > sameRow)
            {
                rows.Add((rowStart, i));
                rowStart = i;
            }
        }
        var row = rows.Count - 1;
        for (var i = 0; i < rows.Count - 1; i++)
        {
            // A cursor above the next row's top belongs to this row, including gaps between rows
            // and points above the first row.
            if (at.Y < tiles[rows[i + 1].From].Top)
            {
                row = i;
                break;
            }
        }
        var (from, to) = rows[row];
        // Rows are never empty, so to - 1 is always a tile of this row.
        var last = tiles[to - 1];
        // Below the last row: append after the final tile.
        if (at.Y > last.Bottom && row == rows.Count - 1)
            return new MergeDropTarget(tiles.Count, last.Right, last.Top, last.Bottom);
        for (var i = from; i < to; i++)
        {
            var rect = tiles[i];
            if (at.X < rect.Left + rect.Width / 2)
                return new MergeDropTarget(i, rect.Left, rect.Top, rect.Bottom);
        }
        // Past the middle of the row's last tile: insert after it, drawing the line at its right.
        return new MergeDropTarget(to, last.Right, last.Top, last.Bottom);
    }
}
