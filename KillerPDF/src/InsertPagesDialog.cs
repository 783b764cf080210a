namespace KillerPDF;

using KillerPDF.Services;

using System.Text.RegularExpressions;

using System.Windows;

using System.Windows.Automation;

using System.Windows.Controls;


using System.Windows.Media;

/// <summary>
/// One source the picker offers. Disk sources carry the page total of the
/// real file; tab sources leave it unknown until the viewer has read them
/// (and say so, rather than showing a number they do not have).
/// </summary>
/// <param name="Title">What the list calls it.</param>
/// <param name="Path">The file on disk, or a diagnostic name for an open tab that has never been saved.</param>
/// <param name="PageCount">The page total, or <see langword="null"/> while the viewer has not read the source.</param>
internal sealed record InsertPagesSource(string Title, string Path, int? PageCount);

/// <summary>
/// The picker for bringing existing pages into the document. Where the
/// blank-page dialogs gather everything and answer once, this one reads its
/// answer off the screen: the file list, the page range, and the one-based
/// position all resolve while the dialog is open, so Insert is never possible
/// while any of it is invalid.
/// </summary>
internal sealed class InsertPagesDialog : Window
{
    private readonly IReadOnlyList<InsertPagesSource> _sources;
    private readonly InsertPagesCounts _counts;
    private readonly int _targetPageCount;
    private readonly ListBox _list;
    private readonly RadioButton _all, _range, _before, _after;
    private readonly TextBox _from, _to, _beforePage, _afterPage;
    private readonly StackPanel _pages;
    private readonly TextBlock _summary, _problem;
    private readonly Button _insert;
    private readonly bool _ready;
    private bool _spanning, _closed;

    internal int SourceIndex { get; private set; }
    internal bool FromDisk => SourceIndex < 0;
    internal bool AllPages { get; private set; }
    internal int FirstPage { get; private set; }
    internal int LastPage { get; private set; }
    internal int InsertAt { get; private set; }

    /// <summary>
    /// Offers <paramref name="sources"/> (the open tabs) and, last, files on disk, to go into a
    /// document of <paramref name="targetPageCount"/> pages. It opens on the first source, all of
    /// its pages, after the last page.
    /// </summary>
    internal InsertPagesDialog(Window owner, IReadOnlyList<InsertPagesSource> sources, int targetPageCount)
    {
        _sources = sources;
        _counts = new InsertPagesCounts(sources.Select(source => source.PageCount));
        _targetPageCount = targetPageCount;

        Title = "KillerPDF - " + L("Str_InsertPages_Title");
        Width = 500;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner);
        var radio = owner.TryFindResource("ThemeRadio") as Style;
        var content = new StackPanel { Margin = new Thickness(20, 0, 20, 16) };

        _list = new ListBox { Height = 170 };
        AutomationProperties.SetAutomationId(_list, "InsertPagesSources");
        AutomationProperties.SetName(_list, L("Str_InsertPages_From"));
        foreach (var source in sources)
            _list.Items.Add(Row(Document(), source.Title, PageCountText(source.PageCount), source.Path));
        // The last row stands for files still to be chosen: its index is past the sources.
        _list.Items.Add(Row(DialogParts.Glyph(0xE8E5, 16), L("Str_InsertPages_Disk"), L("Str_InsertPages_ChooseFiles"), null));
        content.Children.Add(Section("Str_InsertPages_From", _list));

        _from = Number("1", "InsertPagesFrom");
        _to = Number("1", "InsertPagesTo");
        _all = Choose("Str_InsertPages_All", "pages", radio);
        _range = Choose("Str_InsertPages_Range", "pages", radio, _from, _to);
        _all.IsChecked = true;
        _pages = Group(_all, _range);
        content.Children.Add(Section("Str_InsertPages_Pages", _pages));

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        _beforePage = Number("1", "InsertPagesBefore");
        _afterPage = Number(Math.Max(1, targetPageCount).ToString(culture), "InsertPagesAfter");
        _before = Choose("Str_InsertPages_Before", "where", radio, _beforePage);
        _after = Choose("Str_InsertPages_After", "where", radio, _afterPage);
        _after.IsChecked = true;
        content.Children.Add(Section("Str_InsertPages_Where", Group(_before, _after)));

        Follow(_from, _range);
        Follow(_to, _range);
        Follow(_beforePage, _before);
        Follow(_afterPage, _after);

        _summary = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 10, 0, 0) };
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        AutomationProperties.SetAutomationId(_summary, "InsertPagesSummary");
        content.Children.Add(_summary);
        _problem = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        _problem.SetResourceReference(TextBlock.ForegroundProperty, "DangerRed");
        content.Children.Add(_problem);

        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        _insert = UiKit.Make(L("Str_InsertPages_Insert"), primary: true);
        _insert.IsDefault = true;
        // Checked again at the click, so the dialog only answers with a plan that still resolves.
        _insert.Click += (_, _) => { if (Replan()) DialogResult = true; };
        content.Children.Add(DialogParts.Footer(cancel, _insert));

        _list.SelectionChanged += (_, _) =>
        {
            SpanWholeSource();
            Replan();
        };
        _list.SelectedIndex = 0;
        Closed += (_, _) => _closed = true;
        Content = DialogFrame.Frame(this, owner, Title, Close, content);
        // Set last: the values written above must not move the choices, and Replan waits for it.
        _ready = true;
        Replan();
        Loaded += (_, _) => _list.Focus();
    }

    /// <summary>
    /// Fills in a source's page total once the viewer has read the whole file,
    /// so the dialog can redraw itself in place rather than reopening.
    /// </summary>
    internal void SetPageCount(int index, int count)
    {
        // Counts can arrive after the dialog has closed; they are ignored then.
        if (_closed)
            return;
        // TryFill refuses the update when it does not apply, and then nothing is redrawn.
        if (!_counts.TryFill(index, count))
            return;
        // The source's own list item, not the one the list is showing: this
        // row can be updated while another file is selected.
        if (_list.Items[index] is ListBoxItem item && item.Tag is TextBlock detail)
            detail.Text = PageCountText(count);
        // A reading that finishes while its own file is selected becomes that
        // range. Writing the text straight into the fields could move the
        // selection into Range in the middle of the very event that follows
        // it: this only ever moves what the user has not moved themselves.
        if (index == _list.SelectedIndex)
            SpanWholeSource();
        Replan();
    }

    private static TextBlock Label(string key, double top)
    {
        var label = UiKit.GroupLabel(L(key));
        label.Margin = new Thickness(0, top, 0, 5);
        return label;
    }

    private static StackPanel Group(params RadioButton[] choices)
    {
        var panel = new StackPanel { Margin = new Thickness(8, 2, 8, 8) };
        foreach (var choice in choices)
            panel.Children.Add(choice);
        return panel;
    }

    /// <summary>A section heading over a recessed group.</summary>
    private static DockPanel Section(string headingKey, FrameworkElement content)
    {
        var panel = new DockPanel { LastChildFill = true };
        var heading = Label(headingKey, 12);
        DockPanel.SetDock(heading, Dock.Top);
        panel.Children.Add(heading);
        panel.Children.Add(DialogParts.Well(content));
        return panel;
    }

    /// <summary>
    /// The PDF document glyph from the DLL's own embedded association icon -
    /// the same one Explorer shows - with the plain glyph behind it for a
    /// build that has lost its resources.
    /// </summary>
    private static FrameworkElement Document()
    {
        var icon = ShellIcons.KillerPdfDocument();
        if (icon == null)
            return DialogParts.Glyph(0xE8A5, 16);
        return new Image
        {
            Source = icon,
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
        };
    }

    /// <summary>
    /// One entry of a detail list: the 18 DIP document glyph beside the file's
    /// name with its details under it - the "short" browse Explorer offers,
    /// right for files whose name is mostly identifying and whose size and
    /// page count are all there is to tell them apart. The detail line takes
    /// whatever colour its list is wearing, through a live binding, so it
    /// follows selection and the theme with nothing watching either.
    /// </summary>
    private static ListBoxItem Row(FrameworkElement icon, string name, string detail, string? tip)
    {
        icon.Margin = new Thickness(2, 0, 10, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        var title = new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis };
        var sub = new TextBlock
        {
            Text = detail,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Opacity = 0.8,
        };
        // The detail line binds to the nearest ListBoxItem's Foreground, so its colour follows
        // selection and theme changes.
        sub.SetBinding(TextBlock.ForegroundProperty,
            new System.Windows.Data.Binding(nameof(Foreground))
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.FindAncestor,
                    typeof(ListBoxItem), 1),
            });
        var text = new StackPanel();
        text.Children.Add(title);
        text.Children.Add(sub);
        var row = new DockPanel { Margin = new Thickness(2) };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);
        // Tag holds the detail TextBlock so SetPageCount can rewrite the page count of this row
        // later.
        var item = new ListBoxItem { Content = row, Tag = sub };
        if (tip != null)
            item.ToolTip = tip;
        AutomationProperties.SetName(item, name);
        return item;
    }

    /// <summary>
    /// "36 pages" from a number the viewer read, the plain "one page" for one,
    /// or "not read yet" where the count is still unknown. The unknown case is
    /// said, rather than left for the pages column to assume the file has one.
    /// </summary>
    private static string PageCountText(int? count) => count is not { } n ? L("Str_InsertPages_NotRead")
        : n == 1 ? L("Str_InsertPages_OnePage")
        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
            L("Str_InsertPages_PageCount"), n);

    /// <summary>
    /// Puts the highlighted file's first and last page into Range as numbers,
    /// so Range naming the file the user is looking at already holds those
    /// bounds when the user goes to type into it: deleting a character then
    /// continues what is already there instead of appearing to do nothing,
    /// because nothing was there. Only while Range is not the chosen source -
    /// once it is, the fields belong to the user.
    /// </summary>
    private void SpanWholeSource()
    {
        var index = _list.SelectedIndex;
        // Leaves the fields alone once Range is chosen, and when the disk entry or nothing is
        // selected.
        if (_range.IsChecked == true || index < 0 || index >= _sources.Count)
            return;
        _spanning = true;
        _from.Text = "1";
        // An unknown count is shown as 1, and Max also keeps a count of 0 from giving the range "1
        // to 0".
        _to.Text = Math.Max(1, _counts[index] ?? 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
        _spanning = false;
    }

    /// <summary>
    /// Typing into a field, or focusing it, picks the choice it belongs to,
    /// the way the other dialogs let their own fields do without a second click.
    /// </summary>
    private void Follow(TextBox box, RadioButton choice)
    {
        box.TextChanged += (_, _) =>
        {
            // While SpanWholeSource writes the fields, _spanning keeps that write from checking
            // Range; only text the user types or pastes moves the choice. Before construction
            // ends, _ready stops the initial values doing the same.
            if (_ready && !_spanning)
                choice.IsChecked = true;
            Replan();
        };
        // Focus alone checks the choice, even with no typing.
        box.GotKeyboardFocus += (_, _) => choice.IsChecked = true;
    }

    /// <summary>
    /// A radio button whose caption is a localized format with its text boxes
    /// set in place of the {0}, {1} slots.
    /// </summary>
    private RadioButton Choose(string formatKey, string group, Style? style, params TextBox[] boxes)
    {
        var format = L(formatKey);
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The capturing group makes Split keep each {n} token in the output, so text and slots
        // alternate in order. Only single-digit slots are recognized, and a slot whose index has
        // no matching box is dropped.
        foreach (var part in Regex.Split(format, @"(\{\d\})"))
        {
            var slot = Regex.Match(part, @"^\{(\d)\}$");
            if (slot.Success)
            {
                var index = int.Parse(slot.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                if (index < boxes.Length)
                    content.Children.Add(boxes[index]);
            }
            else if (part.Length > 0)
            {
                // Punctuation sits close against the field before it.
                if (char.IsPunctuation(part[0]) && content.Children.Count > 0
                    && content.Children[content.Children.Count - 1] is TextBox previous)
                    previous.Margin = new Thickness(previous.Margin.Left, 0, 1, 0);
                content.Children.Add(new TextBlock { Text = part, VerticalAlignment = VerticalAlignment.Center });
            }
        }
        var choice = new RadioButton
        {
            Content = content,
            GroupName = group + GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture),
            Margin = new Thickness(0, 6, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        if (style != null)
            choice.Style = style;
        choice.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        // Each slot becomes "#" in the accessible name, and every box shares its choice's name so
        // a screen reader reads the whole sentence.
        var name = Regex.Replace(format, @"\{\d\}", "#");
        AutomationProperties.SetName(choice, name);
        AutomationProperties.SetAutomationId(choice, formatKey);
        foreach (var box in boxes)
            AutomationProperties.SetName(box, name);
        choice.Checked += (_, _) => Replan();
        return choice;
    }

    private static TextBox Number(string value, string automationId)
    {
        var box = UiKit.Field(52);
        box.Text = value;
        box.Margin = new Thickness(5, 0, 5, 0);
        box.VerticalAlignment = VerticalAlignment.Center;
        box.HorizontalContentAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetAutomationId(box, automationId);
        return box;
    }

    /// <summary>
    /// Reads the choices off the screen, shows the summary or the problem, and
    /// enables Insert only when everything resolves. Returns whether the
    /// answer properties now hold a valid plan.
    /// </summary>
    private bool Replan()
    {
        if (!_ready)
            return false;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var index = _list.SelectedIndex;
        // A selection of -1, or any index past the sources, means the disk entry: the page
        // controls are disabled and the button reads as a file chooser rather than Insert.
        var fromDisk = index < 0 || index >= _sources.Count;
        _pages.IsEnabled = !fromDisk;
        _insert.Content = L(fromDisk ? "Str_InsertPages_ChooseFiles" : "Str_InsertPages_Insert");

        var before = _before.IsChecked == true;
        // Position yields null when the page lies outside the document, which becomes the bad-page
        // message naming the target's page total.
        int? position = Whole(before ? _beforePage : _afterPage) is { } page
            ? InsertPagesPlan.Position(page, before, _targetPageCount)
            : null;
        // A bad position is reported first; the range problem is only set when the position is
        // fine, so one message shows at a time.
        string? problem = position == null
            ? string.Format(culture, L("Str_InsertPages_BadPage"), _targetPageCount)
            : null;
        string? summary = null;
        var allPages = _all.IsChecked == true;
        (int First, int Last)? span = null;
        var source = fromDisk ? null : _sources[index];
        if (source != null && !allPages)
        {
            // Both fields must parse as whole numbers before the plan checks them against the
            // source's count, which may still be null for an unread tab.
            span = Whole(_from) is { } first && Whole(_to) is { } last
                ? InsertPagesPlan.Span(first, last, _counts[index])
                : null;
            if (span == null && problem == null)
                problem = L("Str_InvalidRange");
        }

        if (problem == null && position is { } at)
        {
            // A count is only known for Range, or for All once the viewer has filled it. An unread
            // All falls back to a summary without a number instead of inventing one.
            int? count = source == null ? null
                : allPages ? _counts[index] : span!.Value.Last - span.Value.First + 1;
            summary = source == null
                ? string.Format(culture, L("Str_InsertPages_SummaryDisk"), at + 1)
                : count is not { } n
                    ? string.Format(culture, L("Str_InsertPages_SummaryAll"), source.Title, at + 1)
                    : n == 1
                        ? string.Format(culture, L("Str_InsertPages_Summary1"), source.Title, at + 1)
                        : string.Format(culture, L("Str_InsertPages_SummaryN"), n, source.Title, at + 1, at + n);
        }

        _summary.Text = summary ?? "";
        _summary.Visibility = summary == null ? Visibility.Collapsed : Visibility.Visible;
        _problem.Text = problem ?? "";
        _problem.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
        // Insert follows the problem alone, so a disk source with a valid position is enabled even
        // with no summary count.
        _insert.IsEnabled = problem == null;
        // The answer properties are written only on success, so after a failed plan they still
        // hold the last valid one.
        if (problem != null || position is not { } insertAt)
            return false;

        SourceIndex = fromDisk ? -1 : index;
        AllPages = allPages;
        (FirstPage, LastPage) = span ?? (0, 0);
        InsertAt = insertAt;
        return true;
    }

    /// <summary>
    /// Surrounding spaces are ignored; anything else non-numeric, or too large for int, counts as
    /// no number.
    /// </summary>
    private static int? Whole(TextBox box) =>
        int.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.CurrentCulture, out var value)
            ? value
            : null;

    private static string L(string key) =>
        Application.Current?.TryFindResource(key) as string ?? key;
}
