/*
 * Presents a form-field recognition review as a two-pane dialog. The left pane shows one rendered
 * page with the focused proposal outlined, and the right pane is an editable table with an include
 * box, a name and a page number for each proposal. Focusing a row's name or checkbox, or hovering
 * over a row, calls ShowProposal, which renders that proposal's page (keeping a few bitmaps) and
 * draws its bounds on top. The add button runs Commit, which validates the checked names and folds
 * every row into the review with Accept or Reject. It then applies the accepted fields to the
 * document and exposes the final review in Result before closing with DialogResult true.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Rendering;
using KillerPDF.Services;

namespace KillerPDF;

/// <summary>
/// Shows the complete field proposal and one accurate selected page. The heavy page is
/// rendered only when a proposal is focused, so the table can remain responsive.
/// </summary>
internal sealed class FormRecognitionReviewDialog : Window
{
    private readonly PdfDocument _document;
    private readonly PdfFormRecognitionReview _review;
    /// <summary>
    /// One entry per proposal, in review order, pairing it with its checkbox and name box; Commit
    /// reads the user's choices only from here.
    /// </summary>
    private readonly List<(PdfFormFieldProposal Proposal, CheckBox Include, TextBox
        Name)> _rows = [];
    private readonly Canvas _preview = new();
    /// <summary>
    /// Frozen page bitmaps keyed by zero-based page index, so switching between proposals on the
    /// same page reuses one render.
    /// </summary>
    private readonly Dictionary<int, BitmapSource> _pages = [];
    /// <summary>
    /// Id of the proposal currently drawn; it is set only after a successful render, so a proposal
    /// that failed is tried again on its next focus.
    /// </summary>
    private string? _shownProposalId;

    /// <summary>
    /// Stays null! unless Commit succeeds, so callers should read it only after the dialog returned
    /// true.
    /// </summary>
    internal PdfFormRecognitionReview Result { get; private set; } = null!;

    internal FormRecognitionReviewDialog(
        Window owner,
        PdfDocument document,
        PdfFormRecognitionReview review)
    {
        _document = document;
        _review = review;
        Title = $"KillerPDF - {L("Str_FormTools_Recognize")}";
        Width = 1000;
        Height = 660;
        MinWidth = 700;
        MinHeight = 420;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, true, true);
        var cancel = UiKit.Make(L("Str_Btn_Cancel"), false);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        var add = UiKit.Make(L("Str_AutoBookmarks_AddSelected"), true);
        add.IsDefault = true;
        add.Click += (_, _) => Commit();
        var footer = DialogParts.Footer(cancel, add);

        // Keep the editable field visible while the user reads the table, and constrain the
        // document preview to the remaining space instead of enlarging the dialog beyond it.
        var rendering = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = UiKit.RadCard,
            Margin = new Thickness(8), ClipToBounds = true
        };
        rendering.SetResourceReference(Border.BackgroundProperty, "BgCanvas");
        rendering.SetResourceReference(Border.BorderBrushProperty, "PaneBorderBrush");
        var previewHost = new Grid();
        // The grain overlay is added only when the owner is a MainWindow with a texture; it
        // ignores hit testing, and its opacity falls back to 0.05 when the resource is missing or
        // not a double.
        if ((owner as KillerPDF.Shell.MainWindow)?.GrainTextureSource is { } grain)
        {
            double grainOpacity = Application.Current.Resources["GrainOpacity"] is double op
                ? op
                : 0.05;
            previewHost.Children.Add(
                new Border
                {
                    IsHitTestVisible = false,
                    Opacity = grainOpacity,
                    Background = new ImageBrush(grain)
                    {
                        TileMode = TileMode.Tile,
                        ViewportUnits = BrushMappingMode.Absolute,
                        Viewport = new Rect(0, 0, 256, 256),
                        Stretch = System.Windows.Media.Stretch.None
                    }
                });
        }
        var viewbox = new Viewbox
        {
            Child = _preview, Stretch = System.Windows.Media.Stretch.Uniform,
            Margin = new Thickness(16)
        };
        previewHost.Children.Add(viewbox); rendering.Child = previewHost;

        var content = new Grid
        {
            Margin = new Thickness(12, 0, 20, 16)
        };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        // The fixed 16-unit column is a gap; the remaining width goes three fifths to the preview
        // and two fifths to the table.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        // The preview pane has no column set, so it sits in column 0.
        content.Children.Add(UiKit.PaneWithShadow(rendering));

        var rowsHost = new StackPanel();
        foreach (var proposal in review.Proposals)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 4) };
            // The Include and Page shared size groups match the header grid's columns, and the
            // shared size scope on createPane makes header labels line up with every row's cells.
            row.ColumnDefinitions.Add(SizedColumn(34, "Include"));
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(SizedColumn(64, "Page"));
            var include = UiKit.CheckBox("");
            // A proposal starts included only when CoversPrintedText is false; otherwise the box
            // starts unchecked.
            include.IsChecked = proposal.CoversPrintedText == false;
            AutomationProperties.SetName(include, $"{L("Str_AutoBookmarks_Include")} {proposal.SuggestedName}");
            var name = UiKit.Field();
            name.Text = proposal.SuggestedName;
            AutomationProperties.SetName(name, L("Str_FieldPreset_Name"));
            // PageIndex is zero-based, so index 0 is shown as page 1.
            var page = new TextBlock
            {
                Text = (proposal.PageIndex + 1).ToString(),
                Foreground = UiKit.Brush("TextBrush"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L("Str_AutoBookmarks_Page")
            };
            Grid.SetColumn(name, 1); Grid.SetColumn(page, 2);
            row.Children.Add(include); row.Children.Add(name); row.Children.Add(page);
            // Repeated triggers for the proposal already shown return at the Id check in
            // ShowProposal, so hovering and focusing the same row render only once.
            name.GotKeyboardFocus += (_, _) => ShowProposal(proposal);
            include.GotKeyboardFocus += (_, _) => ShowProposal(proposal);
            row.MouseEnter += (_, _) => ShowProposal(proposal);
            rowsHost.Children.Add(row);
            _rows.Add((proposal, include, name));
        }
        var rows = new ScrollViewer { Content = rowsHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var createPane = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetIsSharedSizeScope(createPane, true);
        DockPanel.SetDock(footer, Dock.Bottom); createPane.Children.Add(footer);
        var header = new Grid { Margin = new Thickness(3, 0, 3, 4) };
        header.ColumnDefinitions.Add(SizedColumn(34, "Include"));
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(SizedColumn(64, "Page"));
        // The key order must match the row columns: index 0 gets a right margin and index 2 is
        // centred like the page numbers.
        string[] headers = ["Str_AutoBookmarks_Include", "Str_FieldPreset_Name", "Str_AutoBookmarks_Page"];
        for (int i = 0; i < headers.Length; i++)
        {
            TextBlock label = new()
            {
                Text = L(headers[i]),
                ToolTip = L(headers[i]),
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = i == 2 ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Stretch,
                Margin = i == 0 ? new Thickness(0, 0, 8, 0) : new Thickness(0)
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            Grid.SetColumn(label, i); header.Children.Add(label);
        }
        DockPanel.SetDock(header, Dock.Top); createPane.Children.Add(header);
        createPane.Children.Add(DialogParts.Well(rows));
        Grid.SetColumn(createPane, 2); content.Children.Add(createPane);
        Content = DialogFrame.Frame(
            this,
            owner,
            Title,
            Close,
            content);
        // Focusing the first name may already render it through GotKeyboardFocus; the explicit
        // call then returns at the Id check, and otherwise it ensures a preview appears.
        Loaded += (_, _) =>
        {
            if (_rows.Count > 0)
            {
                _rows[0].Name.Focus(); ShowProposal(_rows[0].Proposal);
            }
        };
    }

    private void ShowProposal(PdfFormFieldProposal proposal)
    {
        if (_shownProposalId == proposal.Id) return;
        try
        {
            RenderProposal(proposal);
            _shownProposalId = proposal.Id;
        }
        catch (Exception x)
        {
            // Any render error replaces the preview with a message and leaves _shownProposalId
            // unchanged.
            _preview.Children.Clear();
            _preview.Children.Add(new TextBlock
            {
                Text = $"{L("Str_DocumentTools_Failed")}\n{x.Message}",
                TextWrapping = TextWrapping.Wrap,
                Width = 500,
                Foreground = UiKit.Brush("TextBrush")
            });
        }
    }

    private void RenderProposal(PdfFormFieldProposal proposal)
    {
        // Page information is read again on every render, even when the bitmap is cached, and
        // proposal.PageIndex indexes it directly.
        var pages = PdfPageInformation.Read(_document);
        var page = pages[proposal.PageIndex];
        if (!_pages.TryGetValue(proposal.PageIndex, out var image))
        {
            // Enough scale for a printed field name, rendered through the working CMYK
            // profiles so the page colours match the main view.
            double pageAspect = page.Rotation % 180 == 0
                ? page.Height / page.Width
                : page.Width / page.Height;
            // Width is fixed at 720 pixels and height follows the aspect, which is inverted for 90
            // and 270 degree rotation. For example, a 612 by 792 page unrotated gives 792 / 612 ≈
            // 1.294 and a height of 932, while rotated 90 it gives a height of 556.
            int width = 720, height = Math.Max(1, (int)Math.Round(width * pageAspect));
            var rendered = new PdfPageRenderer(_document).Render(
                proposal.PageIndex,
                WorkingCmykProfiles.Apply(new PdfRenderOptions(width, height, TransparentBackground: false)));
            // The bitmap is Bgra32 at 96 DPI with a stride of width times 4, so one pixel is one
            // device-independent unit and overlay coordinates can use pixel sizes directly.
            image = BitmapSource.Create(
                rendered.Width,
                rendered.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                rendered.Pixels.ToArray(),
                rendered.Width * 4);
            image.Freeze();
            // Once three pages are cached, the whole cache is cleared before adding the next, so
            // it never holds more than three bitmaps.
            if (_pages.Count >= 3) _pages.Clear();
            _pages[proposal.PageIndex] = image;
        }
        // Sizing the canvas to the bitmap lets the Viewbox scale the image and the outline
        // together, keeping the outline aligned at any dialog size.
        _preview.Width = image.PixelWidth; _preview.Height = image.PixelHeight;
        _preview.Children.Clear();
        _preview.Children.Add(new System.Windows.Controls.Image
        {
            Source = image,
            Width = image.PixelWidth,
            Height = image.PixelHeight
        });
        var bounds = proposal.Bounds;
        // Proposal bounds are shifted to be relative to the page's left and bottom edges, then
        // mapped into bitmap pixels with the page rotation, passed as left, bottom, right, top.
        var rect = RedactionGeometry.PageToCanvas(
            bounds.Left - page.Left, bounds.Bottom - page.Bottom,
            bounds.Right - page.Left, bounds.Top - page.Bottom,
            page.Width, page.Height, image.PixelWidth, image.PixelHeight, page.Rotation);
        var outline = new Rectangle
        {
            Width = Math.Max(2, rect.Width), Height = Math.Max(2, rect.Height),
            StrokeThickness = 3
        };
        outline.SetResourceReference(Shape.StrokeProperty, "SelectionAccent");
        Canvas.SetLeft(outline, rect.Left); Canvas.SetTop(outline, rect.Top);
        _preview.Children.Add(outline);
    }

    private void Commit()
    {
        // At least one row must be checked, no checked name may be blank, and trimmed names must
        // be distinct by ordinal comparison. So " Date" and "Date" collide, but "Date" and "date"
        // do not.
        var selected = _rows.Where(row => row.Include.IsChecked == true).ToArray();
        if (selected.Length == 0 || selected.Any(row => string.IsNullOrWhiteSpace(row.Name.Text)) ||
            selected.Select(row => row.Name.Text.Trim()).Distinct(StringComparer.Ordinal).Count() !=
            selected.Length)
        {
            KillerDialog.Show(this, L("Str_FormTools_InvalidNames"), Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Each Accept or Reject result is carried into the next step, while _review is never
        // reassigned, so a later Commit after an apply failure starts again from the original
        // review.
        PdfFormRecognitionReview review = _review;
        foreach (var row in _rows)
        {
            review = row.Include.IsChecked == true
                ? review.Accept(row.Proposal.Id, row.Name.Text.Trim())
                : review.Reject(row.Proposal.Id);
        }
        // If applying fails, the message is shown and the dialog stays open with Result unset.
        try { review.ApplyAccepted(_document); }
        catch (Exception x)
        {
            KillerDialog.Show(this, $"{L("Str_DocumentTools_Failed")}\n{x.Message}",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult on a modal dialog also closes it.
        Result = review; DialogResult = true;
    }

    /// <summary>
    /// Auto width with a minimum lets the shared size group widen every matching column to its
    /// widest cell.
    /// </summary>
    private static ColumnDefinition SizedColumn(double minWidth, string group) => new()
    { Width = GridLength.Auto, MinWidth = minWidth, SharedSizeGroup = group };

    /// <summary>
    /// Falls back to the key itself when the resource is missing or is not a string.
    /// </summary>
    private static string L(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;
}
