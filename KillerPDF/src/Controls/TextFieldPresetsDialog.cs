/*
 * A dialog for managing a collection of text-field presets, with two modes. Without a pending
 * preset it renames, reorders and deletes presets; with one it names that preset and saves it into
 * the collection. Each edit assigns the collection returned by Rename, Move, Remove, Add or
 * Replace back to _presets, then Reload rebuilds the list and reselects by name. SelectionChanged
 * keeps the buttons and the name box in step with the selection. Callers read Saved, Result and
 * SavedName after closing; Result holds every edit made, even when Saved stays false.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using KillerPdf.Engine.Authoring;
using KillerPDF.Services;

namespace KillerPDF.Controls;

internal sealed class TextFieldPresetsDialog : Window
{
    /// <summary>
    /// Null selects manage mode. Non-null selects save mode: Save builds a new preset from this
    /// one's size, font and style under the typed name, the rename button is left out of the
    /// layout, Enter in the name box is ignored, and Reload does not auto-select an item.
    /// </summary>
    private readonly PdfTextFieldPreset? _pending;
    private readonly ListBox _list = new();
    private readonly TextBox _name = UiKit.Field();
    private readonly TextBlock _empty;
    private readonly Button _rename;
    private readonly Button _up;
    private readonly Button _down;
    private readonly Button _delete;
    private PdfTextFieldPresetCollection _presets;

    internal bool Saved { get; private set; }
    internal PdfTextFieldPresetCollection Result => _presets;
    internal string? SavedName { get; private set; }

    internal TextFieldPresetsDialog(Window owner, PdfTextFieldPresetCollection presets,
        PdfTextFieldPreset? pending = null)
    {
        _presets = presets;
        _pending = pending;
        Title = "KillerPDF - " + L(pending is null ? "Str_FieldPreset_Title" : "Str_FieldPreset_SaveTitle");
        Width = 480; Height = 420; MinWidth = 400; MinHeight = 320;
        DialogFrame.Configure(this, owner, resizable: true);

        // The footer is docked before the fill-parent list so the list cannot cover it.
        var root = new DockPanel { Margin = new Thickness(20, 6, 20, 16), LastChildFill = true };
        var hint = new TextBlock
        {
            Text = L("Str_FieldPreset_Hint"), TextWrapping = TextWrapping.Wrap,
            FontFamily = UiKit.UiFont, FontSize = 12, Margin = new Thickness(0, 0, 0, 10)
        };
        hint.SetResourceReference(Control.ForegroundProperty, "MutedTextBrush");
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);
        var cancel = UiKit.Make(L("Str_Btn_Cancel")); cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        // Save is the default button only in save mode. In manage mode Enter in the name box is
        // handled by the KeyDown handler below instead.
        var save = UiKit.Make(L("Str_Btn_Save"), accent: true); save.IsDefault = pending is not null;
        save.Click += (_, _) => Save();
        var footer = DialogParts.Footer(new Button[] { cancel, save });
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var nameRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var nameLabel = new TextBlock
        {
            Text = L("Str_FieldPreset_Name"), FontFamily = UiKit.UiFont, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
        };
        nameLabel.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        DockPanel.SetDock(nameLabel, Dock.Left);
        nameRow.Children.Add(nameLabel);
        // The rename button is always created so SelectionChanged can set IsEnabled
        // unconditionally, but it is added to the layout only in manage mode.
        _rename = DialogParts.IconAction("Str_Ctx_BmRename", '\uE8AC',
            (_, _) => RenameSelected());
        _rename.Margin = new Thickness(4, 0, 0, 0);
        DockPanel.SetDock(_rename, Dock.Right);
        if (pending is null)
        {
            // Saving a new preset must not mutate an existing one as a side effect.
            nameRow.Children.Add(_rename);
        }
        AutomationProperties.SetName(_name, L("Str_FieldPreset_Name"));
        _name.KeyDown += (_, e) =>
        {
            // In manage mode Enter commits the rename, and marking it handled stops the key from
            // going further.
            if (e.Key != Key.Enter || pending is not null) return;
            RenameSelected();
            e.Handled = true;
        };
        nameRow.Children.Add(_name);
        DockPanel.SetDock(nameRow, Dock.Bottom);
        root.Children.Add(nameRow);
        _up = DialogParts.IconAction("Str_Ctx_BmMoveUp", '\uE74A', (_, _) => MoveSelected(-1));
        _down = DialogParts.IconAction("Str_Ctx_BmMoveDown", '\uE74B', (_, _) => MoveSelected(1));
        _delete = DialogParts.IconAction("Str_Ctx_BmDelete", '\uE74D', (_, _) => DeleteSelected());
        var header = DialogParts.Header(L("Str_FieldPreset_Title"), new[] { _up, _down, _delete });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        _list.SelectionChanged += (_, _) => SelectionChanged();
        _empty = new TextBlock
        {
            Text = L("Str_FieldPreset_Empty"), TextWrapping = TextWrapping.Wrap,
            FontFamily = UiKit.UiFont, FontSize = 12, Margin = new Thickness(12),
            IsHitTestVisible = false
        };
        _empty.SetResourceReference(Control.ForegroundProperty, "MutedTextBrush");
        // The placeholder overlays the empty list without becoming a list item.
        root.Children.Add(DialogParts.Well(_list, _empty));
        Content = DialogFrame.Frame(this, owner, Title, Close, root);
        if (pending is not null)
        {
            // The suggested name comes from the default-name resource plus the names already
            // taken.
            _name.Text = TextFieldPresetCapture.NextName(
                L("Str_FieldPreset_DefaultName"), presets.Presets.Select(preset => preset.Name));
        }
        Reload();
        Loaded += (_, _) =>
        {
            // In save mode the suggested name gets focus and is fully selected, so typing replaces
            // it.
            if (pending is null) return;
            _name.Focus();
            _name.SelectAll();
        };
    }

    /// <summary>
    /// Reads the preset stored in the Tag of the selected ListBoxItem. It is null when nothing is
    /// selected.
    /// </summary>
    private PdfTextFieldPreset? Selected =>
        (_list.SelectedItem as ListBoxItem)?.Tag as PdfTextFieldPreset;

    /// <summary>
    /// Rebuilds every item from _presets in collection order, so list indexes match collection
    /// indexes for Move. The select argument matches case-insensitively: Reload("memo") selects a
    /// preset named "Memo".
    /// </summary>
    private void Reload(string? select = null)
    {
        _list.Items.Clear();
        foreach (var preset in _presets.Presets)
        {
            var name = new TextBlock { Text = preset.Name, FontFamily = UiKit.UiFont, FontSize = 12 };
            var detail = new TextBlock
            {
                Text = Detail(preset), FontFamily = UiKit.UiFont, FontSize = 11
            };
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(Control.ForegroundProperty,
                new DynamicResourceExtension("MutedTextBrush")));
            // While the row is selected, the detail line takes the ListBoxItem's Foreground in
            // place of the muted brush, matching the name line.
            var trigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("IsSelected")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(
                        System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1)
                },
                Value = true
            };
            trigger.Setters.Add(new Setter(Control.ForegroundProperty,
                new System.Windows.Data.Binding("Foreground")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(
                        System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1)
                }));
            style.Triggers.Add(trigger);
            detail.Style = style;
            var row = new StackPanel();
            row.Children.Add(name);
            row.Children.Add(detail);
            var item = new ListBoxItem { Content = row, Tag = preset, Padding = new Thickness(8, 5, 8, 5) };
            _list.Items.Add(item);
            if (string.Equals(preset.Name, select, StringComparison.OrdinalIgnoreCase))
            {
                _list.SelectedItem = item;
            }
        }
        // With no requested match, manage mode falls back to the first item. Save mode leaves the
        // list unselected.
        if (_list.SelectedIndex < 0 && _list.Items.Count > 0 && _pending is null) _list.SelectedIndex = 0;
        _empty.Visibility = _list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectionChanged();
    }

    /// <summary>
    /// Fills the localized template with width, height and font size. For example 200, 24.56 and 12
    /// format as "200", "24.6" and "12". If the resource is missing, the key itself becomes the
    /// format string.
    /// </summary>
    internal static string Detail(PdfTextFieldPreset preset) => string.Format(
        CultureInfo.CurrentCulture, L("Str_FieldPreset_Detail"), Points(preset.Width),
        Points(preset.Height), Points(preset.FontSize));
    private static string Points(double value) => value.ToString("0.#", CultureInfo.CurrentCulture);
    private void SelectionChanged()
    {
        var preset = Selected;
        var index = _list.SelectedIndex;
        // Up is disabled at index 0 and Down at the last index, so a move never leaves the list.
        _up.IsEnabled = preset is not null && index > 0;
        _down.IsEnabled = preset is not null && index < _list.Items.Count - 1;
        _delete.IsEnabled = preset is not null;
        _rename.IsEnabled = preset is not null;
        // In manage mode the name box mirrors the selection and is cleared when nothing is
        // selected. In save mode it keeps the typed name.
        if (_pending is null) _name.Text = preset?.Name ?? "";
        _name.IsEnabled = _pending is not null || preset is not null;
    }

    /// <summary>
    /// Returns false only when the new name belongs to another preset. No selection, a blank name
    /// or an unchanged name count as success, so Save can proceed. A change of case only, such as
    /// "memo" to "Memo", skips the clash check because the only match is the preset itself.
    /// </summary>
    private bool RenameSelected()
    {
        var preset = Selected;
        if (preset is null) return true;
        var name = _name.Text.Trim();
        if (name.Length == 0 || name == preset.Name) return true;
        if (!string.Equals(name, preset.Name, StringComparison.OrdinalIgnoreCase) &&
            _presets.Presets.Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            KillerDialog.Show(this, string.Format(L("Str_FieldPreset_NameTaken"), name), "KillerPDF",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        _presets = _presets.Rename(preset.Name, name);
        Reload(name);
        return true;
    }

    /// <summary>
    /// step is -1 or +1 from the Up and Down buttons. The selection follows the moved preset by
    /// name after the rebuild.
    /// </summary>
    private void MoveSelected(int step)
    {
        var index = _list.SelectedIndex; var preset = Selected;
        if (preset is null || index + step < 0 || index + step >= _list.Items.Count) return;
        _presets = _presets.Move(index, index + step);
        Reload(preset.Name);
    }

    private void DeleteSelected()
    {
        var preset = Selected; if (preset is null) return;
        var index = _list.SelectedIndex;
        _presets = _presets.Remove(preset.Name);
        Reload();
        // Reload has already selected index 0, so this overrides it with the deleted position,
        // clamped. Deleting index 2 of three items selects the new index 1.
        if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(index, _list.Items.Count - 1);
    }

    /// <summary>
    /// In save mode a blank name only refocuses the box. A case-insensitive name match asks before
    /// replacing, and answering No keeps the dialog open. In manage mode any pending rename in the
    /// name box is applied first, and a name clash keeps the dialog open.
    /// </summary>
    private void Save()
    {
        if (_pending is not null)
        {
            var name = _name.Text.Trim();
            if (name.Length == 0) { _name.Focus(); return; }
            var preset = new PdfTextFieldPreset(name, _pending.Width, _pending.Height,
                _pending.FontSize, _pending.AppearanceStyle);
            var existing = _presets.Presets.FirstOrDefault(item =>
                string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                if (KillerDialog.Show(this, string.Format(L("Str_FieldPreset_Replace"), existing.Name), "KillerPDF",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The existing preset's stored name is used as the key, so a case difference in
                // the typed name still finds it.
                _presets = _presets.Replace(existing.Name, preset);
            }
            else _presets = _presets.Add(preset);
            // This is the typed name, which may differ in case from the preset it replaced.
            SavedName = name;
        }
        else if (!RenameSelected()) return;
        Saved = true;
        Close();
    }

    /// <summary>
    /// Looks up a string resource and falls back to the key itself when there is no application or
    /// no matching string.
    /// </summary>
    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;
}
