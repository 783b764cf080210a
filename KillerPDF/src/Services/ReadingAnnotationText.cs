using KillerPdf.Engine.Documents;
using System.Text;

namespace KillerPDF.Services;

/// <summary>
/// What an annotation says for screen readers.
/// </summary>
internal static class ReadingAnnotationText
{
    public static string Describe(
        PdfCommentInfo comment,
        Func<PageTextRuns?> textRuns,
        (double Left, double Bottom) cropOrigin,
        Func<string, string> localize)
    {
        if (!string.IsNullOrWhiteSpace(comment.Contents))
        {
            return string.IsNullOrWhiteSpace(comment.Author)
                ? string.Format(localize("Str_Read_Comment"), comment.Contents.Trim())
                : string.Format(localize("Str_Read_CommentBy"), comment.Author.Trim(), comment.Contents.Trim());
        }

        switch (comment.Subtype)
        {
            case "Highlight":
            case "Underline":
            case "StrikeOut":
            case "Squiggly":
                string quoted = MarkedText(comment.Bounds, textRuns, cropOrigin);
                return quoted.Length == 0
                    ? localize("Str_Read_MarkedNoText")
                    : string.Format(localize("Str_Read_MarkedText"), quoted);
            case "Stamp":
                return localize("Str_Read_Stamp");
            default:
                // Every other kind gets one neutral line.
                return localize("Str_Read_Drawing");
        }
    }

    /// <summary>
    /// The words a markup annotation covers, read out of the per-character
    /// geometry. Capped at 300 characters and truncated rather than dropped,
    /// so a long passage never stalls a screen reader.
    /// </summary>
    private static string MarkedText(
        PdfContentBounds? bounds,
        Func<PageTextRuns?> textRuns,
        (double Left, double Bottom) cropOrigin)
    {
        if (bounds is not { } rect || textRuns() is not { } runs)
        {
            return string.Empty;
        }

        double originX = cropOrigin.Left;
        double originY = cropOrigin.Bottom;
        double left = rect.Left - originX;
        double right = rect.Right - originX;
        double bottom = rect.Bottom - originY;
        double top = rect.Top - originY;

        var text = new StringBuilder();
        int previousWord = -1;
        foreach (RunChar c in runs.Chars)
        {
            if (c.Line < 0 || c.Line >= runs.Lines.Count)
            {
                continue;
            }

            RunLine line = runs.Lines[c.Line];
            PdfContentBounds glyph = TextRunService.CharacterBounds(c, line);
            double centreX = (glyph.Left + glyph.Right) / 2;
            double centreY = (glyph.Top + glyph.Bottom) / 2;
            // A glyph counts only when its centre is inside the mark: highlighting to
            // the left of a character should not pull that character in with it.
            if (centreX < left || centreX > right || centreY < bottom || centreY > top)
            {
                continue;
            }

            if (previousWord >= 0 && c.Word != previousWord)
            {
                text.Append(' ');
            }
            text.Append(c.Value);
            previousWord = c.Word;
        }

        string quoted = text.ToString().Trim();
        return quoted.Length <= 300 ? quoted : quoted[..300] + "…";
    }
}
