using KillerPdf.Engine.Documents;
using static KillerPdf.Engine.Diagnostics.SharpRead;

namespace KillerPdf.Engine.Diagnostics;

public enum PdfStructuralChangeKind
{
    PageCount,
    Text,
    Annotations,
    Images,
    Width,
    Height,
}

/// <summary>
/// One difference between two documents. For PageCount the counts are the page counts and the page
/// is the first one only one document has; for Text they are word counts, for Annotations and
/// Images the numbers on the page, for Width and Height the displayed size in whole points.
/// </summary>
public sealed record PdfStructuralChange(int PageIndex, PdfStructuralChangeKind Kind, int OriginalCount, int ChangedCount);

public sealed record PdfStructuralComparison(bool HasChanges, IReadOnlyList<PdfStructuralChange> Changes)
{
    /// <summary>Sizes within half a point count as equal, which absorbs rounding in page boxes.</summary>
    private const double TolerancePoints = 0.5;

    /// <summary>Compares page count, then each page both documents have: displayed size, text,
    /// annotations and images.</summary>
    /// <exception cref="InvalidOperationException">Either document is still locked.</exception>
    public static PdfStructuralComparison Compare(PdfDocument original, PdfDocument changed)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(changed);
        var (left, right) = (Pages.Read(original), Pages.Read(changed));
        var changes = new List<PdfStructuralChange>();
        if (left.Count != right.Count)
            changes.Add(new(Math.Min(left.Count, right.Count), PdfStructuralChangeKind.PageCount, left.Count, right.Count));
        for (int page = 0; page < Math.Min(left.Count, right.Count); page++)
        {
            var (a, b) = (left[page], right[page]);
            if (Math.Abs(a.Width - b.Width) > TolerancePoints)
                changes.Add(new(page, PdfStructuralChangeKind.Width, (int)Math.Round(a.Width), (int)Math.Round(b.Width)));
            if (Math.Abs(a.Height - b.Height) > TolerancePoints)
                changes.Add(new(page, PdfStructuralChangeKind.Height, (int)Math.Round(a.Height), (int)Math.Round(b.Height)));
            if (!a.Words.SequenceEqual(b.Words))
                changes.Add(new(page, PdfStructuralChangeKind.Text, a.Words.Count, b.Words.Count));
            if (!a.Annotations.Order(StringComparer.Ordinal).SequenceEqual(b.Annotations.Order(StringComparer.Ordinal)))
                changes.Add(new(page, PdfStructuralChangeKind.Annotations, a.Annotations.Count, b.Annotations.Count));
            if (a.Images is not null && b.Images is not null && !a.Images.SequenceEqual(b.Images))
                changes.Add(new(page, PdfStructuralChangeKind.Images, a.Images.Count, b.Images.Count));
        }
        return new(changes.Count > 0, changes);
    }

    /// <summary>What is compared of one page. Annotations are told apart by subtype, rectangle and
    /// text; images by pixel size; Images is null when the page content cannot be read.</summary>
    private sealed record Pages(double Width, double Height, List<string> Words, List<string> Annotations, List<(int, int)>? Images)
    {
        internal static List<Pages> Read(PdfDocument document)
        {
            var sharp = document.Sharp;
            var sizes = PdfPageInformation.Read(document);
            var text = Rendering.Pdfium.Pages(document.Source, page => page.GetText(), password: document.Password);
            var pages = new List<Pages>();
            for (int page = 0; page < sizes.Count; page++)
            {
                bool turned = sizes[page].Rotation is 90 or 270;
                var annotations = Entries(Get(sharp.Pages[page], "/Annots")).Select(Value).OfType<PdfSharp.Pdf.PdfDictionary>()
                    .Select(annotation => string.Join("|", Name(annotation, "/Subtype"),
                        string.Join(" ", Items(Get(annotation, "/Rect")).Select(value => Math.Round(Number(value) ?? 0, 1))), Text(annotation, "/Contents")))
                    .ToList();
                List<(int, int)>? images;
                try
                {
                    images = [.. ContentWalk.Read(sharp.Pages[page]).Images.Select(image => (image.PixelWidth, image.PixelHeight))];
                }
                catch (Exception error) when (error is FormatException or InvalidDataException)
                {
                    images = null;
                }
                pages.Add(new(turned ? sizes[page].Height : sizes[page].Width, turned ? sizes[page].Width : sizes[page].Height,
                    [.. (page < text.Count ? text[page] : string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)],
                    annotations, images));
            }
            return pages;
        }
    }
}
