/*
 * Two modal pickers for document actions. DocumentCommandDialog lays out a grid of large buttons,
 * one per (key, label, action) tuple; pressing one records its action in Command and closes with a
 * true dialog result without running it. DocumentListDialog shows labels in a grain well,
 * optionally lets the user reorder them, and after Apply exposes the chosen row through
 * SelectedIndex and the arrangement through Order.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using KillerPDF.Controls;

namespace KillerPDF;

// Secondary modal windows for a small feature area with a handful of action buttons,
// built imperatively with the shared UiKit components.
internal sealed class DocumentCommandDialog : Window
{
    /// <summary>
    /// Stays null unless a command button was pressed; the Close button leaves it null.
    /// </summary>
    internal Action? Command { get; private set; }

    internal DocumentCommandDialog(Window owner, string title,
        params (string Key, string Label, Action Run)[] commands)
    {
        Title = $"KillerPDF - {title}";
        int columns = Controls.CommandLauncher.Columns(commands.Length);
        // 118px per column plus 44, floored at 380: three columns give 398, while two give 280 and
        // so 380.
        Width = Math.Max(380, columns * 118 + 44);
        // Height follows content but is capped 80px below the work area, and never under 300.
        MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 80);
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, extendGlass: false, sizeToContent: true);

        var body = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        var choices = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = Controls.CommandLauncher.Columns(commands.Length)
        };
        // Arrow keys wrap around within the grid instead of leaving it.
        KeyboardNavigation.SetDirectionalNavigation(choices, KeyboardNavigationMode.Cycle);
        foreach (var (key, label, run) in commands)
        {
            var button = new Button
            {
                Content = label, Tag = key, Margin = new Thickness(3), MinHeight = 76
            };
            // The card style applies only if "CardQuickButton" is found when the dialog is built;
            // otherwise the default button look remains.
            if (TryFindResource("CardQuickButton") is Style style) button.Style = style;
            // Setting DialogResult closes a window shown with ShowDialog; the action itself is not
            // invoked here.
            button.Click += (_, _) => { Command = run; DialogResult = true; };
            choices.Children.Add(button);
        }
        var close = UiKit.Make(L("Str_DocumentTools_Close"));
        close.IsCancel = true;
        // Closing without a DialogResult makes ShowDialog return false.
        close.Click += (_, _) => Close();
        int cells = Controls.CommandLauncher.OpenCells(commands.Length, columns);
        if (cells > 0)
        {
            // With free cells, cells - 1 blank elements pad the grid and Close takes the last one;
            // for cells = 2 that is one spacer, then Close. Otherwise Close gets its own row
            // docked below.
            for (int i = 1; i < cells; i++) choices.Children.Add(new FrameworkElement());
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.VerticalAlignment = VerticalAlignment.Center;
            close.Margin = new Thickness(3);
            choices.Children.Add(close);
        }
        else
        {
            var dialogButtons = UiKit.ButtonRow(close);
            dialogButtons.Margin = new Thickness(0, 12, 0, 0);
            DockPanel.SetDock(dialogButtons, Dock.Bottom);
            body.Children.Add(dialogButtons);
        }
        body.Children.Add(new ScrollViewer
        {
            Content = choices,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        Content = DialogFrame.Frame(this, owner, Title, Close, body);
        // Spacers are not Controls, so this picks the first button, falling back to Close when the
        // grid holds no Control.
        Loaded += (_, _) =>
            (choices.Children.OfType<Control>().FirstOrDefault() ?? close).Focus();
    }
    
    private static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;
}

// A pick-one list shown as a modal window; Apply confirms the current selection.
internal sealed class DocumentListDialog : Window
{
    private readonly ListBox _list = new();

    internal int SelectedIndex { get => _list.SelectedIndex; set => _list.SelectedIndex = value; }

    // Original indices of the items in their current order, after any reordering.
    internal int[] Order => _list.Items.Cast<ListBoxItem>().Select(item => (int)item.Tag!).ToArray();

    // reorder: adds a move up / move down glyph pair to a header above the list.
    internal DocumentListDialog(Window owner, string title, IEnumerable<string> labels, bool reorder = false)
    {
        Title = $"KillerPDF - {title}";
        Width = 650;
        Height = 480;
        MinWidth = 400;
        MinHeight = 300;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, extendGlass: false, sizeToContent: true);

        int i = 0;
        foreach (string label in labels)
            _list.Items.Add(new ListBoxItem { Content = label, Tag = i++ });
        // Preselects the first row so Apply works at once; an empty list has no selection.
        _list.SelectedIndex = !_list.Items.IsEmpty ? 0 : -1;
        AutomationProperties.SetName(_list, title);

        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        var apply = UiKit.Make(L("Str_Tf_Apply"), accent: true);
        apply.IsDefault = true;
        // i counts the labels added, so Apply stays disabled for an empty list.
        apply.IsEnabled = i > 0;
        // Without a selection the click does nothing and the window stays open.
        apply.Click += (_, _) => { if (_list.SelectedIndex >= 0) DialogResult = true; };

        var footer = DialogParts.Footer([cancel, apply]);
        DockPanel.SetDock(footer, Dock.Bottom);
        var body = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        // The footer is docked and added first so the well, added last, fills the space above it.
        body.Children.Add(footer);

        if (reorder)
        {
            var up = DialogParts.IconAction("Str_Ctx_BmMoveUp", 0xE74A, (_, _) => Move(-1));
            var down = DialogParts.IconAction("Str_Ctx_BmMoveDown", 0xE74B, (_, _) => Move(1));
            var header = DialogParts.Header(title, up, down);
            DockPanel.SetDock(header, Dock.Top);
            body.Children.Add(header);
        }
        body.Children.Add(DialogParts.Well(_list));

        Content = DialogFrame.Frame(this, owner, Title, Close, body);
        Loaded += (_, _) => _list.Focus();
    }

    static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;

    // Moves the selected item by delta and keeps it selected and in view.
    private void Move(int delta)
    {
        int at = _list.SelectedIndex, to = at + delta;
        // Out-of-range moves are ignored: moving the first row up gives to = -1, and with no
        // selection at = -1.
        if (at < 0 || to < 0 || to >= _list.Items.Count) return;
        object item = _list.Items[at];
        // Removing the item drops its selection, so the index and scroll position are restored
        // after it is reinserted at to.
        _list.Items.RemoveAt(at);
        _list.Items.Insert(to, item);
        _list.SelectedIndex = to;
        _list.ScrollIntoView(item);
    }
}
