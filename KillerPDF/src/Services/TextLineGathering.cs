using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace KillerPDF.Services;

/// <summary>
/// The line-extension walk behind the text tools' fold-in: from the clicked word, collect
/// the words lying on the same row and close enough to read continuously. The words are
/// passed as already-extracted rectangles in any common coordinate space.
/// </summary>
internal static class TextLineGathering
{
    /// <summary>
    /// The words folded in may be smaller or larger than the clicked one by up to this
    /// factor.
    /// </summary>
    private const double MaxSizeRatio = 1.8;

    /// <summary>
    /// Collects the words on the clicked row.
    /// </summary>
    /// <param name="words">Every word on the page, in one common coordinate space.</param>
    /// <param name="click">The click point, in that same coordinate space.</param>
    /// <returns>The indices, ascending by left edge, of the words on the clicked row that
    /// have a similar size to the word nearest the click and are joined to it by gaps no
    /// wider than the gap limit. A click on no row falls back to the row of the word whose
    /// middle is vertically nearest; an empty page yields none.</returns>
    internal static IReadOnlyList<int> Gather(IReadOnlyList<Candidate> words, Point click)
    {
        double clickY = click.Y;
        // A word is on the clicked line when the click lies within its vertical span widened by 3
        // units on each side.
        var line = Enumerable.Range(0, words.Count)
            .Where(i => clickY >= words[i].Bounds.Top - 3 && clickY <= words[i].Bounds.Bottom + 3)
            .OrderBy(i => words[i].Bounds.Left)
            .ToList();
        if (line.Count == 0 && words.Count > 0)
        {
            // A click beside the text belongs to the row of the vertically nearest word.
            int nearest = Enumerable.Range(0, words.Count)
                .OrderBy(i => Math.Abs((words[i].Bounds.Top + words[i].Bounds.Bottom) / 2 - clickY))
                .First();
            double nearMidY = (words[nearest].Bounds.Top + words[nearest].Bounds.Bottom) / 2;
            // The fallback row is every word whose middle lies within 5 units of the nearest
            // word's middle.
            line = Enumerable.Range(0, words.Count)
                .Where(i => Math.Abs((words[i].Bounds.Top + words[i].Bounds.Bottom) / 2 - nearMidY) < 5)
                .OrderBy(i => words[i].Bounds.Left).ToList();
        }
        if (line.Count > 0)
        {
            // Add every word that shares the row of the word horizontally nearest the click.
            var row = words[line[NearestAcross(words, line, click.X)]].Bounds;
            // Earlier hits are kept, and words overlapping the anchor's row are added, so a word
            // the 3-unit band missed still joins.
            line = Enumerable.Range(0, words.Count)
                .Where(i => line.Contains(i) || SharesRow(words[i].Bounds, row))
                .OrderBy(i => words[i].Bounds.Left).ToList();
        }
        if (line.Count > 1)
        {
            // Keep the words of a similar size to the anchor, then walk outward from it
            // while the gaps stay within a limit scaled by the anchor's height.
            int anchorSlot = NearestAcross(words, line, click.X);
            int anchor = line[anchorSlot];
            line = line
                .Where(i => i == anchor || SimilarSize(words[i].Size, words[anchor].Size))
                .ToList();
            // The anchor always survives the size filter, so IndexOf never returns -1.
            anchorSlot = line.IndexOf(anchor);
            // For example, an anchor 10 high gives max(15, 24) = 24, and one 20 high gives 30.
            double gapLimit = Math.Max(words[line[anchorSlot]].Bounds.Height * 1.5, 24);
            // Each walk stops at the first gap over the limit. Overlapping neighbours give
            // negative gaps and always join.
            int lo = anchorSlot, hi = anchorSlot;
            while (lo > 0 && words[line[lo]].Bounds.Left - words[line[lo - 1]].Bounds.Right <= gapLimit) lo--;
            while (hi < line.Count - 1 && words[line[hi + 1]].Bounds.Left - words[line[hi]].Bounds.Right <= gapLimit) hi++;
            line = line.GetRange(lo, hi - lo + 1);
        }
        return line;
    }

    /// <summary>
    /// The slot of the line word nearest the click, measured horizontally only.
    /// </summary>
    private static int NearestAcross(IReadOnlyList<Candidate> words, List<int> line, double x)
    {
        // Only a strictly nearer word replaces the best, so ties keep the leftmost word and an
        // empty line returns slot 0.
        int best = 0;
        double bestDist = double.MaxValue;
        for (int s = 0; s < line.Count; s++)
        {
            var b = words[line[s]].Bounds;
            double dx = x < b.Left ? b.Left - x : x > b.Right ? x - b.Right : 0;
            if (dx < bestDist) { bestDist = dx; best = s; }
        }
        return best;
    }

    /// <summary>
    /// Whether a word shares the row: its vertical overlap with the row is at least half
    /// the smaller of the two heights.
    /// </summary>
    private static bool SharesRow(Rect word, Rect row)
        => Math.Min(word.Bottom, row.Bottom) - Math.Max(word.Top, row.Top) >= Math.Min(word.Height, row.Height) * 0.5;

    /// <summary>
    /// The fold's style test: a word matches when either size is unknown, or when the
    /// larger size is at most <see cref="MaxSizeRatio"/> times the smaller.
    /// </summary>
    private static bool SimilarSize(double size, double anchorSize)
        => size <= 0 || anchorSize <= 0 || (size <= anchorSize * MaxSizeRatio && anchorSize <= size * MaxSizeRatio);

    /// <summary>One word the walk folds from: its display string, its page-space
    /// rectangle, and its extraction size.</summary>
    internal readonly record struct Candidate(string Text, Rect Bounds, double Size);
}
