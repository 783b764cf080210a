using System;
using System.Windows;

namespace KillerPDF.Services;

static class AnnotationScale
{
    /// <summary>
    /// Maps an annotation from its canvas space to this canvas's space,
    /// proportionally. Silently flooring an unknown annotation type here is
    /// how a renderer update can lose marks without any signal.
    /// </summary>
    internal static void Remap(PageAnnotation annotation,
        int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        // All checks run before any field changes, so a rejected size leaves the annotation
        // untouched; a zero source would give infinite factors.
        if (sourceWidth <= 0) throw new ArgumentOutOfRangeException(nameof(sourceWidth));
        if (sourceHeight <= 0) throw new ArgumentOutOfRangeException(nameof(sourceHeight));
        if (targetWidth <= 0) throw new ArgumentOutOfRangeException(nameof(targetWidth));
        if (targetHeight <= 0) throw new ArgumentOutOfRangeException(nameof(targetHeight));

        double sx = (double)targetWidth / sourceWidth;
        double sy = (double)targetHeight / sourceHeight;
        Point Map(Point point) => new(point.X * sx, point.Y * sy);

        switch (annotation)
        {
            case TextAnnotation text:
                text.Position = Map(text.Position);

                // Width and height each follow their own axis per the PageText convention:
                // 0/180 deg boxes are horizontal, 90/270 deg vertical.
                text.Width *= text.Rotation is 90 or 270 ? sy : sx;
                text.Height *= text.Rotation is 90 or 270 ? sx : sy;
                // Sizes with no axis of their own follow sy alone, so a width-only resize such as
                // 800x600 to 1600x600 (sx = 2, sy = 1) moves the text but keeps its size.
                text.FontSize *= sy;
                text.LetterSpacing *= sy;
                text.BlurRadius *= sy;
                break;
            case HighlightAnnotation highlight:
                // Mapping both corners keeps the box aligned with mapped erase points.
                highlight.Bounds = new Rect(Map(highlight.Bounds.TopLeft), Map(highlight.Bounds.BottomRight));
                if (highlight.Erases != null)
                    foreach (var erase in highlight.Erases)
                    {
                        // Point is a struct, so each mapped value is written back by index.
                        for (int i = 0; i < erase.Points.Count; i++) erase.Points[i] = Map(erase.Points[i]);
                        erase.Radius *= sy;
                    }
                break;
            case InkAnnotation ink:
                for (int i = 0; i < ink.Points.Count; i++) ink.Points[i] = Map(ink.Points[i]);
                ink.StrokeWidth *= sy;
                break;
            case PlacedAnnotation placed:
                placed.Position = Map(placed.Position);
                placed.Scale *= sy;
                break;
            default:
                // A new PageAnnotation type arrived with no agreed scaling policy.
                // A silent fallback here is data loss in waiting.
                throw new NotSupportedException(
                    "This annotation has no canvas scaling policy.");
        }
    }
}
