using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPDF.ViewModels;

namespace KillerPDF.Shell;

/// <summary>
/// The window's commands and where they are reached: the toolbar (customisable, its overflow in the
/// "more" menu), the keyboard (the shortcut table's label keys), the command palette and the
/// document-tools launcher.
/// </summary>
internal sealed partial class MainWindow
{
    /// <summary>
    /// The saved value has the form "left|right|more", with ids separated by commas.
    /// </summary>
    private const string ToolbarSetting = "ToolbarLayout";

    private readonly DockPanel _toolbar = new() { LastChildFill = true };
    /// <summary>
    /// Holds only the buttons on the two toolbar rows, not the "more" entries. It is rebuilt
    /// together with them so SyncToolbar reaches every visible button.
    /// </summary>
    private readonly Dictionary<string, Button> _unitButtons = [];
    /// <summary>
    /// The list is built once and then fixed; its lambdas act on this window.
    /// </summary>
    private IReadOnlyList<Command>? _commands;

    /// <summary>A toolbar button: its id (ToolbarAvailability's), its icon-font glyph and its label key.</summary>
    internal sealed record ToolbarUnit(string Id, string Glyph, string LabelKey);

    /// <summary>The toolbar's arrangement: the buttons left of its gap, right of it, and in the
    /// "more" menu, by id ("-" for a separator).</summary>
    internal sealed record ToolbarLayout(IReadOnlyList<string> Left, IReadOnlyList<string> Right, IReadOnlyList<string> More);

    /// <summary>
    /// One command. <paramref name="Key"/> is its label key, which is also the id the shortcut
    /// table, the palette and the launcher know it by; <paramref name="Unit"/> its toolbar id (none:
    /// not on the toolbar); <paramref name="Tool"/> marks the document tools of the launcher
    /// (DocumentToolsLayout's keys). A command without <paramref name="Run"/> is not offered.
    /// </summary>
    private sealed record Command(string Key, int Glyph, Action? Run, string? Unit = null, bool Tool = false);

    /// <summary>Every command of the window, in the palette's order.</summary>
    private IReadOnlyList<Command> Commands => _commands ??=
    [
        new("Str_Btn_Open", 0xE8E5, OpenWithPicker, "open"),
        new("Str_Btn_Save", 0xE74E, () => SaveActiveDocument(), "save"),
        new("Str_Cmd_SaveAs", 0xE792, () => { if (_viewer.Active is { } session) SaveAs(session); }, "saveas"),
        new("Str_Cmd_Print", 0xE749, Print, "print"),
        new("Str_Cmd_CloseTab", 0xE711, () => { if (_viewer.Active is { } session) CloseTab(session); }, "close"),
        new("Str_Cmd_ReopenClosedTab", 0xE8A7, ReopenClosedTab, "reopen"),
        new("Str_Cmd_Undo", 0xE7A7, () => StepHistory(true), "undo"),
        new("Str_Cmd_Redo", 0xE7A6, () => StepHistory(false), "redo"),
        new("Str_Cmd_Find", 0xE721, ShowFindBar, "find"),
        new("Str_KS_ToolSearch", 0xE773, ShowPalette),
        new("Str_Rail_DocumentTools", 0xE90F, ShowDocumentTools),
        new("Str_Kb_FirstPage", 0xE892, () => _viewer.GoToPage(0)),
        new("Str_Kb_PrevPage", 0xE76B, () => _viewer.GoToPage(CurrentPageIndex - 1)),
        new("Str_Kb_NextPage", 0xE76C, () => _viewer.GoToPage(CurrentPageIndex + 1)),
        new("Str_Kb_LastPage", 0xE893, () => _viewer.GoToPage(int.MaxValue)),
        new("Str_Cmd_ZoomOut", 0xE71F, () => _viewer.StepZoom(false), "zoomout"),
        new("Str_Cmd_ZoomIn", 0xE8A3, () => _viewer.StepZoom(true), "zoomin"),
        new("Str_Zoom_FitWidth", 0xE9A6, () => _viewer.SetFit(FitMode.FitWidth), "fitwidth"),
        new("Str_Zoom_FitPage", 0xE740, () => _viewer.SetFit(FitMode.FitPage), "fitpage"),
        new("Str_Zoom_ActualSize", 0xE71E, () => _viewer.SetFit(FitMode.ActualSize)),
        new("Str_View_Continuous", 0xE8FD, () => _viewer.SetMode(ViewMode.Continuous)),
        new("Str_View_Single", 0xE7C3, () => _viewer.SetMode(ViewMode.Single)),
        new("Str_View_TwoPage", 0xE8A9, () => _viewer.SetMode(ViewMode.TwoPage)),
        new("Str_View_BookMode", 0xE82D, () => _viewer.SetMode(ViewMode.BookMode)),
        new("Str_Rail_Pages", 0xE8A9, () => ShowPanel(SidebarPanel.Pages)),
        new("Str_Rail_Outline", 0xE8A4, () => ShowPanel(SidebarPanel.Outlines)),
        new("Str_Rail_Comments", 0xE90A, ShowComments),
        new("Str_Rail_Attachments", 0xE723, null),
        new("Str_Rail_Layers", 0xE81E, ShowLayers),
        new("Str_Rail_Signatures", 0xEF58, ShowSignatures),
        new("Str_KS_CustomizeTitle", 0xE765, ShowShortcutsCard),
        new("Str_CustomizeToolbar_Title", 0xE70F, CustomizeToolbar),
        new("Str_TT_About", 0xE946, () => About.Show()),

        // The document commands: each opens its dialog and applies the result to the front document.
        new("Str_MergeFiles_Title", 0xE8F1, MergeFiles, "merge"),
        new("Str_Lbl_Delete", 0xE74D, DeletePages, "delete"),
        new("Str_Cmd_RotateLeft", 0xE7AD, () => RotatePage(-90), "rotateleft"),
        new("Str_Cmd_RotateRight", 0xE7AD, () => RotatePage(90), "rotateright"),
        new("Str_InsertPages_Title", 0xE8A5, InsertPages, "insert"),
        new("Str_Reduce_Title", 0xE8C6, ReduceSize, "reduce"),
        new("Str_Protect_Name", 0xE72E, Protect, "protect"),
        new("Str_ExportDoc_Suffix", 0xEDE1, ExportDocument, "export"),
        new("Str_RedactFind_Title", 0xE8D3, FindRedactions, "redact"),
        new("Str_RedactProps_Title", 0xE713, RedactionProperties),
        new("Str_RedactFinish_Title", 0xE73E, FinishRedaction),
        new("Str_Production_Bates", 0xE8EF, BatesNumbers, "bates"),
        new("Str_Scan_Title", 0xE8FE, Scan, "scan"),
        new("Str_MeasureReport_Title", 0xE9F9, ShowMeasurements),
        new("Str_TableExport_Title", 0xE80A, ExportTable),
        new("Str_Divide_Title", 0xE8A1, DivideSpreads),
        new("Str_Split_Title", 0xE8C8, SplitPages, "extract"),
        new("Str_Raster_Title", 0xE8B9, RasterizeRegion),
        new("Str_Cmd_ExportZip", 0xF012, ExportZip),

        // The document tools (Ctrl+Shift+D), laid out by DocumentToolsLayout's sections.
        Tool("Str_DocumentTools_Preflight", RunPreflight),
        Tool("Str_CM_Title", ManageColour),
        Tool("Str_DocumentTools_PrintProduction", ShowPrintProduction),
        Tool("Str_DocumentTools_Separations", ShowSeparations),
        Tool("Str_DocumentTools_Accessibility", ReviewAccessibility),
        Tool("Str_DocumentTools_Signatures", ShowSignatureReport),
        Tool("Str_CertCatalog_Title", ShowCertificates),
        Tool("Str_DocumentTools_Layers", ShowLayers),
        Tool("Str_DocumentTools_Portfolio", ShowPortfolio),
        Tool("Str_DocumentTools_Measurements", ShowMeasurements),
        Tool("Str_DocumentTools_NavigationAudit", ShowNavigationAudit),
        Tool("Str_DocumentTools_StructuralComparison", CompareStructure),
        Tool("Str_NativePdf_Convert"),
        Tool("Str_DocumentTools_EditLayers"),
        Tool("Str_DocumentTools_EditPortfolio"),
        Tool("Str_DocumentTools_EditPortfolioStructure"),
        Tool("Str_DocumentTools_EditAttachments"),
        Tool("Str_DocumentTools_Comments", ShowComments),
        Tool("Str_DocumentTools_AutoBookmarks"),
        Tool("Str_DocumentTools_PageLabels"),
        Tool("Str_DocumentTools_InitialView"),
        Tool("Str_DocumentTools_InsertToc"),
        Tool("Str_Guided_Title"),
        Tool("Str_DocumentTools_Macros", ShowMacros),
        Tool("Str_DocumentTools_DataMerge", ShowDataMerge),
        Tool("Str_DocumentTools_FormData"),
        Tool("Str_DocumentTools_BookmarkData"),
        Tool("Str_DocumentTools_ProductionLayouts", ShowProductionLayouts),

        // Form and paragraph commands, from the palette.
        new("Str_FormTools_Recognize", CommandLauncher.CodePointFor("Str_FormTools_Recognize"), RecognizeFormFields),
        new("Str_FieldBorder_Title", 0xE739, PickFieldBorder),
        new("Str_FieldPreset_Title", 0xE762, () => ManageTextFieldPresets()),
        new("Str_Paragraph_Title", 0xE8D2, () => EditParagraph(CurrentPageIndex)),

        // OCR of the front document (Commands.Ocr); with a reading selection on the page, its area
        // alone; or of an area drawn on a page.
        new("Str_Ctx_OcrPage", 0xE8C8, () => Ocr(Features.OcrCommand.PageToClipboard)),
        new("Str_Ocr_Region", 0xE8C8, OcrDrawnRegion),
        new("Str_Ocr_SearchablePdf", 0xE8D2, () => Ocr(Features.OcrCommand.SearchablePdf)),
        new("Str_Ocr_SearchablePdfA2b", 0xE8D2, () => Ocr(Features.OcrCommand.SearchablePdfA2B)),
        new("Str_Ocr_SearchablePdfA2u", 0xE8D2, () => Ocr(Features.OcrCommand.SearchablePdfA2U)),
        new("Str_ScanReview_Title", 0xE70F, () => Ocr(Features.OcrCommand.ScanToText)),
        new("Str_Ocr_ExtractAllText", 0xE8A4, () => Ocr(Features.OcrCommand.ExtractAllText)),
        // The edit tools (MainWindow.Tools.cs): each chooses its tool on the viewer, or puts it down.
        new("Str_Annot_TextBox", 0xE8D2, () => SetTool(EditTool.Text), "text"),
        new("Str_Annot_Highlight", 0xE7E6, () => SetTool(EditTool.Highlight), "highlight"),
        new("Str_Annot_Underline", 0xE8DC, () => SetTool(EditTool.Underline), "underline"),
        new("Str_Annot_Strikethrough", 0xEDE0, () => SetTool(EditTool.Strikethrough), "strikethrough"),
        new("Str_Tool_Squiggly", 0xE8DC, () => SetTool(EditTool.Squiggly), "squiggly"),
        new("Str_Annot_Drawing", 0xEE56, () => SetTool(EditTool.Draw), "draw"),
        new("Str_Tool_Line", 0xE738, () => SetTool(EditTool.Line), "line"),
        new("Str_Tool_Shape", 0xE739, () => SetTool(EditTool.Shape), "shape"),
        new("Str_Tool_Measure", 0xE1D9, () => SetTool(EditTool.Measure), "measure"),
        new("Str_MeasureScale_Title", 0xE9F9, () => _viewer.ShowScale()),
        new("Str_Tool_Crop", 0xE7A8, () => SetTool(EditTool.Crop), "crop"),
        new("Str_Lbl_Redact", 0xE8D3, () => SetTool(EditTool.Redact), "redactmark"),
        new("Str_Tool_Picture", 0xEB9F, PlacePicture, "picture"),
        new("Str_Tool_Signature", 0xEC5A, () => _viewer.ShowSignatures(), "signature"),
        new("Str_Tool_Replace", 0xE8AB, ShowReplace, "replace"),
        new("Str_Stamp_Title", 0xE8EC, ShowStamps, "stamps"),
    ];

    /// <summary>
    /// The glyph comes from the launcher's table for the key. A tool given no action has a null Run
    /// and is left out of the launcher and the palette.
    /// </summary>
    private static Command Tool(string key, Action? run = null) => new(key, CommandLauncher.CodePointFor(key), run, Tool: true);

    /// <summary>Runs the command of a label key; false when there is none to run.</summary>
    private bool Run(string key)
    {
        // Matches the first command with this key. An unknown key and a command with no action
        // both return false.
        if (Commands.FirstOrDefault(command => command.Key == key)?.Run is not { } run) return false;
        run();
        return true;
    }

    /// <summary>
    /// Only runnable commands with a toolbar id, in Commands' order. The glyph code point becomes a
    /// string here and is turned back into one in Row.
    /// </summary>
    private IReadOnlyList<ToolbarUnit> Units =>
        [.. Commands.Where(command => command is { Unit: not null, Run: not null }).Select(command => new ToolbarUnit(command.Unit!, char.ConvertFromUtf32(command.Glyph), command.Key))];

    /// <summary>The first toolbar: file and page commands left, finding right, the rest in "more".</summary>
    private ToolbarLayout DefaultToolbar()
    {
        // "-" is a separator. Because it is no unit id, Except never moves it into "more".
        string[] left = ["open", "save", "print", "-", "undo", "redo", "-", "zoomout", "zoomin", "fitwidth", "fitpage"], right = ["find"];
        // "more" gets every unit not on the left or the right, in Commands' order.
        return new(left, right, [.. Units.Select(unit => unit.Id).Except(left).Except(right)]);
    }

    /// <summary>The saved arrangement ("left|right|more", ids separated by commas); a command the
    /// saved one does not know goes to "more".</summary>
    private ToolbarLayout CurrentToolbar()
    {
        // A missing setting, or one that does not split into exactly three parts, falls back to
        // the default. For example, "open,save|find|" splits into three parts, the last one empty.
        if (ThemeManager.GetSetting(ToolbarSetting)?.Split('|') is not [var left, var right, var more]) return DefaultToolbar();
        // Empty pieces are dropped, so an empty part gives no ids and "a,,b" gives a and b.
        string[][] parts = [.. new[] { left, right, more }.Select(part => part.Split(',', StringSplitOptions.RemoveEmptyEntries))];
        // Units named nowhere in the saved value are appended to "more". Saved ids that no longer
        // name a unit stay in the lists but are skipped when the rows and menu are built.
        return new(parts[0], parts[1], [.. parts[2], .. Units.Select(unit => unit.Id).Except(parts.SelectMany(part => part))]);
    }

    private FrameworkElement BuildToolbar()
    {
        ThemeMotif.SetPart(_toolbar, MotifPart.Chrome);
        ThemeMotif.SetBaseBrush(_toolbar, "TitleBarBrush");
        _toolbar.SetResourceReference(BackgroundProperty, "TitleBarBrush");
        FillToolbar();
        return _toolbar;
    }

    private void FillToolbar()
    {
        _toolbar.Children.Clear();
        _unitButtons.Clear();
        var layout = CurrentToolbar();
        // ToDictionary throws on a duplicate id, so toolbar ids must be unique among runnable
        // commands.
        var units = Units.ToDictionary(unit => unit.Id);
        var more = IconButton(0xE712, "Str_CustomizeToolbar_More");
        var moreMenu = new ContextMenu { PlacementTarget = more, Placement = PlacementMode.Bottom };
        // The menu is refilled on every open. Its three fixed entries come after the separator,
        // and Commands.First throws if one of their keys leaves Commands.
        more.Click += (_, _) =>
        {
            moreMenu.Items.Clear();
            foreach (string id in layout.More.Where(units.ContainsKey)) moreMenu.Items.Add(MenuEntry(units[id].LabelKey, units[id].Glyph));
            moreMenu.Items.Add(new Separator());
            foreach (string key in new[] { "Str_CustomizeToolbar_Title", "Str_KS_CustomizeTitle", "Str_TT_About" })
                moreMenu.Items.Add(MenuEntry(key, char.ConvertFromUtf32(Commands.First(command => command.Key == key).Glyph)));
            moreMenu.IsOpen = true;
        };
        var theme = IconButton(0xE790, "Str_TT_Theme");
        var themes = new ThemePicker(this, new ContextMenu { PlacementTarget = theme }, theme, _root);
        theme.Click += (_, _) => themes.Toggle();
        var language = IconButton(0xE774, "Str_TT_Language");
        // A language change rebuilds the toolbar and the start panel, whose texts are set when
        // they are built.
        var languages = new LanguageMenu(new ContextMenu { PlacementTarget = language }, language, _root, () =>
        {
            FillToolbar();
            // The start panel is rebuilt as the toolbar is; the cards and sidebar follow their string references.
            _viewer.Placeholder = BuildStartPanel();
            SyncState();
        });
        language.Click += (_, _) => languages.Open();
        var palette = IconButton(0xE773, "Str_KS_ToolSearch");
        palette.Click += (_, _) => ShowPalette();
        var tools = IconButton(0xE90F, "Str_Rail_DocumentTools");
        tools.Click += (_, _) => ShowDocumentTools();
        // Right-docked children stack leftward from the right edge in the order they are added, so
        // "more" sits at the far right and the palette button furthest in.
        foreach (var fixedButton in new[] { more, language, theme, tools, palette })
        {
            DockPanel.SetDock(fixedButton, Dock.Right);
            _toolbar.Children.Add(fixedButton);
        }
        var right = Row(layout.Right);
        DockPanel.SetDock(right, Dock.Right);
        _toolbar.Children.Add(right);
        // Added last, the left row is the DockPanel's filling child and takes the width the
        // right-docked parts leave.
        _toolbar.Children.Add(Row(layout.Left));
        // New buttons would otherwise start enabled whatever the front document allows.
        SyncToolbar();

        StackPanel Row(IEnumerable<string> ids)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 2, 4, 2) };
            foreach (string id in ids)
            {
                // Ids with no unit, such as a command removed since the layout was saved, add
                // nothing.
                if (id == "-") row.Children.Add(new Separator { Margin = new Thickness(4, 6, 4, 6) });
                else if (units.TryGetValue(id, out var unit))
                {
                    var button = _unitButtons[id] = IconButton(char.ConvertToUtf32(unit.Glyph, 0), unit.LabelKey);
                    // Goes through Run by label key, the same lookup the palette and the menu use.
                    button.Click += (_, _) => Run(unit.LabelKey);
                    row.Children.Add(button);
                }
            }
            return row;
        }
    }

    private static Button IconButton(int glyph, string labelKey)
    {
        var button = new Button
        {
            Content = DialogParts.Glyph(glyph, 16),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(1, 0, 1, 0),
        };
        button.SetResourceReference(StyleProperty, "BareButton");
        // Tooltip and accessible name follow the label resource, so they change with the language
        // without a rebuild.
        button.SetResourceReference(ToolTipProperty, labelKey);
        button.SetResourceReference(System.Windows.Automation.AutomationProperties.NameProperty, labelKey);
        return button;
    }

    private MenuItem MenuEntry(string labelKey, string glyph)
    {
        var item = new MenuItem { Icon = new TextBlock { Text = glyph, FontFamily = UiKit.IconFont } };
        item.SetResourceReference(HeaderedItemsControl.HeaderProperty, labelKey);
        item.Click += (_, _) => Run(labelKey);
        return item;
    }

    /// <summary>Enables the toolbar's buttons as the front document allows (ToolbarAvailability).</summary>
    private void SyncToolbar()
    {
        var session = _viewer.Active;
        // With no document, the lifted comparisons give false, the page is -1 and the page count
        // is 0.
        var state = new ToolbarAvailability.State(session is not null, session?.Undo.Count > 0, session?.Redo.Count > 0, false,
            _pages.SelectedItems.Count, session?.Page ?? -1, session?.Pages.Count ?? 0);
        // Only the row buttons are enabled or disabled; the "more" menu's entries are not.
        foreach (var (id, button) in _unitButtons) button.IsEnabled = ToolbarAvailability.MainEnabled(id, state);
    }

    private void CustomizeToolbar()
    {
        var dialog = new CustomizeToolbarDialog(this, Units, CurrentToolbar(), DefaultToolbar(),
            (glyph, size) => new TextBlock { Text = glyph, FontFamily = UiKit.IconFont, FontSize = size }, Loc);
        // A cancelled dialog leaves the saved layout and the toolbar as they were.
        if (dialog.ShowDialog() != true) return;
        // Written in the form CurrentToolbar reads. For example, Left [open, save, -], Right
        // [find] and More [print] give "open,save,-|find|print". Ids must therefore hold neither
        // ',' nor '|'.
        ThemeManager.SetSetting(ToolbarSetting, string.Join('|', new[] { dialog.Result.Left, dialog.Result.Right, dialog.Result.More }.Select(ids => string.Join(',', ids))));
        FillToolbar();
    }

    /// <summary>The command palette: typed words find commands by their labels (CommandSearch), Enter runs one.</summary>
    private void ShowPalette()
    {
        var query = UiKit.Field(360);
        var list = new ListBox { MaxHeight = 360, Margin = new Thickness(0, 6, 0, 0) };
        var popup = new Popup
        {
            PlacementTarget = _toolbar, Placement = PlacementMode.Bottom, StaysOpen = false,
            HorizontalOffset = Math.Max(0, (_toolbar.ActualWidth - 380) / 2),
        };
        var frame = new Border { Padding = new Thickness(10), BorderThickness = new Thickness(1), CornerRadius = UiKit.RadControl, Child = new StackPanel { Children = { query, list } } };
        frame.SetResourceReference(Border.BackgroundProperty, "MenuBackgroundBrush");
        frame.SetResourceReference(Border.BorderBrushProperty, "MenuBorderBrush");
        popup.Child = frame;
        void Fill()
        {
            list.Items.Clear();
            // A match on the localized label weighs 100 and one on the key 25. The sort is stable,
            // so equal scores keep the palette's order.
            foreach (var (command, _) in Commands.Where(command => command.Run is not null)
                         .Select(command => (command, Score: CommandSearch.Score(query.Text, (Loc(command.Key), 100), (command.Key, 25))))
                         .Where(found => found.Score != CommandSearch.NoMatch).OrderByDescending(found => found.Score))
                list.Items.Add(new ListBoxItem { Content = Loc(command.Key), Tag = command });
            // The best match is preselected so Enter runs it straight away.
            list.SelectedIndex = 0;
        }
        void RunSelected()
        {
            if (list.SelectedItem is not ListBoxItem { Tag: Command command }) return;
            // The popup is closed before the command runs, so a dialog the command opens does not
            // have the popup over it.
            popup.IsOpen = false;
            command.Run!();
        }
        query.TextChanged += (_, _) => Fill();
        // Preview, so the arrows, Enter and Escape are taken before the field handles them. Every
        // other key returns unhandled and types into the query.
        query.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                // Stops at the last item. On an empty list, Count - 1 is -1, which leaves nothing
                // selected.
                case Key.Down: list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1); break;
                case Key.Up: list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); break;
                case Key.Enter: RunSelected(); break;
                case Key.Escape: popup.IsOpen = false; break;
                default: return;
            }
            if (list.SelectedItem is { } selected) list.ScrollIntoView(selected);
            e.Handled = true;
        };
        list.MouseLeftButtonUp += (_, _) => RunSelected();
        Fill();
        popup.IsOpen = true;
        query.Focus();
    }

    /// <summary>The document-tools launcher (Ctrl+Shift+D): the tools in their sections' order; the
    /// one chosen runs once the launcher closed.</summary>
    private void ShowDocumentTools()
    {
        // Only tools with an action, keyed by label key; ToDictionary throws if two tools share a
        // key.
        var tools = Commands.Where(command => command is { Tool: true, Run: not null }).ToDictionary(command => command.Key);
        var dialog = new DocumentCommandDialog(this, Loc("Str_Rail_DocumentTools"),
            [.. DocumentToolsLayout.Group(tools.Keys).SelectMany(section => section.Tools).Select(key => (key, Loc(key), tools[key].Run!))]);
        // The chosen tool runs after ShowDialog returns, so the launcher has closed before the
        // tool's own dialog opens.
        if (dialog.ShowDialog() == true) dialog.Command?.Invoke();
    }
}
