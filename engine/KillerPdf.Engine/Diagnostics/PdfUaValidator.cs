using System.Globalization;
using System.Text;
using System.Text.Json;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using static KillerPdf.Engine.Diagnostics.SharpRead;

namespace KillerPdf.Engine.Diagnostics;

public enum PdfUaVerdict
{
    PassedMachineChecks,
    Failed,
    Incomplete,
}

/// <summary>One failed PDF/UA condition, named by its clause of ISO 14289-1, and where it failed.</summary>
public sealed record PdfUaFailure(string Condition, string Message, int? PageIndex = null, int? ObjectNumber = null);

/// <summary>
/// The outcome of the machine-checkable PDF/UA conditions. Failed when any condition fails;
/// Incomplete when none failed but some could not be checked (Unchecked names them).
/// </summary>
public sealed record PdfUaReport(string Standard, PdfUaVerdict Verdict, IReadOnlyList<PdfUaFailure> Failures, IReadOnlyList<string> Unchecked)
{
    /// <summary>The verdict and one line per failure; ends with a line break.</summary>
    public string ToText()
    {
        var text = new StringBuilder();
        // The text verdict words differ from the ones ToJson writes, such as "passedMachineChecks"
        // there.
        text.Append(Standard).Append(": ").AppendLine(Verdict switch
        {
            PdfUaVerdict.Failed => "failed",
            PdfUaVerdict.Incomplete => "incomplete",
            _ => "passed machine checks",
        });
        foreach (var failure in Failures)
        {
            text.Append("  ").Append(failure.Condition).Append(": ").Append(failure.Message);
            // PageIndex counts from 0 and is shown from 1, so index 0 prints "(page 1)".
            if (failure.PageIndex is int page) text.Append(" (page ").Append((page + 1).ToString(CultureInfo.InvariantCulture)).Append(')');
            if (failure.ObjectNumber is int number) text.Append(" (object ").Append(number.ToString(CultureInfo.InvariantCulture)).Append(')');
            text.AppendLine();
        }
        foreach (var condition in Unchecked) text.Append("  ").Append(condition).AppendLine(": could not be checked");
        return text.ToString();
    }

    /// <summary>The report as one JSON object: standard, verdict, failures (condition, message,
    /// page from 1, object) and unchecked conditions.</summary>
    public string ToJson()
    {
        var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output))
        {
            writer.WriteStartObject();
            writer.WriteString("standard", Standard);
            writer.WriteString("verdict", Verdict switch
            {
                PdfUaVerdict.Failed => "failed",
                PdfUaVerdict.Incomplete => "incomplete",
                _ => "passedMachineChecks",
            });
            writer.WriteStartArray("failures");
            foreach (var failure in Failures)
            {
                writer.WriteStartObject();
                writer.WriteString("condition", failure.Condition);
                writer.WriteString("message", failure.Message);
                // Pages are written from 1 here too, matching the text form.
                if (failure.PageIndex is int page) writer.WriteNumber("page", page + 1);
                if (failure.ObjectNumber is int number) writer.WriteNumber("object", number);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartArray("unchecked");
            foreach (var condition in Unchecked) writer.WriteStringValue(condition);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer is disposed before the buffer is read because disposing flushes it. Reading
        // earlier could return an empty or partial object.
        return Encoding.UTF8.GetString(output.ToArray());
    }
}

/// <summary>
/// Checks the PDF/UA-1 (ISO 14289-1) conditions a machine can decide: identification, tagging,
/// title, language, alternate text, annotations, form fields, fonts and encryption.
/// </summary>
public static class PdfUaValidator
{
    public const string Standard = "PDF/UA-1";

    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static PdfUaReport Validate(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var sharp = document.Sharp;
        var catalog = Catalog(sharp);
        int? catalogNumber = ObjectNumber(catalog);
        var structure = TaggedStructure.Read(sharp);
        var failures = new List<PdfUaFailure>();
        var unchecked_ = new List<string>();
        void Fail(string condition, string message, int? page = null, int? number = null) => failures.Add(new(condition, message, page, number));

        var (metadata, metadataError) = Metadata(sharp);
        // Metadata that cannot be read leaves identification unchecked rather than failed. The
        // title check below is skipped in that case too.
        if (metadataError is not null) unchecked_.Add("5-Identification");
        else if (Xmp(metadata, PdfUaSpace, "part") != "1")
            Fail("5-Identification", "The XMP metadata does not identify the file as PDF/UA-1 (pdfuaid:part).", number: catalogNumber);
        if (metadataError is null && string.IsNullOrWhiteSpace(Xmp(metadata, DublinCoreSpace, "title")))
            Fail("7.1-Title", "The XMP metadata has no document title (dc:title).", number: catalogNumber);
        // A missing /ViewerPreferences or /DisplayDocTitle reads as null and fails, just as false
        // does.
        if (Bool(Dict(catalog, "/ViewerPreferences"), "/DisplayDocTitle") != true)
            Fail("7.1-DisplayDocTitle", "The viewer preferences do not show the document title (/DisplayDocTitle).", number: catalogNumber);

        if (!structure.Marked) Fail("7.1-MarkInfo", "The document does not declare itself tagged (/MarkInfo /Marked).", number: catalogNumber);
        if (structure.Suspects) Fail("7.1-Suspects", "The document declares its tags suspect (/MarkInfo /Suspects).", number: catalogNumber);
        // A structure problem is reported only when a root exists, and it is reported against the
        // root's object number.
        if (structure.Root is null) Fail("7.1-StructTreeRoot", "The document has no structure tree.", number: catalogNumber);
        else if (structure.Problem is { } problem) Fail("7.1-StructureTree", problem, number: ObjectNumber(structure.Root));

        if (string.IsNullOrWhiteSpace(structure.Language))
            Fail("7.2-Language", "The document does not declare its language (/Lang).", number: catalogNumber);
        else if (!TaggedStructure.IsLanguageTag(structure.Language))
            Fail("7.2-Language", $"The document language '{structure.Language}' is not a language tag.", number: catalogNumber);

        foreach (var figure in structure.Elements.Where(element => element.Role == "Figure" && !element.HasAlternate))
            Fail("7.3-FigureAlternateText", "A figure has no alternate text (/Alt).", figure.PageIndex, figure.ObjectNumber);

        // Keys join the font name and its object number. A font object used on many pages is
        // reported once, but two objects that share a name are each reported.
        var fonts = new HashSet<string>(StringComparer.Ordinal);
        for (int page = 0; page < sharp.Pages.Count; page++)
        {
            var pageObject = sharp.Pages[page];
            try
            {
                // A page whose content cannot be read marks both content conditions unchecked
                // instead of failing them. The remaining pages are still walked, and the tab-order
                // check below still runs for this page.
                var facts = ContentWalk.Read(pageObject);
                if (facts.HasUntaggedContent)
                    Fail("7.1-TaggedContent", "Content on the page is neither tagged nor marked as an artifact.", page, ObjectNumber(pageObject));
                foreach (var (name, number) in facts.UnembeddedFonts)
                    if (fonts.Add(name + "/" + number))
                        Fail("7.21.4.1-FontEmbedding", $"The font {name} is not embedded.", page, number);
            }
            catch (Exception error) when (error is FormatException or InvalidDataException)
            {
                // The guard adds the two names once, however many pages fail to read.
                if (!unchecked_.Contains("7.1-TaggedContent")) unchecked_.AddRange(["7.1-TaggedContent", "7.21.4.1-FontEmbedding"]);
            }
            // Tab order is required only when /Annots holds at least one entry. A missing /Tabs
            // fails like any other value that is not S.
            if (Array(pageObject, "/Annots") is { Elements.Count: > 0 } && Name(pageObject, "/Tabs") != "S")
                Fail("7.18.3-TabOrder", "The page has annotations but its tab order does not follow the structure (/Tabs /S).", page, ObjectNumber(pageObject));
        }

        var annotations = Annotations(sharp);
        foreach (var (annotation, page, _, entry) in annotations)
            if (Name(annotation, "/Subtype") == "Link" && string.IsNullOrWhiteSpace(Text(annotation, "/Contents")))
                Fail("7.18.5-LinkDescription", "A link has no description (/Contents).", page, ObjectNumber(entry));
        foreach (var (field, name) in Fields(sharp))
            if (string.IsNullOrWhiteSpace(Text(field, "/TU")))
            {
                // The page comes from the field's first widget that is found among the page
                // annotations. When none is found, the default tuple has a null annotation and the
                // failure carries no page.
                var widget = Widgets(field).Select(widget => annotations.FirstOrDefault(item => ReferenceEquals(item.Annotation, widget)))
                    .FirstOrDefault(item => item.Annotation is not null);
                Fail("7.18.4-FieldDescription", $"The form field '{name}' has no description (/TU).",
                    widget.Annotation is null ? null : widget.Page, ObjectNumber(field));
            }

        // Assistive technology may read an encrypted file only when /P grants extraction for accessibility (bit 10).
        if (document.CrossReferences.TryGetTrailerValue(new PdfName("Encrypt"u8), out var encrypt)
            && (encrypt is PdfIndirectReference reference ? document.Resolve(reference) : encrypt) is Objects.PdfDictionary encryption
            && encryption.Get("P") is PdfInteger flags && (flags.Value & (1 << 9)) == 0)
            Fail("7.16-Encryption", "The encryption withholds content extraction for accessibility (/P bit 10).");

        // Failures outrank unchecked conditions: a single failure gives Failed even when other
        // conditions could not be checked.
        var verdict = failures.Count > 0 ? PdfUaVerdict.Failed : unchecked_.Count > 0 ? PdfUaVerdict.Incomplete : PdfUaVerdict.PassedMachineChecks;
        return new PdfUaReport(Standard, verdict, failures, unchecked_);
    }
}
