/*
 * A page-deletion dialog that rebuilds a DeletePagesPlan from the typed range on every edit and
 * shows the result. The parser output, plan, problem line, Delete button, summary and tile strip
 * all refresh together in Replan, which reads only the current text and the fixed page count. The
 * strip shows each group of pages as one tile, either a single page or a stacked run. It stops
 * after MaxTiles groups and adds a tile naming the pages left over. After the dialog closes with a
 * true result, the owner reads Pages, which reflects the last plan built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using KillerPDF.Features;
using KillerPDF.Services;

namespace KillerPDF;

/// <summary>
/// Deletes pages chosen by number.
/// </summary>
/// <remarks>
/// The range is a human-writable page list, the same form the command line
/// takes (<see cref="CliRunner.CliParsePageRange"/>). Because a range can be
/// typed directly, the strip below it can be very long; it is capped, with
/// the remainder named.
/// </remarks>
internal sealed class DeletePagesDialog : Window
{
    /// <summary>
    /// Caps groups, not pages: a run such as pages 5 to 7 takes a single tile.
    /// </summary>
    internal const int MaxTiles = 40;

    private readonly int _pageCount;
    /// <summary>
    /// Maps a 0-based page index to its thumbnail view model; a null result leaves that tile's
    /// frame empty.
    /// </summary>
    private readonly Func<int, PageThumbnailVm?> _row;
    private readonly string _undoGesture;
    private readonly TextBox _range;
    private readonly TextBlock _problem;
    private readonly StackPanel _strip;
    private readonly TextBlock _summary;
    private readonly Button _delete;
    /// <summary>
    /// Replaced on every edit, so Pages always matches the text as it was when the dialog closed.
    /// </summary>
    private DeletePagesPlan _plan;

    /// <summary>The 0-based pages to delete.</summary>
    internal IReadOnlyList<int> Pages => _plan.Pages;

    internal DeletePagesDialog(Window owner, int pageCount, string initialRange,
        Func<int, PageThumbnailVm?> row, string undoGesture)
    {
        _pageCount = pageCount;
        _undoGesture = undoGesture;
        _row = row;
        // Gives _plan an empty value before the controls exist; the Replan call at the end of
        // construction replaces it.
        _plan = DeletePagesPlan.From(Array.Empty<int>(), pageCount);

        Title = "KillerPDF - " + L("Str_Lbl_Delete");
        Width = 580;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, resizable: false, minimizable: true);

        var body = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

        // The formatted prompt is reused as the text box's automation name, so assistive tools
        // announce the page count too.
        string prompt = string.Format(L("Str_Delete_PickPages"), pageCount);
        body.Children.Add(UiKit.GroupLabel(prompt));
        _range = UiKit.Field(double.NaN);
        _range.Text = initialRange;
        _range.Margin = new Thickness(0, 5, 0, 4);
        AutomationProperties.SetName(_range, prompt);
        body.Children.Add(_range);

        _problem = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _problem.SetResourceReference(TextBlock.ForegroundProperty, "DangerRed");
        body.Children.Add(_problem);

        _strip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 6) };
        body.Children.Add(new ScrollViewer
        {
            Content = _strip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        });

        _summary = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        body.Children.Add(_summary);

        Button cancel = UiKit.Make(L("Str_Btn_Cancel"), primary: false);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();

        // Delete is the default button, so Enter confirms.
        _delete = UiKit.Make(L("Str_Lbl_Delete"), primary: true);
        _delete.IsDefault = true;
        // Setting DialogResult closes the window with a true result, which is the only path by
        // which the owner should act on Pages.
        _delete.Click += (_, _) => { if (_delete.IsEnabled) DialogResult = true; };

        StackPanel buttons = UiKit.ButtonRow(cancel, _delete);
        buttons.Margin = new Thickness(0, 18, 0, 0);
        body.Children.Add(buttons);

        // The handler is attached only after the button, summary and strip exist, because Replan
        // touches all of them. Setting Text earlier raised no Replan, so the explicit call below
        // applies the initial range.
        _range.TextChanged += (_, _) => Replan();
        Replan();

        Content = DialogFrame.Frame(this, owner, Title, Close, body);
        // Selecting all on load lets the first keystroke replace the suggested range.
        Loaded += (_, _) => { _range.Focus(); _range.SelectAll(); };
    }

    private void Replan()
    {
        // Blank text is treated as an empty selection without calling the parser; a null from the
        // parser marks the text as unparseable.
        List<int>? pages = string.IsNullOrWhiteSpace(_range.Text)
            ? new List<int>()
            : CliRunner.CliParsePageRange(_range.Text, _pageCount, out _);

        // The plan always gets a list, while whether parsing succeeded travels separately as the
        // argument to Problem below.
        _plan = DeletePagesPlan.From(pages ?? new List<int>(), _pageCount);

        string? problem = _plan.Problem(pages != null) switch
        {
            DeletePagesProblem.InvalidRange => L("Str_InvalidRange"),
            DeletePagesProblem.KeepOnePage => L("Str_Delete_KeepOnePage"),
            _ => null
        };
        _problem.Text = problem ?? "";
        _problem.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;

        // Any mapped problem disables Delete and hides the summary and strip. Problem values with
        // no mapped message count as deletable.
        bool deletable = problem == null;
        _delete.IsEnabled = deletable;
        // For example, three pages give the many-pages string formatted with 3, and one page gives
        // the singular string.
        _delete.Content = deletable ? Text.Button(_plan.Pages.Count) : L("Str_Lbl_Delete");
        _summary.Text = deletable ? Text.Summary(_plan.Pages.Count, _plan.Remaining, _undoGesture) : "";
        _summary.Visibility = deletable ? Visibility.Visible : Visibility.Collapsed;

        BuildStrip(deletable);
    }

    private void BuildStrip(bool ok)
    {
        // Tiles from the previous text are removed first; when the range is not deletable the
        // strip stays empty.
        _strip.Children.Clear();
        if (!ok) return;
        // Groups are 0-based inclusive pairs; (4, 6) becomes a run tile captioned with pages 5 and
        // 7 and a count of 3.
        foreach ((int first, int last) in _plan.Groups.Take(MaxTiles))
            _strip.Children.Add(Tile(first, last));

        // A positive count from the plan adds one trailing text tile instead of more thumbnails.
        int more = _plan.PagesAfter(MaxTiles);
        if (more > 0) _strip.Children.Add(MoreTile(more));
    }

    private FrameworkElement Tile(int first, int last)
    {
        bool run = last > first;

        var column = new Grid { Width = 64, Height = 82 };
        if (run)
        {
            // Two faded sheets behind the front page mark a run of pages.
            column.Children.Add(Sheet(8, -6, 0.35));
            column.Children.Add(Sheet(4, -3, 0.50));
        }

        var front = new Border
        {
            Width = 58, Height = 76,
            Background = Brushes.White,
            BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Opacity = 0.6
        };
        front.SetResourceReference(Border.BorderBrushProperty, "DangerRed");
        var image = new Image { Stretch = Stretch.Uniform };
        // Only the group's first page supplies the image. A binding is used instead of reading
        // Thumbnail once, so the image follows the view model's property.
        PageThumbnailVm? row = _row(first);
        if (row != null)
            image.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding(nameof(PageThumbnailVm.Thumbnail)) { Source = row });
        front.Child = image;
        column.Children.Add(front);

        // Captions convert to 1-based numbers; single pages use the plain page label.
        string caption = run ? Text.Run(first + 1, last + 1) : string.Format(L("Str_PageLabel"), first + 1);
        var label = new TextBlock
        {
            Text = caption,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "DangerRed");

        var tile = new StackPanel
        {
            Width = 76,
            Margin = new Thickness(0, 0, 10, 0)
        };
        tile.Children.Add(column);
        tile.Children.Add(label);
        if (run)
        {
            var count = new TextBlock
            {
                Text = Text.RunCount(last - first + 1),
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            count.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            tile.Children.Add(count);
        }
        // Screen readers get the same page or range text shown under the tile.
        AutomationProperties.SetName(tile, caption);
        return tile;
    }

    /// <summary>
    /// A faded sheet drawn behind the front page of a run.
    /// </summary>
    private static Border Sheet(double left, double top, double opacity)
    {
        // Margin takes the negated top as a bottom margin; with bottom alignment, Sheet(8, -6, …)
        // sits 8 right and 6 up from the front page.
        var sheet = new Border
        {
            Width = 58, Height = 76,
            Background = Brushes.White,
            BorderThickness = new Thickness(1),
            Opacity = opacity,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(left, 0, 0, -top)
        };
        sheet.SetResourceReference(Border.BorderBrushProperty, "DangerRed");
        return sheet;
    }

    private static FrameworkElement MoreTile(int more)
    {
        var value = new TextBlock
        {
            Text = Text.More(more),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        value.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        // Height matches the 82-unit thumbnail column, so the centred text lines up with the page
        // images.
        return new Border
        {
            Height = 82,
            VerticalAlignment = VerticalAlignment.Top,
            Child = value
        };
    }

    /// <summary>
    /// When there is no application or the resource is not a string, the key itself is shown, so
    /// lookups never return null.
    /// </summary>
    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;

    internal static class Text
    {
        internal static string Button(int pages) => pages == 1
            ? L("Str_Delete_ButtonOne")
            : string.Format(CultureInfo.CurrentCulture, L("Str_Delete_ButtonMany"), pages);

        /// <summary>
        /// The format string receives the deleted count, the remaining count and the undo gesture
        /// as arguments 0, 1 and 2.
        /// </summary>
        internal static string Summary(int going, int staying, string undo) =>
            string.Format(CultureInfo.CurrentCulture, L("Str_Del_Summary"), going, staying, undo);

        internal static string Run(int first, int last) =>
            string.Format(CultureInfo.CurrentCulture, L("Str_Del_Run"), first, last);

        internal static string RunCount(int pages) =>
            string.Format(CultureInfo.CurrentCulture, L("Str_Del_RunCount"), pages);

        internal static string More(int pages) =>
            string.Format(CultureInfo.CurrentCulture, L("Str_Del_More"), pages);
    }
}
