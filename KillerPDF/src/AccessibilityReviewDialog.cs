/*
 * Lists the accessibility findings for a PDF held as bytes, and lets the operator type a language
 * tag or description to repair the selected finding. The constructor builds a findings list and a
 * detail pane. Refresh inspects the bytes into a report and fills the list. Selecting an item runs
 * SelectFinding, which renders a page preview on a worker thread and outlines the link or field
 * region when one is found. Apply runs the matching repair on the current bytes off the UI thread
 * and passes the result to the caller's apply callback, which returns the committed bytes or null.
 * Undo asks the undo callback for earlier bytes. Apply, Undo, Recheck and the tool links first
 * call Current, and once the source is seen to have changed the dialog stays stale with those
 * actions disabled.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using KillerPdf.Engine.Diagnostics;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Rendering;
using KillerPDF.Services;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace KillerPDF;

internal sealed class AccessibilityReviewDialog : Window
{
    // Never choose a new repair target when it differs from the accepted snapshot.
    private byte[] _source;
    /// <summary>
    /// Latest inspection of _source. Selected indexes its Findings by list position, so Refresh
    /// rebuilds the report and the list items together to keep them in step.
    /// </summary>
    private PdfAccessibilityReport _report;
    /// <summary>
    /// When false, the input, apply, undo and tool links stay disabled and the status shows the
    /// read-only note.
    /// </summary>
    private readonly bool _canRepair;
    /// <summary>
    /// Receives repaired bytes and returns the bytes actually committed, or null when no commit
    /// happened, which marks this dialog stale.
    /// </summary>
    private readonly Func<byte[], byte[]?> _applyFix;
    /// <summary>
    /// Returns the restored bytes, or null, which marks this dialog stale.
    /// </summary>
    private readonly Func<byte[]?> _undoFix;
    /// <summary>
    /// Reports whether the owner's document still matches _source. False or an exception makes
    /// Current mark the dialog stale.
    /// </summary>
    private readonly Func<bool> _sourceCurrent;
    /// <summary>
    /// View rotation per page index, used in previews in place of the page's own rotation when an
    /// entry exists.
    /// </summary>
    private readonly IReadOnlyDictionary<int, int> _rotations;
    private readonly OpenedProtection _protection;
    private readonly ListBox _findings;
    private readonly DockPanel _listPanel;
    private readonly StackPanel _detail;
    private readonly ScrollViewer _detailScroll;
    private readonly Grid _columns;
    /// <summary>
    /// Null until the first Arrange, so the first call always lays out. True means two panes and
    /// false means one.
    /// </summary>
    private bool? _wide;
    private readonly TextBox _input;
    private readonly TextBlock _count;
    private readonly TextBlock _explanation;
    private readonly TextBlock _label;
    private readonly TextBlock _location;
    private readonly TextBlock _status;
    private readonly Image _image;
    private readonly Grid _pageGrid;
    private readonly Canvas _overlay;
    private readonly Rectangle _highlight;
    private readonly Viewbox _pageView;
    private readonly Button _apply;
    private readonly Button _undo;
    private readonly Button _recheck;
    private readonly Button _readingOrder;
    private readonly Button _tableHeader;
    /// <summary>
    /// Cancellation for the preview render in flight. Each new selection cancels and replaces it,
    /// and closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _preview;
    /// <summary>
    /// _busy is true while a repair runs, _closed is set by Closing, and _stale is set by Changed
    /// and is never cleared.
    /// </summary>
    private bool _busy, _closed, _stale;
    /// <summary>
    /// Repairs committed from this dialog minus undos, so Undo can step back only over this
    /// dialog's own repairs.
    /// </summary>
    private int _fixes;
    // Known scope odds stay hidden; a decline adds one explanation line.
    private readonly HashSet<PdfAccessibilityFinding> _unsupported = new();
    // Set instead of driving another dialog while this view is still open.
    internal string? RequestedTool { get; private set; }

    /// <summary>
    /// Builds both panes, wires the events, and ends with Refresh so the first finding is selected
    /// and previewed.
    /// </summary>
    internal AccessibilityReviewDialog(Window owner, byte[] source, double scale, bool canRepair,
        Func<byte[], byte[]?> apply, Func<byte[]?> undo, Func<bool> sourceCurrent,
        IReadOnlyDictionary<int, int>? rotations = null, OpenedProtection? protection = null)
    {
        _source = source; _canRepair = canRepair;
        _applyFix = apply; _undoFix = undo; _sourceCurrent = sourceCurrent;
        _rotations = rotations; _protection = protection;
        _report = AccessibilityReviewSource.Inspect(source, protection);
        Title = "KillerPDF - " + L("Str_DocumentTools_Accessibility");
        // For example, a scale of 1.5 asks for 1080 by 780, which is then capped to the work area
        // minus 40 on each axis.
        scale = Math.Clamp(scale, .7, 2.5);
        Width = Math.Min(720 * scale, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(520 * scale, SystemParameters.WorkArea.Height - 40);
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        MinWidth = 460; MinHeight = 360;
        // Keep every coordinate to whole device pixels. Even a modest scale
        // fraction otherwise rounds the two panes independently, exposing the
        // root background as a hairline even with no explicit padding.
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, true, true);
        DialogFrame.KeepDeclaredMinimum(this);
        Id(this, "AccessibilityReviewDialog");

        // The layout transform scales the content by the same clamped factor the window size was
        // derived from.
        var content = new DockPanel {
            Margin = new Thickness(12, 4, 12, 12),
            LayoutTransform = new ScaleTransform(scale, scale)
        };
        var close = UiKit.Make(L("Str_DocumentTools_Close"));
        Id(close, "A11yClose"); close.IsCancel = true;
        close.Click += (_, _) => Close();
        var footer = DialogParts.Footer(new[] { close });
        DockPanel.SetDock(footer, Dock.Bottom); content.Children.Add(footer);

        // IconButton attaches an empty click handler, so the real actions are attached here.
        _undo = IconButton("Str_Lbl_Undo", 59303, "A11yUndo");
        _undo.Click += (_, _) => Undo();
        _recheck = IconButton("Str_A11y_Recheck", 59180, "A11yRecheck");
        _recheck.Click += (_, _) => Recheck();
        var copy = IconButton("Str_DocumentTools_Copy", 59592, "A11yCopy");
        var header = DialogParts.Header(
            "", _undo, _recheck, copy);
        // The first TextBlock inside the header becomes the count line that Refresh fills. First
        // throws if Header creates none.
        _count = header.Children.OfType<TextBlock>().First();
        _count.TextWrapping = TextWrapping.Wrap;

        Id(_count, "A11yCount");
        _findings = new ListBox();
        ScrollViewer.SetHorizontalScrollBarVisibility(_findings, ScrollBarVisibility.Disabled);
        Id(_findings, "A11yFindings", "Str_DocumentTools_Accessibility");
        _listPanel = new DockPanel();
        DockPanel.SetDock(header, Dock.Top); _listPanel.Children.Add(header);
        // In wide mode this panel sits in column 0. Arrange moves it into the detail stack when
        // the window is narrow.
        _listPanel.Children.Add(DialogParts.Well(_findings));
        _detail = new StackPanel();
        _detail.Children.Add(Note("Str_A11y_Intro", true));
        _explanation = Note(""); _explanation.Margin = new Thickness(0, 6, 0, 2);
        _detail.Children.Add(_explanation);
        _location = Note("", true); Id(_location, "A11yLocation");
        _detail.Children.Add(_location);

        // A fallback preview shows the element's location. Exact structure
        // numbers remain in detail rather than in the element name spoken first.
        _image = new Image { Stretch = Stretch.Uniform };
        Id(_image, "A11yPreview", "Str_Dlg_Preview");
        _pageGrid = new Grid();
        _pageGrid.Children.Add(_image);
        _overlay = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        Id(_overlay, "A11yOverlay");
        _highlight = new Rectangle { StrokeThickness = 4, Visibility = Visibility.Collapsed };
        _highlight.SetResourceReference(Shape.StrokeProperty, "SelectionAccent");
        Id(_highlight, "A11yHighlight");
        _overlay.Children.Add(_highlight);
        _pageGrid.Children.Add(_overlay);
        _pageView = new Viewbox { Child = _pageGrid, Stretch = Stretch.Uniform,
            MaxHeight = 230, Margin = new Thickness(0, 6, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Center };
        // Treat the preview as part of the selected finding, not a
        // separate document-wide illustration.
        _detail.Children.Add(_pageView);

        _label = UiKit.GroupLabel(""); _label.TextWrapping = TextWrapping.Wrap;
        _label.Margin = new Thickness(0, 6, 0, 2); _detail.Children.Add(_label);
        _input = UiKit.Field(double.NaN);
        _input.FontSize = 13;
        _input.AcceptsReturn = true; _input.TextWrapping = TextWrapping.Wrap;
        _input.Height = 56; _input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Id(_input, "A11yInput", "Str_Attachment_Description");
        _apply = UiKit.Make(L("Str_A11y_Fix"), primary: true);
        Id(_apply, "A11yApply"); _apply.VerticalAlignment = VerticalAlignment.Top;
        _apply.Margin = new Thickness(8, 0, 0, 0);
        // The handler awaits Apply, which catches its own failures and reports them in the status
        // line.
        _apply.Click += async (_, _) => await Apply();
        var fieldRow = new Grid();
        fieldRow.ColumnDefinitions.Add(new ColumnDefinition());
        fieldRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fieldRow.Children.Add(_input); Grid.SetColumn(_apply, 1); fieldRow.Children.Add(_apply);
        _detail.Children.Add(fieldRow);
        // Note treats an empty key as empty text, so the status starts blank when repair is
        // allowed.
        _status = Note(canRepair ? "" : "Str_A11y_ReadOnly");
        Id(_status, "A11yStatus");
        // A polite live setting lets screen readers announce later status changes without
        // interrupting.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        _detail.Children.Add(_status);
        // The copied text is the limit note followed by the localized report. A clipboard failure
        // is shown in the status line instead of being thrown.
        copy.Click += (_, _) => {
            try {
                System.Windows.Clipboard.SetText(
                    L("Str_A11y_Limit") + "\n\n" + LocalizedReports.Accessibility(_report));
                _status.Text = L("Str_DocumentTools_Copied");
            } catch (Exception error) when (error is not OutOfMemoryException)
                    { _status.Text = L("Str_DocumentTools_Failed"); }
        };
        // Accessibility and reading order stay independent tools, but their
        // only targeted entry points belong in the facts the operator reviews.
        _readingOrder = DialogParts.LabeledAction(
            "Str_Repair_ReadingOrder", 59151,
            (_, _) => MoreTools("Str_Repair_ReadingOrder"));
        _tableHeader = DialogParts.LabeledAction(
            "Str_Repair_TableHeader", 59402,
            (_, _) => MoreTools("Str_Repair_TableHeader"));
        Id(_readingOrder, "A11yReadingOrder");
        Id(_tableHeader, "A11yTableHeader");
        var links = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        links.Children.Add(_readingOrder); links.Children.Add(_tableHeader);
        _detail.Children.Add(links);
        _detail.Children.Add(Note("Str_A11y_Limit", true));

        _detailScroll = new ScrollViewer {
            Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        _detail.Margin = new Thickness(0, 0, 4, 0);
        _columns = new Grid();
        // Columns split 2:18px:3. For example, at 560 wide the list gets about 217 and the detail
        // about 325.
        _columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        _columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        _columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        Grid.SetColumn(_detailScroll, 2); _columns.Children.Add(_detailScroll);
        // Grid widths of 540 or more use two panes, and narrower widths use one. Arrange ignores
        // repeats of the current mode.
        _columns.SizeChanged += (_, _) => Arrange(_columns.ActualWidth >= 540);
        _detailScroll.SizeChanged += (_, _) => FitToViewport();
        // Places the list before the first layout. SizeChanged can switch to one pane afterwards.
        Arrange(wide: true);
        content.Children.Add(_columns);


        Content = DialogFrame.Frame(this, owner, Title, Close, content);
        // Refresh setting SelectedIndex raises this event, which starts the preview for the chosen
        // finding.
        _findings.SelectionChanged += async (_, _) => await SelectFinding();
        _input.TextChanged += (_, _) => UpdateButtons();
        // After _closed is set, pending awaits in SelectFinding and Apply discard their results
        // instead of touching the window.
        Closing += (_, _) => { _closed = true; _preview?.Cancel(); };
        Refresh();
    }

    /// <summary>
    /// Null when nothing is selected or when the list index lies outside the current report.
    /// </summary>
    private PdfAccessibilityFinding? Selected =>
        _findings.SelectedIndex >= 0 && _findings.SelectedIndex < _report.Findings.Count
            ? _report.Findings[_findings.SelectedIndex] : null;

    private void Refresh()
    {
        // A successful save changes the exact source. Re-read it, while keeping
        // an operator's current place when the same issue remains.
        int previous = Math.Max(0, _findings.SelectedIndex);
        _report = AccessibilityReviewSource.Inspect(_source, _protection);
        _findings.Items.Clear();
        foreach (var finding in _report.Findings) {
            var text = Explain(finding);
            if (finding.PageIndex is int page)
                text = $"{L("Str_AutoBookmarks_Page")} {page + 1}: {text}";
            if (!string.IsNullOrWhiteSpace(finding.FieldName))
                text += $" ({finding.FieldName})";
            var item = new ListBoxItem {
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                Tag = finding.Code.ToString(), Padding = new Thickness(6, 4, 6, 4)
            };
            // A shortened visible summary otherwise makes screen readers
            // announce only the location and omit the reason chosen.
            AutomationProperties.SetName(item, text);
            _findings.Items.Add(item);
        }
        _count.Text = _report.Findings.Count == 0
            ? L("Str_A11y_Ready")
            : string.Format(CultureInfo.CurrentCulture, L("Str_A11y_Problems"),
                _report.Findings.Count);
        // The previous index is clamped. For example, index 4 with three findings left selects
        // index 2.
        _findings.SelectedIndex = _report.Findings.Count == 0 ? -1
            : Math.Min(previous, _report.Findings.Count - 1);
        // Setting -1 when the index is already -1 raises no SelectionChanged, so the empty state
        // is drawn by calling SelectFinding directly without awaiting it.
        if (_report.Findings.Count == 0) _ = SelectFinding();
        UpdateButtons();
    }

    /// <summary>
    /// Repairable only for four codes, and only when the finding carries the identifiers its repair
    /// call needs. Alt text also requires object generation 0. A finding the repair declined stays
    /// excluded through _unsupported.
    /// </summary>
    private bool Supported(PdfAccessibilityFinding? finding) =>
        finding is not null && !_unsupported.Contains(finding) && finding.Code switch {
            PdfAccessibilityFindingCode.MissingDocumentLanguage or
                PdfAccessibilityFindingCode.UnknownDocumentLanguage => true,
            PdfAccessibilityFindingCode.MissingAltText =>
                finding.ObjectNumber is not null && finding.ObjectGeneration == 0,
            PdfAccessibilityFindingCode.UnnamedLink => finding.ObjectNumber is not null &&
                finding.PageIndex is not null && finding.AnnotationIndex is not null,
            PdfAccessibilityFindingCode.MissingFormLabel => finding.ObjectNumber is not null &&
                !string.IsNullOrWhiteSpace(finding.FieldName),
            _ => false
        };

    /// <summary>
    /// Resets the detail pane for the newly selected finding, then, when a page can be found,
    /// renders that page and places the highlight.
    /// </summary>
    private async Task SelectFinding()
    {
        _preview?.Cancel(); _preview?.Dispose();
        // The local keeps this selection's token, so the checks after the await refer to this
        // selection and not a later one.
        var cancellation = _preview = new CancellationTokenSource();
        var finding = Selected;
        // Clearing the text raises TextChanged, which also refreshes the buttons.
        _input.Text = ""; _image.Source = null; _pageView.Visibility = Visibility.Collapsed;
        _highlight.Visibility = Visibility.Collapsed;
        bool wantsLanguage = finding?.Code is PdfAccessibilityFindingCode.MissingDocumentLanguage or
            PdfAccessibilityFindingCode.UnknownDocumentLanguage;
        _label.Text = L(wantsLanguage ? "Str_A11y_Language" : "Str_Attachment_Description");
        AutomationProperties.SetName(_input, _label.Text);
        // A document tag is one line; a figure can be one or many lines.
        _input.AcceptsReturn = !wantsLanguage;
        _explanation.Text = finding is null ? "" : Explain(finding);
        if (finding?.Code == PdfAccessibilityFindingCode.MissingFormLabel)
            _explanation.Text += " " + L("Str_A11y_FieldScope");
        if (finding is not null && !Supported(finding))
            _explanation.Text += " " + L("Str_A11y_Manual");
        _location.Text = L("Str_A11y_NoLocation");
        UpdateButtons();
        if (finding is null)
            return;
        // A Figure has no single page of its own. Use its referenced marked
        // content, so only that tag's visible evidence is highlighted.
        int figure;
        int? pageIndex = finding.PageIndex;
        // Looks up the figure's page in the reading order and takes the first item whose structure
        // object number matches. A read failure leaves pageIndex null, so no preview is shown.
        if (pageIndex is null && finding.Code == PdfAccessibilityFindingCode.MissingAltText
                && finding.ObjectNumber is int figureNumber) {
            figure = figureNumber;
            try {
                pageIndex = PdfAccessibilityReadingOrder.Read(
                        AccessibilityReviewSource.Open(_source, _protection)).Items
                    .Where(item => item.StructureObjectNumber == figure)
                    .Select(item => (int?)item.PageIndex)
                    .FirstOrDefault();
            }
            catch (Exception error) when (error is not OutOfMemoryException) { }
        }
        // Without a page, the preview stays collapsed and the location keeps the no-location text.
        if (pageIndex is null) return;
        int index = pageIndex.Value;
        _location.Text = $"{L("Str_AutoBookmarks_Page")} {index + 1}";
        // Copies the reference, so a repair that replaces _source during the render does not
        // change the bytes being drawn.
        byte[] source = _source;
         try {
             var preview = await Task.Run(() => Render(source, index, finding, cancellation.Token));
             // A closed window or a newer selection drops this result.
             if (_closed || cancellation.IsCancellationRequested) return;
             var bitmap = preview.Bitmap;
             // The image and overlay are sized in bitmap pixels, so highlight coordinates are
             // bitmap pixels and the Viewbox scales both together.
             _image.Source = bitmap; _image.Width = bitmap.PixelWidth; _image.Height = bitmap.PixelHeight;
             _pageGrid.Width = _overlay.Width = bitmap.PixelWidth;
             _pageGrid.Height = _overlay.Height = bitmap.PixelHeight;
             // Only a non-empty rectangle with positive size is drawn. Intersecting with the
             // bitmap bounds in Mapped yields an empty rectangle when the region lies entirely off
             // the page.
             if (preview.Highlight is { IsEmpty: false, Width: > 0, Height: > 0 } shown) {
                 Canvas.SetLeft(_highlight, shown.Left);
                 Canvas.SetTop(_highlight, shown.Top);
                 _highlight.Width = shown.Width;
                 _highlight.Height = shown.Height;
                 _highlight.Visibility = Visibility.Visible;
             }
             _pageView.Visibility = Visibility.Visible;
         } catch (OperationCanceledException) { }
           catch (Exception error) when (error is not OutOfMemoryException) {
               // Other failures, including an incomplete render, append the preview-failed note if
               // this selection is still current.
               if (!_closed && !cancellation.IsCancellationRequested)
                   _location.Text += ": " + L("Str_A11y_PreviewFailed");
           }
    }

    /// <summary>
    /// Runs on a worker thread. It opens the bytes, renders the page so its longer visual side is
    /// 900 pixels, turns the bitmap to the view rotation, and maps the finding's link or field
    /// rectangle into bitmap pixels.
    /// </summary>
    private PagePreview Render(byte[] source, int index, PdfAccessibilityFinding finding, CancellationToken cancellation)
    {
        var document = AccessibilityReviewSource.Open(source, _protection);
        var page = PdfPageInformation.Read(document)[index];
        bool turned = page.Rotation is 90 or 270;
        double visualWidth = turned ? page.Height : page.Width;
        double visualHeight = turned ? page.Width : page.Height;
        // For example, a 612 by 792 page gives a ratio of about 1.136 and a 696 by 900 render. At
        // rotation 90 the sides swap to 900 by 696.
        double ratio = Math.Min(900 / visualWidth, 900 / visualHeight);
        var rendered = new PdfPageRenderer(document,
                InstalledPdfFontResolver.Instance)
            .Render(index,
                WorkingCmykProfiles.Apply(new PdfRenderOptions(Math.Max(1,
                    (int)Math.Ceiling(visualWidth * ratio)), Math.Max(1,
                    (int)Math.Ceiling(visualHeight * ratio)), false, true, true,
                    536870912L)), cancellation);
        // The page index and classified diagnostics go to RequireComplete. Any exception from here
        // ends in SelectFinding's preview-failed branch.
        PdfRenderCompleteness.RequireComplete(
            index, PdfRenderCompleteness.Classify(rendered.Diagnostics));
        // Bgra32 uses four bytes per pixel, so a 696-pixel row has a stride of 2784.
        BitmapSource bitmap = BitmapSource.Create(rendered.Width, rendered.Height, 96, 96,
            PixelFormats.Bgra32, null, rendered.Pixels.ToArray(), rendered.Width * 4);
        // The view rotation from the caller takes precedence over the page's stored rotation.
        int rotation = _rotations != null && _rotations.TryGetValue(index, out var viewRotation)
            ? viewRotation : page.Rotation;
        // Render pixel geometry ignores the view rotation. Turn the bitmap with
        // reviewed coordinates so page corners and focus regions match.
        if (rotation != page.Rotation)
            bitmap = new TransformedBitmap(bitmap, new RotateTransform(rotation - page.Rotation));
        // Freezing lets the bitmap built on this worker thread be used by the UI thread.
        bitmap.Freeze();
        Rect? region = null;
        if (finding.Code == PdfAccessibilityFindingCode.UnnamedLink) {
            // The region is matched by annotation index. SingleOrDefault throws if that index
            // appears more than once, and that exception surfaces as a failed preview.
            if (PdfLinkReader.ReadPage(document, index).SingleOrDefault(item => item.AnnotationIndex == finding.AnnotationIndex) is { } link)
                region = Mapped(link.Left, link.Bottom, link.Right, link.Top);
        }
        else if (finding.Code == PdfAccessibilityFindingCode.MissingFormLabel) {
            if (PdfFormWidgetReader.ReadPage(document, index).SingleOrDefault(item => item.AnnotationIndex == finding.AnnotationIndex) is { } field)
                region = Mapped(field.Left, field.Bottom, field.Right, field.Top);
        }
        return new(bitmap, region);

        // Offsets the rectangle by the page origin and converts it to canvas pixels using the
        // rotated bitmap's size and the view rotation, then clips it to the bitmap.
        Rect Mapped(double left, double bottom, double right, double top)
        {
            var mapped = RedactionGeometry.PageToCanvas(left - page.Left,
                bottom - page.Bottom, right - page.Left, top - page.Bottom, page.Width,
                page.Height, bitmap.PixelWidth, bitmap.PixelHeight, rotation);
            mapped.Intersect(new(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            return mapped;
        }
    }

    private async Task Apply()
    {
        // Guards against overlapping runs, unsupported or empty input, read-only mode and a
        // changed source. Current marks the dialog stale in that last case.
        if (_busy || !Supported(Selected) || string.IsNullOrWhiteSpace(_input.Text) ||
                !_canRepair || !Current()) return;
        var finding = Selected!;
        var value = _input.Text.Trim();
        byte[] source = _source;
        // Separates failures before the commit, which are reported as repair failures, from
        // failures inside _applyFix, which mark the dialog stale.
        bool committing = false;
        _busy = true; UpdateButtons();
        try {
            // Each repair builds a preview of the change from the typed value and then applies
            // that preview to a fresh copy opened from the snapshot.
            byte[] updated = await Task.Run(() => {
                var document = AccessibilityReviewSource.Open(source, _protection);
                PdfAccessibilityRepairResult repaired;
                switch (finding.Code) {
                    case PdfAccessibilityFindingCode.MissingDocumentLanguage:
                    case PdfAccessibilityFindingCode.UnknownDocumentLanguage:
                        repaired = PdfAccessibilityRepair.ApplyDocumentLanguage(
                            document, PdfAccessibilityRepair.PreviewDocumentLanguage(document, value));
                        break;
                    case PdfAccessibilityFindingCode.MissingAltText:
                        repaired = PdfAccessibilityRepair.ApplyFigureAlternateDescription(
                            document, PdfAccessibilityRepair.PreviewFigureAlternateDescription(
                                document, finding.ObjectNumber!.Value, value));
                        break;
                    case PdfAccessibilityFindingCode.UnnamedLink:
                        repaired = PdfAccessibilityRepair.ApplyLinkDescription(document,
                            PdfAccessibilityRepair.PreviewLinkDescription(document,
                                finding.PageIndex!.Value, finding.AnnotationIndex!.Value, value));
                        break;
                    case PdfAccessibilityFindingCode.MissingFormLabel:
                        repaired = PdfAccessibilityRepair.ApplyFormFieldDescription(
                            document, PdfAccessibilityRepair.PreviewFormFieldDescription(
                                document, finding.FieldName!, value));
                        break;
                    // Other codes throw NotSupportedException, which the catch below records in
                    // _unsupported.
                    default: throw new NotSupportedException(L("Str_A11y_Manual"));
                }
                // Snapshot the mutable source before returning from the worker.
                // The caller still persists only after this final confirmation.
                return repaired.Document.ToArray();
            });
            // If the window closed or the source changed while the worker ran, the result is
            // dropped. Current marks the dialog stale in the second case.
            if (_closed || !Current()) return;
            // The task completed before a newer app operation may have arrived.
            committing = true;
            // One accepted repair is one main-window undo entry. A decline
            // restores the continuously inspected source without an extra state.
            byte[]? committed = _applyFix(updated);
            if (committed is null) { Changed(); return; }
            // Re-inspects the committed bytes, so a repaired finding leaves the list and the
            // selection stays near its old place.
            _source = committed; _fixes++; Refresh();
            _status.Text = L("Str_A11y_Saved");
        } catch (NotSupportedException) when (!committing) {
            if (!_closed) {
                _unsupported.Add(finding);
                _explanation.Text += " " + L("Str_A11y_Manual");
                _status.Text = L("Str_A11y_Manual");
            }
        } catch (Exception error) when (error is not OutOfMemoryException) {
            if (!_closed) { if (committing) Changed(); else _status.Text = L("Str_A11y_Failed") + " " + error.Message; }
        } finally {
            // Cleared on every path, including early returns, so the buttons do not stay locked.
            _busy = false;
            if (!_closed)
                UpdateButtons();
        }
    }

    private void Undo()
    {
        // Steps back only over repairs this dialog committed, and only while the owner's source
        // still matches.
        if (_busy || _fixes == 0 || !Current()) return;
        try {
            var restored = _undoFix();
            if (restored is null) { Changed(); return; }
            _source = restored; _fixes--; Refresh();
            _status.Text = "";
        } catch (Exception error) when (error is not OutOfMemoryException) { Changed(); }
    }

    /// <summary>
    /// Re-inspects the bytes this dialog already holds. It does not fetch new bytes from the owner.
    /// </summary>
    private void Recheck()
    {
        if (_busy || !Current()) return;
        Refresh(); _status.Text = _canRepair ? "" : L("Str_A11y_ReadOnly");
    }

    // Repairs need the main window's current document, focused TextBox, and
    // undo history. Become only a route choice and let that owner do the work.
    private void MoreTools(string key)
    {
        // Records the chosen tool key for the owner to read after the dialog closes.
        if (!_canRepair || _busy || !Current()) return;
        RequestedTool = key;
        Close();
    }

    /// <summary>
    /// Returns false without marking stale after the window closed. Once the dialog is stale, the
    /// callback is skipped and the answer stays false.
    /// </summary>
    private bool Current()
    {
        if (_closed)
            return false;

        try {
            if (!_stale && _sourceCurrent())
                return true;
        } catch (Exception error) when (error is not OutOfMemoryException) { }
        Changed();
        return false;
    }

    // Keep only source-free actions available after an external revision.
    private void Changed() { _stale = true; _status.Text = L("Str_A11y_Stale"); UpdateButtons(); }

    /// <summary>
    /// Busy or stale disables the list and recheck. Input, apply, undo and tool links also need
    /// repair rights. Copy and close are never disabled here.
    /// </summary>
    private void UpdateButtons()
    {
        bool enabled = !_busy && !_stale;
        _findings.IsEnabled = enabled; _recheck.IsEnabled = enabled;
        _input.IsEnabled = enabled && _canRepair && Supported(Selected);
        _apply.IsEnabled = _input.IsEnabled && !string.IsNullOrWhiteSpace(_input.Text);
        _undo.IsEnabled = enabled && _canRepair && _fixes > 0;
        _readingOrder.IsEnabled = _tableHeader.IsEnabled = enabled && _canRepair;
    }

    /// <summary>
    /// Maps each code to a localized explanation key. Codes not listed share the general structure
    /// message.
    /// </summary>
    private static string Explain(PdfAccessibilityFinding finding) => L(finding.Code switch {
        PdfAccessibilityFindingCode.MissingDocumentLanguage or
            PdfAccessibilityFindingCode.UnknownDocumentLanguage => "Str_A11y_LanguageIssue",
        PdfAccessibilityFindingCode.MissingAltText => "Str_A11y_FigureIssue",
        PdfAccessibilityFindingCode.UnnamedLink => "Str_A11y_LinkIssue",
        PdfAccessibilityFindingCode.MissingFormLabel => "Str_A11y_FieldIssue",
        PdfAccessibilityFindingCode.MissingTableHeader => "Str_A11y_TableIssue",
        PdfAccessibilityFindingCode.UntaggedContent => "Str_A11y_MarkedIssue",
        _ => "Str_A11y_StructureIssue"
    });

    // Small windows need one visible pane instead of a squeezed dual pane.
    private void Arrange(bool wide)
    {
        // An unchanged mode returns early, so repeated SizeChanged events do not move the list
        // again.
        if (_wide == wide) return;
        _wide = wide;
        if (_listPanel.Parent is Panel oldParent)
            oldParent.Children.Remove(_listPanel);
        if (wide) {
            Grid.SetColumn(_listPanel, 0);
            _columns.Children.Add(_listPanel);
            _columns.ColumnDefinitions[0].Width = new GridLength(2, GridUnitType.Star);
            _columns.ColumnDefinitions[1].Width = new GridLength(18);
            _listPanel.Margin = new Thickness(0);
        } else {
            _columns.ColumnDefinitions[0].Width = new GridLength(0);
            _columns.ColumnDefinitions[1].Width = new GridLength(0);
            _listPanel.Margin = new Thickness(0, 6, 0, 4);
            // Index 1 places the list right after the intro note, above the explanation.
            _detail.Children.Insert(1, _listPanel);
        }
        FitToViewport();
    }

    // Every lower control has a finite shrink limit. Scroll inside the detail
    // instead of asking the fixed non-client frame for more screen height.
    private void FitToViewport()
    {
        // Before the first layout the height is 0, so limits are left as they are.
        double available = _detailScroll.ActualHeight;
        if (available <= 0) return;
        // For example, an available height of 180 caps the preview and the narrow list at 172, and
        // 500 caps them at 230 and 220.
        _pageView.MaxHeight = Math.Clamp(available - 8, 40, 230);
        _findings.MaxHeight = _wide == false ? Math.Clamp(available - 8, 40, 220)
            : double.PositiveInfinity;
    }

    private static Button IconButton(string key, int glyph, string id)
    {
        var button = DialogParts.IconAction(key, glyph, (_, _) => { });
        Id(button, id); return button;
    }

    private static TextBlock Note(string key, bool muted = false)
    {
        // An empty key gives empty text instead of a resource lookup.
        var note = new TextBlock { Text = key.Length == 0 ? "" : L(key),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        note.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");
        note.SetResourceReference(TextBlock.ForegroundProperty, muted ? "MutedTextBrush" : "TextBrush");
        return note;
    }

    // Normal UI subtree templates are not ordinary registered WPF elements,
    // but automation can still find them from the containing window by Id.

    private static void Id(DependencyObject element, string id, string? label = null)
    {
        // When a label key is given, its localized text also becomes the spoken name.
        AutomationProperties.SetAutomationId(element, id);
        if (label != null) AutomationProperties.SetName(element, L(label));
    }
    /// <summary>
    /// A missing or non-string resource falls back to the key itself.
    /// </summary>
    private static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;

    /// <summary>
    /// Highlight is null when the finding has no link or field region on the page.
    /// </summary>
    private sealed record PagePreview(BitmapSource Bitmap, Rect? Highlight);
}
