using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using KillerPDF.Controls;
using KillerPDF.Services;
using TorriTor.Accessibility;

namespace KillerPDF.Shell;

/// <summary>
/// Keyboard shortcuts: a key press becomes a chord of the shortcut table (through the user's
/// remapping) and runs the command of that label; the shortcuts card lists them and opens their
/// customisation.
/// </summary>
internal sealed partial class MainWindow
{
    private const string ShortcutSetting = "ShortcutRemap";

    private static readonly ShortcutRemapStore Shortcuts =
        new(() => ThemeManager.GetSetting(ShortcutSetting), text => ThemeManager.SetSetting(ShortcutSetting, text));

    private readonly ModalOverlayPanel _shortcutsOverlay = new() { Visibility = Visibility.Collapsed };
    private readonly StackPanel _shortcutRows = new();

    /// <summary>The shortcut table's id of a key ("A", "D1", "F5", "Del", "PgDn", "Left"…); null
    /// for a key no shortcut can use.</summary>
    internal static string? CapIdForKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z or >= Key.F1 and <= Key.F24 or Key.Home or Key.End or Key.Tab
            or Key.Left or Key.Up or Key.Right or Key.Down => key.ToString(),
        >= Key.D0 and <= Key.D9 => key.ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => "D" + (key - Key.NumPad0),
        Key.Delete => "Del",
        Key.Insert => "Ins",
        Key.Enter => "Enter",
        Key.Escape => "Esc",
        Key.Apps => "Menu",
        Key.PageUp => "PgUp",
        Key.PageDown => "PgDn",
        Key.OemPlus or Key.Add => "Equals",
        Key.OemMinus or Key.Subtract => "Minus",
        Key.OemQuestion or Key.Divide => "Slash",
        _ => null,
    };

    /// <summary>The shortcut layer of a modifier combination; null for one no layer holds (Windows,
    /// Ctrl+Alt).</summary>
    internal static KbLayer? LayerFor(ModifierKeys modifiers) => modifiers switch
    {
        ModifierKeys.None => KbLayer.Base,
        ModifierKeys.Control => KbLayer.Ctrl,
        ModifierKeys.Control | ModifierKeys.Shift => KbLayer.CtrlShift,
        ModifierKeys.Shift => KbLayer.Shift,
        ModifierKeys.Alt => KbLayer.Alt,
        ModifierKeys.Alt | ModifierKeys.Shift => KbLayer.AltShift,
        ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift => KbLayer.CtrlAltShift,
        _ => null,
    };

    private void OnShortcutKey(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (CapIdForKey(key) is not { } id || LayerFor(Keyboard.Modifiers) is not { } layer
            || _aboutOverlay.IsVisible || _shortcutsOverlay.IsVisible) return;
        // Typing keeps its plain and shifted keys and its own undo, and the document surface its
        // reading keys.
        if (Keyboard.FocusedElement is TextBoxBase or PasswordBox && (layer is KbLayer.Base or KbLayer.Shift || layer == KbLayer.Ctrl && id is "Z" or "Y")
            || Keyboard.FocusedElement is DocumentSurface && DocumentSurface.IsReadingNavigation(key, Keyboard.Modifiers)) return;
        if (Shortcuts.Current.Translate(layer, id) is not { } chord) return;
        var binding = ShortcutTable.KsAll.FirstOrDefault(row => row.Caps.Any(cap => cap.Layer == chord.Layer && cap.Id == chord.Id));
        if (binding.LabelKey is not { } label) return;
        // Saving, printing or closing reads the markup: what is being typed into a text box or field goes in first.
        _viewer.CommitEdits();
        e.Handled = Run(label);
    }

    private FrameworkElement BuildShortcutsCard()
    {
        var customize = Labelled("Str_KS_CustomizeTitle");
        customize.Click += (_, _) =>
        {
            var dialog = new ShortcutCustomizeDialog(this, Shortcuts.Current);
            dialog.ShowDialog();
            if (dialog.Saved) Shortcuts.Save(dialog.Result);
            FillShortcutRows();
        };
        var close = Labelled("Str_DocumentTools_Close", primary: true);
        close.Click += (_, _) => HideOverlay(_shortcutsOverlay);
        var footer = DialogParts.Footer([close], customize);
        footer.Margin = new Thickness(0, 12, 0, 0);
        DockPanel.SetDock(footer, Dock.Bottom);
        var card = new DockPanel { Margin = new Thickness(24, 18, 24, 18) };
        card.Children.Add(footer);
        card.Children.Add(new ScrollViewer { Content = _shortcutRows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return Overlay(_shortcutsOverlay, card);
    }

    /// <summary>Shows the card sized to the window, its rows as the keys now stand.</summary>
    private void ShowShortcutsCard()
    {
        var (width, height) = ShortcutCardSize.Caps(ActualWidth, ActualHeight);
        var card = (FrameworkElement)_shortcutsOverlay.Children[0];
        card.MaxWidth = Math.Min(width, ActualWidth - 40);
        card.MaxHeight = Math.Min(height, ActualHeight - 40);
        FillShortcutRows();
        ShowOverlay(_shortcutsOverlay);
    }

    private void FillShortcutRows()
    {
        _shortcutRows.Children.Clear();
        foreach (var (cat, heading, bindings) in ShortcutTable.KsGroups)
        {
            var title = UiKit.GroupLabel(Loc(heading));
            title.SetResourceReference(TextBlock.ForegroundProperty, "KsCat" + cat);
            _shortcutRows.Children.Add(title);
            foreach (var binding in bindings)
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var keys = new TextBlock
                {
                    Text = string.Join(" / ", binding.Caps.Select(cap => ShortcutCustomizeDialog.ChordLabel(Shortcuts.Current.Effective(cap)))),
                    FontFamily = UiKit.MonoFont,
                    Margin = new Thickness(24, 0, 0, 0),
                };
                DockPanel.SetDock(keys, Dock.Right);
                row.Children.Add(keys);
                row.Children.Add(new TextBlock { Text = Loc(binding.LabelKey) });
                _shortcutRows.Children.Add(row);
            }
        }
    }
}
