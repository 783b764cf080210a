/*
 * Runs a modal editor that lets the user pick a detected paragraph on a PDF page, retype it,
 * reshape its box, font size, leading and alignment, preview the result, and hand back a
 * PdfParagraphPlan in Result. The constructor builds the UI and fills the fields from the first
 * candidate. Every user edit goes through Invalidate, which cancels any running preview and drops
 * the previous plan. Preview builds a plan, applies it to a separate opened document and renders
 * it off the UI thread, and Apply becomes possible only after that. Page flips re-inspect the new
 * page and bump a generation counter so that renders still in flight for the old page are ignored.
 */
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Fonts;
using KillerPdf.Engine.Rendering;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPDF.Shell;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace KillerPDF;

internal sealed partial class ParagraphEditDialog : Window
{
	private readonly KillerPdf.Engine.Documents.PdfDocument _document;
	private readonly IReadOnlyList<PdfPageInformation> _pages;
	/// <summary>
	/// Per-page callback; when it returns true the page is not inspected and the rotated-text
	/// refusal is shown instead. When none is given, it treats every page as unrotated.
	/// </summary>
	private readonly Func<int, bool> _pageRotated;
	private int _pageIndex;
	private PdfPageInformation _page;
	private IReadOnlyList<PdfParagraphCandidate> _candidates;
	private IReadOnlyList<PdfParagraphInspection> _refusals;
	private readonly Grid _pageView;
	private readonly Button _previousPage;
	private readonly Button _nextPage;
	private readonly TextBlock _pageCounter;
	/// <summary>
	/// Incremented on each page flip; async loads capture it and discard their result if it has
	/// changed by the time they finish.
	/// </summary>
	private int _pageGeneration;
	/// <summary>
	/// Set by typing in any field or changing alignment, and cleared when a candidate is loaded;
	/// ShowPage asks before throwing such edits away.
	/// </summary>
	private bool _userEdited;
	private readonly ComboBox _candidateBox;
	private readonly TextBox _text;
	/// <summary>
	/// Order is left, top, width, height, font size, leading, all in PDF points; "top" is measured
	/// down from the page's top edge, not up from the PDF origin.
	/// </summary>
	private readonly TextBox[] _numbers = new TextBox[6];
	private readonly ComboBox _alignment;
	private readonly TextBlock _status;
	private readonly TextBlock _fontLabel;
	private readonly Image _image = new();
	private readonly Canvas _overlay;
	private readonly Rectangle _box = new() { StrokeThickness = 3, IsHitTestVisible = false };
	private readonly Thumb _resize;
	private readonly CheckBox _original;
	private readonly Button _preview;
	private readonly Button _apply;
	private double _pixelsPerPoint;
	private BitmapSource _originalImage, _editedImage;
	/// <summary>
	/// Set only by a completed preview and cleared by Invalidate; Apply copies it into Result.
	/// </summary>
	private PdfParagraphPlan _plan;
	/// <summary>
	/// Non-null while a preview runs; it blocks Apply, page flips and a second preview.
	/// </summary>
	private CancellationTokenSource _operation;
	/// <summary>
	/// _setting mutes the change handlers while code writes the fields; _boxEdited records that the
	/// first four fields were changed by hand or by dragging; _closed stops async continuations
	/// from touching the UI.
	/// </summary>
	private bool _setting, _boxEdited, _closed;
	/// <summary>
	/// Stays null unless Apply is pressed after a successful preview.
	/// </summary>
	internal PdfParagraphPlan Result { get; private set; }
	internal int PageIndex => _pageIndex;

	/// <summary>
	/// Inspects the starting page itself and passes no rotation callback, so every page counts as
	/// unrotated.
	/// </summary>
	internal ParagraphEditDialog(
		Window owner, KillerPdf.Engine.Documents.PdfDocument document, int pageIndex, double scale, Point? pagePoint = null)
		: this(owner, document, pageIndex, scale, pagePoint, PdfParagraphEditor.InspectCandidates(document, pageIndex))
	{
	}

	/// <summary>
	/// The caller supplies the inspection for the starting page; later pages are inspected by
	/// ShowPage.
	/// </summary>
	internal ParagraphEditDialog(
		Window owner, KillerPdf.Engine.Documents.PdfDocument document, int pageIndex, double scale, Point? pagePoint,
		PdfParagraphCandidateInspection inspection, Func<int, bool> pageRotated = null)
	{
		_document = document;
		_pageIndex = pageIndex;
		_pageRotated = pageRotated ?? (static _ => false);
		_pages = PdfPageInformation.Read(document);
		_page = _pages[pageIndex];
		// Fits the longer page side to 1000 px, e.g. a 612 x 792 pt page gives min(1.634, 1.2626)
		// = 1.2626 px/pt and a 773 x 1000 px view.
		_pixelsPerPoint = Math.Min(1000 / _page.Width, 1000 / _page.Height);
		_candidates = inspection.Candidates;
		_refusals = inspection.Refusals;
		Title = "KillerPDF - " + L("Str_Paragraph_Title");
		// The scale is clamped to 0.7–2.5 and applied to the base size, but the window never
		// exceeds the work area minus 40 px.
		scale = Math.Clamp(scale, 0.7, 2.5);
		Width = Math.Min(980 * scale, SystemParameters.WorkArea.Width - 40);
		Height = Math.Min(720 * scale, SystemParameters.WorkArea.Height - 40);
		MinWidth = ScaledDialogFit.Minimum(640, 320, scale, SystemParameters.WorkArea.Width - 40);
		MinHeight = ScaledDialogFit.Minimum(460, 280, scale, SystemParameters.WorkArea.Height - 40);
		UseLayoutRounding = true;
		DialogFrame.Configure(this, owner, minimizable: true, snappable: true);
		DialogFrame.KeepDeclaredMinimum(this);
		Id(this, "ParagraphEditDialog");
		var root = new DockPanel { LayoutTransform = new ScaleTransform(scale, scale) };
		var side = new Border { Width = 288, Background = Brushes.Transparent, Padding = new Thickness(16, 8, 0, 14) };
		DockPanel.SetDock(side, Dock.Right);
		var panel = new DockPanel();
		var buttonsPanel = new StackPanel { Margin = new Thickness(0, 10, 16, 0) };
		_status = Note(""); _status.FontSize = 12; Id(_status, "ParagraphStatus");
		AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
		_fontLabel = Note(""); _fontLabel.FontSize = 12;
		var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
		_preview = Button("Str_Dlg_Preview", "ParagraphPreview", false);
		_preview.Click += async (_, _) => await Preview();
		var cancel = Button("Str_Btn_Cancel", "ParagraphCancel", false);
		cancel.IsCancel = true; cancel.Click += (_, _) => Close();
		_apply = Button("Str_Tf_Apply", "ParagraphApply", true);
		_apply.IsEnabled = false;
		// Result is set before Close so the caller can read it once the dialog returns.
		_apply.Click += (_, _) => { if (_plan is not null && _operation is null) { Result = _plan; Close(); } };
		buttons.Children.Add(_preview); buttons.Children.Add(cancel); buttons.Children.Add(_apply);
		buttonsPanel.Children.Add(_status); buttonsPanel.Children.Add(_fontLabel); buttonsPanel.Children.Add(buttons);
		DockPanel.SetDock(buttonsPanel, Dock.Bottom); panel.Children.Add(buttonsPanel);
		var fields = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
		var hint = Note("Str_Paragraph_Hint"); hint.FontSize = 12;
		hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
		fields.Children.Add(hint);
		_candidateBox = new() { Style = UiKit.DarkComboStyle, Margin = new Thickness(0, 8, 0, 8), ItemsSource = CandidateItems() };
		Id(_candidateBox, "ParagraphCandidates", "Str_Paragraph_Select");
		fields.Children.Add(_candidateBox);
		fields.Children.Add(UiKit.GroupLabel(L("Str_Lbl_Text")));
		_text = UiKit.Field(double.NaN);
		_text.AcceptsReturn = true;
		_text.TextWrapping = TextWrapping.Wrap;
		_text.Height = 200;
		_text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		_text.MaxLength = 10000;
		_text.VerticalContentAlignment = VerticalAlignment.Top;
		Id(_text, "ParagraphText", "Str_Lbl_Text");
		fields.Children.Add(_text);
		var grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, -8, 0) };
		var labels = new[] { "Str_Pos_Left", "Str_Pos_Top", "Str_Sign_Width", "Str_Sign_Height", "Str_Stamp_FontSize", "Str_Paragraph_Leading" };
		var ids = new[] { "Left", "Top", "Width", "Height", "FontSize", "Leading" };
		for (int i = 0; i < _numbers.Length; i++)
		{
			var item = new StackPanel { Margin = new Thickness(0, 2, 8, 4) };
			item.Children.Add(UiKit.GroupLabel(L(labels[i])));
			var number = UiKit.Field(double.NaN);
			_numbers[i] = number;
			Id(number, "Paragraph" + ids[i], labels[i]);
			// Only left, top, width and height count as box fields; the |= below means a later
			// font-size edit does not clear an earlier box edit.
			bool boxField = i < 4;
			number.TextChanged += (_, _) => { if (!_setting) { _boxEdited |= boxField; _userEdited = true; Invalidate(); } };
			item.Children.Add(number); grid.Children.Add(item);
		}
		var alignmentPanel = new StackPanel { Margin = new Thickness(0, 2, 8, 4) };
		alignmentPanel.Children.Add(UiKit.GroupLabel(L("Str_Paragraph_Alignment")));
		_alignment = new ComboBox { Style = UiKit.DarkComboStyle, ItemsSource = new[] { L("Str_Paragraph_Left"), L("Str_Paragraph_Center"), L("Str_Paragraph_Right") }, SelectedIndex = 0 };
		Id(_alignment, "ParagraphAlignment", "Str_Paragraph_Alignment"); alignmentPanel.Children.Add(_alignment); grid.Children.Add(alignmentPanel);
		fields.Children.Add(grid);
		_original = UiKit.CheckBox(L("Str_Paragraph_Original"));
		_original.IsChecked = true;
		_original.Margin = new Thickness(0, 8, 8, 4); Id(_original, "ParagraphOriginal");
		_original.Checked += (_, _) => _image.Source = _originalImage;
		// Before any preview there is no edited image, so unchecking still shows the original.
		_original.Unchecked += (_, _) => _image.Source = _editedImage ?? _originalImage;
		fields.Children.Add(_original);
		var sideScroll = new ScrollViewer
		{
			Content = fields,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
		};
		// The text box shrinks with the side panel's height, between 80 and 200 as computed by
		// ScaledDialogFit.
		sideScroll.SizeChanged += (_, _) => _text.Height = ScaledDialogFit.FieldHeight(200, 80, sideScroll.ActualHeight);
		panel.Children.Add(sideScroll);
		side.Child = panel; root.Children.Add(side);
		var right = new DockPanel();
		// The page bar exists only for documents with more than one page; otherwise the navigation
		// fields stay null, which UpdatePageNavigation checks for.
		if (_pages.Count > 1)
		{
			var pageBar = new Grid { Height = 24, Margin = new Thickness(4) };
			pageBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			pageBar.ColumnDefinitions.Add(new ColumnDefinition());
			pageBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			_previousPage = PageNavButtons.Previous(() => ShowPage(_pageIndex - 1));
			Id(_previousPage, "ParagraphPreviousPage");
			Grid.SetColumn(_previousPage, 0); pageBar.Children.Add(_previousPage);
			_pageCounter = new TextBlock
			{
				FontFamily = UiKit.MonoFont, FontSize = 12,
				HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
			};
			_pageCounter.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
			Id(_pageCounter, "ParagraphPageCounter");
			Grid.SetColumn(_pageCounter, 1); pageBar.Children.Add(_pageCounter);
			_nextPage = PageNavButtons.Next(() => ShowPage(_pageIndex + 1));
			Id(_nextPage, "ParagraphNextPage");
			Grid.SetColumn(_nextPage, 2); pageBar.Children.Add(_nextPage);
			DockPanel.SetDock(pageBar, Dock.Bottom); right.Children.Add(pageBar);
			Panel.SetZIndex(pageBar, 1);
		}
		var border = new Border { BorderThickness = new Thickness(1), CornerRadius = UiKit.RadCard, Margin = new Thickness(4, 0, 4, _pages.Count > 1 ? 0 : 4), ClipToBounds = true };
		border.SetResourceReference(Border.BackgroundProperty, "BgCanvas");
		border.SetResourceReference(Border.BorderBrushProperty, "PaneBorderBrush");
		var host = new Grid();
		// Grain is drawn only when the owner is a MainWindow that has a texture; opacity falls
		// back to 0.05 if the resource is missing or not a double.
		var grainSource = (owner as MainWindow)?.GrainTextureSource;
		if (grainSource is not null)
		{
			host.Children.Add(new Border
			{
				Background = new ImageBrush(grainSource)
				{
					TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute,
					Viewport = new Rect(0, 0, 256, 256), Stretch = Stretch.None
				},
				Opacity = Application.Current.Resources["GrainOpacity"] is double opacity ? opacity : 0.05,
				IsHitTestVisible = false
			});
		}
		// The page grid is sized in render pixels and the Viewbox scales it uniformly, so overlay
		// coordinates divided by _pixelsPerPoint give points.
		double pageWidth = Math.Ceiling(_page.Width * _pixelsPerPoint), pageHeight = Math.Ceiling(_page.Height * _pixelsPerPoint);
		var page = new Grid { Width = pageWidth, Height = pageHeight, Background = Brushes.White };
		_pageView = page;
		RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
		_image.Stretch = Stretch.Fill; page.Children.Add(_image);
		_overlay = new Canvas { Background = Brushes.Transparent };
		Id(_overlay, "ParagraphPage", "Str_Paragraph_Select");
		_box.SetResourceReference(Shape.StrokeProperty, "SelectionAccent"); _overlay.Children.Add(_box);
		_resize = new Thumb
		{
			Width = 20, Height = 20, Cursor = Cursors.SizeNWSE, Background = UiKit.Brush("PrimaryBrush"),
			BorderBrush = Brushes.White, BorderThickness = new Thickness(1)
		};
		Id(_resize, "ParagraphResize", "Str_Paragraph_Hint");
		_overlay.Children.Add(_resize);
		page.Children.Add(_overlay);
		host.Children.Add(new Viewbox
		{
			Child = page,
			Stretch = Stretch.Uniform, Margin = new Thickness(24), Effect = new DropShadowEffect
			{
				Color = Colors.Black, BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.45
			}
		});
		// Converts the click to PDF points with the y axis flipped to the bottom-left origin; e.g.
		// y = 100 px at 1.2626 px/pt on a 792 pt page is 79.2 pt down, so 712.8.
		_overlay.MouseLeftButtonDown += (_, e) =>
		{
			var point = e.GetPosition(_overlay);
			SelectAt(new Point(point.X / _pixelsPerPoint, _page.Height - point.Y / _pixelsPerPoint));
			e.Handled = true;
		};
		// The drag changes only width and height, kept inside the page and at least 1 pt unless
		// less room remains; e.g. left 500 on a 612 pt page caps width at 112. If the fields do
		// not parse, the drag is ignored.
		_resize.DragDelta += (_, e) =>
		{
			if (!TryNumbers(out var numbers)) return;
			double maximumWidth = Math.Max(0, _page.Width - numbers[0]);
			double maximumHeight = Math.Max(0, _page.Height - numbers[1]);
			numbers[2] = Math.Clamp(numbers[2] + e.HorizontalChange / _pixelsPerPoint, Math.Min(1, maximumWidth), maximumWidth);
			numbers[3] = Math.Clamp(numbers[3] + e.VerticalChange / _pixelsPerPoint, Math.Min(1, maximumHeight), maximumHeight);
			_boxEdited = true;
			// SetNumbers mutes the field handlers, so the edit flag and Invalidate are applied
			// here directly.
			SetNumbers(numbers);
			Invalidate();
		};
		border.Child = host; right.Children.Add(UiKit.PaneWithShadow(border)); root.Children.Add(right);
		Content = DialogFrame.Frame(this, owner, Title, Close, root);
		_candidateBox.SelectionChanged += (_, _) => SelectCandidate();
		_text.TextChanged += (_, _) => { if (!_setting) { _userEdited = true; Invalidate(); } };
		_alignment.SelectionChanged += (_, _) => { if (!_setting) { _userEdited = true; Invalidate(); } };
		// The SelectionChanged handler is attached above, so this selection runs SelectCandidate
		// and fills the fields.
		_candidateBox.SelectedIndex = _candidates.Count > 0 ? 0 : -1;
		if (_candidates.Count == 0)
		{
			_status.Text = RefusalMessage(inspection);
		}
		// pagePoint is in PDF points; a hit on another candidate replaces the default first
		// selection.
		if (pagePoint is { } point) SelectAt(point);
		_preview.IsEnabled = _candidates.Count > 0;
		_text.IsEnabled = _candidates.Count > 0;
		UpdatePageNavigation();
		// The original page is rendered only once the window has loaded; focus is skipped if the
		// dialog was closed during the render.
		Loaded += async (_, _) =>
		{
			await LoadOriginalImage();
			if (!_closed) _text.Focus();
		};
		// Cancels a running preview; _closed makes pending continuations return without touching
		// controls.
		Closed += (_, _) => { _closed = true; _operation?.Cancel(); };
	}

	/// <summary>
	/// Labels are "n. text", with the first 100 characters and newlines turned into spaces;
	/// replacing a char by a char keeps the length, so the slice stays in range.
	/// </summary>
	private string[] CandidateItems() => _candidates.Select(static (candidate, index)
		=> $"{index + 1}. {candidate.Text.Replace('\n', ' ')[..Math.Min(100, candidate.Text.Length)]}").ToArray();

	/// <summary>
	/// Renders without cancellation on a pool thread, then keeps the bitmap only if the dialog is
	/// still open and still on the same page.
	/// </summary>
	private async Task LoadOriginalImage()
	{
		int generation = _pageGeneration, pageIndex = _pageIndex;
		var page = _page;
		try
		{
			var image = await Task.Run(() => Render(_document, pageIndex, page, CancellationToken.None));
			if (_closed || generation != _pageGeneration) return;
			_originalImage = image;
			// Respects the checkbox: the original is shown when it is checked, otherwise the
			// edited image if one exists.
			_image.Source = _original.IsChecked == true ? _originalImage : _editedImage ?? _originalImage;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			if (_closed || generation != _pageGeneration) return;
			_status.Text = L("Str_Paragraph_Unsupported");
			// A failed render also disables Preview; OutOfMemoryException is not caught and
			// propagates.
			_preview.IsEnabled = false;
		}
	}

	private void ShowPage(int index)
	{
		// Ignored while a preview runs, for an out-of-range index and for the current page.
		if (_operation is not null || index < 0 || index >= _pages.Count || index == _pageIndex) return;
		if (_userEdited && KillerDialog.Show(
			this, L("Str_Paragraph_DiscardOnFlip"), "KillerPDF", MessageBoxButton.YesNo,
			MessageBoxImage.Question, owner: true,
			defaultResult: MessageBoxResult.No) != MessageBoxResult.Yes) return;
		PdfParagraphCandidateInspection inspected;
		// Inspection runs before any state changes, so a failure leaves the current page and its
		// fields intact.
		try
		{
			inspected = _pageRotated(index)
				? new([], [])
				: PdfParagraphEditor.InspectCandidates(_document, index);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			_status.Text = L("Str_Paragraph_Unsupported");
			return;
		}
		// Bumping the generation first makes any original render or preview still running for the
		// old page discard its result.
		_pageGeneration++;
		_pageIndex = index;
		_page = _pages[index];
		_pixelsPerPoint = Math.Min(1000 / _page.Width, 1000 / _page.Height);
		_pageView.Width = Math.Ceiling(_page.Width * _pixelsPerPoint);
		_pageView.Height = Math.Ceiling(_page.Height * _pixelsPerPoint);
		_candidates = inspected.Candidates;
		_refusals = inspected.Refusals;
		_originalImage = null;
		_image.Source = null;
		// Fields are cleared with handlers muted; Invalidate then drops the old plan and hides the
		// box because the empty fields fail TryNumbers.
		_setting = true;
		_candidateBox.ItemsSource = CandidateItems();
		_candidateBox.SelectedIndex = -1;
		_text.Text = "";
		foreach (var number in _numbers) number.Text = "";
		_alignment.SelectedIndex = 0;
		_setting = false;
		_boxEdited = false;
		_userEdited = false;
		Invalidate();
		// Selecting index 0 runs SelectCandidate, which refills the fields from the new page's
		// first candidate.
		if (_candidates.Count > 0) _candidateBox.SelectedIndex = 0;
		else
		{
			_status.Text = _pageRotated(index)
				? RefusalText(PdfParagraphRefusalCode.RotatedText) : RefusalMessage(inspected);
		}
		_preview.IsEnabled = _text.IsEnabled = _candidates.Count > 0;
		UpdatePageNavigation();
		// Fire-and-forget; the generation check inside LoadOriginalImage drops the result if the
		// user flips again first.
		_ = LoadOriginalImage();
	}

	private void UpdatePageNavigation()
	{
		if (_pageCounter is null || _previousPage is null || _nextPage is null) return;
		_pageCounter.Text = $"{_pageIndex + 1} / {_pages.Count}";
		// Both arrows stay disabled while a preview runs and at the first or last page.
		_previousPage.IsEnabled = _operation is null && _pageIndex > 0;
		_nextPage.IsEnabled = _operation is null && _pageIndex + 1 < _pages.Count;
	}

	/// <summary>
	/// Takes a point in PDF points with y upward; the first candidate whose source region contains
	/// it is selected, otherwise a containing refusal region's reason is shown, otherwise nothing
	/// changes.
	/// </summary>
	private void SelectAt(Point point)
	{
		int index = _candidates.ToList().FindIndex(candidate
			=> point.X >= candidate.SourceRegion.Left && point.X <= candidate.SourceRegion.Right
			&& point.Y >= candidate.SourceRegion.Bottom && point.Y <= candidate.SourceRegion.Top);
		if (index >= 0)
		{
			_candidateBox.SelectedIndex = index;
			return;
		}
		var refusal = _refusals.FirstOrDefault(item => item.Region is { } bounds
			&& point.X >= bounds.Left && point.X <= bounds.Right
			&& point.Y >= bounds.Bottom && point.Y <= bounds.Top);
		if (refusal is not null) _status.Text = string.Format(L("Str_Paragraph_Refused"), refusal.Reason);
	}

	/// <summary>
	/// Loads a candidate: text, left alignment and its default box, font size and leading, with the
	/// edit flags cleared so untouched fields are later read at full precision.
	/// </summary>
	private void SelectCandidate()
	{
		var index = _candidateBox.SelectedIndex;
		if (index < 0 || index >= _candidates.Count) return;
		var candidate = _candidates[index];
		_setting = true;
		_text.Text = candidate.Text;
		_alignment.SelectedIndex = 0;
		_setting = false;
		_boxEdited = false;
		_userEdited = false;
		ShowBox(PdfParagraphEditor.DefaultBox(candidate, _page.Width, _page.Height), candidate.FontSize, candidate.Leading);
		Invalidate();
	}

	/// <summary>
	/// Turns PDF bounds into field values; e.g. a box with Top 700 on a 792 pt page shows 92 in the
	/// top field.
	/// </summary>
	private void ShowBox(PdfContentBounds box, double fontSize, double leading) => SetNumbers([
		box.Left, _page.Height - box.Top, box.Right - box.Left, box.Top - box.Bottom, fontSize, leading]);

	private void SetNumbers(double[] values)
	{
		_setting = true;
		// Values are shown with up to three decimals in the current culture, so the field text may
		// be rounded.
		for (int i = 0; i < values.Length; i++) _numbers[i].Text = values[i].ToString("0.###", CultureInfo.CurrentCulture);
		_setting = false;
	}

	/// <summary>
	/// If the field still shows exactly the rounded text of source, the full-precision source is
	/// returned; otherwise the typed text is parsed. E.g. 11.04567 shows as "11.046" and, if
	/// untouched, comes back as 11.04567. Call it only after TryNumbers has succeeded, because
	/// Parse throws on bad text.
	/// </summary>
	private double Unrounded(int field, double source)
	{
		string text = source.ToString("0.###", CultureInfo.CurrentCulture);
		return _numbers[field].Text == text
			? source : double.Parse(_numbers[field].Text, NumberStyles.Float, CultureInfo.CurrentCulture);
	}

	/// <summary>
	/// All six must parse as finite and non-negative, and width, height, font size and leading must
	/// be above zero; the box must fit the page within 0.001 pt, e.g. left 500 + width 112.0005 on
	/// a 612 pt page passes.
	/// </summary>
	private bool TryNumbers(out double[] values)
	{
		values = new double[6];
		for (int i = 0; i < values.Length; i++)
		{
			if (!double.TryParse(_numbers[i].Text, NumberStyles.Float, CultureInfo.CurrentCulture, out values[i])
				|| !double.IsFinite(values[i]) || values[i] < 0 || (i >= 2 && values[i] <= 0))
				return false;
		}
		return values[0] + values[2] <= _page.Width + .001 && values[1] + values[3] <= _page.Height + .001;
	}

	/// <summary>
	/// Every edit path calls this, so any change cancels a preview, disables Apply and returns to
	/// the original image.
	/// </summary>
	private void Invalidate()
	{
		_operation?.Cancel();
		_plan = null; _apply.IsEnabled = false;
		_editedImage = null; _image.Source = _originalImage; _original.IsChecked = true;
		// The status is reset to the hyphen note, which replaces any earlier refusal or error
		// message.
		_fontLabel.Text = ""; _status.Text = HyphenNote();
		PlaceBox();
	}

	/// <summary>
	/// Builds the plan from the chosen paragraph, its text and the fields, and renders the page
	/// with it applied off the UI thread. Apply is possible only once that preview is shown; any
	/// edit in between cancels it (Invalidate).
	/// </summary>
	private async Task Preview()
	{
		int index = _candidateBox.SelectedIndex;
		if (_operation is not null || index < 0 || index >= _candidates.Count) return;
		if (!TryNumbers(out _))
		{
			_status.Text = L("Str_Paragraph_BadBox");
			return;
		}
		// Runs after validation so a bad box keeps the current preview and only shows the message.
		Invalidate();
		var candidate = _candidates[index];
		// Untouched fields hold the default box and the paragraph's own size and spacing, rounded
		// for show: Unrounded gives those back exactly.
		var box = PdfParagraphEditor.DefaultBox(candidate, _page.Width, _page.Height);
		if (_boxEdited)
		{
			// The top field is measured from the page's top edge and is converted back to a PDF y
			// coordinate before the bounds are rebuilt.
			double left = Unrounded(0, box.Left), top = _page.Height - Unrounded(1, _page.Height - box.Top);
			box = new PdfContentBounds(left, top - Unrounded(3, box.Top - box.Bottom), left + Unrounded(2, box.Right - box.Left), top);
		}
		double fontSize = Unrounded(4, candidate.FontSize), leading = Unrounded(5, candidate.Leading);
		// SelectedIndex can be -1, hence the Max; the combo's order is taken as the enum's numeric
		// order.
		var alignment = (PdfParagraphAlignment)Math.Max(0, _alignment.SelectedIndex);
		string text = _text.Text;
		// Page, index and generation are captured so a later flip cannot change what the worker
		// uses or what the result is checked against.
		int pageIndex = _pageIndex, generation = _pageGeneration;
		var page = _page;
		var operation = _operation = new CancellationTokenSource();
		_preview.IsEnabled = false;
		UpdatePageNavigation();
		try
		{
			// Font choice, plan building, applying it to a newly opened document and rendering all
			// run on the thread pool; the token can end the render early.
			var (plan, image, fontName) = await Task.Run(() =>
			{
				var (name, font) = ParagraphFont(candidate.FontName, text);
				var plan = new PdfParagraphPlan(pageIndex, candidate, text, box, fontSize, leading, alignment, font);
				var edited = KillerPdf.Engine.Documents.PdfDocument.Open(PdfParagraphEditor.Apply(_document, plan));
				return (plan, Render(edited, pageIndex, page, operation.Token), name);
			}, operation.Token);
			// A cancelled, closed or stale preview leaves the dialog as Invalidate left it.
			if (_closed || operation.IsCancellationRequested || generation != _pageGeneration) return;
			_plan = plan;
			_editedImage = image;
			_fontLabel.Text = string.Format(L("Str_Paragraph_Font"), fontName);
			_original.IsChecked = false;
			_apply.IsEnabled = true;
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// Errors are reported only for previews that were not cancelled; a cancelled preview
			// fails silently.
			if (!_closed && !operation.IsCancellationRequested) _status.Text = L("Str_Paragraph_Unsupported");
		}
		finally
		{
			// Cleared before the source is disposed, so a later Invalidate never cancels a disposed one.
			if (_operation == operation) _operation = null;
			operation.Dispose();
			if (!_closed)
			{
				_preview.IsEnabled = _candidates.Count > 0;
				UpdatePageNavigation();
			}
		}
	}

	/// <summary>
	/// The installed face the new text is set in, with the name the dialog shows for it: the
	/// paragraph's own font when it is installed, may be embedded and has every character (the
	/// PDF name gives the family, and the style in a suffix such as "-BoldItalic"); else an
	/// installed family of its kind (<see cref="SourceFontKind.Families"/>) that has them, or any
	/// installed family that has them, in the same style.
	/// </summary>
	private static (string Name, TrueTypeFont Font) ParagraphFont(string pdfName, string text)
	{
		// The family is the text before the first '-' or ','; e.g. "Times-BoldItalic" gives
		// "Times", bold and italic.
		string family = pdfName.Split('-', ',')[0];
		bool bold = pdfName.Contains("Bold", StringComparison.OrdinalIgnoreCase);
		bool italic = pdfName.Contains("Italic", StringComparison.OrdinalIgnoreCase)
			|| pdfName.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
		// Only visible characters are required, so spaces and line breaks never disqualify a face.
		int[] needed = [.. text.EnumerateRunes().Where(rune => !Rune.IsControl(rune) && !Rune.IsWhiteSpace(rune)).Select(rune => rune.Value)];
		TrueTypeFont? Usable(byte[]? bytes)
		{
			if (bytes is null) return null;
			var font = TrueTypeFont.Load(bytes);
			// Glyph id 0 is the TrueType missing-glyph slot, so any character that maps to it
			// rules the face out.
			return font.EmbeddingAllowed && needed.All(code => font.GetGlyphId(code) != 0) ? font : null;
		}
		if (family.Length > 0 && Usable(InstalledPdfFontResolver.Instance.Resolve(family, bold, italic)) is { } own)
			return (family, own);
		// Next an installed face of the same kind (serif, sans or mono) before the interface's stack.
		foreach (string kin in SourceFontKind.Families(pdfName))
			if (Usable(InstalledFontCatalog.FaceBytes(kin, bold, italic)) is { } near)
				return (kin, near);
		// As a last resort a family is picked by coverage of the text; if that face is still
		// unusable, an exception is thrown and Preview reports it as unsupported.
		string installed = FontCoverage.PickFamily(family, text);
		return (installed, Usable(InstalledFontCatalog.FaceBytes(installed, bold, italic))
			?? throw new InvalidOperationException("No installed font can set this text."));
	}

	/// <summary>
	/// Lists the candidate's distinct hyphen guesses that still occur in the text (ordinal,
	/// case-sensitive); it is empty when there are none or nothing is selected.
	/// </summary>
	private string HyphenNote()
	{
		if (_candidateBox.SelectedIndex < 0 || _candidateBox.SelectedIndex >= _candidates.Count) return "";
		var hits = _candidates[_candidateBox.SelectedIndex].HyphenGuesses.Distinct()
			.Where(word => _text.Text.Contains(word, StringComparison.Ordinal)).ToArray();
		return hits.Length == 0 ? "" : string.Format(L("Str_Paragraph_HyphensToCheck"), string.Join(", ", hits));
	}

	/// <summary>
	/// The box and its handle are hidden whenever the fields are invalid; otherwise points are
	/// scaled to pixels, e.g. a left of 72 pt at 1.2626 px/pt is 90.9 px.
	/// </summary>
	private void PlaceBox()
	{
		bool has = TryNumbers(out var values);
		_box.Visibility = _resize.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
		if (!has) return;
		double left = values[0] * _pixelsPerPoint, top = values[1] * _pixelsPerPoint;
		_box.Width = values[2] * _pixelsPerPoint; _box.Height = values[3] * _pixelsPerPoint;
		Canvas.SetLeft(_box, left); Canvas.SetTop(_box, top);
		// Centres the resize handle on the box's bottom-right corner.
		Canvas.SetLeft(_resize, left + _box.Width - _resize.Width / 2);
		Canvas.SetTop(_resize, top + _box.Height - _resize.Height / 2);
	}

	private static BitmapSource Render(
		KillerPdf.Engine.Documents.PdfDocument document, int pageIndex, PdfPageInformation source,
		CancellationToken cancellation)
	{
		// Uses the same fit-to-1000 scale as the dialog so the bitmap fills the page grid pixel
		// for pixel.
		double scale = Math.Min(1000 / source.Width, 1000 / source.Height);
		var renderer = new PdfPageRenderer(document, KillerPDF.Services.InstalledPdfFontResolver.Instance);
		var result = renderer.Render(pageIndex, WorkingCmykProfiles.Apply(new PdfRenderOptions(
			(int)Math.Ceiling(source.Width * scale), (int)Math.Ceiling(source.Height * scale),
			false, true, true, 536870912L)), cancellation);
		// The render's diagnostics are classified and checked before any bitmap is built from the
		// result.
		PdfRenderCompleteness.RequireComplete(pageIndex, PdfRenderCompleteness.Classify(result.Diagnostics));
		var bitmap = BitmapSource.Create(result.Width, result.Height, 96, 96,
			PixelFormats.Bgra32, null, result.Pixels.ToArray(), result.Width * 4);
		// Freezing lets the bitmap created on a pool thread be used by the UI thread.
		bitmap.Freeze();
		return bitmap;
	}

	private static Button Button(string key, string id, bool accent)
	{
		var button = UiKit.Make(L(key), accent);
		button.Margin = new Thickness(8, 0, 0, 0); Id(button, id);
		return button;
	}

	/// <summary>
	/// An empty key gives an empty text, so a status line can start blank without a resource
	/// lookup.
	/// </summary>
	private static TextBlock Note(string key)
	{
		var text = new TextBlock { Text = key.Length == 0 ? "" : L(key), FontFamily = UiKit.UiFont, FontSize = 13, TextWrapping = TextWrapping.Wrap };
		text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
		return text;
	}

	/// <summary>
	/// Sets the automation id and, when a label key is given, the localized accessible name.
	/// </summary>
	private static void Id(DependencyObject element, string id, string? label = null)
	{
		AutomationProperties.SetAutomationId(element, id);
		if (label is not null) AutomationProperties.SetName(element, L(label));
	}

	/// <summary>
	/// Rotated text and no selection have their own messages; a null code or any other code maps to
	/// the generic unsupported text.
	/// </summary>
	internal static string RefusalText(PdfParagraphRefusalCode? code) => L(code switch
	{
		PdfParagraphRefusalCode.RotatedText => "Str_Paragraph_Rotated",
		PdfParagraphRefusalCode.NoTextSelected => "Str_Paragraph_NoText",
		_ => "Str_Paragraph_Unsupported"
	});

	/// <summary>
	/// One line for each distinct message: codes with fixed texts or an empty reason use
	/// RefusalText, and the others embed their reason.
	/// </summary>
	internal static string RefusalMessage(PdfParagraphCandidateInspection inspection)
		=> string.Join("\n", inspection.Refusals.Select(item => item.RefusalCode is PdfParagraphRefusalCode.RotatedText or PdfParagraphRefusalCode.NoTextSelected || item.Reason.Length == 0
			? RefusalText(item.RefusalCode) : string.Format(L("Str_Paragraph_Refused"), item.Reason)).Distinct());

	/// <summary>
	/// Falls back to the key itself when the resource is missing or is not a string.
	/// </summary>
	private static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
