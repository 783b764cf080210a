/*
 * Validates PDF files against PDF/UA machine checks for a command-line batch. Run expands each
 * input into absolute PDF paths, taking files directly and searching folders recursively, then
 * deduplicates and sorts them. Each path goes through Check, which opens the document via Open and
 * calls the validator, turning expected failures into a result with an error instead of a report.
 * The collected results are printed once, as text or as indented JSON, both ending in counts from
 * Tally, and Run then returns the exit status.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using KillerPdf.Engine.Diagnostics;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Features;

// Checks each input document and reports the results with an exit status.
internal static class PdfUaBatch
{
    internal const string Usage = "Usage: KillerPDF.exe --pdfua <in.pdf|folder> [more...] [--json]";

    /// <summary>
    /// Exit codes are 2 for usage, a missing input or no PDFs found, 1 when any file is unreadable,
    /// 3 when some file did not pass, and 0 otherwise. <paramref name="password"/> opens the
    /// protected files the empty password does not.
    /// </summary>
    internal static int Run(IReadOnlyList<string> inputs, bool json, TextWriter con, string? password)
    {
        if (inputs.Count == 0)
        {
            con.WriteLine(Usage);
            return 2;
        }

        var paths = new List<string>();
        foreach (var source in inputs)
        {
            // Relative inputs resolve against the current directory, so reported paths are always
            // absolute.
            var fullPath = Path.GetFullPath(source);
            if (File.Exists(fullPath))
            {
                paths.Add(fullPath);
                continue;
            }
            // An input that is neither a file nor a folder stops the run with 2 before any file is
            // checked.
            if (!Directory.Exists(fullPath))
            {
                con.WriteLine("Input not found: " + fullPath);
                return 2;
            }
            // Folders are searched in every subfolder and filtered by extension regardless of
            // case, so report.PDF is included; a file named directly is kept whatever its
            // extension.
            paths.AddRange(Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories)
                .Where(path => path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)));
        }
        // Paths that differ only in case count as one file.
        paths = paths.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToList();
        // Reached only when every input is a folder holding no PDFs.
        if (paths.Count == 0)
        {
            con.WriteLine("No PDF files were found.");
            return 2;
        }

        var results = new List<FileResult>(paths.Count);
        foreach (var path in paths)
        {
            // Files are checked one after another in the sorted order, which is also the output
            // order.
            results.Add(Check(path, password));
        }

        con.WriteLine(json ? ToJson(results) : ToText(results));

        // A machine check can identify a deliberate accessibility defect. A file that
        // could not be read or checked is distinguishable as an execution problem.
        if (results.Any(result => result.Report is null))
        {
            // An unreadable file gives 1 even when other files failed, so 1 outranks 3.
            return 1;
        }
        // Every report is non-null here; any verdict other than PassedMachineChecks gives 3.
        return results.All(result => result.Report!.Verdict == PdfUaVerdict.PassedMachineChecks) ? 0 : 3;
    }

    private static FileResult Check(string path, string? password)
    {
        try
        {
            // The whole file is read into memory before parsing.
            var document = Open(File.ReadAllBytes(path), password);
            // An encrypted file that the empty password cannot open, given no password, is
            // reported without being validated.
            if (!document.IsDecrypted)
            {
                return new FileResult(path, null, "The document needs a password to open.");
            }
            return new FileResult(path, PdfUaValidator.Validate(document), null);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or NotSupportedException or ArgumentException or
            FormatException or IOException or UnauthorizedAccessException or InvalidDataException or OverflowException)
        {
            // Only the listed exception types become an unreadable result; any other exception
            // leaves Check and Run.
            return new FileResult(path, null, exception.Message);
        }
    }

    /// <summary>
    /// If the first open finds encryption, it retries with an empty password. When that retry
    /// throws anything but OutOfMemoryException, the given password unlocks the first document
    /// (a wrong one throws UnauthorizedAccessException); without one it stays encrypted.
    /// </summary>
    private static PdfDocument Open(byte[] source, string? password)
    {
        var document = PdfDocument.OpenWithCompatibilityRecovery(source);
        if (!document.IsEncrypted)
        {
            return document;
        }
        try
        {
            // A successful empty-password open returns this second document and the first is
            // discarded.
            return PdfDocument.OpenWithCompatibilityRecovery(source, string.Empty);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Authenticate acts on the first document; if it throws one of the types Check filters
            // for, the file is recorded as unreadable.
            if (password is not null) document.Authenticate(password);
            return document;
        }
    }

    /// <summary>
    /// Any verdict other than Failed or Incomplete is written as passedMachineChecks.
    /// </summary>
    private static string VerdictName(PdfUaVerdict verdict) => verdict switch
    {
        PdfUaVerdict.Failed => "failed",
        PdfUaVerdict.Incomplete => "incomplete",
        _ => "passedMachineChecks",
    };

    private static string ToText(IReadOnlyList<FileResult> results)
    {
        var text = new StringBuilder();
        foreach (var result in results)
        {
            text.Append("== ").AppendLine(result.Path);
            if (result.Report is null)
            {
                text.Append("Could not check the document: ").AppendLine(result.Error);
            }
            else
            {
                text.Append(result.Report.ToText());
            }
            text.AppendLine();
        }

        // The summary counts come from Tally, the same as the JSON summary.
        var (failed, incomplete, passed, unreadable) = Tally(results);
        text.Append("Checked ").Append(results.Count).Append(results.Count == 1 ? " file: " : " files: ")
            .Append(failed).Append(" failed, ").Append(incomplete).Append(" incomplete, ").Append(passed)
            .Append(" passed machine checks, ").Append(unreadable).Append(" could not be read.");
        return text.ToString();
    }

    private static string ToJson(IReadOnlyList<FileResult> results)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", 1);
            // With no readable file the field falls back to PDF/UA-1; two or more distinct
            // standard strings give mixed.
            var standards = results.Where(result => result.Report is not null)
                .Select(result => result.Report!.Standard).Distinct(StringComparer.Ordinal).ToArray();
            writer.WriteString("standard", standards.Length switch { 0 => "PDF/UA-1", 1 => standards[0], _ => "mixed" });
            writer.WriteStartArray("files");
            foreach (var result in results)
            {
                writer.WriteStartObject();
                writer.WriteString("path", result.Path);
                if (result.Report is null)
                {
                    writer.WriteString("verdict", "unreadable");
                    writer.WriteString("error", result.Error);
                }
                else
                {
                    writer.WriteString("verdict", VerdictName(result.Report.Verdict));
                    writer.WriteStartArray("failedConditions");
                    // A condition reported by several failures appears once, and ordinal sorting
                    // gives the entries a fixed order.
                    foreach (var failure in result.Report.Failures.Select(failure => failure.Condition)
                                 .Distinct(StringComparer.Ordinal)
                                 .Order(StringComparer.Ordinal))
                    {
                        writer.WriteStringValue(failure);
                    }
                    writer.WriteEndArray();
                    writer.WritePropertyName("report");
                    // With validation on, the writer throws if the report text is not one valid
                    // JSON value.
                    writer.WriteRawValue(result.Report.ToJson(), skipInputValidation: false);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            var (failed, incomplete, passed, unreadable) = Tally(results);
            writer.WriteStartObject("summary");
            writer.WriteNumber("files", results.Count);
            writer.WriteNumber("failed", failed);
            writer.WriteNumber("incomplete", incomplete);
            writer.WriteNumber("passedMachineChecks", passed);
            writer.WriteNumber("unreadable", unreadable);
            writer.WriteEndObject();

            writer.WriteEndObject();
        }
        // The stream is read only after the writer's using block has disposed it, which flushes
        // the buffered output; reading earlier could return incomplete JSON.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static (int Failed, int Incomplete, int Passed, int Unreadable) Tally(
        IReadOnlyList<FileResult> results)
    {
        // A null report fails every null-conditional comparison, so an unreadable file counts only
        // in the last item.
        return (
            results.Count(result => result.Report?.Verdict == PdfUaVerdict.Failed),
            results.Count(result => result.Report?.Verdict == PdfUaVerdict.Incomplete),
            results.Count(result => result.Report?.Verdict == PdfUaVerdict.PassedMachineChecks),
            results.Count(result => result.Report is null));
    }

    /// <summary>
    /// Check sets exactly one of Report and Error, which ToText and ToJson rely on when they test
    /// Report for null.
    /// </summary>
    private sealed record FileResult(string Path, PdfUaReport? Report, string? Error);
}
