using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Writing;
using PdfStringEncoding = PdfSharp.Pdf.PdfStringEncoding;
using PdfSharp.Pdf.IO;
using static KillerPdf.Engine.Diagnostics.SharpRead;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpString = PdfSharp.Pdf.PdfString;

namespace KillerPdf.Engine.Diagnostics;

/// <summary>
/// Repairs of single accessibility findings. Each Preview finds what the repair will change and
/// refuses a case it cannot do (NotSupportedException); the matching Apply writes the change into
/// a copy of the file.
/// </summary>
public static class PdfAccessibilityRepair
{
    /// <exception cref="ArgumentException">The language is no language tag.</exception>
    public static PdfAccessibilityRepairPlan PreviewDocumentLanguage(PdfDocument document, string language)
    {
        ArgumentNullException.ThrowIfNull(document);
        language = Required(language);
        if (!TaggedStructure.IsLanguageTag(language))
            throw new ArgumentException($"'{language}' is not a language tag such as en-US.", nameof(language));
        return Plan(document, PdfAccessibilityFindingCode.MissingDocumentLanguage, Catalog(document.Sharp), "/Lang", language);
    }

    /// <exception cref="NotSupportedException">The object is no figure of the structure tree.</exception>
    public static PdfAccessibilityRepairPlan PreviewFigureAlternateDescription(PdfDocument document, int structureObjectNumber, string description)
    {
        ArgumentNullException.ThrowIfNull(document);
        var figure = TaggedStructure.Read(document.Sharp).Elements
            .FirstOrDefault(element => element.ObjectNumber == structureObjectNumber && element.Role == "Figure")
            ?? throw new NotSupportedException($"Object {structureObjectNumber} is not a figure of the structure tree.");
        return Plan(document, PdfAccessibilityFindingCode.MissingAltText, figure.Dictionary, "/Alt", Required(description));
    }

    /// <exception cref="NotSupportedException">There is no link annotation of its own object there.</exception>
    public static PdfAccessibilityRepairPlan PreviewLinkDescription(PdfDocument document, int pageIndex, int annotationIndex, string description)
    {
        ArgumentNullException.ThrowIfNull(document);
        var link = Annotations(document.Sharp)
            .FirstOrDefault(item => item.Page == pageIndex && item.Index == annotationIndex && Name(item.Annotation, "/Subtype") == "Link");
        if (link.Annotation is null) throw new NotSupportedException($"Page {pageIndex + 1} has no link annotation at index {annotationIndex}.");
        return Plan(document, PdfAccessibilityFindingCode.UnnamedLink, link.Annotation, "/Contents", Required(description));
    }

    /// <exception cref="NotSupportedException">The form has no field of that name.</exception>
    public static PdfAccessibilityRepairPlan PreviewFormFieldDescription(PdfDocument document, string fieldName, string description)
    {
        ArgumentNullException.ThrowIfNull(document);
        var field = Fields(document.Sharp).FirstOrDefault(item => item.Name == fieldName).Field
            ?? throw new NotSupportedException($"The form has no field named '{fieldName}'.");
        return Plan(document, PdfAccessibilityFindingCode.MissingFormLabel, field, "/TU", Required(description));
    }

    public static PdfAccessibilityRepairResult ApplyDocumentLanguage(PdfDocument document, PdfAccessibilityRepairPlan plan)
        => Apply(document, plan, PdfAccessibilityFindingCode.MissingDocumentLanguage);

    public static PdfAccessibilityRepairResult ApplyFigureAlternateDescription(PdfDocument document, PdfAccessibilityRepairPlan plan)
        => Apply(document, plan, PdfAccessibilityFindingCode.MissingAltText);

    public static PdfAccessibilityRepairResult ApplyLinkDescription(PdfDocument document, PdfAccessibilityRepairPlan plan)
        => Apply(document, plan, PdfAccessibilityFindingCode.UnnamedLink);

    public static PdfAccessibilityRepairResult ApplyFormFieldDescription(PdfDocument document, PdfAccessibilityRepairPlan plan)
        => Apply(document, plan, PdfAccessibilityFindingCode.MissingFormLabel);

    private static string Required(string value)
        => string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("The text is empty.", nameof(value)) : value.Trim();

    /// <summary>Only an object of its own can be found again in the copy that gets written.</summary>
    private static PdfAccessibilityRepairPlan Plan(PdfDocument document, PdfAccessibilityFindingCode repair, SharpDictionary target, string entry, string value)
    {
        if (document.IsEncrypted) throw new NotSupportedException("An encrypted document cannot be repaired here.");
        return ObjectNumber(target) is int number
            ? new PdfAccessibilityRepairPlan(repair, number, entry, value, Text(target, entry))
            : throw new NotSupportedException("The object to repair is written inside another object and cannot be changed on its own.");
    }

    /// <summary>The one changed object is appended to the file as an update, so the rest stays as it was.</summary>
    /// <exception cref="ArgumentException">The plan belongs to another kind of repair.</exception>
    /// <exception cref="NotSupportedException">The document is encrypted or the object is gone.</exception>
    private static PdfAccessibilityRepairResult Apply(PdfDocument document, PdfAccessibilityRepairPlan plan, PdfAccessibilityFindingCode repair)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Repair != repair) throw new ArgumentException("The plan was made for another repair.", nameof(plan));
        var copy = document.OpenSharp(PdfDocumentOpenMode.Import);
        var target = copy.Internals.GetAllObjects().OfType<SharpDictionary>().FirstOrDefault(item => item.Reference?.ObjectNumber == plan.ObjectNumber)
            ?? throw new NotSupportedException($"Object {plan.ObjectNumber} is not in the document.");
        target.Elements[plan.Entry] = plan.Value.All(c => c < 128) ? new SharpString(plan.Value) : new SharpString(plan.Value, PdfStringEncoding.Unicode);
        return new PdfAccessibilityRepairResult(PdfIncrementalUpdateBuilder.Append(document, [target]));
    }
}

/// <summary>What a repair writes: the entry of which object, the text it gets and the text it had.</summary>
public sealed record PdfAccessibilityRepairPlan(PdfAccessibilityFindingCode Repair, int ObjectNumber, string Entry, string Value, string? PreviousValue);

/// <summary>The repaired file.</summary>
public sealed record PdfAccessibilityRepairResult(ReadOnlyMemory<byte> Document);
