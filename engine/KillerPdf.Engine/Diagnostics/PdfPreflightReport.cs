using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using static KillerPdf.Engine.Diagnostics.SharpRead;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Diagnostics;

/// <summary>
/// One preflight fault. Code is a dotted code ("OutputIntent.Missing"); "Accessibility.&lt;code&gt;",
/// "Conformance.PdfUa1.&lt;condition&gt;", "Conformance.PdfA.&lt;code&gt;" and "Structural.&lt;code&gt;"
/// wrap the codes of the other checks. Arguments are the values the message is made of, numbers in
/// invariant culture: FontEmbedding.NotEmbedded (font), ImageResolution.BelowMinimum (horizontal
/// and vertical resolution, minimum), ColorUsage.InkCoverageAboveMaximum (coverage, maximum, in
/// percent), OptionalContent.LayerState (layer, visible, locked, print and export state),
/// Attachment.* (file name), Conformance.UnsupportedPdfA/UnsupportedPdfUa/PdfXValidationUnavailable
/// (the part or version declared), Conformance.PdfUa1.* (condition, message), Structural.* (byte
/// offset); detail codes carry the message alone.
/// </summary>
public sealed record PdfPreflightFinding(
    string Code,
    string Message,
    PdfDiagnosticSeverity Severity,
    int? PageIndex,
    int? ObjectNumber,
    IReadOnlyList<string> Arguments);

/// <summary>A preflight's outcome: it passes without Error findings and is complete when every check could run.</summary>
public sealed record PdfPreflightReport(string ProfileName, bool Passed, bool Complete, IReadOnlyList<PdfPreflightFinding> Findings)
{
    /// <exception cref="ArgumentNullException">A null argument.</exception>
    public static PdfPreflightReport Run(PdfDocument document, PdfPreflightProfile profile)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(profile);
        var run = new Preflight(document, profile);
        // A report passes when no finding is an Error, so warnings alone never fail it. Complete
        // is tracked on its own, so a report can pass while being incomplete.
        return new(profile.Name, !run.Findings.Any(finding => finding.Severity == PdfDiagnosticSeverity.Error), run.Complete, run.Findings);
    }

    private sealed class Preflight
    {
        private const string Conformance = "Conformance.";
        private readonly PdfDocument _document;
        private readonly PdfPreflightProfile _profile;

        internal List<PdfPreflightFinding> Findings { get; } = [];

        internal bool Complete { get; private set; } = true;

        internal Preflight(PdfDocument document, PdfPreflightProfile profile)
        {
            (_document, _profile) = (document, profile);
            // Without readable content no check runs, and the one finding added is only a Warning.
            // Such a report therefore passes but is marked incomplete.
            if (!document.CanReadPageContent)
            {
                Add("DocumentChecksUnavailable", "The document is encrypted and no password has opened it.", PdfDiagnosticSeverity.Warning);
                Complete = false;
                return;
            }
            var sharp = document.Sharp;
            // The list is indexed like the pages. An unreadable page holds null, so later checks
            // skip it instead of shifting the indexes.
            var facts = new List<PageFacts?>();
            for (int page = 0; page < sharp.Pages.Count; page++)
            {
                try
                {
                    facts.Add(ContentWalk.Read(sharp.Pages[page]));
                }
                catch (Exception error) when (error is FormatException or InvalidDataException)
                {
                    facts.Add(null);
                    Complete = false;
                    // An unreadable page is an Error in every profile, Attachments included. Only
                    // the code's prefix depends on the profile.
                    Add(profile == PdfPreflightProfile.PrintProduction ? "ImageResolution.PageUnreadable" : "FontEmbedding.Invalid",
                        $"The content of page {page + 1} cannot be read: {error.Message}", PdfDiagnosticSeverity.Error, page, ObjectNumber(sharp.Pages[page]));
                }
            }
            // Profiles are compared by reference. The constructor is private, so only the three
            // static instances exist, and anything other than General or Attachments runs the
            // print checks.
            if (profile == PdfPreflightProfile.General)
            {
                Structure();
                PageBoxes();
                Fonts(facts, string.Empty, PdfDiagnosticSeverity.Warning);
                Metadata();
                Conformances(facts);
                Accessibility();
            }
            else if (profile == PdfPreflightProfile.Attachments)
                Attachments();
            else
            {
                PageBoxes();
                Fonts(facts, string.Empty, PdfDiagnosticSeverity.Error);
                OutputIntents(string.Empty);
                Print(facts);
                Layers();
                PrintConformance();
            }
        }

        private void Add(string code, string message, PdfDiagnosticSeverity severity, int? page = null, int? number = null, params string[] arguments)
            => Findings.Add(new(code, message, severity, page, number, arguments));

        /// <summary>
        /// This prints at most two decimals, always with a dot: 2.5 gives "2.5" and 299.999 gives
        /// "300".
        /// </summary>
        private static string Invariant(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>The file's header, end marker and newest cross-reference table, from its bytes.</summary>
        private void Structure()
        {
            byte[] source = _document.Source;
            void Fault(PdfDiagnosticCode code, long offset, string message)
                => Add("Structural." + code, message, PdfDiagnosticSeverity.Warning, arguments: offset.ToString(CultureInfo.InvariantCulture));
            // The header may sit anywhere in the first 1024 bytes. Math.Min keeps shorter files in
            // range.
            if (source.AsSpan(0, Math.Min(1024, source.Length)).IndexOf("%PDF-"u8) < 0)
                Fault(PdfDiagnosticCode.HeaderMissing, 0, "The file does not start with a %PDF- header.");
            // The marker is sought in the last 1024 bytes. Math.Max keeps files under 1024 bytes
            // from taking a negative start.
            if (source.AsSpan(Math.Max(0, source.Length - 1024)).IndexOf("%%EOF"u8) < 0)
                Fault(PdfDiagnosticCode.EndOfFileMissing, source.Length, "The file does not end with %%EOF.");
            long start = _document.CrossReferences.StartXref;
            if (start < 0)
            {
                // The offset given is the last "startxref" keyword. When there is none,
                // LastIndexOf returns -1 and Math.Max turns it into 0.
                Fault(PdfDiagnosticCode.CrossReferenceOffsetInvalid, Math.Max(0, source.AsSpan().LastIndexOf("startxref"u8)), "The startxref offset names no cross-reference section.");
                return;
            }
            // Only a classic "xref" table can be checked against the bytes. A cross-reference
            // stream is left alone.
            if (_document.CrossReferences.IsStream) return;
            // "xref", then subsections of "first count" with 20-byte entries "offset generation n|f".
            var text = Encoding.Latin1.GetString(source, (int)start, (int)Math.Min(source.Length - start, 20_000_000));
            // Splitting on both CR and LF and dropping empties lets CRLF, CR and LF endings each
            // give one line. The first line is the "xref" keyword.
            var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            // number is the object number of the next entry. reported caps the offset findings at
            // 20, but the walk goes on so the numbering stays right.
            int number = 0, reported = 0;
            foreach (string line in lines.Skip(1))
            {
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A subsection header restarts the numbering: after "12 2" the next two entries
                // are objects 12 and 13.
                if (parts is [var first, var count] && int.TryParse(first, out int firstNumber) && int.TryParse(count, out _)) number = firstNumber;
                else if (parts is [var offsetText, var generationText, "n"] && long.TryParse(offsetText, out long offset) && int.TryParse(generationText, out int generation))
                {
                    // For example, object 5 with generation 0 must start with "5 0 obj".
                    string header = number + " " + generation + " obj";
                    // At most 64 bytes are read. Line breaks become spaces and leading blanks are
                    // dropped, so "\n5 0 obj" still matches. An offset past the end is reported
                    // without reading.
                    if (reported < 20 && (offset >= source.Length || !Encoding.Latin1.GetString(source, (int)offset, (int)Math.Min(64, source.Length - offset))
                            .Replace('\r', ' ').Replace('\n', ' ').TrimStart().StartsWith(header, StringComparison.Ordinal)))
                    {
                        reported++;
                        Fault(PdfDiagnosticCode.ObjectOffsetInvalid, offset, $"Object {number} is not at the offset its cross-reference entry gives.");
                    }
                    number++;
                }
                else if (parts is [_, _, "f"]) number++;
                else break;
            }
        }

        private void PageBoxes()
        {
            if (_document.Sharp.Pages.Count == 0)
            {
                Add("PageBoxes.InvalidPageTree", "The document has no pages.", PdfDiagnosticSeverity.Error);
                return;
            }
            foreach (var (page, number, media, boxes, problems) in PdfPrintProductionReport.Boxes(_document))
            {
                foreach (string problem in problems) Add("PageBoxes.InvalidBox", problem, PdfDiagnosticSeverity.Error, page, number);
                foreach (var (name, box) in boxes)
                    if (box.Left < media.Left - 0.01 || box.Bottom < media.Bottom - 0.01 || box.Right > media.Right + 0.01 || box.Top > media.Top + 0.01)
                        Add($"PageBoxes.{name[..^3]}OutsideMediaBox", $"The {name} reaches outside the MediaBox.", PdfDiagnosticSeverity.Warning, page, number);
            }
        }

        private void Fonts(List<PageFacts?> facts, string prefix, PdfDiagnosticSeverity severity)
        {
            // Fonts are keyed by name and object number. A font shared by many pages is reported
            // once, at the first page that uses it, while two objects with the same name are
            // reported separately.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int page = 0; page < facts.Count; page++)
                foreach (var (name, number) in facts[page]?.UnembeddedFonts ?? [])
                    if (seen.Add(name + "/" + number))
                        Add(prefix + "FontEmbedding.NotEmbedded", $"The font {name} is not embedded.", severity, page, number, name);
        }

        private void Metadata()
        {
            if (!_document.CrossReferences.TryGetTrailerValue(new PdfName("Info"u8), out var value)) value = null;
            var info = value is PdfIndirectReference reference ? _document.Resolve(reference) : value;
            // A missing or null /Info counts as an empty dictionary, so every key below is
            // reported as missing. Any other kind of object stops the check.
            if (info is not null and not Objects.PdfDictionary and not PdfNull)
            {
                Add("Metadata.Invalid", "The document information (/Info) is not a dictionary.", PdfDiagnosticSeverity.Warning);
                return;
            }
            foreach (var (key, severity) in new[] { ("Title", PdfDiagnosticSeverity.Warning), ("Author", PdfDiagnosticSeverity.Information),
                         ("Subject", PdfDiagnosticSeverity.Information), ("Keywords", PdfDiagnosticSeverity.Information) })
            {
                var entry = (info as Objects.PdfDictionary)?.Get(key);
                // A value that is not a string, or is blank, counts as missing. Only a missing
                // Title is a Warning.
                if ((entry is PdfIndirectReference inner ? _document.Resolve(inner) : entry) is not PdfString { } text || string.IsNullOrWhiteSpace(text.Text))
                    Add("Metadata.Missing" + key, $"The document information has no {key.ToLowerInvariant()}.", severity);
            }
        }

        /// <summary>The standards the XMP metadata claims: PDF/UA-1 and PDF/A-4 are checked, others named.</summary>
        private void Conformances(List<PageFacts?> facts)
        {
            var (packet, error) = SharpRead.Metadata(_document.Sharp);
            // Unreadable XMP stops both the PDF/A and the PDF/UA checks.
            if (error is not null)
            {
                Add(Conformance + "InvalidMetadata", error, PdfDiagnosticSeverity.Warning);
                return;
            }
            if (Xmp(packet, PdfASpace, "part") is { } part)
            {
                // Encryption is an Error for any declared PDF/A part, even the parts not otherwise
                // checked.
                if (_document.IsEncrypted) Add(Conformance + "PdfAEncrypted", "PDF/A does not allow encryption.", PdfDiagnosticSeverity.Error);
                if (part == "4")
                {
                    Fonts(facts, Conformance + "PdfA.", PdfDiagnosticSeverity.Error);
                    // Output intents are checked only when present, so PDF/A-4 never gets a
                    // Missing finding here.
                    if (Get(Catalog(_document.Sharp), "/OutputIntents") is not null) OutputIntents(Conformance + "PdfA.");
                }
                else
                {
                    // For example, part "2" with conformance "b" gives "2b".
                    string declared = part + (Xmp(packet, PdfASpace, "conformance") ?? string.Empty);
                    Add(Conformance + "UnsupportedPdfA", $"PDF/A-{declared} is declared but only PDF/A-4 is checked.", PdfDiagnosticSeverity.Information, arguments: declared);
                }
            }
            if (Xmp(packet, PdfUaSpace, "part") is { } ua)
            {
                if (ua != "1")
                {
                    Add(Conformance + "UnsupportedPdfUa", $"PDF/UA-{ua} is declared but only PDF/UA-1 is checked.", PdfDiagnosticSeverity.Information, arguments: ua);
                    return;
                }
                var report = PdfUaValidator.Validate(_document);
                // Failures are still added when the verdict is incomplete. The whole report is
                // then marked incomplete.
                if (report.Verdict == PdfUaVerdict.Incomplete) Complete = false;
                foreach (var failure in report.Failures)
                    Add(Conformance + "PdfUa1." + failure.Condition, failure.Message, PdfDiagnosticSeverity.Error, failure.PageIndex, failure.ObjectNumber,
                        failure.Condition, failure.Message);
            }
        }

        /// <summary>A document that declares itself tagged is held to the accessibility checks.</summary>
        private void Accessibility()
        {
            var catalog = Catalog(_document.Sharp);
            // Either /MarkInfo /Marked true or a structure tree root counts as tagged. An untagged
            // document gets no accessibility findings.
            if (Bool(Dict(catalog, "/MarkInfo"), "/Marked") != true && Get(catalog, "/StructTreeRoot") is null) return;
            // Every accessibility finding becomes a Warning here, whatever its original weight.
            foreach (var finding in PdfAccessibilityReport.Inspect(_document).Findings)
                Add("Accessibility." + finding.Code, finding.Message, PdfDiagnosticSeverity.Warning, finding.PageIndex, finding.ObjectNumber,
                    finding.Code == PdfAccessibilityFindingCode.InvalidStructureTree ? [finding.Message] : []);
        }

        private void OutputIntents(string prefix)
        {
            var intents = Get(Catalog(_document.Sharp), "/OutputIntents");
            if (intents is null)
            {
                Add(prefix + "OutputIntent.Missing", "The document declares no output intent.", PdfDiagnosticSeverity.Warning);
                return;
            }
            var read = PdfPrintProductionReport.ReadOutputIntents(_document.Sharp);
            // This differs from Missing: the /OutputIntents entry exists but yields nothing.
            if (read.Count == 0) Add(prefix + "OutputIntent.Empty", "The output intents list is empty.", PdfDiagnosticSeverity.Warning);
            foreach (var (intent, problem, number) in read)
            {
                // A null problem is taken to mean the intent was read. An unreadable intent is an
                // Error, while an empty profile is only a Warning.
                if (problem is not null) Add(prefix + "OutputIntent.Invalid", problem, PdfDiagnosticSeverity.Error, number: number);
                else if (intent!.Profile.Data.Length == 0)
                    Add(prefix + "OutputIntent.MissingProfile", "An output intent has no destination profile.", PdfDiagnosticSeverity.Warning, number: number);
            }
        }

        private void Print(List<PageFacts?> facts)
        {
            for (int page = 0; page < facts.Count; page++)
            {
                if (facts[page] is not { } content) continue;
                int? number = ObjectNumber(_document.Sharp.Pages[page]);
                // The same image placed twice at the same size is reported once. Placed at another
                // size, it is judged again.
                foreach (var image in content.Images.DistinctBy(image => (image.ObjectNumber, image.PointWidth, image.PointHeight)))
                {
                    // Without pixels or a placed size there is no resolution, and this also keeps
                    // the division below from dividing by zero.
                    if (image.PixelWidth <= 0 || image.PixelHeight <= 0 || image.PointWidth < 1e-6 || image.PointHeight < 1e-6)
                    {
                        Add("ImageResolution.Unknown", "The resolution of an image cannot be told from its placement.", PdfDiagnosticSeverity.Warning, page, image.ObjectNumber ?? number);
                        continue;
                    }
                    // For example, 1200 pixels placed across 288 points (4 inches) gives 1200 × 72
                    // / 288 = 300 ppi.
                    double horizontal = image.PixelWidth * 72 / image.PointWidth, vertical = image.PixelHeight * 72 / image.PointHeight;
                    // The weaker axis decides. An image at 300 × 120 ppi fails a 150 ppi minimum.
                    if (Math.Min(horizontal, vertical) < _profile.MinimumResolution)
                        Add("ImageResolution.BelowMinimum", $"An image is printed at {Invariant(horizontal)} × {Invariant(vertical)} ppi, below {Invariant(_profile.MinimumResolution)} ppi.",
                            PdfDiagnosticSeverity.Warning, page, image.ObjectNumber ?? number, Invariant(horizontal), Invariant(vertical), Invariant(_profile.MinimumResolution));
                }
                if (content.TransparentGraphicsState) Add("Transparency.GraphicsState", "A graphics state sets transparency.", PdfDiagnosticSeverity.Warning, page, number);
                if (content.SoftMaskImage) Add("Transparency.ImageSoftMask", "An image has a soft mask.", PdfDiagnosticSeverity.Warning, page, number);
                if (content.TransparencyGroup) Add("Transparency.Group", "The page or a form on it is a transparency group.", PdfDiagnosticSeverity.Warning, page, number);
                if (content.UsesDeviceRgb) Add("ColorUsage.DeviceRgb", "The page paints in DeviceRGB.", PdfDiagnosticSeverity.Warning, page, number);
                // The value is in percent of summed tints: full cyan, magenta, yellow and black
                // make 400, above the default 300.
                if (content.MaximumInk > _profile.MaximumInkCoverage)
                    Add("ColorUsage.InkCoverageAboveMaximum", $"Ink coverage reaches {Invariant(content.MaximumInk)}%, above {Invariant(_profile.MaximumInkCoverage)}%.",
                        PdfDiagnosticSeverity.Warning, page, number, Invariant(content.MaximumInk), Invariant(_profile.MaximumInkCoverage));
                if (content.Overprint) Add("ColorUsage.Overprint", "The page sets overprinting.", PdfDiagnosticSeverity.Information, page, number);
                if (content.SpotColorants.Count > 0)
                    Add("ColorUsage.SpotColor", "The page uses spot colours: " + string.Join(", ", content.SpotColorants) + ".", PdfDiagnosticSeverity.Information, page, number);
                foreach (string problem in content.InvalidColorProfiles) Add("ColorUsage.InvalidIccProfile", problem, PdfDiagnosticSeverity.Error, page, number);
            }
        }

        /// <summary>Layers that print or export otherwise than they show, or that start hidden.</summary>
        private void Layers()
        {
            var catalog = Catalog(_document.Sharp);
            // When optional content properties lack an /OCGs array, that is an Error and no layer
            // is listed.
            if (Dict(catalog, "/OCProperties") is { } properties && Get(properties, "/OCGs") is not PdfSharp.Pdf.PdfArray)
            {
                Add("OptionalContent.Invalid", "The optional content properties have no list of layers (/OCGs).", PdfDiagnosticSeverity.Error);
                return;
            }
            foreach (var group in PdfOptionalContentInfo.Read(_document).Groups)
            {
                // An unspecified print or export state counts as following the view. Only a layer
                // that starts visible with neither state off is skipped.
                if (group.IsInitiallyVisible && group.IsVisibleWhenPrinting != false && group.IsVisibleWhenExporting != false) continue;
                Add("OptionalContent.LayerState", $"The layer '{group.Name}' is hidden, or prints or exports otherwise than it shows.", PdfDiagnosticSeverity.Warning,
                    number: group.ObjectNumber, arguments: [group.Name, group.IsInitiallyVisible ? "true" : "false", group.IsLocked ? "true" : "false",
                        State(group.IsVisibleWhenPrinting), State(group.IsVisibleWhenExporting)]);
            }

            static string State(bool? value) => value switch { true => "on", false => "off", _ => "unspecified" };
        }

        private void PrintConformance()
        {
            var (packet, _) = SharpRead.Metadata(_document.Sharp);
            // XMP is read first. /Info is consulted only when XMP declares no version, and a
            // metadata read error is ignored here.
            string? version = Xmp(packet, "http://www.npes.org/pdfx/ns/id/", "GTS_PDFXVersion");
            if (version is null && _document.CrossReferences.TryGetTrailerValue(new PdfName("Info"u8), out var value)
                && (value is PdfIndirectReference reference ? _document.Resolve(reference) : value) is Objects.PdfDictionary info
                && info.Get("GTS_PDFXVersion") is PdfString declared)
                version = declared.Text;
            if (version is null) return;
            if (_document.IsEncrypted) Add(Conformance + "PdfXEncrypted", "PDF/X does not allow encryption.", PdfDiagnosticSeverity.Error);
            // A declared PDF/X version is only noted. Only encryption makes it an Error.
            Add(Conformance + "PdfXValidationUnavailable", $"{version} is declared; its own rules are not validated here.", PdfDiagnosticSeverity.Information, arguments: version);
        }

        private void Attachments()
        {
            var sharp = _document.Sharp;
            // Name tree arrays alternate key and value, so the value's object number is at Index +
            // 1. Annotation attachments carry an empty key.
            var files = NameTree(Dict(Dict(Catalog(sharp), "/Names"), "/EmbeddedFiles"))
                .Select(item => (Specification: (PdfSharp.Pdf.PdfItem?)item.Value, Page: (int?)null, Number: ObjectNumber(item.Holder.Elements[item.Index + 1]), item.Key))
                .Concat(Annotations(sharp).Where(item => Name(item.Annotation, "/Subtype") == "FileAttachment")
                    .Select(item => (Specification: Get(item.Annotation, "/FS"), Page: (int?)item.Page, Number: ObjectNumber(item.Entry), Key: (string)"")));
            foreach (var (item, page, number, key) in files)
            {
                if (item is not SharpDictionary specification)
                {
                    Add("Attachment.Invalid", "An attachment's file specification is not a dictionary.", PdfDiagnosticSeverity.Error, page, number);
                    continue;
                }
                // /UF is preferred, then /F, then the name tree key. An annotation with neither
                // name ends up blank and is reported as an unsafe name.
                string name = Text(specification, "/UF") ?? Text(specification, "/F") ?? key;
                var stream = Dict(Dict(specification, "/EF"), "/UF") ?? Dict(Dict(specification, "/EF"), "/F");
                if (stream is null)
                {
                    Add("Attachment.Invalid", $"The attachment '{name}' has no embedded file.", PdfDiagnosticSeverity.Error, page, number);
                    continue;
                }
                // This rejects path separators, "..", control characters, a colon, and blank
                // names.
                if (name.Contains('/') || name.Contains('\\') || name.Contains("..") || name.Any(char.IsControl) || name.Contains(':') || name.Trim().Length == 0)
                    Add("Attachment.UnsafeFileName", $"The attachment name '{name}' could write outside the folder it is saved to.", PdfDiagnosticSeverity.Error, page, number, name);
                // Trailing dots and spaces are trimmed and case is ignored, so "Run.EXE." counts
                // as "exe".
                if (ExecutableExtensions.Contains(Path.GetExtension(name.TrimEnd('.', ' ')).TrimStart('.').ToLowerInvariant()))
                    Add("Attachment.ExecutableFileName", $"The attachment '{name}' is named as a program.", PdfDiagnosticSeverity.Error, page, number, name);
                // An attachment under its own Crypt filter cannot be decoded, so its content
                // checks are skipped.
                if (Items(Get(stream, "/Filter")).Any(filter => Name(filter) == "Crypt"))
                {
                    Add("Attachment.EncryptedContent", $"The attachment '{name}' is encrypted on its own.", PdfDiagnosticSeverity.Warning, page, number, name);
                    continue;
                }
                if (Data(stream) is not { } data)
                {
                    Add("Attachment.Invalid", $"The attachment '{name}' cannot be decoded.", PdfDiagnosticSeverity.Error, page, number);
                    continue;
                }
                // Each pattern matches only at the start of the data. Data shorter than a
                // signature never matches it.
                if (data is [(byte)'M', (byte)'Z', ..] or [0x7F, (byte)'E', (byte)'L', (byte)'F', ..] or [(byte)'#', (byte)'!', ..]
                    or [0xCF, 0xFA, 0xED, 0xFE, ..] or [0xCE, 0xFA, 0xED, 0xFE, ..] or [0xCA, 0xFE, 0xBA, 0xBE, ..])
                    Add("Attachment.ExecutableContent", $"The attachment '{name}' holds a program.", PdfDiagnosticSeverity.Error, page, number, name);
                // A zip entry with its encryption flag, or a PDF with an encryption dictionary, keeps its content from a check.
                if (data is [(byte)'P', (byte)'K', 3, 4, _, _, var flags, ..] && (flags & 1) != 0
                    || data.AsSpan().StartsWith("%PDF-"u8) && data.AsSpan().IndexOf("/Encrypt"u8) >= 0)
                    Add("Attachment.EncryptedContent", $"The attachment '{name}' is encrypted.", PdfDiagnosticSeverity.Warning, page, number, name);
                var parameters = Dict(stream, "/Params");
                // With no /Size the size check is skipped. The size is truncated to a whole number
                // before comparing.
                if (Number(parameters, "/Size") is double size && (long)size != data.Length)
                    Add("Attachment.SizeMismatch", $"The attachment '{name}' is {data.Length} bytes, not the {size} its parameters give.", PdfDiagnosticSeverity.Error, page, number, name);
                // Each character of the string stands for one byte of the stored MD5 digest, which
                // is compared with the digest of the decoded data. With no /CheckSum the check is
                // skipped.
                if (Get(parameters, "/CheckSum") is PdfSharp.Pdf.PdfString checksum
                    && !Encoding.Latin1.GetBytes(checksum.Value).AsSpan().SequenceEqual(MD5.HashData(data)))
                    Add("Attachment.ChecksumMismatch", $"The attachment '{name}' does not match its checksum.", PdfDiagnosticSeverity.Error, page, number, name);
            }
        }

        /// <summary>
        /// Entries are lower-case and have no leading dot, matching how extensions are normalised
        /// above.
        /// </summary>
        private static readonly HashSet<string> ExecutableExtensions =
            ["exe", "com", "bat", "cmd", "scr", "pif", "msi", "msp", "cpl", "dll", "js", "jse", "vbs", "vbe", "wsf", "wsh", "ps1", "hta", "lnk", "reg", "jar", "sh", "app", "apk"];
    }
}

/// <summary>The built-in preflight profiles: General (file structure, page boxes, fonts, document
/// information, declared conformance, tagging), Attachments (embedded files) and PrintProduction
/// (page boxes, fonts, output intents, image resolution, transparency, colour, layers, PDF/X).</summary>
public sealed class PdfPreflightProfile
{
    /// <summary>
    /// Only PrintProduction runs the image and ink checks, so only its thresholds take effect.
    /// </summary>
    private PdfPreflightProfile(string name, double minimumResolution, double maximumInkCoverage)
        => (Name, MinimumResolution, MaximumInkCoverage) = (name, minimumResolution, maximumInkCoverage);

    public static PdfPreflightProfile General { get; } = new("General", 0, 0);

    public static PdfPreflightProfile Attachments { get; } = new("Attachments", 0, 0);

    /// <summary>
    /// Images need at least 150 ppi, and the summed ink may reach at most 300 percent.
    /// </summary>
    public static PdfPreflightProfile PrintProduction { get; } = new("Print production", 150, 300);

    public string Name { get; }

    /// <summary>Pixels per inch an image must reach as printed.</summary>
    internal double MinimumResolution { get; }

    /// <summary>The highest sum of ink tints allowed, in percent.</summary>
    internal double MaximumInkCoverage { get; }
}
