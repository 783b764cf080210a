using KillerPdf.Engine.Documents;
using static KillerPdf.Engine.Diagnostics.SharpRead;

namespace KillerPdf.Engine.Diagnostics;

public enum PdfAccessibilityFindingCode
{
    MissingDocumentLanguage,
    UnknownDocumentLanguage,
    MissingAltText,
    UnnamedLink,
    MissingFormLabel,
    MissingTableHeader,
    UntaggedContent,
    InvalidStructureTree,
}

/// <summary>
/// One accessibility fault and where it is: the page, the object (catalog, structure element,
/// annotation or field), the annotation's index in its page's /Annots and the field's full name,
/// as far as they apply.
/// </summary>
public sealed record PdfAccessibilityFinding(
    PdfAccessibilityFindingCode Code,
    string Message,
    PdfDiagnosticSeverity Severity,
    int? PageIndex = null,
    int? ObjectNumber = null,
    int ObjectGeneration = 0,
    int? AnnotationIndex = null,
    string? FieldName = null);

/// <summary>The findings of the accessibility checks; it passes when none of them is an Error.</summary>
public sealed record PdfAccessibilityReport(bool PassesImplementedChecks, IReadOnlyList<PdfAccessibilityFinding> Findings)
{
    /// <summary>
    /// Checks the document language, tagging and the structure tree, alternate text of figures,
    /// table headers, link descriptions and form field descriptions.
    /// </summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static PdfAccessibilityReport Inspect(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var sharp = document.Sharp;
        var catalog = Catalog(sharp);
        var structure = TaggedStructure.Read(sharp);
        var findings = new List<PdfAccessibilityFinding>();
        int? catalogNumber = ObjectNumber(catalog);

        if (string.IsNullOrWhiteSpace(structure.Language))
            findings.Add(new(PdfAccessibilityFindingCode.MissingDocumentLanguage, "The document does not declare its language (/Lang).",
                PdfDiagnosticSeverity.Error, ObjectNumber: catalogNumber));
        else if (!TaggedStructure.IsLanguageTag(structure.Language))
            findings.Add(new(PdfAccessibilityFindingCode.UnknownDocumentLanguage, $"The document language '{structure.Language}' is not a language tag.",
                PdfDiagnosticSeverity.Error, ObjectNumber: catalogNumber));

        if (structure.Root is null || !structure.Marked)
            findings.Add(new(PdfAccessibilityFindingCode.UntaggedContent,
                structure.Root is null ? "The document has no structure tree: it is not tagged." : "The document does not declare itself tagged (/MarkInfo /Marked).",
                PdfDiagnosticSeverity.Error, ObjectNumber: catalogNumber));
        if (structure.Problem is { } problem)
            findings.Add(new(PdfAccessibilityFindingCode.InvalidStructureTree, problem, PdfDiagnosticSeverity.Error, ObjectNumber: ObjectNumber(structure.Root)));

        foreach (var element in structure.Elements)
        {
            if (element.Role == "Figure" && !element.HasAlternate)
                findings.Add(new(PdfAccessibilityFindingCode.MissingAltText, "A figure has no alternate text (/Alt).", PdfDiagnosticSeverity.Error,
                    element.PageIndex, element.ObjectNumber, element.Generation));
            else if (element.Role == "Table" && !structure.Descendants(element).Any(cell => cell.Role == "TH"))
                findings.Add(new(PdfAccessibilityFindingCode.MissingTableHeader, "A table has no header cells (TH).", PdfDiagnosticSeverity.Warning,
                    element.PageIndex, element.ObjectNumber, element.Generation));
        }

        // Page content is looked at only in a tagged document; an untagged one has its one finding above.
        if (structure.Root is not null)
            for (int page = 0; page < sharp.Pages.Count; page++)
                if (UntaggedPage(sharp.Pages[page]))
                    findings.Add(new(PdfAccessibilityFindingCode.UntaggedContent, "Content on the page is neither tagged nor marked as an artifact.",
                        PdfDiagnosticSeverity.Error, page, ObjectNumber(sharp.Pages[page])));

        var annotations = Annotations(sharp);
        foreach (var (annotation, page, index, entry) in annotations)
            if (Name(annotation, "/Subtype") == "Link" && string.IsNullOrWhiteSpace(Text(annotation, "/Contents")))
                findings.Add(new(PdfAccessibilityFindingCode.UnnamedLink, "A link has no description (/Contents).", PdfDiagnosticSeverity.Error,
                    page, ObjectNumber(entry), Generation(entry), index));

        foreach (var (field, name) in Fields(sharp))
        {
            if (!string.IsNullOrWhiteSpace(Text(field, "/TU"))) continue;
            var widget = Widgets(field).Select(widget => annotations.FirstOrDefault(item => ReferenceEquals(item.Annotation, widget)))
                .FirstOrDefault(item => item.Annotation is not null);
            findings.Add(new(PdfAccessibilityFindingCode.MissingFormLabel, "A form field has no description (/TU).", PdfDiagnosticSeverity.Error,
                widget.Annotation is null ? null : widget.Page, ObjectNumber(field), Generation(field),
                widget.Annotation is null ? null : widget.Index, name));
        }
        return new(!findings.Any(finding => finding.Severity == PdfDiagnosticSeverity.Error), findings);
    }

    /// <summary>Whether a page paints outside tagged content; a page whose content cannot be read
    /// counts as untagged, since nothing shows it is tagged.</summary>
    internal static bool UntaggedPage(PdfSharp.Pdf.PdfPage page)
    {
        try
        {
            return ContentWalk.Read(page).HasUntaggedContent;
        }
        catch (Exception error) when (error is FormatException or InvalidDataException)
        {
            return true;
        }
    }
}

/// <summary>The structure tree's content in reading order: each element that holds content, once
/// for each page its content is on.</summary>
public sealed record PdfAccessibilityReadingOrder(IReadOnlyList<PdfAccessibilityReadingOrderItem> Items)
{
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static PdfAccessibilityReadingOrder Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new([.. TaggedStructure.Read(document.Sharp).Elements
            .Where(element => element.ObjectNumber is not null)
            .SelectMany(element => element.ContentPages.Select(page => new PdfAccessibilityReadingOrderItem(element.ObjectNumber!.Value, page)))]);
    }
}

public sealed record PdfAccessibilityReadingOrderItem(int StructureObjectNumber, int PageIndex);
