/*
 * A modal dialog that collects how to split or extract pages from a document with a known page
 * count: a from/to range, a typed page list, one file per page, or one file per N pages. Each
 * option is a radio button whose label is built from a localized format string, with text boxes
 * placed where its placeholders sit. Every edit, focus, check change or base-name change runs
 * Replan. Replan validates the active option, shows either a summary or an error, and enables the
 * action button only when the input is valid. It then stores the result in Choice, Pages,
 * PagesPerFile and BaseName, and the action button closes the dialog only if a final Replan
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using KillerPDF;
using KillerPDF.Features;
using PageSplit = KillerPDF.Services.PageSplit;
using PageSplitMode = KillerPDF.Services.PageSplitMode;

namespace KillerPDF
{
    internal sealed class SplitDialog : Window
    {
        private readonly int _pageCount;
        private readonly RadioButton _range, _list, _everyPage, _everyN;
        private readonly TextBox _from, _to, _pages, _every, _baseName;
        private readonly TextBlock _summary, _problem;
        private readonly Button _extract;
        /// <summary>
        /// Set only after every control exists, because checking the initial radio fires Checked,
        /// and so Replan, while _baseName, _summary and _extract are still null; Replan returns
        /// false until this is true.
        /// </summary>
        private readonly bool _ready;

        /// <summary>
        /// These results are written only by a successful Replan; for Range and List, PagesPerFile
        /// is 1 and BaseName is empty, and for the split modes Pages is empty.
        /// </summary>
        internal SplitChoice Choice { get; private set; }
        internal IReadOnlyList<int> Pages { get; private set; } = Array.Empty<int>();
        internal int PagesPerFile { get; private set; } = 1;
        internal string BaseName { get; private set; } = "";

        internal SplitDialog(Window owner, string title, int pageCount, IReadOnlyCollection<int> selectedPages,
                             string initialList, string baseName)
        {
            _pageCount = pageCount;

            Title = "KillerPDF - " + title;
            Width = 470;
            SizeToContent = SizeToContent.Height;
            UseLayoutRounding = true;
            DialogFrame.Configure(this, owner);

            var radio = owner.TryFindResource("ThemeRadio") as Style;
            // The current selection seeds the range boxes, and whether it is contiguous picks the
            // initial option: Range when it is, the typed list otherwise.
            var (selectedFrom, selectedTo, contiguous) = PageSplit.Start(selectedPages, pageCount);

            var content = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

            _from = Number(selectedFrom.ToString(CultureInfo.CurrentCulture), "SplitFrom");
            _to = Number(selectedTo.ToString(CultureInfo.CurrentCulture), "SplitTo");
            _pages = Box(initialList, 150, "SplitPageList");
            _every = Number("2", "SplitEvery");

            // The boxes are created first so Choose can place them inside the radio labels: _range
            // gets from and to, _list gets the page list, _everyN gets the count.
            _range = Choose("Str_Split_Range", radio, _from, _to);
            _list = Choose("Str_Split_List", radio, _pages);
            _everyPage = Choose("Str_Split_EveryPage", radio);
            _everyN = Choose("Str_Split_EveryN", radio, _every);

            (contiguous ? _range : _list).IsChecked = true;
            var choices = new StackPanel { Margin = new Thickness(12, 4, 12, 12) };
            foreach (var choice in new[] { _range, _list, _everyPage, _everyN })
            {
                choices.Children.Add(choice);
            }
            content.Children.Add(DialogParts.Well(choices));

            // Typing in or focusing a parameter box checks its own option, so the user never has
            // to click the radio before editing.
            Follow(_from, _range);
            Follow(_to, _range);
            Follow(_pages, _list);
            Follow(_every, _everyN);

            // O nome-base fica dentro do grupo, abaixo das escolhas.
            var nameRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var nameLabel = UiKit.GroupLabel(L("Str_Split_BaseName"));
            nameLabel.VerticalAlignment = VerticalAlignment.Center;
            nameLabel.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(nameLabel, Dock.Left);
            nameRow.Children.Add(nameLabel);
            _baseName = Box(baseName, double.NaN, "SplitBaseName");
            AutomationProperties.SetName(_baseName, L("Str_Split_BaseName"));
            nameRow.Children.Add(_baseName);
            choices.Children.Add(nameRow);
            // Only the split modes use the name, but editing it still revalidates so the file-name
            // preview stays current.
            _baseName.TextChanged += (_, _) => Replan();

            _summary = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 10, 0, 0),
            };
            _summary.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            AutomationProperties.SetAutomationId(_summary, "SplitSummary");
            content.Children.Add(_summary); // diz o que acontece antes de comprometer
            _problem = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            _problem.SetResourceReference(TextBlock.ForegroundProperty, "DangerRed");
            content.Children.Add(_problem);

            var cancel = UiKit.Make(L("Str_Btn_Cancel"), false);
            cancel.IsCancel = true;
            cancel.Click += (_, _) => Close();
            _extract = UiKit.Make(title, true);
            _extract.IsDefault = true;
            _extract.Click += (_, _) =>
            {
                if (Replan()) { DialogResult = true; }
            };
            content.Children.Add(DialogParts.Footer(new[] { cancel, _extract }));

            Content = DialogFrame.Frame(this, owner, Title, Close, content, null, 1d, null, "Killer", "kp-icon.ico");
            // Assigned after Content, so the first real Replan below fills the summary and button
            // state from the fully built dialog.
            _ready = true;
            Replan();

            Loaded += (_, _) =>
            {
                // O nome-base alinha com o conteúdo da última escolha, nunca
                // antes do início do grupo.
                if (_everyN.Content is FrameworkElement parameter)
                {
                    // The position of the every-N label content relative to the choices panel
                    // lines the name row up with the option text; Max(0) keeps it from starting
                    // left of the group, and the top margin changes from 12 to 10.
                    nameRow.Margin = new Thickness(
                        Math.Max(0, parameter.TranslatePoint(new Point(), choices).X), 10, 0, 0);
                }
                // Focus goes to the box of the initially chosen option, and SelectAll lets the
                // first keystroke replace the seeded value.
                var focused = contiguous ? _from : _pages;
                focused.Focus();
                focused.SelectAll();
            };
        }

        /// <summary>
        /// Checking the radio also raises Checked, which calls Replan, so one keystroke can run
        /// Replan twice; both runs read the same current state.
        /// </summary>
        private void Follow(TextBox box, RadioButton choice)
        {
            box.TextChanged += (_, _) =>
            {
                if (_ready) { choice.IsChecked = true; }
                Replan();
            };
            box.GotKeyboardFocus += (_, _) => choice.IsChecked = true;
        }

        /// <summary>
        /// The capturing group makes Regex.Split keep placeholders as their own parts, e.g. "Pages
        /// {0} to {1}." becomes "Pages ", "{0}", " to ", "{1}", "." and the two boxes take the
        /// place of the placeholders. Only single-digit placeholders are matched, and an index with
        /// no matching box is dropped.
        /// </summary>
        private RadioButton Choose(string formatKey, Style? style, params TextBox[] boxes)
        {
            var text = L(formatKey);
            var flow = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            foreach (var part in System.Text.RegularExpressions.Regex.Split(text, @"(\{\d\})"))
            {
                var token = System.Text.RegularExpressions.Regex.Match(part, @"^\{(\d)\}$");
                if (token.Success)
                {
                    var index = int.Parse(token.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (index < boxes.Length) { flow.Children.Add(boxes[index]); }
                    continue;
                }

                if (part.Length == 0) { continue; }
                // O campo anterior guarda o espaço: o ponto fica junto do valor.
                if (char.IsPunctuation(part[0]) && flow.Children.Count > 0
                    && flow.Children[flow.Children.Count - 1] is TextBox punctuated)
                {
                    // Text that starts with punctuation right after a box shrinks that box's right
                    // margin to 1 and clears its vertical margin, so a trailing period sits next
                    // to the value.
                    punctuated.Margin = new Thickness(
                        punctuated.Margin.Left, 0, 1, 0);
                }
                flow.Children.Add(new TextBlock { Text = part, VerticalAlignment = VerticalAlignment.Center });
            }
            // The group name comes from this dialog's hash code, so all four options share one
            // group, kept apart from any other split dialog's group.
            var choice = new RadioButton
            {
                Content = flow,
                GroupName = "split" + GetHashCode().ToString(CultureInfo.InvariantCulture),
                Margin = new Thickness(0, 6, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            if (style != null) { choice.Style = style; }
            choice.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            // Placeholders become "#" in the accessible name, e.g. "Pages # to #.", and each
            // inserted box gets that same name.
            var name = System.Text.RegularExpressions.Regex.Replace(text, @"\{\d\}", "#");
            AutomationProperties.SetName(choice, name);
            // O idioma muda o texto, mas as entradas continuam reconhecíveis.
            AutomationProperties.SetAutomationId(choice, formatKey);
            foreach (var box in boxes) { AutomationProperties.SetName(box, name); }
            choice.Checked += (_, _) => Replan();
            return choice;
        }

        private static TextBox Number(string value, string automationId)
        {
            // Número curto, centralizado; o resto segue o campo.
            var box = Box(value, 52, automationId);
            box.HorizontalContentAlignment = HorizontalAlignment.Center;
            return box;
        }

        private static TextBox Box(string value, double width, string automationId)
        {
            var box = UiKit.Field(width);
            box.Text = value;
            box.Margin = new Thickness(5, 0, 5, 0);
            box.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(box, automationId);
            return box;
        }

        /// <summary>
        /// The option is read from the radios with Range as the fallback; Range and List extract a
        /// page set, so the base-name box is disabled for them.
        /// </summary>
        private bool Replan()
        {
            if (!_ready) { return false; }
            var choice = _list.IsChecked == true
                ? SplitChoice.List
                : _everyPage.IsChecked == true
                    ? SplitChoice.EveryPage
                    : _everyN.IsChecked == true
                        ? SplitChoice.EveryN
                        : SplitChoice.Range;
            var extracting = choice is SplitChoice.List or SplitChoice.Range;
            _baseName.IsEnabled = !extracting;

            string? problem = null;
            string? summary = null;
            IReadOnlyList<int>? pages = null;
            var every = 1;
            string? baseName = null;

            switch (choice)
            {
                case SplitChoice.Range:
                    // Both boxes must parse as whole numbers; PageSplit.FromTo then yields the
                    // pages or null, and null is reported as an invalid range.
                    pages = Whole(_from) is int from && Whole(_to) is int to
                        ? PageSplit.FromTo(from, to, _pageCount)
                        : null;
                    break;

                case SplitChoice.List:
                    // A blank list counts as invalid; the parser's error detail is discarded and
                    // only the generic invalid-range message is shown.
                    pages = string.IsNullOrWhiteSpace(_pages.Text)
                        ? null
                        : KillerPDF.Features.CliRunner.CliParsePageRange(
                            _pages.Text, _pageCount, out _);
                    break;

                case SplitChoice.EveryN:
                    // Non-numeric, zero or negative input collapses to 0, e.g. "0", "-3" or "abc",
                    // which produces the bad-every message.
                    every = Whole(_every) is int n && n > 0 ? n : 0;
                    if (every == 0)
                    {
                        problem = L("Str_Split_BadEvery");
                    }
                    break;
            }

            // For extraction, a null page set is an error; otherwise the summary shows how many
            // pages will be taken.
            if (extracting)
            {
                if (pages == null)
                {
                    problem = L("Str_InvalidRange");
                }
                else
                {
                    summary = string.Format(CultureInfo.CurrentCulture,
                        L("Str_Split_OneSummary"), pages.Count);
                }
            }
            else if (problem == null)
            {
                // Split modes reach here only if the count was valid; a null result means the
                // typed name cannot be used.
                baseName = PageSplit.BaseName(_baseName.Text);
                if (baseName == null)
                {
                    problem = L("Str_Split_BadName");
                }
                else
                {
                    // The plan preview names the single file, or gives the file count with the
                    // first and last file names.
                    var parts = PageSplit.Plan(
                        choice == SplitChoice.EveryPage ? PageSplitMode.EveryPage : PageSplitMode.EveryN,
                        _pageCount, every, baseName!);
                    summary = parts.Count == 1
                        ? string.Format(CultureInfo.CurrentCulture, L("Str_Split_OneFileSummary"), parts[0].FileName)
                        : string.Format(CultureInfo.CurrentCulture, L("Str_Split_FilesSummary"), parts.Count,
                            parts[0].FileName, parts[parts.Count - 1].FileName);
                }
            }

            _summary.Text = summary ?? "";
            _summary.Visibility = summary == null ? Visibility.Collapsed : Visibility.Visible;
            _problem.Text = problem ?? "";
            _problem.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
            // Empty texts are collapsed rather than left as blank space, and the action button
            // stays disabled while any problem is shown.
            _extract.IsEnabled = problem == null;
            // On failure the public results keep their last valid values, so callers should rely
            // on them only after DialogResult is true.
            if (problem != null) { return false; }

            Choice = choice;
            Pages = pages ?? Array.Empty<int>();
            PagesPerFile = every;
            BaseName = baseName ?? "";
            return true;
        }

        /// <summary>
        /// Trims the text and parses it as an integer using the current culture; it returns null
        /// when parsing fails.
        /// </summary>
        private static int? Whole(TextBox box)
            => int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var n) ? n : null;

        /// <summary>
        /// Looks up a localized string resource and falls back to the key itself when there is no
        /// application or no string resource.
        /// </summary>
        private static string L(string key)
            => Application.Current?.TryFindResource(key) as string ?? key;
    }
}
