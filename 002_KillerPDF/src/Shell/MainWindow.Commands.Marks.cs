using System.Globalization;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Shell;

/// <summary>
/// The commands over the front document's marks: the report of its measurements, and the
/// watermark and page numbers stamped on its pages.
/// </summary>
internal sealed partial class MainWindow
{
    /// <summary>The front document's measurements by page, as their labels show them, with the
    /// scale each was taken at; saved as CSV or JSON while the document lets its content out.</summary>
    private void ShowMeasurements()
    {
        if (_viewer.Active is not { } session) return;
        PdfMeasurementResult[] results = [.. session.Annotations.OrderBy(pair => pair.Key).SelectMany(pair => pair.Value.OfType<MeasurementAnnotation>())
            .Select(measurement => new PdfMeasurementResult(measurement.PageIndex, Loc("Str_Tool_Measure" + measurement.Kind),
                MeasurementGeometry.Label(measurement, 1, CultureInfo.CurrentCulture), measurement.ScaleName is { Length: > 0 } scale ? scale : "-"))];
        new MeasurementReportDialog(this, results, Path.GetFileNameWithoutExtension(session.OriginalFile), () => MayExport(session)).ShowDialog();
    }
}
