/*
 * Builds a WPF dialog for rebinding commands to key chords, working on a copy of the ShortcutRemap
 * that was passed in. The constructor builds one row per command from ShortcutRemap.Commands,
 * grouped under the headings in ShortcutTable.KsGroups, and records each row's key button in
 * _keyButtons by command name. Clicking a key button sets _capturing, and the window's
 * PreviewKeyDown handler then takes the next non-modifier key, turns it into a key id and modifier
 * layer through MainWindow, and assigns it. RefreshKeys redraws every button from the copy after
 * each change. Saved is true only when OK was pressed, while Result returns the copy whether or
 * not the dialog was saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KillerPDF;

/// <summary>
/// "Tweak keyboard shortcuts" dialog: every row is a command with a button
/// showing its current key chord; pressing the button and then a key re-binds
/// that key to the command. Edits land on a working copy; OK marks it as saved,
/// Cancel drops it.
/// </summary>
sealed class ShortcutCustomizeDialog : Window
{
    /// <summary>
    /// The working copy. Result hands it out even after Cancel, so callers have to check Saved.
    /// </summary>
    readonly ShortcutRemap _remap;
    readonly TextBlock _status;
    /// <summary>
    /// The command waiting for a key, or null when nothing is being captured. BeginCapture sets it
    /// and the first non-modifier key clears it.
    /// </summary>
    ShortcutCommand? _capturing;
    /// <summary>
    /// Keyed by ShortcutRemap.Name(command.Original). Both BeginCapture and RefreshKeys find a
    /// row's button through this map.
    /// </summary>
    readonly Dictionary<string, Button> _keyButtons = new(StringComparer.Ordinal);

    internal bool Saved { get; private set; }
    internal ShortcutRemap Result => _remap;

    internal ShortcutCustomizeDialog(Window owner, ShortcutRemap current)
    {
        // Serializing and then parsing produces a separate ShortcutRemap, so edits made in the
        // dialog change only this copy.
        _remap = ShortcutRemap.Parse(current.Serialize()); // working copy
        Title = "KillerPDF - " + L("Str_KS_CustomizeTitle");
        Width = 560; Height = 640;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, minimizable: false);

        var root = new DockPanel { Margin = new Thickness(20, 6, 20, 16), LastChildFill = true };

        var hint = new TextBlock
        {
            Text = L("Str_KS_CustomizeHint"), TextWrapping = TextWrapping.Wrap,
            FontFamily = UiKit.UiFont, FontSize = 12, Margin = new Thickness(0, 0, 0, 8),
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        _status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontFamily = UiKit.UiFont, FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        var resetAll = UiKit.Make(L("Str_KS_ResetAll"));
        // Reset all changes only the working copy, clears any status message and redraws every
        // chord.
        resetAll.Click += delegate { _remap.ResetAll(); ShowStatus(""); RefreshKeys(); };
        var cancel = UiKit.Make(L("Str_Tf_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += delegate { Close(); };
        var ok = UiKit.Make(L("Str_Btn_OK"), primary: true);
        // Saved is set before Close so the caller sees it once the dialog returns.
        ok.Click += delegate { Saved = true; Close(); };
        var footer = DialogParts.Footer([cancel, ok], [resetAll]);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // DockPanel docks children in the order they are added, so the footer takes the bottom
        // edge first and the status line sits just above it.
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        var list = new StackPanel();
        // Makes every column tagged with SharedSizeGroup "KsKey" share one width, so the chord
        // buttons line up across all rows and groups.
        Grid.SetIsSharedSizeScope(list, true);
        foreach (var (cat, headingKey, _) in ShortcutTable.KsGroups)
        {
            var rows = ShortcutRemap.Commands.Where(command => command.Cat == cat).ToArray();
            // A group with no commands gets no heading. The first heading that is added has no top
            // margin because the list is still empty at that point.
            if (rows.Length == 0) continue;
            var heading = new TextBlock
            {
                Text = L(headingKey), FontFamily = UiKit.UiFont, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, list.Children.Count == 0 ? 0 : 12, 0, 4),
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "KsCat" + cat);
            list.Children.Add(heading);
            foreach (var command in rows) list.Children.Add(Row(command));
        }
        list.Margin = new Thickness(10, 8, 6, 8);
        var scroll = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            BorderBrush = Brushes.Transparent,
        };
        // Uses the owner's overlay scrollbar style when it exists and keeps the default style
        // otherwise.
        if (owner.TryFindResource("OverlayScrollViewer") is Style overlayScrollStyle)
            scroll.Style = overlayScrollStyle;
        root.Children.Add(ListPane(owner, scroll));

        // PreviewKeyDown tunnels, so the window sees a key before the focused button does. This
        // lets a capture take keys like Space or Enter that would otherwise press the button.
        PreviewKeyDown += CaptureKey;

        Content = DialogFrame.Frame(this, owner, Title, Close, root, null, 1, null, "Killer", "kp-icon.ico");
        // Row creates the key buttons with empty text, so this fills in their first labels.
        RefreshKeys();
    }

    /// <summary>Bordered, faintly lifted panel behind the scrollable list.</summary>
    static FrameworkElement ListPane(Window owner, ScrollViewer content)
    {
        var overlay = new Grid();
        var grain = DialogFrame.GrainTexture(owner);
        if (grain is not null)
        {
            // The grain layer is added before the content so it draws underneath it, and it
            // ignores hit testing so clicks reach the list. Opacity falls back to 0.05 when the
            // GrainOpacity resource is missing or is not a double.
            overlay.Children.Add(new Border
            {
                Opacity = Application.Current.Resources["GrainOpacity"] is double grainOpacity ? grainOpacity : 0.05,
                IsHitTestVisible = false,
                Background = new ImageBrush(grain)
                {
                    TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, 256, 256), Stretch = Stretch.None,
                },
            });
        }
        overlay.Children.Add(content);
        var host = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = UiKit.RadCard,
            ClipToBounds = true, Child = overlay,
        };
        host.SetResourceReference(Border.BackgroundProperty, "PaneBrush");
        host.SetResourceReference(Border.BorderBrushProperty, "PaneBorderBrush");
        return UiKit.PaneWithShadow(host);
    }

    void ShowStatus(string text)
    {
        _status.Text = text;
        // An empty string hides the status line, so ShowStatus("") is how callers clear it.
        _status.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Command label on the left, a chord button (shared key column
    /// width) and a plain-icon reset button on the right.</summary>
    UIElement Row(ShortcutCommand command)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "KsKey" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock
        {
            Text = L(command.LabelKey), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            FontFamily = UiKit.UiFont, FontSize = 12, Margin = new Thickness(0, 0, 10, 0),
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        grid.Children.Add(label);
        var key = UiKit.Make("");
        key.MinWidth = 140; key.FontFamily = UiKit.MonoFont;
        key.Click += delegate { BeginCapture(command); };
        Grid.SetColumn(key, 1); grid.Children.Add(key);
        _keyButtons[ShortcutRemap.Name(command.Original)] = key;
        // Plain iconic action: no text label.
        var reset = DialogParts.IconAction("Str_KS_Reset", 0xE7A7, delegate { _remap.Reset(command.Original); RefreshKeys(); });
        reset.ToolTip = L("Str_KS_ResetTT");
        System.Windows.Automation.AutomationProperties.SetName(reset, L("Str_KS_Reset"));
        reset.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(reset, 2); grid.Children.Add(reset);
        return grid;
    }

    void BeginCapture(ShortcutCommand command)
    {
        _capturing = command;
        // Redrawing first puts back the label of any button that was already capturing, so only
        // one button shows the press-a-key prompt.
        RefreshKeys();
        _keyButtons[ShortcutRemap.Name(command.Original)].Content = L("Str_KS_PressKey");
        ShowStatus("");
    }

    void CaptureKey(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (_capturing is not ShortcutCommand command) return;
        // When Alt is involved, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // A press of a modifier alone leaves the capture running, so the user can hold Ctrl+Shift
        // and then press the actual key.
        if (key is System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl
            or System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
            or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt
            or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin) return; // modifiers only -> keep listening
        // Marking the key handled keeps it from reaching the buttons. It also stops Esc from
        // triggering the IsCancel button and closing the dialog while a capture is running.
        e.Handled = true;
        _capturing = null;
        if (key == System.Windows.Input.Key.Escape) { RefreshKeys(); return; } // Esc just backs out
        var id = KillerPDF.Shell.MainWindow.CapIdForKey(key);
        // Modifiers are read at the moment the key is pressed. A null id or layer means the key or
        // the modifier combination cannot be bound, and the capture ends with a message.
        var layer = KillerPDF.Shell.MainWindow.LayerFor(System.Windows.Input.Keyboard.Modifiers);
        if (id is null || layer is null) { ShowStatus(L("Str_KS_KeyNotAllowed")); RefreshKeys(); return; }
        // Assign returns null when the chord was free. Otherwise it returns a resource key for the
        // clashing entry, which is localized into the key-taken message.
        var clash = _remap.Assign(command.Original, new KsCap(layer.Value, id, ""));
        ShowStatus(clash is null ? "" : string.Format(L("Str_KS_KeyTaken"), L(clash)));
        RefreshKeys();
    }

    void RefreshKeys()
    {
        foreach (var command in ShortcutRemap.Commands)
        {
            if (!_keyButtons.TryGetValue(ShortcutRemap.Name(command.Original), out var button)) continue;
            button.Content = ChordLabel(_remap.Effective(command.Original));
            // Semi-bold marks a command whose binding differs from its default.
            button.FontWeight = _remap.IsCustomized(command.Original) ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>Human chord label: Ctrl+Alt+Shift+T / Alt+Shift+Del / Ctrl+8.</summary>
    internal static string ChordLabel(KsCap cap)
    {
        var parts = new List<string>();
        // Modifiers always appear in the order Ctrl, Alt, Shift. For example, layer CtrlAltShift
        // with id "T" gives the localized Ctrl+Alt+Shift+T. A two-character id starting with 'D',
        // such as "D8", drops the D and shows "8", while "Del" uses the localized Delete name.
        if (cap.Layer is KbLayer.Ctrl or KbLayer.CtrlShift or KbLayer.CtrlAltShift) parts.Add(L("Str_Key_Ctrl"));
        if (cap.Layer is KbLayer.Alt or KbLayer.AltShift or KbLayer.CtrlAltShift) parts.Add(L("Str_Key_Alt"));
        if (cap.Layer is KbLayer.Shift or KbLayer.CtrlShift or KbLayer.AltShift or KbLayer.CtrlAltShift) parts.Add(L("Str_Key_Shift"));
        parts.Add(cap.Id switch
        {
            "Del" => L("Str_Key_Delete"),
            "Ins" => "Ins",
            { Length: 2 } id when id[0] == 'D' => id[1..],
            var id => id,
        });
        return string.Join("+", parts);
    }

    /// <summary>
    /// Returns the string resource for the key, or the key itself when there is no application, no
    /// such resource, or the resource is not a string.
    /// </summary>
    static string L(string key) => System.Windows.Application.Current?.TryFindResource(key) as string ?? key;
}
