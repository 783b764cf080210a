/*
 * Finds matches in a page's words and plans their replacement one visual line at a time. FindAll
 * and ReplaceAt do plain string matching, while FindSpans and ReplaceSpans match on text folded by
 * PdfSearchText.Fold and use its origin array to map folded positions back to the unfolded text.
 * GroupLines buckets words into rows by vertical centre and splits each row at wide horizontal
 * gaps. Plan joins each group's words with single spaces, finds and filters matches on that text,
 * and yields a ReplaceLine holding the replaced text and the bounds involved.
 */
using System.Text;
using System.Windows;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>Replacement located on a page's shared baseline layout.</summary>
internal sealed record ReplaceLine(IReadOnlyList<int> WordIndices, string OriginalText,
    string NewText, Rect Bounds, IReadOnlyList<Rect> MatchBounds);

/// <summary>
/// Recognises matches and groups words into baselines.
/// </summary>
internal static class TextReplacePlanner
{
    /// <summary>
    /// Start and Length locate a match in the unfolded text; FoldedStart and FoldedLength locate
    /// the same match in the folded text.
    /// </summary>
    internal readonly record struct MatchSpan(int Start, int Length, int FoldedStart, int FoldedLength);

    internal static IReadOnlyList<int> FindAll(string text, string find,
        bool matchCase, bool wholeWord)
    {
        var starts = new List<int>();
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(find)) return starts;
        var rule = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var index = text.IndexOf(find, rule);
        while (index >= 0)
        {
            // A candidate is kept only if it starts at or after the end of the last kept match, so
            // overlaps are dropped. For "aaa" with find "aa", index 0 is kept and index 1 is
            // rejected because 1 < 0 + 2.
            if ((!wholeWord || IsWholeWord(text, index, find.Length))
                && (starts.Count == 0 || index >= starts[^1] + find.Length))
                starts.Add(index);
            // Searching resumes one character past the candidate rather than past the match, so a
            // rejected overlap can still be followed by a later match.
            index = text.IndexOf(find, index + 1, rule);
        }
        return starts;
    }

    internal static string ReplaceAt(string text, IReadOnlyList<int> starts,
        int findLength, string replace)
    {
        var output = new StringBuilder(text.Length);
        var prev = 0;
        foreach (var s in starts)
        {
            // Expects ascending, non-overlapping starts, which is what FindAll returns; the text
            // between matches is copied unchanged.
            output.Append(text, prev, s - prev).Append(replace);
            prev = s + findLength;
        }
        return output.Append(text, prev, text.Length - prev).ToString();
    }

    internal static IReadOnlyList<MatchSpan> FindSpans(string text, string find,
        bool matchCase, bool wholeWord)
    {
        var source = PdfSearchText.Fold(text, out var origin);
        var needle = PdfSearchText.Fold(find);
        var spans = new List<MatchSpan>();
        foreach (var start in FindAll(source, needle, matchCase, wholeWord))
            spans.Add(new MatchSpan(
                origin[start],
                origin[start + needle.Length - 1] + 1 - origin[start],
                start,
                needle.Length));
        return spans;
    }

    internal static string ReplaceSpans(string text, IReadOnlyList<MatchSpan> matches,
        string replacement)
    {
        if (matches.Count == 0) return text;
        var folded = PdfSearchText.Fold(text, out var sourceOrigin);
        var output = new StringBuilder(text.Length);
        var sourcePrev = 0;
        for (var first = 0; first < matches.Count;)
        {
            var firstIndex = first;
            var sourceStart = matches[first].Start;
            var sourceEnd = sourceStart + matches[first].Length;
            // Matches whose source ranges overlap are merged into one region, which relies on
            // matches being sorted by Start as FindSpans produces them.
            while (++first < matches.Count && matches[first].Start < sourceEnd)
                sourceEnd = Math.Max(sourceEnd, matches[first].Start + matches[first].Length);
            output.Append(text, sourcePrev, sourceStart - sourcePrev);
            // Inside a merged region the output is built from the folded text, so the unmatched
            // characters there come out folded, while text outside any region is copied from the
            // original.
            var foldedPrev = Array.FindIndex(sourceOrigin, value => value == sourceStart);
            // When the region runs to the end of the text, the origin's closing entry (the source
            // length) is what reaches sourceEnd, so foldedEnd is the folded length.
            var foldedEnd = Array.FindIndex(sourceOrigin, value => value >= sourceEnd);
            for (var index = firstIndex; index < first; index++)
            {
                var match = matches[index];
                output.Append(folded, foldedPrev, match.FoldedStart - foldedPrev)
                    .Append(replacement);
                foldedPrev = match.FoldedStart + match.FoldedLength;
            }
            // Copies whatever folded text follows the last match in the region, up to the region's
            // end.
            output.Append(folded, foldedPrev, foldedEnd - foldedPrev);
            sourcePrev = sourceEnd;
        }
        return output.Append(text, sourcePrev, text.Length - sourcePrev).ToString();
    }

    /// <summary>
    /// Groups words into baselines. Within a row, a gap wider than a generous
    /// multiple of the row height starts a new group, so replacing across two
    /// visually separate phrases (or find/replace with different extents) can
    /// not strand or reposition words on the far side of the gap.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<int>> GroupLines(
        IReadOnlyList<ReplaceWord> words)
    {
        var rows = new List<List<int>>();
        // Words with empty bounds or empty text are dropped, so they never appear in any group and
        // Plan cannot match them.
        foreach (var index in Enumerable.Range(0, words.Count)
            .Where(i => !words[i].Bounds.IsEmpty && words[i].Text.Length > 0)
            .OrderBy(i => Center(words[i].Bounds)))
        {
            var rect = words[index].Bounds;
            var last = rows.LastOrDefault();
            if (last != null)
            {
                var row = words[last[0]].Bounds;
                // Each word is compared with the first word of the latest row, not with a running
                // average. Heights 10 and 12 give a tolerance of 5.
                var tolerance = Math.Min(row.Height, rect.Height) * 0.5;
                if (Math.Abs(Center(row) - Center(rect)) <= tolerance)
                {
                    last.Add(index);
                    continue;
                }
            }
            rows.Add([index]);
        }

        var lines = new List<IReadOnlyList<int>>();
        foreach (var row in rows)
        {
            row.Sort((a, b) => words[a].Bounds.Left.CompareTo(words[b].Bounds.Left));
            var current = new List<int> { row[0] };
            for (var i = 1; i < row.Count; i++)
            {
                var gapA = words[row[i - 1]].Bounds;
                var gapB = words[row[i]].Bounds;
                // The gap limit is 1.5 times the taller word, with a floor of 24. Two words of
                // height 10 give 24, and words of height 20 give 30.
                var max = Math.Max(Math.Max(gapA.Height, gapB.Height) * 1.5, 24);
                if (gapB.Left - gapA.Right > max)
                {
                    lines.Add(current);
                    current = [];
                }
                current.Add(row[i]);
            }
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>
    /// Plans the replacement for each line holding a match. With onlyStart set,
    /// only the first match starting at that source position is kept per line.
    /// </summary>
    internal static IReadOnlyList<ReplaceLine> Plan(IReadOnlyList<ReplaceWord> words,
        string find, string replace, bool matchCase, bool wholeWord,
        Func<Rect, bool>? includeMatch = null, int? onlyStart = null)
    {
        var lines = new List<ReplaceLine>();
        if (string.IsNullOrEmpty(find)) return lines;
        replace ??= string.Empty;
        var sourceStart = new int[words.Count];
        var drawPosition = 0;
        for (var i = 0; i < words.Count; i++)
        {
            // A word without a source position (a negative SourceStart) gets a running position
            // that counts each word's length plus one. For "ab" and "cd" both lacking one, that
            // gives 0 and 3.
            sourceStart[i] = words[i].SourceStart >= 0 ? words[i].SourceStart : drawPosition;
            drawPosition += words[i].Text.Length + 1;
        }
        foreach (var line in GroupLines(words))
        {
            var sb = new StringBuilder();
            var wordOf = new List<int>();
            var renderOf = new List<int>();   // -1 for the synthetic joining space
            foreach (var w in line)
            {
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                    wordOf.Add(-1);
                    renderOf.Add(-1);
                }
                sb.Append(words[w].Text);
                wordOf.AddRange(Enumerable.Repeat(w, words[w].Text.Length));
                // Maps every character of the joined text to its source position so that onlyStart
                // can be checked against span starts.
                renderOf.AddRange(Enumerable.Range(sourceStart[w], words[w].Text.Length));
            }
            var text = sb.ToString();
            var runSpans = new List<MatchSpan>();
            var runBounds = new List<Rect>();
            foreach (var span in FindSpans(text, find, matchCase, wholeWord))
            {
                var start = span.Start;
                // With onlyStart set, a span is skipped unless its first character sits at that
                // source position, and every span after the first kept one is skipped.
                if (onlyStart is { } wanted && (renderOf[start] != wanted
                    || runSpans.Count != 0))
                    continue;
                var bound = Rect.Empty;
                // The match rectangle is the union of the distinct words it touches; joining
                // spaces are marked -1 and are excluded.
                foreach (var word in wordOf.Skip(start).Take(span.Length).Where(i => i >= 0).Distinct())
                    bound.Union(words[word].Bounds);
                // includeMatch can reject a match by its rectangle; a rejected match is neither
                // replaced nor reported in MatchBounds.
                if (!bound.IsEmpty && (includeMatch is null || includeMatch(bound)))
                {
                    runSpans.Add(span);
                    runBounds.Add(bound);
                }
            }
            if (runSpans.Count == 0) continue;
            var allWords = Rect.Empty;
            foreach (var w in line)
                allWords.Union(words[w].Bounds);
            // Bounds covers every word of the line, not only the matched ones, while MatchBounds
            // keeps one rectangle per kept match.
            lines.Add(new ReplaceLine(line, text, ReplaceSpans(text, runSpans, replace), allWords, runBounds));
        }
        return lines;
    }

    private static double Center(Rect bounds) => bounds.Top + bounds.Height / 2.0;

    /// <summary>
    /// A match counts as whole only when the characters on both sides are absent or are not
    /// letters, digits or underscores.
    /// </summary>
    private static bool IsWholeWord(string text, int start, int length)
    {
        var before = start == 0 || !IsWordCharacter(text[start - 1]);
        var end = start + length;
        var after = end >= text.Length || !IsWordCharacter(text[end]);
        return before && after;
    }

    private static bool IsWordCharacter(char value) =>
        char.IsLetterOrDigit(value) || value == '_';
}
