/*
 * Works out every file a PDF macro run will write and names the extra files for structured-data
 * exports. Plan and Expand both use ExportPath, so the names checked before a run match the files
 * produced after it.
 */
using KillerPdf.Engine.Documents;
using System.IO;

namespace KillerPDF.Services;

internal static class PdfMacroExportFiles
{
    internal static string[] Plan(
        PdfMacro macro,
        IEnumerable<string> pdfPaths,
        IEnumerable<string>? protectedSources = null)
    {
        PdfStructuredExportFormat[] formats = macro.Steps
            .Where(step => step.Operation == PdfMacroOperation.ExportStructuredData)
            .Select(PdfStructuredExportMacro.ReadFormat)
            .ToArray();
        // For each input, the list holds its full path and then one export path per
        // ExportStructuredData step, in step order.
        string[] paths = pdfPaths.SelectMany(path => new[] { Path.GetFullPath(path) }
            .Concat(formats.Select((format, index) => ExportPath(
                path,
                format,
                index,
                formats.Length)))).ToArray();
        HashSet<string> sources = (protectedSources ?? Array.Empty<string>())
            .Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Paths are compared without regard to case, so two inputs or exports that differ only in
        // letter case also count as a collision.
        if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length ||
            paths.Any(sources.Contains))
        {
            throw new ArgumentException(
                "Macro output filenames must be unique and cannot replace a source file.");
        }

        return paths;
    }

    internal static IReadOnlyList<PdfMacroOutput> Expand(PdfMacroOutput pdf)
    {
        // A failed output has no exports to add, and it may have no filename, so it is returned as
        // it is.
        if (!pdf.Succeeded)
        {
            return [pdf];
        }

        string name = pdf.OutputFileName ?? throw new InvalidOperationException(
            "A macro output filename is required.");
        return [
            pdf,
            .. pdf.Exports.Select((export, index) => new PdfMacroOutput(
                export.Data,
                Path.GetFileName(ExportPath(name, export.Format, index, pdf.Exports.Count)),
                RecordIndex: pdf.RecordIndex))
        ];
    }

    private static string ExportPath(
        string pdf,
        PdfStructuredExportFormat format,
        int index,
        int count)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(pdf))!;
        string stem = Path.GetFileNameWithoutExtension(pdf);
        // The export sits beside the PDF and keeps its stem. A numbered suffix is added only when
        // there are several formats: "a.pdf" with two formats gives "a-export-1" and "a-export-2",
        // while one format gives just "a" plus that format's extension.
        return Path.Combine(
            directory,
            stem + (count > 1 ? "-export-" + (index + 1) : "") +
                PdfStructuredExportMacro.Extension(format));
    }
}
