using System.Globalization;
using System.Text;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// Folds text for matching: each character cluster takes its compatibility form (ligatures and
/// full-width forms become plain letters, a combining accent joins its letter), soft hyphens and
/// zero-width marks drop out, and a run of white space becomes one space. Case is left alone:
/// callers choose how to compare it.
/// </summary>
public static class PdfSearchText
{
    public static string Fold(string text) => Fold(text, out _);

    /// <param name="origin">For each folded character, the index in <paramref name="text"/> of the
    /// character it came from, followed by one entry equal to the length of
    /// <paramref name="text"/>, so a match that runs to the end still finds where it stops.</param>
    public static string Fold(string text, out int[] origin)
    {
        ArgumentNullException.ThrowIfNull(text);
        var folded = new StringBuilder(text.Length);
        var from = new List<int>(text.Length + 1);
        var clusters = StringInfo.GetTextElementEnumerator(text);
        while (clusters.MoveNext())
        {
            string cluster = clusters.GetTextElement();
            int index = clusters.ElementIndex;
            if (cluster.All(Ignorable)) continue;
            if (char.IsWhiteSpace(cluster[0]))
            {
                if (folded.Length > 0 && folded[^1] == ' ') continue;
                folded.Append(' ');
                from.Add(index);
                continue;
            }
            string form = cluster.IsNormalized(NormalizationForm.FormKC) ? cluster : cluster.Normalize(NormalizationForm.FormKC);
            foreach (char c in form)
            {
                if (Ignorable(c)) continue;
                folded.Append(c);
                from.Add(index);
            }
        }
        from.Add(text.Length);
        origin = [.. from];
        return folded.ToString();
    }

    /// <summary>Soft hyphens, zero-width spaces and joiners, and the byte order mark print nothing.</summary>
    private static bool Ignorable(char c) => c is '\u00AD' or '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF';
}
