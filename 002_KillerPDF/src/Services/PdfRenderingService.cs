using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using KillerPdf.Engine;
using DrawingImageFormat = System.Drawing.Imaging.ImageFormat;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingRectangle = System.Drawing.Rectangle;

namespace KillerPDF.Services;

internal readonly record struct PdfRenderedPage(
    int Width,
    int Height,
    byte[] Pixels,
    PdfRenderBackend Backend = PdfRenderBackend.Unknown,
    string? EngineFailure = null)
{
    internal IReadOnlyList<PdfRenderDiagnostic> RenderDiagnostics { get; init; } =
        Array.Empty<PdfRenderDiagnostic>();

    internal string? DisplayFallbackOperation { get; init; }

    internal void RequireComplete(int pageIndex)
        => PdfRenderCompleteness.RequireComplete(pageIndex, RenderDiagnostics);
}

internal static class PdfPrintSource
{
    internal static PdfEngineIntegration.FormEdits Snapshot(
        PdfEngineIntegration.FormEdits edits)
    {
        ArgumentNullException.ThrowIfNull(edits);

        // The caller owns mutable dictionaries; the snapshot must not retain
        // those references.
        return new PdfEngineIntegration.FormEdits(
            new Dictionary<string, string>(edits.TextValues),
            new Dictionary<string, string>(edits.ChoiceValues),
            edits.MultiChoiceValues.ToDictionary(
                item => item.Key,
                item => (IReadOnlyList<string>)Array.AsReadOnly(item.Value.ToArray())),
            new Dictionary<string, bool>(edits.CheckBoxValues),
            new Dictionary<string, string>(edits.RadioValues),
            new Dictionary<string, double>(edits.TextFontSizes),
            new Dictionary<string, FormTextStyle>(edits.TextStyles ?? new()));
    }

    internal static bool HasValues(
        PdfEngineIntegration.FormEdits edits)
    {
        return edits.TextValues.Count > 0 || edits.ChoiceValues.Count > 0
            || edits.MultiChoiceValues.Count > 0 || edits.CheckBoxValues.Count > 0
            || edits.RadioValues.Count > 0 || edits.TextFontSizes.Count > 0
            || (edits.TextStyles is { Count: > 0 });
    }

    internal static void Create(
        string sourcePath,
        string printPath,
        PdfEngineIntegration.FormEdits edits)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(printPath);
        ArgumentNullException.ThrowIfNull(edits);
        // Paths are compared after full-path resolution and ignoring case, so a relative path or a
        // different casing of the source still counts as the same file. Otherwise the form values
        // would be written into the original.
        if (string.Equals(
            Path.GetFullPath(sourcePath), Path.GetFullPath(printPath),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Printing requires a separate PDF copy.", nameof(printPath));
        }

        // Overwrite is allowed, so any existing file at printPath is replaced before the form
        // values are applied.
        File.Copy(sourcePath, printPath, true);
        PdfEngineIntegration.ApplyFormValues(printPath, edits);
    }
}
