/*
 * Shows a dialog where the user rearranges toolbar buttons between a "Toolbar" list and a "More"
 * list, reorders them, and adds or removes separators. The constructor builds both lists from a
 * ToolbarLayout by calling Load; every later edit (side buttons, double-click, drag and drop)
 * moves the ListBoxItem rows, each tagged with an Entry, directly between the two ListBoxes. After
 * each edit, SyncButtons enables or disables the side buttons from the selection in the active
 * list. On OK, BuildLayout turns the rows back into a ToolbarLayout: rows before the single Space
 * marker become Left and rows after it become Right. A theme listener recomputes a hover brush for
 * button rows when the theme's own hover color is too faint against the pane.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Windows.Shapes;
using KillerPDF.Services;
using ShellMain = KillerPDF.Shell.MainWindow;

namespace KillerPDF.Controls;

/// <summary>Orders toolbar buttons, separators, and overflow membership.</summary>
internal sealed class CustomizeToolbarDialog : Window
{
    private readonly ListBox _bar = new();
    private readonly ListBox _more = new();
    private readonly Button _toMore, _toBar, _up, _down, _addSeparator, _removeSeparator;
    private readonly IReadOnlyDictionary<string, ShellMain.ToolbarUnit> _units;
    private readonly Func<string, double, FrameworkElement> _glyph;
    private readonly Func<string, string> _label;
    /// <summary>
    /// The list whose selection the side buttons act on; Activate switches it and clears the other
    /// list's selection, so at most one list has a selected row.
    /// </summary>
    private ListBox _active;
    /// <summary>
    /// Mouse-down position in window coordinates, compared against the system drag thresholds
    /// before a drag starts.
    /// </summary>
    private Point _dragStart;
    private ListBoxItem? _dragItem;
    /// <summary>
    /// Hover brush override for button rows; null means rows use the theme's RowHoverBrush
    /// unchanged.
    /// </summary>
    private Brush? _buttonRowHover;
    /// <summary>
    /// Assigned only when OK is clicked; on Cancel or the frame's close it keeps its default value.
    /// </summary>
    internal ShellMain.ToolbarLayout Result { get; private set; }

    internal CustomizeToolbarDialog(Window owner, IReadOnlyList<ShellMain.ToolbarUnit> units,
        ShellMain.ToolbarLayout layout, ShellMain.ToolbarLayout defaults,
        Func<string, double, FrameworkElement> glyph, Func<string, string> label)
    {
        // Indexes units by Id for Load; a duplicate Id makes ToDictionary throw ArgumentException.
        _units = units.ToDictionary(unit => unit.Id);
        _glyph = glyph;
        _label = label;
        _active = _bar;
        Title = "KillerPDF - " + L("Str_CustomizeToolbar_Title");
        Width = 640; Height = 560; MinWidth = 560; MinHeight = 420;
        DialogFrame.Configure(this, owner, resizable: true);

        var body = new DockPanel { Margin = new Thickness(20, 6, 20, 16), LastChildFill = true };
        var hint = new TextBlock { Text = L("Str_CustomizeToolbar_Hint"), TextWrapping = TextWrapping.Wrap,
            FontFamily = UiKit.UiFont, FontSize = 12, Margin = new Thickness(0, 0, 0, 10) };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        DockPanel.SetDock(hint, Dock.Top);
        body.Children.Add(hint);

        var reset = UiKit.Make(L("Str_CustomizeToolbar_Reset"));
        // Reset only refills the two lists from the defaults; nothing is returned until OK.
        reset.Click += (_, _) => Load(defaults);
        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => { DialogResult = false; Close(); };
        var ok = UiKit.Make(L("Str_Btn_OK"), primary: true);
        ok.IsDefault = true;
        // Result is captured from the current rows before Close, so the caller reads it after
        // ShowDialog returns true.
        ok.Click += (_, _) => { Result = BuildLayout(); DialogResult = true; Close(); };
        var footer = DialogParts.Footer([cancel, ok], reset);
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(footer);

        _toMore = SideButton("Str_CustomizeToolbar_ToMore", 0xE72A, () => MoveAcross(_bar, _more));
        _toBar = SideButton("Str_CustomizeToolbar_ToBar", 0xE72B, () => MoveAcross(_more, _bar));
        _up = SideButton("Str_Ctx_BmMoveUp", 0xE74A, () => MoveSelected(-1));
        _down = SideButton("Str_Ctx_BmMoveDown", 0xE74B, () => MoveSelected(1));
        _addSeparator = SideButton("Str_CustomizeToolbar_AddSeparator", 0xE710, AddSeparator);
        _removeSeparator = SideButton("Str_CustomizeToolbar_RemoveSeparator", 0xE711, RemoveSeparator);
        var side = new StackPanel { Margin = new Thickness(8, 26, 8, 0) };
        foreach (var transferButton in new[] { _toMore, _toBar })
            side.Children.Add(transferButton);
        side.Children.Add(new Border { Height = 14 });
        foreach (var orderButton in new[] { _up, _down })
            side.Children.Add(orderButton);
        side.Children.Add(new Border { Height = 14 });
        foreach (var separatorButton in new[] { _addSeparator, _removeSeparator })
            side.Children.Add(separatorButton);
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        var barColumn = ListColumn("Str_CustomizeToolbar_Toolbar", _bar);
        var moreColumn = ListColumn("Str_CustomizeToolbar_More", _more);
        Grid.SetColumn(side, 1);
        Grid.SetColumn(moreColumn, 2);
        columns.Children.Add(barColumn);
        columns.Children.Add(side);
        columns.Children.Add(moreColumn);
        body.Children.Add(columns);

        Content = DialogFrame.Frame(this, owner, Title,
            () => { DialogResult = false; Close(); }, body);
        // Load runs after both lists and all side buttons exist, because it calls SyncButtons and
        // UpdateRowHover, which touch them.
        Load(layout);
        // ThemeManager.ThemeChanged is static, so the handler is removed on Closed; otherwise the
        // static event would keep the closed dialog reachable.
        ThemeManager.ThemeChanged += UpdateRowHover;
        Closed += (_, _) => ThemeManager.ThemeChanged -= UpdateRowHover;
    }

    /// <summary>
    /// Recomputes _buttonRowHover and reapplies it to every existing button row. Row applies the
    /// same brush to rows created later.
    /// </summary>
    private void UpdateRowHover()
    {
        _buttonRowHover = null;
        // An override is computed only outside the SE98 theme and high contrast mode, and only
        // when all three brushes are fully opaque solid colors, because the contrast math ignores
        // alpha.
        if (ThemeManager.Current != Theme.SE98 && !SystemParameters.HighContrast
            && TryFindResource("PaneBrush") is SolidColorBrush paneBrush
            && TryFindResource("TextBrush") is SolidColorBrush textBrush
            && TryFindResource("RowHoverBrush") is SolidColorBrush hoverBrush
            && paneBrush.Color.A == 255 && textBrush.Color.A == 255
            && hoverBrush.Color.A == 255)
        {
            var visible = VisibleRowHover(
                paneBrush.Color, textBrush.Color, hoverBrush.Color);
            if (visible != hoverBrush.Color)
            {
                _buttonRowHover = new SolidColorBrush(visible);
                _buttonRowHover.Freeze();
            }
        }

        foreach (var list in new[] { _bar, _more })
            foreach (var row in list.Items.OfType<ListBoxItem>())
            {
                // Each row's local override is removed first, so a theme change that no longer
                // needs one restores the theme brush.
                row.Resources.Remove("RowHoverBrush");
                if (_buttonRowHover != null
                    && row.Tag is Entry entry && entry.Kind == EntryKind.Button)
                    row.Resources["RowHoverBrush"] = _buttonRowHover;
            }
    }

    /// <summary>
    /// Returns the theme hover color if it stands out from the pane by a contrast ratio of at least
    /// 1.5. If not, it tries colors that blend the pane toward the text color in steps of 0.02, up
    /// to 0.30.
    /// </summary>
    private static Color VisibleRowHover(Color pane, Color text, Color hover)
    {
        static double Luminance(Color color)
        {
            static double Channel(byte value)
            {
                // Converts an 8-bit sRGB channel to linear light before the channels are weighted
                // into relative luminance.
                double sRgb = value / 255.0;
                return sRgb <= 0.04045
                    ? sRgb / 12.92
                    : Math.Pow((sRgb + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(color.R)
                 + 0.7152 * Channel(color.G)
                 + 0.0722 * Channel(color.B);
        }
        static double Contrast(Color a, Color b)
        {
            double brighter = Math.Max(Luminance(a), Luminance(b));
            double darker = Math.Min(Luminance(a), Luminance(b));
            // The ratio runs from 1 for identical colors up to 21 for black on white; the 0.05
            // offsets keep it finite for black.
            return (brighter + 0.05) / (darker + 0.05);
        }
        if (Contrast(pane, hover) >= 1.5)
            return hover;

        // Linear interpolation per channel, rounded: pane 255 toward text 0 at blend 0.04 gives
        // 255 - 10.2 = 244.8, which rounds to 245.
        static byte Mix(byte background, byte foreground, double blend)
            => (byte)Math.Round(background + (foreground - background) * blend);

        for (double blend = 0.02; blend <= 0.30; blend += 0.02)
        {
            var candidate = Color.FromRgb(
                Mix(pane.R, text.R, blend),
                Mix(pane.G, text.G, blend),
                Mix(pane.B, text.B, blend));
            // Each step moves the candidate closer to the text color. The search stops when text
            // on the candidate would fall below a 4.5 contrast ratio, so hovered labels stay
            // readable.
            if (Contrast(text, candidate) < 4.5) break;
            if (Contrast(pane, candidate) >= 1.5) return candidate;
        }

        // If no blend meets both limits, the original hover color is kept and UpdateRowHover sets
        // no override.
        return hover;
    }

    private static Button SideButton(string key, int glyph, Action click)
    {
        var button = DialogParts.IconAction(key, glyph, (_, _) => click());
        button.Margin = new Thickness(0, 0, 0, 4);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        return button;
    }

    /// <summary>
    /// Builds one labelled column and wires the same selection, double-click and drag-and-drop
    /// handlers to either list, so both lists behave alike.
    /// </summary>
    private FrameworkElement ListColumn(string headerKey, ListBox list)
    {
        var column = new DockPanel();
        var label = DialogParts.Header(L(headerKey));
        DockPanel.SetDock(label, Dock.Top);
        column.Children.Add(label);

        list.Padding = new Thickness(2, 4, 2, 4);
        list.AllowDrop = true;
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(list, L(headerKey));
        list.GotKeyboardFocus += (_, _) => Activate(list);
        list.SelectionChanged += (_, _) =>
        {
            // A selection cleared by Activate on the other list does not re-activate it; only a
            // real selection switches the active list.
            if (list.SelectedItem != null) Activate(list);
            SyncButtons();
        };
        list.MouseDoubleClick += (_, e) =>
        {
            // Double-clicks on empty list space are ignored; a double-click on a row sends it to
            // the opposite list.
            if (ItemUnder(list, e.OriginalSource) == null) return;
            if (list == _bar) MoveAcross(_bar, _more);
            else MoveAcross(_more, _bar);
        };
        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _dragStart = e.GetPosition(this);
            // Records the row under the press, or null when the press starts on empty space.
            _dragItem = ItemUnder(list, e.OriginalSource);
        };
        list.PreviewMouseMove += (_, e) =>
        {
            var delta = e.GetPosition(this) - _dragStart;
            // A drag starts only while the left button is held, a row was pressed, and the pointer
            // has moved past the system drag distance on either axis.
            if (e.LeftButton != MouseButtonState.Pressed || _dragItem == null
                || (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)) return;
            var dragged = _dragItem;
            // Clears the pending row before DoDragDrop, so one press starts at most one drag.
            _dragItem = null;
            DragDrop.DoDragDrop(dragged, dragged, DragDropEffects.Move);
        };
        list.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetData(typeof(ListBoxItem)) is ListBoxItem dragged
                && CanDrop(dragged, list) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        list.Drop += (_, e) =>
        {
            // The same rule as DragOver: a drop that CanDrop rejects changes nothing.
            if (e.Data.GetData(typeof(ListBoxItem)) is not ListBoxItem dragged || !CanDrop(dragged, list))
                return;
            var source = (ListBox)ItemsControl.ItemsControlFromItemContainer(dragged);
            var target = ItemUnder(list, e.OriginalSource);
            // Dropping on empty space appends the row; dropping on the lower half of a row inserts
            // it after that row.
            int index = target == null ? list.Items.Count : list.Items.IndexOf(target);
            if (target != null && e.GetPosition(target).Y > target.ActualHeight / 2) index++;
            int from = source.Items.IndexOf(dragged);
            source.Items.Remove(dragged);
            // Within one list, removing the row from an earlier position shifts later positions
            // down by one. Example: dragging row 1 onto the lower half of row 3 gives index 4,
            // then 3 after removal, so the row lands just after the old row 3.
            if (source == list && from < index) index--;
            // Clamping keeps the insert index within the list after the removal.
            list.Items.Insert(Math.Clamp(index, 0, list.Items.Count), dragged);
            list.SelectedItem = dragged;
            Activate(list);
            SyncButtons();
        };

        var well = DialogParts.Well(list);
        well.Margin = new Thickness(0, 0, 0, 8);
        column.Children.Add(well);
        return column;
    }

    /// <summary>
    /// The Toolbar list accepts any row, but More accepts only button rows, so separators and the
    /// Space marker always stay on the bar.
    /// </summary>
    private bool CanDrop(ListBoxItem dragged, ListBox target)
        => target == _bar || dragged.Tag is Entry { Kind: EntryKind.Button };

    // Hit-test ancestors only: moving the dragged container re-hosts it, and
    // OriginalSource is an ordinary stored event argument, not a live route.
    private static ListBoxItem? ItemUnder(ListBox list, object source)
    {
        for (var element = source as DependencyObject; element != null && element != list;
             element = VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element))
            if (element is ListBoxItem item) return item;
        return null;
    }

    private void Activate(ListBox list)
    {
        // Re-activating the current list leaves both selections untouched.
        if (_active == list) return;
        _active = list;
        (list == _bar ? _more : _bar).SelectedItem = null;
        SyncButtons();
    }

    /// <summary>
    /// Rebuilds both lists from a layout: Left ids, then one Space marker, then Right ids, with
    /// More ids in the second list. Ids with no matching unit are dropped. Afterwards the bar is
    /// active.
    /// </summary>
    private void Load(ShellMain.ToolbarLayout layout)
    {
        _bar.Items.Clear();
        _more.Items.Clear();
        foreach (var id in layout.Left) AddBarEntry(id);
        _bar.Items.Add(Row(new Entry(EntryKind.Space)));
        foreach (var id in layout.Right) AddBarEntry(id);
        foreach (var id in layout.More)
            if (_units.TryGetValue(id, out var unit))
                _more.Items.Add(Row(new Entry(EntryKind.Button, unit)));
        _active = _bar;
        SyncButtons();
        UpdateRowHover();
    }

    private void AddBarEntry(string id)
    {
        // "-" marks a separator in the Left and Right sequences; any other id must name a known
        // unit or it is skipped.
        if (id == "-") _bar.Items.Add(Row(new Entry(EntryKind.Separator)));
        else if (_units.TryGetValue(id, out var unit))
            _bar.Items.Add(Row(new Entry(EntryKind.Button, unit)));
    }

    private enum EntryKind { Button, Separator, Space }
    /// <summary>
    /// Unit is set only for Button entries; Separator and Space rows have none.
    /// </summary>
    private sealed record Entry(EntryKind Kind, ShellMain.ToolbarUnit? Unit = null);

    /// <summary>
    /// Builds the visual row for an entry and stores the entry in Tag; SyncButtons, CanDrop,
    /// MoveAcross and BuildLayout all read the row's meaning from that Tag.
    /// </summary>
    private ListBoxItem Row(Entry entry)
    {
        FrameworkElement content;
        switch (entry.Kind)
        {
            case EntryKind.Button:
                {
                    // The glyph is hosted in a non-focusable, non-hit-testable Button, so clicks
                    // and drags reach the ListBoxItem.
                    var unitGlyph = new Button
                    {
                        Content = _glyph(entry.Unit!.Glyph, 14), Width = 24,
                        Focusable = false, IsHitTestVisible = false,
                        Template = InertTemplate()
                    };
                    unitGlyph.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                    var text = new TextBlock { Text = _label(entry.Unit.LabelKey), FontFamily = UiKit.UiFont,
                        FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    var panel = new DockPanel();
                    DockPanel.SetDock(unitGlyph, Dock.Left);
                    panel.Children.Add(unitGlyph); panel.Children.Add(text);
                    content = panel;
                    break;
                }
            case EntryKind.Space:
                {
                    var label = new TextBlock { Text = L("Str_CustomizeToolbar_Space"),
                        FontFamily = UiKit.UiFont, FontSize = 11, Margin = new Thickness(0, 3, 0, 3),
                        TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
                    label.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryBrush");
                    var gap = new Border { BorderThickness = new Thickness(0, 1, 0, 1), Child = label };
                    gap.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");
                    content = gap;
                    break;
                }
            default:
                {
                    // Separator rows draw a thin rule in the outer columns with the label centered
                    // between them.
                    var grid = new Grid { MinHeight = 18 };
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                    foreach (int column in new[] { 0, 2 })
                    {
                        var rule = new Rectangle { Height = 1, VerticalAlignment = VerticalAlignment.Center };
                        rule.SetResourceReference(Shape.FillProperty, "CardBorderBrush");
                        Grid.SetColumn(rule, column);
                        grid.Children.Add(rule);
                    }
                    var label = new TextBlock { Text = L("Str_CustomizeToolbar_Separator"),
                        FontFamily = UiKit.UiFont, FontSize = 11, Margin = new Thickness(8, 0, 8, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                    label.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
                    Grid.SetColumn(label, 1);
                    grid.Children.Add(label);
                    content = grid;
                    break;
                }
        }
        var item = new ListBoxItem { Content = content, Tag = entry,
            Padding = new Thickness(8, 4, 8, 4), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        item.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        if (_buttonRowHover != null && entry.Kind == EntryKind.Button)
            item.Resources["RowHoverBrush"] = _buttonRowHover;
        return item;
    }

    // Glyph-only button: the template renders content alone — no native
    // chrome around the toolbar's vector art.
    private static ControlTemplate InertTemplate()
    {
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        return new ControlTemplate(typeof(Button)) { VisualTree = content };
    }

    /// <summary>
    /// Null when the active list has no selection.
    /// </summary>
    private Entry? SelectedEntry => (_active.SelectedItem as ListBoxItem)?.Tag as Entry;

    private void SyncButtons()
    {
        var entry = SelectedEntry;
        bool onBar = _active == _bar;
        int index = _active.SelectedIndex;
        // Only button rows can leave the bar, which matches CanDrop; every row in More is a
        // button, so any selection there can move to the bar.
        _toMore.IsEnabled = onBar && entry?.Kind == EntryKind.Button;
        _toBar.IsEnabled = !onBar && entry != null;
        _up.IsEnabled = entry != null && index > 0;
        // Up and Down apply to any row kind, including separators and the Space marker, within the
        // active list only.
        _down.IsEnabled = entry != null && index >= 0 && index < _active.Items.Count - 1;
        _addSeparator.IsEnabled = onBar;
        _removeSeparator.IsEnabled = onBar && entry?.Kind == EntryKind.Separator;
    }

    /// <summary>
    /// Moves the selected button row to the other list; non-button rows are ignored. Example:
    /// moving X onto the bar [A, B, Space, C] gives [A, B, X, Space, C], so X joins the left group.
    /// </summary>
    private void MoveAcross(ListBox from, ListBox to)
    {
        if (from.SelectedItem is not ListBoxItem item
            || item.Tag is not Entry { Kind: EntryKind.Button }) return;
        int oldIndex = from.SelectedIndex;
        from.Items.Remove(item);
        if (to == _bar)
        {
            // Before the Space marker: it splits the row around the gap.
            int spaceIndex = _bar.Items.Cast<ListBoxItem>().ToList()
                .FindIndex(row => row.Tag is Entry { Kind: EntryKind.Space });
            _bar.Items.Insert(spaceIndex < 0 ? _bar.Items.Count : spaceIndex, item);
        }
        else to.Items.Add(item);
        // Selection stays at the same position in the source list, so repeated clicks move
        // consecutive rows.
        if (from.Items.Count > 0) from.SelectedIndex = Math.Min(oldIndex, from.Items.Count - 1);
        to.SelectedItem = item;
        Activate(to);
        to.ScrollIntoView(item);
        SyncButtons();
    }

    private void MoveSelected(int step)
    {
        if (_active.SelectedItem is not ListBoxItem item) return;
        // Step is -1 for up or 1 for down; a move past either end is ignored.
        int from = _active.SelectedIndex, to = from + step;
        if (to < 0 || to >= _active.Items.Count) return;
        _active.Items.RemoveAt(from);
        _active.Items.Insert(to, item);
        _active.SelectedIndex = to;
        _active.ScrollIntoView(item);
        SyncButtons();
    }

    private void AddSeparator()
    {
        // The new separator goes just after the selected bar row, or at the end when nothing on
        // the bar is selected.
        int at = _bar.SelectedIndex < 0 ? _bar.Items.Count : _bar.SelectedIndex + 1;
        var separator = Row(new Entry(EntryKind.Separator));
        _bar.Items.Insert(at, separator);
        _bar.SelectedItem = separator;
        SyncButtons();
    }

    private void RemoveSeparator()
    {
        if (_bar.SelectedItem is not ListBoxItem { Tag: Entry { Kind: EntryKind.Separator } } separator) return;
        int at = _bar.SelectedIndex;
        _bar.Items.Remove(separator);
        // The selection moves to the row that took the removed separator's place, or to the new
        // last row.
        if (_bar.Items.Count > 0) _bar.SelectedIndex = Math.Min(at, _bar.Items.Count - 1);
        SyncButtons();
    }

    /// <summary>
    /// Reads the bar top to bottom: rows fill Left until the Space marker, then fill Right. The
    /// marker itself is never emitted. Separators become "-" and buttons become their unit Id.
    /// </summary>
    private ShellMain.ToolbarLayout BuildLayout()
    {
        var left = new List<string>();
        var right = new List<string>();
        var target = left;
        foreach (ListBoxItem row in _bar.Items)
            switch (row.Tag)
            {
                case Entry { Kind: EntryKind.Button, Unit: { } unit }: target.Add(unit.Id); break;
                case Entry { Kind: EntryKind.Space }: target = right; break;
                case Entry { Kind: EntryKind.Separator }: target.Add("-"); break;
            }
        // Only unit ids are taken from More; rows without an Entry or unit give null and are
        // dropped by OfType<string>.
        var more = _more.Items.Cast<ListBoxItem>()
            .Select(row => (row.Tag as Entry)?.Unit?.Id).OfType<string>().ToList();
        return new ShellMain.ToolbarLayout(left, right, more);
    }

    /// <summary>
    /// Looks up a localized string in application resources and falls back to the key itself when
    /// it is missing or not a string.
    /// </summary>
    private static string L(string key)
        => Application.Current?.TryFindResource(key) as string ?? key;
}
