using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using KillerPDF.Controls;
using KillerPDF.Features;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Fonts;
using KillerPdf.Engine.Formats.Epub;
using DocumentSession = KillerPDF.Controls.PdfViewer.DocumentSession;

namespace KillerPDF.Shell;

/// <summary>
/// OCR (<see cref="OcrController"/>: the page's or the selection's text to the clipboard, a
/// searchable PDF, plain or PDF/A-2b or 2u, the scan-to-text review, all text to a file),
/// scanning, whose pages open as a new document, and the books the viewer cannot show, converted
/// to a PDF when opened.
/// </summary>
internal sealed partial class MainWindow
{
    // Interface font of the converted books' text, as OCR's text layer.
    private const string BookFamily = "Segoe UI";

    private readonly SingleFlight _ocrRun = new(), _scanRun = new();
    private string? _lastScanner;
    private bool _scanShowSettings;

    /// <summary>The OCR model of the interface language (<see cref="OcrCatalog.LocaleToCode"/>):
    /// its own culture's, else its language's, else English.</summary>
    private static string OcrLanguage
    {
        get
        {
            var culture = CultureInfo.CurrentUICulture;
            return OcrCatalog.LocaleToCode.Where(pair => pair.Locale.Split('-')[0] == culture.TwoLetterISOLanguageName)
                .OrderByDescending(pair => pair.Locale == culture.Name).Select(pair => pair.Code).FirstOrDefault() ?? "eng";
        }
    }

    /// <summary>
    /// Runs an OCR command on the front document once <see cref="OcrCommandGate"/> lets it start.
    /// The engine reads its own parse of the document off the UI thread while the footer counts
    /// the pages; a file the command writes is named before the work starts. An area drawn on a
    /// page (<see cref="OcrDrawnRegion"/>) is read in place of the page. One runs at a time.
    /// </summary>
    private async void Ocr(OcrCommand command, (int Page, PdfContentBounds Box)? drawn = null) => await _ocrRun.RunAsync(() => RunOcr(command, drawn));

    private async Task RunOcr(OcrCommand command, (int Page, PdfContentBounds Box)? drawn)
    {
        if (_viewer.Active is not { } session || !OcrCommandGate.MayStart(command, MayWrite)) return;
        var suggestion = OcrPdfOutputSuggestion.Create(session.OriginalFile, session.Path);
        string? output = command switch
        {
            OcrCommand.SearchablePdf or OcrCommand.SearchablePdfA2B or OcrCommand.SearchablePdfA2U =>
                PickOutput("Str_Cmd_SaveAs", "PDF|*.pdf", Path.Combine(suggestion.InitialDirectory, suggestion.FileName)),
            OcrCommand.ExtractAllText => PickOutput("Str_Cmd_SaveAs", "Text|*.txt", Path.ChangeExtension(session.Title, ".txt")),
            _ => "",
        };
        if (output is null) return;
        int page = drawn?.Page ?? session.Page;
        string language = OcrLanguage, done = "";
        void Progress(int read, int total) => Dispatcher.InvokeAsync(() => _status.Text = string.Format(Loc("Str_Busy_Ocr"), read, total));
        Progress(0, command is OcrCommand.PageToClipboard or OcrCommand.RegionToClipboard ? 1 : session.Pages.Count);
        try
        {
            var region = drawn?.Box ?? (command == OcrCommand.PageToClipboard ? SelectedRegion(session) : null);
            if (region is not null) command = OcrCommand.RegionToClipboard;
            var document = PdfEngineIntegration.OpenForReading(session.Bytes, session.Protection);
            switch (command)
            {
                case OcrCommand.PageToClipboard or OcrCommand.RegionToClipboard:
                    Clipboard.SetText(await Task.Run(() => region is null
                        ? OcrController.PageText(document, page, language, default)
                        : OcrController.RegionText(document, page, region, language, default)));
                    done = Loc("Str_DocumentTools_Copied");
                    break;
                case OcrCommand.ExtractAllText:
                    string text = await Task.Run(() => OcrController.ExtractAllText(document, Progress, language, false, default));
                    AtomicFileOutput.Write(output, Encoding.UTF8.GetBytes(text));
                    done = string.Format(Loc("Str_MeasureReport_Saved"), Path.GetFileName(output));
                    break;
                case OcrCommand.ScanToText:
                    // The reviewed words replace the front document's pages, as a change it can undo,
                    // unless the pages were changed while they were read.
                    long revision = session.Revision;
                    var words = await Task.Run(() => OcrController.ScanToText(document, language, Progress, default));
                    if (new ScanTextReviewDialog(this, words).ShowDialog() != true || !_viewer.Sessions.Contains(session)) break;
                    if (session.Revision != revision)
                    {
                        KillerDialog.Show(this, Loc("Str_Ocr_Changed"), Program.AppName, icon: MessageBoxImage.Information);
                        break;
                    }
                    _viewer.Activate(session);
                    SaveTempAndReload(true, true, path => OcrController.WriteScanText(document, path, words, default));
                    break;
                default:
                    string input = App.MakeTempFile("ocr");
                    session.Document.SavePlainThrowawayCopy(input);
                    await Task.Run(() => OcrController.BuildSearchablePdf(input, output, Progress, language, false, default, command));
                    Open(output);
                    break;
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException
            or System.Runtime.InteropServices.ExternalException)
        {
            KillerDialog.Show(this, failure.Message, Program.AppName, icon: MessageBoxImage.Warning);
        }
        SyncState();
        if (done.Length > 0) _status.Text = done;

        bool MayWrite(PdfOutput kind)
        {
            if (session.Access.Allows(kind)) return true;
            UnlockOwnerRestrictions(session, "Str_Edit_ReadOnly", UnlockPurpose.Output);
            return false;
        }
    }

    /// <summary>The text of an area drawn on a page, to the clipboard: a page of pictures has no
    /// text to select for <see cref="SelectedRegion"/>.</summary>
    private void OcrDrawnRegion()
    {
        if (_viewer.Active is null) return;
        _viewer.PickRegion((page, box) => Ocr(OcrCommand.RegionToClipboard, (page, box)));
        _status.Text = Loc("Str_Ocr_RegionHint");
    }

    /// <summary>The box round the reading selection's characters on the current page (page space);
    /// null when none of them is on it.</summary>
    private PdfContentBounds? SelectedRegion(DocumentSession session)
    {
        if (((IDocumentReadingSource)_viewer).Selection is not { } selection || session.Page < selection.StartPage || session.Page > selection.EndPage) return null;
        var chars = session.Text(session.Page).Runs.Chars;
        int first = session.Page == selection.StartPage ? selection.StartCaret : 0;
        int last = Math.Min(session.Page == selection.EndPage ? selection.EndCaret : int.MaxValue, chars.Count);
        if (first >= last) return null;
        var glyphs = chars.GetRange(first, last - first);
        // The characters count from the page's visible box, the region from user space.
        var info = session.Pages[session.Page];
        return new(glyphs.Min(glyph => glyph.Left) + info.Left, glyphs.Min(glyph => glyph.Bottom) + info.Bottom,
            glyphs.Max(glyph => glyph.Right) + info.Left, glyphs.Max(glyph => glyph.Top) + info.Bottom);
    }

    /// <summary>Scans with the scanner chosen in <see cref="ScanDialog"/> (<see cref="TwainScan"/>);
    /// the pages it delivered open as a new document, also when the scan ended with an error. One
    /// scan runs at a time.</summary>
    private async void Scan() => await _scanRun.RunAsync(RunScan);

    private async Task RunScan()
    {
        try
        {
            if (!TwainScan.ManagerInstalled) throw new InvalidOperationException(Loc("Str_Scan_NotStarted"));
            using var twain = TwainScan.Open(new WindowInteropHelper(this).Handle);
            var sources = twain.Sources;
            var dialog = new ScanDialog(this, [.. sources.Select(source => source.Name)], _lastScanner, _scanShowSettings);
            dialog.ShowDialog();
            if (!dialog.Confirmed || dialog.SelectedIndex < 0) return;
            (_lastScanner, _scanShowSettings) = (sources[dialog.SelectedIndex].Name, dialog.ShowSettings);
            var result = await twain.ScanAsync(sources[dialog.SelectedIndex], dialog.ShowSettings, App.MakeImportDirectory());
            if (result.Pages.Count > 0) OpenPictures(result.Pages);
            if (result.Errors.FirstOrDefault() is { } error)
                KillerDialog.Show(this, error is ScannerStatusException status ? Loc(status.Key) : error.Message, Program.AppName, icon: MessageBoxImage.Warning);
        }
        catch (InvalidOperationException failure)
        {
            KillerDialog.Show(this, failure.Message, Program.AppName, icon: MessageBoxImage.Warning);
        }
    }

    /// <summary>The book formats the program opens (its file types less PDF).</summary>
    private static IEnumerable<string> NativeExtensions =>
        FileAssociationRegistry.Types.Select(type => type.Extension).Where(extension => extension != ".pdf");

    private static bool IsNative(string path) => NativeExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An EPUB or DjVu file written as a PDF (<see cref="NativePdfConversion"/>): the viewer shows
    /// PDFs only, so a book is converted when it opens. What the conversion left out is told.
    /// </summary>
    private void ConvertNative(string path, string pdf)
    {
        string? note;
        if (NativeOpen.IsEpubPath(path))
        {
            var font = new[] { BookFamily }.Concat(InstalledFontCatalog.Families).Select(family => InstalledFontCatalog.EmbeddableFace(family, false, false)).OfType<TrueTypeFont>().FirstOrDefault()
                ?? throw new InvalidOperationException("No installed TrueType font may be embedded in the PDF.");
            EpubFontFaceResult? Resolve(EpubFontFaceRequest request) => InstalledFontCatalog.EmbeddableFace(request.Family, request.Bold, request.Italic) is { } face ? new(face) : null;
            using var book = NativeOpen.Open(path, new EpubLayoutOptions(font) { FontFaceResolver = Resolve });
            NativePdfConversion.WriteNewEpub(book, path, pdf, NativePdfConversion.EpubOptions(font, Resolve, NativePdfConversion.MillimetersToPoints(210),
                NativePdfConversion.MillimetersToPoints(297), NativePdfConversion.MillimetersToPoints(20), Loc("Str_NativePdf_ChapterUnavailable"), BookFamily));
            note = book.HasOmissions ? NativeDocumentDiagnostics.Report(NativeDocumentDiagnostics.Build(book, Loc)) : null;
        }
        else
        {
            // A DjVu open takes no layout options.
            using var book = NativeOpen.Open(path, null!);
            note = NativePdfConversion.DjvuConversionNote(NativePdfConversion.WriteNewDjvu(book, path, pdf), Loc);
        }
        var wording = NativeDocumentDiagnostics.WordingFor(NativeOpen.IsEpubPath(path) ? PdfDocumentFormat.Epub : PdfDocumentFormat.Djvu);
        if (note is not null) KillerDialog.Show(this, Loc(wording.Intro) + "\n\n" + note, Loc(wording.Title), icon: MessageBoxImage.Information);
    }
}
