/*
 * A modal dialog that searches a PDF for content to redact and hands back the matches the user
 * leaves checked. The user picks a search kind and, for text or regex searches, types a query,
 * then runs a search. Pages, and optionally the document, are loaded through the constructor's
 * callbacks on the first search and cached for later searches. A caller-supplied search callback,
 * when given, replaces the built-in text-layer and annotation search. Results are merged by match
 * id, sorted by page and position, and shown as checkbox rows, with skipped pages listed below
 * them. Marking copies the checked matches into Checked and closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KillerPdf.Engine.Documents;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace KillerPDF;

internal sealed class RedactionFindDialog : Window
{
    /// <summary>
    /// Runs when _pages is still null, which is normally only the first search; the pages and
    /// unreadable page numbers it returns are cached and reused by every later search.
    /// </summary>
    private readonly Func<(IReadOnlyList<PdfPageContent> Pages, IReadOnlyList<int> Unreadable)> _loadPages;
    private readonly ComboBox _kind;
    private readonly TextBlock _queryLabel;
    private readonly TextBox _query;
    private readonly CheckBox _matchCase;
    private readonly TextBlock _summary;
    private readonly TextBlock _skippedPages;
    private readonly StackPanel _list;
    private readonly StackPanel _checkLinks;
    private readonly Button _mark;
    /// <summary>
    /// Pairs each shown match with its row checkbox. ShowResults rebuilds it, and UpdateSummary,
    /// SetAll and Commit read it.
    /// </summary>
    private readonly List<(PdfRedactionMatch Match, CheckBox Check)> _rows = new();
    private IReadOnlyList<PdfPageContent>? _pages;
    /// <summary>
    /// Starts empty so RunSearch can union it into the skipped set even before anything has been
    /// loaded.
    /// </summary>
    private IReadOnlyList<int> _unreadablePages = Array.Empty<int>();
    /// <summary>Opens the document once, on the first search, so annotation
    /// text is covered.</summary>
    private readonly Func<PdfDocument>? _loadDocument;
    /// <summary>
    /// When set, this callback handles every query and the built-in search is not used, although
    /// _pages is still loaded first.
    /// </summary>
    private readonly Func<PdfRedactionSearchOptions, (IReadOnlyList<PdfRedactionMatch> Matches, IReadOnlyList<int> SkippedPages)>? _searchCurrent;
    /// <summary>
    /// Stays null when there is no loader or the loader returns null, and then only the text layer
    /// is searched.
    /// </summary>
    private PdfDocument? _document;

    /// <summary>Matches the user checked (initially all of them).</summary>
    internal IReadOnlyList<PdfRedactionMatch> Checked { get; private set; } = Array.Empty<PdfRedactionMatch>();

    internal RedactionFindDialog(
        Window owner,
        Func<(IReadOnlyList<PdfPageContent> Pages, IReadOnlyList<int> Unreadable)> loadPages,
        Func<PdfDocument>? loadDocument = null,
        Func<PdfRedactionSearchOptions, (IReadOnlyList<PdfRedactionMatch> Matches, IReadOnlyList<int> SkippedPages)>? searchCurrent = null)
    {
        _loadPages = loadPages;
        _loadDocument = loadDocument;
        _searchCurrent = searchCurrent;
        Title = "KillerPDF - " + L("Str_RedactFind_Title");
        Width = 400d;
        // The window grows with its content up to 85% of the work area, but
        // never caps below the minimum on tiny screens; a long result list
        // scrolls inside the window.
        const double minHeight = 420d;
        var workArea = SystemParameters.WorkArea;
        // For example, a 1040-unit work area gives a cap of 884, while a 400-unit one gives 340,
        // which is raised to 420.
        MaxHeight = Math.Max(minHeight, workArea.Height * 0.85d);
        UseLayoutRounding = true;
        SizeToContent = SizeToContent.Height;
        DialogFrame.Configure(this, owner);

        var panel = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

        panel.Children.Add(UiKit.GroupLabel(L("Str_RedactFind_Kind")));
        _kind = new ComboBox
        {
            ItemsSource = new[]
            {
                new KindChoice(L("Str_RedactFind_KindText"), PdfRedactionSearchKind.Text),
                new KindChoice(L("Str_RedactFind_KindRegex"), PdfRedactionSearchKind.Regex),
                new KindChoice(L("Str_RedactFind_KindEmail"), PdfRedactionSearchKind.Email),
                new KindChoice(L("Str_RedactFind_KindPhone"), PdfRedactionSearchKind.Phone),
                new KindChoice(L("Str_RedactFind_KindSsn"), PdfRedactionSearchKind.Ssn),
                new KindChoice(L("Str_RedactFind_KindCard"), PdfRedactionSearchKind.CardNumber),
                new KindChoice(L("Str_RedactFind_KindIban"), PdfRedactionSearchKind.Iban),
            },
            SelectedIndex = 0,
            Margin = new Thickness(0, 3, 0, 12),
        };
        // Use the owner's dark combo style when it is available.
        if (owner.TryFindResource("DarkComboBox") is Style darkCombo)
        {
            _kind.Style = darkCombo;
        }
        // Keeps the query box, its label and the match-case box in step with the chosen kind.
        _kind.SelectionChanged += (_, _) => UpdateQueryState();
        panel.Children.Add(_kind);

        _queryLabel = UiKit.GroupLabel(L("Str_RedactFind_Query"));
        panel.Children.Add(_queryLabel);
        _query = UiKit.Field();
        // Several phrases separated by newlines are searched in one pass, so a
        // batch of literal names costs one review instead of one review each.
        _query.AcceptsReturn = true;
        // The box grows from 58 to 120 units as lines are added, then scrolls.
        _query.TextWrapping = TextWrapping.Wrap;
        _query.VerticalContentAlignment = VerticalAlignment.Top;
        _query.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _query.MinHeight = 58d;
        _query.MaxHeight = 120d;
        _query.Margin = new Thickness(0, 3, 0, 8);
        panel.Children.Add(_query);

        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var searchButton = UiKit.Make(L("Str_RedactFind_Search"));
        searchButton.Click += (_, _) => RunSearch();
        DockPanel.SetDock(searchButton, Dock.Right);
        row.Children.Add(searchButton);
        _matchCase = UiKit.CheckBox(L("Str_RedactFind_MatchCase"));
        _matchCase.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(_matchCase);
        panel.Children.Add(row);

        var resultsRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        // Hidden until a search produces rows, because checking or unchecking all has nothing to
        // act on before then.
        _checkLinks = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        _checkLinks.Children.Add(UiKit.LinkLabel(L("Str_RedactFind_CheckAll"), () => SetAll(true)));
        var uncheckAll = UiKit.LinkLabel(L("Str_RedactFind_UncheckAll"), () => SetAll(false));
        uncheckAll.Margin = new Thickness(12, 0, 0, 0);
        _checkLinks.Children.Add(uncheckAll);
        DockPanel.SetDock(_checkLinks, Dock.Right);
        resultsRow.Children.Add(_checkLinks);
        _summary = UiKit.GroupLabel(string.Empty);
        _summary.VerticalAlignment = VerticalAlignment.Center;
        resultsRow.Children.Add(_summary);
        panel.Children.Add(resultsRow);

        _list = new StackPanel();
        panel.Children.Add(DialogParts.Well(new ScrollViewer
        {
            Content = _list,
            Padding = new Thickness(6, 4, 6, 4),
            MinHeight = 120d,
            MaxHeight = 280d,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        }));

        // Pages that could not be searched are listed with the results, so a
        // mark made without noticing them does not silently miss text.
        _skippedPages = new TextBlock
        {
            Foreground = UiKit.Brush("TextBrush"),
            FontFamily = UiKit.UiFont,
            FontSize = 12d,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 8, 0, 0),
        };
        panel.Children.Add(_skippedPages);

        panel.Children.Add(new TextBlock
        {
            Text = L("Str_RedactFind_Hint"),
            Foreground = UiKit.Brush("MutedTextBrush"),
            FontFamily = UiKit.UiFont,
            FontSize = 11d,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 10),
        });

        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        // IsCancel lets Escape trigger this button.
        cancel.IsCancel = true;
        cancel.Click += (_, _) =>
        {
            DialogResult = false;
            Close();
        };
        _mark = UiKit.Make(L("Str_RedactFind_Mark"), accent: true);
        _mark.IsEnabled = false;
        _mark.Click += (_, _) => Commit();
        panel.Children.Add(UiKit.ButtonRow(cancel, _mark));

        // Closing from the frame's title bar behaves like Cancel and leaves DialogResult false.
        Content = DialogFrame.Frame(this, owner, Title, () =>
        {
            DialogResult = false;
            Close();
        }, panel);
        // Called once here because SelectionChanged does not fire for the initial SelectedIndex.
        UpdateQueryState();
        Loaded += (_, _) => _query.Focus();
    }

    /// <summary>
    /// Every item in the combo is a KindChoice, so the cast recovers the search kind.
    /// </summary>
    private PdfRedactionSearchKind SelectedKind => ((KindChoice)_kind.SelectedItem).Kind;

    private void UpdateQueryState()
    {
        // Only Text and Regex take user input. The other kinds are fixed patterns searched with an
        // empty query.
        bool needsQuery = SelectedKind is PdfRedactionSearchKind.Text or PdfRedactionSearchKind.Regex;
        _query.IsEnabled = needsQuery;
        _queryLabel.Opacity = needsQuery ? 1d : 0.5d;
        _queryLabel.Text = L(SelectedKind == PdfRedactionSearchKind.Regex ? "Str_RedactFind_KindRegex" : "Str_RedactFind_Query");
        _matchCase.IsEnabled = needsQuery;
        if (!needsQuery)
        {
            // Clearing match case stops a value chosen for an earlier text search from being sent
            // with a pattern kind.
            _matchCase.IsChecked = false;
        }
    }

    private void RunSearch()
    {
        PdfRedactionSearchKind kind = SelectedKind;
        // Text splits on '\n' and trims each line, which also strips the '\r' of CRLF, then drops
        // blank lines and duplicates, so "Ann\r\n\r\nBob\nAnn" becomes ["Ann", "Bob"]. Regex keeps
        // the whole trimmed text as one pattern. Pattern kinds get a single empty query so the
        // loop still runs once.
        string[] queries = kind is PdfRedactionSearchKind.Text or PdfRedactionSearchKind.Regex
            ? kind == PdfRedactionSearchKind.Text
                ? _query.Text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).Distinct().ToArray()
                : _query.Text.Trim().Length > 0 ? new[] { _query.Text.Trim() } : Array.Empty<string>()
            : new[] { string.Empty };
        // An empty query leaves the earlier results on screen and just returns focus to the box.
        if (queries.Length == 0)
        {
            _query.Focus();
            return;
        }

        // Keyed by match id, so a hit found by more than one query is listed once. TryAdd keeps
        // the first copy.
        var matchesById = new Dictionary<string, PdfRedactionMatch>();
        // One combined set for both sources: unreadable text-layer pages and
        // pages with unreadable annotations are all skipped pages the user has
        // to know about.
        var skippedPages = new SortedSet<int>();
        try
        {
            // The finally block resets the cursor whether the search completes, fails or returns
            // early.
            Mouse.OverrideCursor = Cursors.Wait;
            if (_pages is null)
            {
                (_pages, _unreadablePages) = _loadPages();
            }

            // The set is new on each search, so the cached unreadable pages are added again every
            // time.
            skippedPages.UnionWith(_unreadablePages);
            _document ??= _loadDocument?.Invoke();
            foreach (string query in queries)
            {
                PdfRedactionSearchOptions options = new()
                {
                    Kind = kind,
                    Query = query,
                    MatchCase = _matchCase.IsChecked == true,
                    Timeout = TimeSpan.FromSeconds(2),
                };

                if (_searchCurrent is not null)
                {
                    // Caller-supplied search over the current document.
                    (IReadOnlyList<PdfRedactionMatch> matches, IReadOnlyList<int> skipped) =
                        _searchCurrent(options);
                    foreach (PdfRedactionMatch match in matches)
                    {
                        matchesById.TryAdd(match.Id, match);
                    }

                    skippedPages.UnionWith(skipped);
                    continue;
                }

                // Without a search callback: the loaded text layer, plus
                // annotations only when a document is usable.
                var textLayerResult = PdfRedactionSearch.Find(_pages, options);
                foreach (PdfRedactionMatch match in textLayerResult.Matches)
                {
                    matchesById.TryAdd(match.Id, match);
                }

                if (_document is { } doc)
                {
                    PdfRedactionReview annotationResult =
                        PdfRedactionSearch.FindInAnnotations(doc, options);
                    foreach (PdfRedactionMatch match in annotationResult.Matches)
                    {
                        matchesById.TryAdd(match.Id, match);
                    }

                    skippedPages.UnionWith(annotationResult.UnreadableAnnotationPages);
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowResults(Array.Empty<PdfRedactionMatch>());
            ShowSkippedPages(Array.Empty<int>());
            _summary.Text = string.Format(L("Str_RedactFind_Error"), ex.Message);
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        List<PdfRedactionMatch> ordered = [];
        // Sorted by page ascending, then by larger Bounds.Top first, then by smaller Left. For
        // example, two page-0 matches with Top 700 and 500 are listed 700 first.
        ordered.AddRange(matchesById.Values
            .OrderBy(match => match.PageIndex)
            .ThenByDescending(match => match.Bounds.Top)
            .ThenBy(match => match.Bounds.Left));
        ShowResults(ordered);
        ShowSkippedPages(skippedPages);
    }

    private void ShowSkippedPages(IReadOnlyCollection<int> pages)
    {
        _skippedPages.Text = pages.Count == 0
            ? string.Empty
            : string.Format(L("Str_Search_PagesSkipped"), Services.SearchService.SkippedPagesText(pages));
        // The label only takes up space when at least one page was skipped.
        _skippedPages.Visibility = pages.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowResults(IReadOnlyList<PdfRedactionMatch> matches)
    {
        // Both collections are cleared together so rows and checkboxes from the previous search
        // cannot linger.
        _rows.Clear();
        _list.Children.Clear();
        foreach (PdfRedactionMatch match in matches)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // A fixed 96-unit column holds the page checkbox, and the text takes the remaining
            // width. Long text is cut with an ellipsis but stays fully readable in the tooltip.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96d) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // PageIndex is zero-based, so index 0 is shown as page 1.
            var check = UiKit.CheckBox(string.Format(L("Str_RedactFind_Page"), match.PageIndex + 1));
            // Every row starts checked, so marking without changes takes all results.
            check.IsChecked = true;
            // Each toggle refreshes the summary, which in turn enables or disables Mark.
            check.Checked += (_, _) => UpdateSummary();
            check.Unchecked += (_, _) => UpdateSummary();

            var text = new TextBlock
            {
                Text = match.Text,
                FontFamily = UiKit.UiFont,
                FontSize = 12d,
                Foreground = UiKit.Brush("TextBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = match.Text,
            };
            Grid.SetColumn(text, 1);

            grid.Children.Add(check);
            grid.Children.Add(text);
            _list.Children.Add(grid);
            _rows.Add((match, check));
        }

        _checkLinks.Visibility = _rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Pages are counted once each: matches on pages 0, 0 and 2 give 3 results on 2 pages.
        int pageCount = _rows.Select(row => row.Match.PageIndex).Distinct().Count();
        _summary.Text = _rows.Count == 0
            ? L("Str_RedactFind_None")
            : string.Format(L("Str_RedactFind_Results"), _rows.Count, pageCount);
        // Mark is enabled only while at least one row is checked.
        _mark.IsEnabled = _rows.Any(row => row.Check.IsChecked == true);
    }

    private void SetAll(bool value)
    {
        foreach ((PdfRedactionMatch _, CheckBox check) in _rows)
        {
            // Each change raises that box's Checked or Unchecked event, so the summary and Mark
            // refresh through the handlers set in ShowResults.
            check.IsChecked = value;
        }
    }

    private void Commit()
    {
        List<PdfRedactionMatch> checkedMatches = [];
        checkedMatches.AddRange(_rows.Where(row => row.Check.IsChecked == true).Select(row => row.Match));
        Checked = checkedMatches;
        // Checked is replaced even when empty, but with nothing checked the dialog stays open.
        if (Checked.Count == 0)
        {
            return;
        }

        // A true DialogResult is what tells the caller to read Checked.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Looks up a string resource in the application, falling back to the key itself when there is
    /// no application or no string under that key.
    /// </summary>
    private static string L(string key) =>
        Application.Current?.TryFindResource(key) as string ?? key;

    private sealed record KindChoice(string Label, PdfRedactionSearchKind Kind)
    {
        /// <summary>
        /// The ComboBox shows each item through ToString, so this makes it display the localized
        /// label.
        /// </summary>
        public override string ToString() => Label;
    }
}
