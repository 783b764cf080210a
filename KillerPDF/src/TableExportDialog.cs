/*
 * Lets the user mark a rectangle on a rendered page preview, by dragging on it or by typing four
 * percentages, then extracts a table from that area on a background task and shows its cells as
 * editable text boxes. The percentage fields are the stored form of the area: dragging writes them
 * through SetArea, and TryRegion turns them back into preview pixels for drawing and detection.
 * Any change to the area runs InvalidateTable, so Export is enabled only after a successful Detect
 * on the current area. Closing the window cancels a running extraction, and Commit puts the edited
 * table into Result before closing. The page preview sits beside the controls or, below a body
 * width, inside them.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TorriTor.Windowing;
using KillerPdf.Engine.Documents;
using KillerPDF.Services;

namespace KillerPDF;

internal sealed class TableExportDialog : Window
{
	private readonly PdfDocument _document;
	private readonly int _pageIndex;
	private readonly int _rotation;
	/// <summary>
	/// The preview's pixel size is the coordinate space shared by the overlay, both rectangles,
	/// mouse positions and the area percentages.
	/// </summary>
	private readonly BitmapSource _preview;
	private readonly Canvas _overlay;
	/// <summary>
	/// Hit testing is off so the overlay canvas under it keeps receiving the drag events.
	/// </summary>
	private readonly Rectangle _box = new()
	{
		StrokeThickness = 3,
		IsHitTestVisible = false,
	};
	/// <summary>
	/// Outlines the bounds of the cell whose editor has keyboard focus; InvalidateTable hides it
	/// again.
	/// </summary>
	private readonly Rectangle _cellBox = new()
	{
		StrokeThickness = 2,
		IsHitTestVisible = false,
		Visibility = Visibility.Collapsed,
	};
	/// <summary>
	/// Left, top, width and height in that order, each a percentage from 0 to 100 of the preview
	/// size.
	/// </summary>
	private readonly TextBox[] _area = new TextBox[4];
	private readonly Grid _cells = new();
	/// <summary>
	/// One entry per extracted cell, with zero-based table row and column, added in row-major
	/// order; Commit compares each entry's text with the table.
	/// </summary>
	private readonly List<(int Row, int Column, TextBox Text)> _editors = [];
	private readonly TextBlock _status;
	private readonly Button _detect;
	private readonly Button _export;
	private readonly ComboBox _format;
	private readonly StackPanel _selection;
	private readonly Viewbox _pageView;
	private readonly Grid _pageHost;
	private readonly FrameworkElement _pagePane;
	private readonly ScrollViewer _options;
	private readonly Grid _main;
	private readonly DockPanel _side;
	private readonly Grid _cellsWell;
	/// <summary>
	/// The panel holding the cancel and export buttons inside the footer; StackFooter re-docks it.
	/// </summary>
	private readonly FrameworkElement _confirmRow;
	/// <summary>
	/// Null until the first UseNarrowLayout call, so that first call always applies a layout.
	/// </summary>
	private bool? _narrow;
	/* Below this body width the page preview moves under the selection
		controls. */
	private const double NarrowBodyWidth = 520;
	/// <summary>
	/// Set only by a successful Detect and cleared by InvalidateTable; Commit needs it to be
	/// non-null.
	/// </summary>
	private PdfExtractedTable? _table;
	/// <summary>
	/// Non-null while an extraction runs; Detect and Commit both treat it as a busy flag.
	/// </summary>
	private CancellationTokenSource? _operation;
	private Point _start;
	/// <summary>
	/// _settingArea mutes the area fields' TextChanged handler while SetArea writes them; _closed
	/// stops late results from touching the UI.
	/// </summary>
	private bool _settingArea, _closed;
	/// <summary>
	/// Window size this dialog last set; GrowToFit compares against it to notice a resize by the
	/// user.
	/// </summary>
	private Size _ownSize;

	internal PdfExtractedTable? Result { get; private set; }
	/// <summary>
	/// Index 1 is CSV; index 0, or no selection at all, gives XLSX.
	/// </summary>
	internal PdfTableExportFormat Format => _format.SelectedIndex == 1
		? PdfTableExportFormat.Csv
		: PdfTableExportFormat.Xlsx;

	internal TableExportDialog(
		Window owner,
		PdfDocument document,
		int pageIndex,
		BitmapSource preview,
		int rotation,
		double scale)
	{
		_document = document;
		_pageIndex = pageIndex;
		_preview = preview;
		_rotation = rotation;
		Title = $"KillerPDF - {L("Str_TableExport_Title")}";
		// For example scale 1.5 gives 1020, capped at the work area width less 40.
		double nominalWidth = 680 * Math.Clamp(scale, 0.7, 2.5);
		Width = Math.Min(nominalWidth, SystemParameters.WorkArea.Width - 40);
		MaxHeight = SystemParameters.WorkArea.Height - 40;
		SizeToContent = SizeToContent.Height;
		MinWidth = 480;
		MinHeight = 360;
		UseLayoutRounding = true;
		DialogFrame.Configure(this, owner, resizable: true);
		DialogFrame.KeepDeclaredMinimum(this);
		AutomationProperties.SetAutomationId(this, "TableExportDialog");

		// The same clamped scale enlarges the whole body through a layout transform.
		double uiScale = Math.Clamp(scale, 0.7, 2.5);
		var body = new DockPanel
		{
			Margin = new Thickness(20, 6, 20, 14),
			LayoutTransform = new ScaleTransform(uiScale, uiScale),
		};

		_format = new ComboBox { ItemsSource = new[] { "XLSX", "CSV" }, SelectedIndex = 0, Style = UiKit.DarkComboStyle, MinWidth = 85 };
		AutomationProperties.SetName(_format, L("Str_ExportImg_Format"));
		AutomationProperties.SetAutomationId(_format, "TableExportFormat");
		Button cancel = UiKit.Make(L("Str_Btn_Cancel"), primary: false);
		cancel.IsCancel = true;
		cancel.Click += (_, _) => Close();
		AutomationProperties.SetAutomationId(cancel, "TableExportCancel");
		_export = UiKit.Make(L("Str_ExportImg_Export"), primary: true);
		_export.IsEnabled = false;
		_export.Click += (_, _) => Commit();
		AutomationProperties.SetAutomationId(_export, "TableExportSave");
		DockPanel footer = DialogParts.Footer(new[] { cancel, _export }, _format);
		_confirmRow = (FrameworkElement)cancel.Parent;
		DockPanel.SetDock(footer, Dock.Bottom);

		var side = new StackPanel();
		_selection = new StackPanel();
		_selection.Children.Add(Note("Str_TableExport_Hint"));

		// Sizing the page to the preview's pixels makes overlay coordinates equal preview pixels,
		// while the Viewbox scales the page uniformly for display.
		var page = new Grid { Width = preview.PixelWidth, Height = preview.PixelHeight };
		page.Children.Add(new Image { Source = preview, Stretch = Stretch.Fill });
		_overlay = new Canvas
		{
			Background = Brushes.Transparent,
			Cursor = Cursors.Cross,
		};
		_box.SetResourceReference(Shape.StrokeProperty, "SelectionAccent");
		_cellBox.SetResourceReference(Shape.StrokeProperty, "SelectionAccent");
		_overlay.Children.Add(_box);
		_overlay.Children.Add(_cellBox);
		page.Children.Add(_overlay);
		_pageView = new Viewbox { Child = page, Stretch = Stretch.Uniform };
		// Capturing the mouse keeps move and release events coming when the drag leaves the page;
		// the old table is dropped at once.
		_overlay.MouseLeftButtonDown += (_, e) =>
		{
			_start = Clamp(e.GetPosition(_overlay));
			_overlay.CaptureMouse();
			InvalidateTable();
			Draw(new Rect(_start, _start));
			e.Handled = true;
		};
		_overlay.MouseMove += (_, e) =>
		{
			if (_overlay.IsMouseCaptured)
				Draw(new Rect(_start, Clamp(e.GetPosition(_overlay))));
		};
		// A Rect built from two points is normalized, so dragging in any direction works; a plain
		// click gives zero width, which TryRegion rejects.
		_overlay.MouseLeftButtonUp += (_, e) =>
		{
			if (!_overlay.IsMouseCaptured)
				return;
			var region = new Rect(_start, Clamp(e.GetPosition(_overlay)));
			_overlay.ReleaseMouseCapture();
			SetArea(region);
			e.Handled = true;
		};

		var areaLabel = UiKit.GroupLabel(L("Str_TableExport_Area"));
		areaLabel.Margin = new Thickness(0, 10, 0, 0);
		_selection.Children.Add(areaLabel);
		var grid = new WrapPanel();
		string[] labels = ["Str_Pos_Left", "Str_Pos_Top", "Str_Sign_Width", "Str_Sign_Height"];
		string[] names = ["TableAreaLeft", "TableAreaTop", "TableAreaWidth", "TableAreaHeight"];
		for (int i = 0; i < 4; i++)
		{
			var cell = new StackPanel { Width = 78, Margin = new Thickness(0, 4, 8, 6) };
			cell.Children.Add(UiKit.GroupLabel(L(labels[i])));
			var box = UiKit.Field(double.NaN);
			_area[i] = box;
			// Defaults of 0, 0, 100, 100 cover the whole page, matching the rectangle drawn at the
			// end of the constructor.
			box.Text = i < 2 ? "0" : "100";
			AutomationProperties.SetName(box, $"{L(labels[i])} (%)");
			AutomationProperties.SetAutomationId(box, names[i]);
			// Typed input that does not form a valid area hides the rectangle instead of drawing a
			// stale one.
			box.TextChanged += (_, _) =>
			{
				if (_settingArea)
					return;
				InvalidateTable();
				if (TryRegion(out Rect region))
					Draw(region);
				else
					_box.Visibility = Visibility.Collapsed;
			};
			cell.Children.Add(box);
			grid.Children.Add(cell);
		}
		_selection.Children.Add(grid);
		_detect = UiKit.Make(L("Str_TableExport_Detect"), primary: false);
		_detect.HorizontalAlignment = HorizontalAlignment.Left;
		AutomationProperties.SetAutomationId(_detect, "TableDetect");
		_detect.Click += async (_, _) => await Detect();
		_selection.Children.Add(_detect);
		side.Children.Add(_selection);

		_status = Note("");
		_status.Margin = new Thickness(0, 8, 0, 6);
		AutomationProperties.SetAutomationId(_status, "TableExportStatus");
		AutomationProperties.SetLiveSetting(
			_status,
			System.Windows.Automation.AutomationLiveSetting.Polite);
		side.Children.Add(_status);
		side.Children.Add(Note("Str_TableExport_Review"));
		_cellsWell = DialogParts.Well(new ScrollViewer
		{
			Content = _cells,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
		});
		_cellsWell.Margin = new Thickness(0, 8, 0, 0);
		_cellsWell.Visibility = Visibility.Collapsed;
		side.Children.Add(_cellsWell);
		_options = new ScrollViewer
		{
			Content = side,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			CanContentScroll = false,
		};
		var matBorder = new Border
		{
			BorderThickness = new Thickness(1),
			CornerRadius = UiKit.RadCard,
			Margin = new Thickness(0),
			ClipToBounds = true,
		};
		matBorder.SetResourceReference(Border.BackgroundProperty, "BgCanvas");
		matBorder.SetResourceReference(Border.BorderBrushProperty, "PaneBorderBrush");
		_pageHost = new Grid();
		if ((owner as Shell.MainWindow)?.GrainTextureSource is { } grain)
		{
			double intensity = Application.Current.Resources["GrainOpacity"] is double o ? o : 0.05;
			_pageHost.Children.Add(new Border
			{
				IsHitTestVisible = false,
				Opacity = intensity,
				Background = new ImageBrush(grain)
				{
					TileMode = TileMode.Tile,
					ViewportUnits = BrushMappingMode.Absolute,
					Viewport = new Rect(0, 0, 256, 256),
					Stretch = Stretch.None,
				},
			});
		}
		matBorder.Child = _pageHost;
		_pagePane = UiKit.PaneWithShadow(matBorder);
		_main = new Grid();
		_main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
		_main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
		_main.Children.Add(_pagePane);
		_side = new DockPanel();
		_side.Children.Add(footer);
		_side.Children.Add(_options);
		Grid.SetColumn(_side, 1);
		_main.Children.Add(_side);
		body.Children.Add(_main);
		// Before the body has a size, the decision uses the window width less a fixed allowance,
		// divided by the UI scale so it compares in the same unscaled units as the SizeChanged
		// check below.
		UseNarrowLayout((Width - 64) / uiScale < NarrowBodyWidth);
		body.SizeChanged += (_, e) => UseNarrowLayout(e.NewSize.Width < NarrowBodyWidth);
		_side.SizeChanged += (_, e) => StackFooter(e.NewSize.Width);
		Content = DialogFrame.Frame(this, owner, Title, Close, body, null, 1.0);
		// Content exists only now; height-to-content is applied once.
		SourceInitialized += (_, _) =>
		{
			// Measuring at the fixed width with unbounded height gives the content's natural
			// height; switching to Manual afterwards stops later content growth from resizing the
			// window on its own.
			if (Content is not FrameworkElement f)
				return;
			f.Measure(new Size(Width, double.PositiveInfinity));
			SizeToContent = SizeToContent.Manual;
			// The natural height is clamped between MinHeight and MaxHeight.
			Height = Math.Max(MinHeight, Math.Min(MaxHeight, Math.Ceiling(f.DesiredSize.Height)));
		};
		Draw(new Rect(0, 0, preview.PixelWidth, preview.PixelHeight));
		Loaded += (_, _) => _detect.Focus();
		// The size at load becomes the baseline GrowToFit uses to tell its own sizing from the
		// user's.
		Loaded += (_, _) => _ownSize = new Size(ActualWidth, ActualHeight);
		Closed += (_, _) =>
		{
			_closed = true;
			_operation?.Cancel();
		};
	}
	/* Grow only - never shrink back for shorter content - and leave the
		window alone once its size differs from the one this dialog set. */
	private void GrowToFit()
	{
		// Nothing happens when the window is maximized or minimized, or when either dimension
		// differs from the recorded size by more than one pixel.
		if ((WindowState != WindowState.Normal ||
			Content is not FrameworkElement content ||
			Math.Abs(ActualWidth - _ownSize.Width) > 1 ||
			Math.Abs(ActualHeight - _ownSize.Height) > 1))
			return;
		UpdateLayout();
		content.Measure(new Size(ActualWidth, double.PositiveInfinity));
		double wanted = Math.Min(MaxHeight, Math.Ceiling(content.DesiredSize.Height));
		/* InvalidateMeasure lets later passes re-measure from scratch instead
			of serving the content's measure cache. */
		content.InvalidateMeasure();
		// The half-pixel tolerance keeps rounding noise from triggering a resize.
		if (wanted <= ActualHeight + 0.5)
			return;
		Height = wanted;
		UpdateLayout();
		WorkAreaFit.Fit(this);
		// The requested height is recorded so the next call still recognizes this size as one the
		// dialog set.
		_ownSize = new Size(ActualWidth, wanted);
	}

	private void UseNarrowLayout(bool narrow)
	{
		if (_narrow == narrow)
			return;
		_narrow = narrow;
		(_pageView.Parent as Panel)?.Children.Remove(_pageView);
		if (narrow)
		{
			_pageView.MaxHeight = 240;
			_pageView.HorizontalAlignment = HorizontalAlignment.Left;
			_pageView.VerticalAlignment = VerticalAlignment.Top;
			_pageView.Margin = new Thickness(0, 6, 0, 0);
			// Index 1 puts the preview right after the hint note that opens the selection panel.
			_selection.Children.Insert(1, _pageView);
		}
		else
		{
			_pageView.MaxHeight = double.PositiveInfinity;
			_pageView.HorizontalAlignment = HorizontalAlignment.Center;
			_pageView.VerticalAlignment = VerticalAlignment.Center;
			_pageView.Margin = new Thickness(16);
			_pageHost.Children.Add(_pageView);
		}
		_pagePane.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
		// A zero-width first column lets the side column take the full width.
		_main.ColumnDefinitions[0].Width = narrow
			? new GridLength(0)
			: new GridLength(2, GridUnitType.Star);
		_side.Margin = narrow ? new Thickness(0) : new Thickness(16, 0, 0, 0);
	}

	/* Stacking changes only a margin and the dock. */
	private void StackFooter(double columnWidth)
	{
		// Combo width, a 12-pixel gap and the buttons' width without their own margins; for
		// example 85 + 12 + 180 = 277, so a 250-pixel column stacks the buttons.
		double preferred = _format.DesiredSize.Width + 12 +
			_confirmRow.DesiredSize.Width - _confirmRow.Margin.Left - _confirmRow.Margin.Right;
		/* Before the first arrange the combo measures 0 and no width is
			trustworthy yet - the next arrange fires this again. */
		bool stack = _format.DesiredSize.Width > 0 && preferred > columnWidth;
		// Returns when the buttons are already docked as required, so each arrange does not
		// rewrite the layout.
		if (stack == (DockPanel.GetDock(_confirmRow) == Dock.Bottom))
			return;
		DockPanel.SetDock(_confirmRow, stack ? Dock.Bottom : Dock.Right);
		_confirmRow.Margin = stack ? new Thickness(0) : new Thickness(12, 0, 0, 0);
	}

	private void SetSelectionEnabled(bool enabled)
	{
		_selection.IsEnabled = enabled;
		_pageView.IsEnabled = enabled;
	}
	private void InvalidateTable()
	{
		_table = null;
		_export.IsEnabled = false;
		_editors.Clear();
		_cells.Children.Clear();
		_cells.RowDefinitions.Clear();
		_cells.ColumnDefinitions.Clear();
		_cellBox.Visibility = Visibility.Collapsed;
		// The area fields exist before _cellsWell and _status are assigned in the constructor, so
		// both are checked for null.
		if (_cellsWell is not null)
			_cellsWell.Visibility = Visibility.Collapsed;
		if (_status is not null)
			_status.Text = "";
	}

	private bool TryRegion(out Rect region)
	{
		region = Rect.Empty;
		double[] values = new double[4];
		// Each field must parse in the current culture to a finite number from 0 to 100, or the
		// area is invalid.
		for (int i = 0; i < values.Length; i++)
			if (_area[i] is null ||
				!double.TryParse(_area[i].Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out values[i]) ||
				!double.IsFinite(values[i]) ||
				values[i] < 0 ||
				values[i] > 100)
				return false;
		// Width and height must be positive and must stay on the page; the 0.001 allowance absorbs
		// three-decimal rounding, such as 33.333 + 66.667, while 60 + 50 is rejected.
		if (values[2] <= 0 || values[3] <= 0 || values[0] + values[2] > 100.001 || values[1] + values[3] > 100.001)
			return false;
		// Percentages become preview pixels: 25% of an 800-pixel width gives 200.
		region = new Rect(
			values[0] * _preview.PixelWidth / 100,
			values[1] * _preview.PixelHeight / 100,
			values[2] * _preview.PixelWidth / 100,
			values[3] * _preview.PixelHeight / 100);
		return true;
	}
	private void SetArea(Rect region)
	{
		_settingArea = true;
		// Pixels become fractions of the preview, written as percentages with up to three
		// decimals; a left edge of 200 on an 800-pixel preview is written as 25.
		double[] values =
		{
			region.Left / _preview.PixelWidth,
			region.Top / _preview.PixelHeight,
			region.Width / _preview.PixelWidth,
			region.Height / _preview.PixelHeight,
		};
		for (int i = 0; i < 4; i++)
			_area[i].Text = (values[i] * 100).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
		// The flag is reset before redrawing from the parsed fields, so the rectangle matches the
		// rounded text.
		_settingArea = false;
		InvalidateTable();
		if (TryRegion(out Rect selected))
			Draw(selected);
		else
			_box.Visibility = Visibility.Collapsed;
	}
	private async Task Detect()
	{
		// A second click while an extraction runs is ignored.
		if (_operation is not null)
			return;
		InvalidateTable();
		if (!TryRegion(out Rect region))
		{
			_status.Text = L("Str_TableExport_InvalidArea");
			return;
		}
		Draw(region);
		PdfPageInformation page = PdfPageInformation.Read(_document)[_pageIndex];
		// The rectangle is converted from preview pixels to page coordinates, taking the rotation
		// into account, then clamped to the page size.
		var (left, bottom, right, top) = RedactionGeometry.CanvasToPage(
			region, page.Width, page.Height,
			_preview.PixelWidth, _preview.PixelHeight, _rotation);
		var bounds = new PdfContentBounds(
			Math.Clamp(left, 0, page.Width),
			Math.Clamp(bottom, 0, page.Height),
			Math.Clamp(right, 0, page.Width),
			Math.Clamp(top, 0, page.Height));
		_operation = new CancellationTokenSource();
		var token = _operation.Token;
		SetSelectionEnabled(false);
		_status.Text = L("Str_Busy_Extracting");
		try
		{
			// Extraction runs off the UI thread; the token lets closing the window cancel it.
			PdfTableExtractionResult result = await Task.Run(() =>
				PdfTableExtractor.Extract(_document, _pageIndex, bounds, token), token);
			token.ThrowIfCancellationRequested();
			// A result that arrives after the window closed is dropped.
			if (_closed)
				return;
			if (!result.Succeeded)
			{
				_status.Text = L("Str_TableExport_Unsupported");
				return;
			}
			_table = result.Table;
			ShowTable(_table);
			_status.Text = string.Format(
				L("Str_TableExport_Summary"),
				_table.RowCount,
				_table.ColumnCount);
			_export.IsEnabled = true;
			// The cell grid can make the content taller than the window, so the window may grow to
			// show it.
			GrowToFit();
			// On an empty table FirstOrDefault returns a default tuple whose text box is null, so
			// no focus is set.
			_editors.FirstOrDefault().Text?.Focus();
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			// Any other failure except running out of memory is shown in the status line with its
			// message.
			if (!_closed)
				_status.Text = L("Str_Err_ExportFailed") + "\n" + exception.Message;
		}
		finally
		{
			// The busy flag is cleared on every path; the selection controls come back only while
			// the window is still open.
			_operation.Dispose();
			_operation = null;
			if (!_closed)
				SetSelectionEnabled(true);
		}
	}
	private void ShowTable(PdfExtractedTable table)
	{
		_cellsWell.Visibility = Visibility.Visible;
		// One column beyond the table holds row numbers at automatic width; each data column is
		// 150 pixels wide.
		for (int column = 0; column <= table.ColumnCount; column++)
			_cells.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = column == 0 ? GridLength.Auto : new GridLength(150),
			});
		// Row 0 holds the column numbers, so the grid gets one more row than the table.
		for (int row = 0; row <= table.RowCount; row++)
			_cells.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		for (int column = 0; column < table.ColumnCount; column++)
			AddCell(UiKit.GroupLabel((column + 1).ToString()), 0, column + 1);
		for (int row = 0; row < table.RowCount; row++)
		{
			AddCell(UiKit.GroupLabel((row + 1).ToString()), row + 1, 0);
			for (int column = 0; column < table.ColumnCount; column++)
			{
				PdfExtractedTableCell cell = table.GetCell(row, column);
				var box = UiKit.Field(double.NaN);
				box.Text = cell.Text;
				box.AcceptsReturn = true;
				box.TextWrapping = TextWrapping.Wrap;
				box.MinHeight = 30;
				box.MaxLength = 32767;
				AutomationProperties.SetName(box, string.Format(L("Str_TableExport_Cell"), row + 1, column + 1));
				AutomationProperties.SetAutomationId(box, $"TableCell_{row}_{column}");
				// The handler keeps the cell's bounds, so focusing an editor outlines that cell on
				// the preview.
				box.GotKeyboardFocus += (_, _) => Highlight(cell.Bounds);
				AddCell(box, row + 1, column + 1);
				_editors.Add((row, column, box));
			}
		}
	}

	private void AddCell(FrameworkElement element, int row, int column)
	{
		element.Margin = new Thickness(2);
		Grid.SetRow(element, row);
		Grid.SetColumn(element, column);
		_cells.Children.Add(element);
	}
	private void Highlight(PdfContentBounds bounds)
	{
		PdfPageInformation page = PdfPageInformation.Read(_document)[_pageIndex];
		// This is the reverse of the conversion in Detect: page coordinates back to preview
		// pixels.
		Rect region = RedactionGeometry.PageToCanvas(
			bounds.Left, bounds.Bottom, bounds.Right, bounds.Top,
			page.Width, page.Height,
			_preview.PixelWidth, _preview.PixelHeight, _rotation);
		SetBox(_cellBox, region);
	}
	private void Commit()
	{
		// Without a table, or while an extraction runs, Export does nothing.
		if (_table is null || _operation is not null)
			return;
		PdfExtractedTable edited = _table;
		// Only cells whose text changed go through WithCellText, and each returned table is
		// carried into the next comparison.
		foreach (var editor in _editors)
			if (edited.GetCell(editor.Row, editor.Column).Text != editor.Text.Text)
				edited = edited.WithCellText(editor.Row, editor.Column, editor.Text.Text);
		Result = edited;
		Close();
	}
	/// <summary>
	/// Keeps drag points inside the preview so the area cannot leave the page.
	/// </summary>
	private Point Clamp(Point point) => new(
		Math.Clamp(point.X, 0, _preview.PixelWidth),
		Math.Clamp(point.Y, 0, _preview.PixelHeight));
	private void Draw(Rect region) => SetBox(_box, region);
	private static void SetBox(Rectangle box, Rect region)
	{
		Canvas.SetLeft(box, region.Left);
		Canvas.SetTop(box, region.Top);
		box.Width = region.Width;
		box.Height = region.Height;
		box.Visibility = Visibility.Visible;
	}
	private static TextBlock Note(string key)
	{
		// An empty key gives empty text, which the status line uses as its initial state.
		var note = new TextBlock
		{
			Text = key.Length == 0 ? "" : L(key),
			TextWrapping = TextWrapping.Wrap,
			FontFamily = UiKit.UiFont,
			FontSize = 12,
		};
		note.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
		return note;
	}
	/// <summary>
	/// When a resource is missing, the key itself is shown as the text.
	/// </summary>
	private static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
