/*
 * Runs a page edit on a working PDF while keeping redaction marks attached to the content. The
 * marks are written into the file first, the caller's edit then changes that file in place, and
 * the marks are read back from the edited bytes so they reflect any page changes the edit made.
 * The returned snapshot holds the re-read marks and the input's FoundText.
 */
namespace KillerPDF.Services;

using System;
using System.Linq;
using System.Windows;
using KillerPDF.Controls;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;

static class RedactionPageEdit
{
    public static RedactionMarkSnapshot Apply(
        string workingPath, RedactionMarkSnapshot marks, Action<string> edit)
    {
        // Fill colours go from WPF 0–255 bytes to 0–1 fractions, and a null fill stays null.
        PdfEngineIntegration.WriteRedactionMarks(workingPath, marks.Marks.Select(mark =>
                new PdfEngineIntegration.RedactionMarkData(
                    mark.PageIndex, mark.Left, mark.Bottom, mark.Right, mark.Top,
                    mark.OverlayText,
                    mark.Fill is { } fill
                        ? new PdfRgbColor(fill.R / 255.0, fill.G / 255.0, fill.B / 255.0)
                        : null,
                    mark.AnnotationFlags)).ToArray());
        // The marks must already be in the file at this point so that the edit acts on them
        // together with the pages.
        edit(workingPath);
        PdfDocument resulting = PdfEngineIntegration.OpenForReading(
            System.IO.File.ReadAllBytes(workingPath));
        var carried = new System.Collections.Generic.List<RedactionMark>();
        foreach (PdfEngineIntegration.RedactionMarkData mark
            in PdfEngineIntegration.ReadRedactionMarks(resulting))
            carried.Add(new RedactionMark(mark.PageIndex, mark.Left, mark.Bottom,
                mark.Right, mark.Top, mark.OverlayText,
                mark.FillColor is { } fill
                    ? System.Windows.Media.Color.FromRgb(Component(fill.Red), Component(fill.Green), Component(fill.Blue))
                    : null, mark.AnnotationFlags));
        // FoundText is copied unchanged from the input and is not derived from the edited file.
        return new RedactionMarkSnapshot(carried, null, marks.FoundText);
    }

    /// <summary>
    /// The clamp keeps out-of-range fractions from wrapping when cast to byte. Math.Round rounds
    /// midpoints to even, so 0.5 gives 127.5, which becomes 128.
    /// </summary>
    private static byte Component(double value) =>
        (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
}
