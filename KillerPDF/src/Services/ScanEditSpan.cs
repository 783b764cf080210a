using System.Runtime.CompilerServices;

namespace KillerPDF.Services;

/// What the writer will change in an OCR correction: the original words from First to Last, and
/// the words that replace them.
internal sealed record ScanEditSpan(int First, int Last, string Replacement)
{
    /// The shortest span that turns <paramref name="original"/> into <paramref name="typed"/>, as
    /// indices into <paramref name="original"/> and words for them, or <c>null</c> when the typed
    /// words are the original's after trimming or there is no original.
    internal static ScanEditSpan? Diff(IReadOnlyList<string> original, string? typed)
    {
        ArgumentNullException.ThrowIfNull(original);
        // A null separator splits on any whitespace, so runs of spaces or line breaks count as one
        // break.
        var after = (typed ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        int head = 0;
        while (head < original.Count && head < after.Length
               && string.Equals(original[head], after[head], StringComparison.Ordinal)) head++;
        int o = original.Count, a = after.Length;
        // The tail scan stops at head so a common prefix and suffix never overlap; for "a b" to "a
        // x b", head 1, o 1, a 2.
        while (o > head && a > head
               && string.Equals(original[o - 1], after[a - 1], StringComparison.Ordinal)) { o--; a--; }
        if (head == o && head == a) return null;
        // With no original words there is nothing to replace, so typed text alone makes no span.
        if (original.Count == 0) return null;
        // A pure insertion has no original word to replace, so the span takes in the word before
        // it, or the word after it at the start of the run.
        if (head == o && head > 0) head--;
        else if (head == o) { o++; a++; }
        // After widening for an insertion at the start, o and a both grew by one, keeping the
        // taken word in the replacement.
        var first = Math.Min(head, a);
        return new ScanEditSpan(head, o - 1, string.Join(' ', after[first..a]));
    }
}
