using System.Globalization;
using System.Windows;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Shell;

/// <summary>
/// The commands over the front document's marks: the report of its measurements, and the
/// watermark and page numbers stamped on its pages.
/// </summary>
internal sealed partial class MainWindow
{
    /// <summary>The stamps last applied, which the dialog opens with next time.</summary>
    private StampSpec _stamps = new();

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

    /// <summary>
    /// The watermark and page numbers dialog. While it is open the pages show what it holds,
    /// burned into a copy of the document (ViewerStampBurn) off the window's thread, the latest
    /// change winning; Apply burns them into the document as one undoable edit, under its marks.
    /// </summary>
    private void ShowStamps()
    {
        if (_viewer.Active is not { } session) return;
        if (!session.Access.MayModify)
        {
            UnlockOwnerRestrictions(session, "Str_Edit_ReadOnly", UnlockPurpose.Edit);
            return;
        }
        string plain = App.MakeTempFile("stamp");
        session.Document.SavePlainThrowawayCopy(plain);
        long revision = session.Revision;
        CancellationTokenSource? pending = null;
        async void Preview(StampSpec spec)
        {
            pending?.Cancel();
            var cancel = pending = new CancellationTokenSource();
            try
            {
                var burn = await Task.Run(() => ViewerStampBurn.Create(plain, spec, new Dictionary<int, int>(), cancel.Token), cancel.Token);
                if (!cancel.IsCancellationRequested) _viewer.StampPreview = (revision, burn);
            }
            catch (Exception failure) when (failure is OperationCanceledException or IOException or InvalidDataException or ArgumentException or NotSupportedException)
            {
                // The pages go on showing the last stamps that could be burned.
            }
        }
        var dialog = new StampDialog(this, _stamps, Preview);
        bool apply = dialog.ShowDialog() == true;
        pending?.Cancel();
        _viewer.StampPreview = null;
        if (!apply) return;
        _stamps = dialog.Spec;
        SaveTempAndReload(true, true, path => PdfEngineBurn.Burn(path, new Dictionary<int, List<PageAnnotation>>(), new Dictionary<int, (int W, int H)>(),
            _stamps, null, keepForms: true, keepLayers: true));
    }
}
