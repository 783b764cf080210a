/*
 * Shows a modal window that lists the certificates in a CertificateCatalog, filters them by search
 * text, shows details for the selected one, and lets the user import, trust, untrust or remove
 * entries. Every read and change runs on a thread-pool task through Task.Run. Meanwhile the UI
 * thread uses SetBusy to set a shared _busy flag, which disables the action buttons and makes any
 * second action return early. After each change the catalog is read again, and ApplyFilter
 * rebuilds the list and reselects the earlier row by its fingerprint and source. The _mutating and
 * _closed flags tie these workers to closing: a running change blocks closing, and a read that
 * finishes after close throws its result away. Changed tells the caller whether any change was
 * committed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using KillerPDF.Services;
using KillerPDF.Services.Signing;
namespace KillerPDF.Controls;

/// <summary>
/// The application trust catalog. The dialog is intentionally written as a
/// sequence of disposable states: every user action copies a selected record,
/// runs the change on a worker, and then replaces both the displayed
/// snapshot and the selection from the worker's fresher read. No branch may
/// continue editing an older list after an asynchronous response or refresh.
/// Normal close is locked while that worker is running.
/// </summary>
internal sealed class CertificateCatalogDialog : Window
{
    /// <summary>
    /// Backing store for every read and change; when the caller passes no catalog, the constructor
    /// creates a default one.
    /// </summary>
    private readonly CertificateCatalog _catalog;
    private readonly TextBox _search = UiKit.Field();
    private readonly ListBox _list = new();
    private readonly TextBlock _empty;
    private readonly TextBlock _message;
    private readonly TextBox _details = UiKit.Field();
    private readonly ProgressBar _progress;
    private readonly Button _import;
    private readonly Button _trust;
    private readonly Button _untrust;
    private readonly Button _remove;
    private readonly Button _refresh;
    private readonly Button _close;
    /// <summary>
    /// The latest full snapshot from Read(true). ApplyFilter only reads it, and it is only ever
    /// replaced whole. It starts empty, so a filter pass before the first load shows no rows.
    /// </summary>
    private IReadOnlyList<CertificateCatalogEntry> _entries = Array.Empty<CertificateCatalogEntry>();
    /// <summary>
    /// True while any worker runs; every action and reload returns early while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only for the span of UpdateCatalogAsync; RequestClose, OnClosing and SetBusy read it to
    /// keep the window open during a change.
    /// </summary>
    private bool _mutating;
    /// <summary>
    /// Set once the window starts closing; code after an await checks it so a late result does not
    /// rebuild a closed window.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Becomes true once a change task finishes without throwing, even if the reread after it
    /// fails; the caller can read it after the dialog closes.
    /// </summary>
    internal bool Changed { get; private set; }

    internal CertificateCatalogDialog(Window owner, CertificateCatalog? catalog = null)
    {
        _catalog = catalog ?? new CertificateCatalog();
        Title = "KillerPDF - " + L("Str_CertCatalog_Title");
        Width = 900; Height = 650; MinWidth = 650; MinHeight = 440;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner);
        AutomationProperties.SetAutomationId(this, "CertificateCatalogDialog");

        var body = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        var controls = new StackPanel();
        var hint = Label(L("Str_CertCatalog_Hint"), true);
        hint.Margin = new Thickness(0, 0, 0, 10);
        controls.Children.Add(hint);
        var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var searchLabel = Label(L("Str_CertCatalog_Search"));
        searchLabel.TextWrapping = TextWrapping.NoWrap;
        searchLabel.VerticalAlignment = VerticalAlignment.Center;
        searchLabel.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(searchLabel, Dock.Left);
        searchRow.Children.Add(searchLabel);
        AutomationProperties.SetName(_search, L("Str_CertCatalog_Search"));
        AutomationProperties.SetAutomationId(_search, "CertificateCatalogSearch");
        // Filtering runs on each keystroke against the in-memory snapshot without rereading the
        // catalog, and it passes the current key so the selected row survives if it still matches.
        _search.TextChanged += (_, _) => ApplyFilter(SelectedKey);
        searchRow.Children.Add(_search);
        controls.Children.Add(searchRow);
        DockPanel.SetDock(controls, Dock.Top);

        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(_list, ScrollBarVisibility.Auto);
        AutomationProperties.SetName(_list, L("Str_CertCatalog_Title"));
        AutomationProperties.SetAutomationId(_list, "CertificateCatalogList");
        _list.SelectionChanged += (_, _) => UpdateSelection();
        _empty = DialogParts.EmptyHint("Str_CertCatalog_Empty");
        _import = ListAction("Str_CertCatalog_Import", 0xE896, "CertificateCatalogImport");
        // Each async handler checks _busy itself, so a click that arrives while a worker runs does
        // nothing.
        _import.Click += async (_, _) => await ImportAsync();
        _trust = ListAction("Str_CertCatalog_Trust", 0xEA18, "CertificateCatalogTrust");
        _trust.Click += async (_, _) => await SetTrustAsync(true);
        _untrust = ListAction("Str_CertCatalog_Untrust", 0xEA18, "CertificateCatalogUntrust");
        _untrust.Click += async (_, _) => await SetTrustAsync(false);
        _remove = ListAction("Str_Protect_Remove", 0xE74D, "CertificateCatalogRemove");
        _remove.Click += async (_, _) => await RemoveAsync();
        _refresh = ListAction("Str_CertCatalog_Refresh", 0xE72C, "CertificateCatalogRefresh");
        _refresh.Click += async (_, _) => await ReloadAsync();
        var listPanel = new DockPanel();
        var listHeader = DialogParts.Header(L("Str_CertCatalog_Title"),
            _import, _trust, _untrust, _remove, _refresh);
        DockPanel.SetDock(listHeader, Dock.Top);
        listPanel.Children.Add(listHeader);
        listPanel.Children.Add(DialogParts.Well(_list, _empty));
        split.Children.Add(listPanel);
        var detailsPanel = new DockPanel();
        var detailsHeader = DialogParts.Header(L("Str_Portfolio_Details"));
        // The title column has no action stack, but both columns must share
        // the same header chrome so the list and details begin together.
        detailsHeader.MinHeight = 0;
        // Binding the details header height to the list header's ActualHeight keeps both headers
        // equal, whatever height the action buttons give the list header.
        detailsHeader.SetBinding(HeightProperty, new System.Windows.Data.Binding(nameof(ActualHeight)) { Source = listHeader });
        DockPanel.SetDock(detailsHeader, Dock.Top);
        detailsPanel.Children.Add(detailsHeader);
        _details.IsReadOnly = true; _details.AcceptsReturn = true;
        _details.AcceptsTab = false; _details.TextWrapping = TextWrapping.Wrap;
        _details.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _details.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        AutomationProperties.SetName(_details, L("Str_Portfolio_Details"));
        AutomationProperties.SetAutomationId(_details, "CertificateCatalogDetails");
        detailsPanel.Children.Add(DialogParts.Well(_details));
        Grid.SetColumn(detailsPanel, 2);
        split.Children.Add(detailsPanel);
        var footer = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        _progress = new ProgressBar
        {
            Height = 3, IsIndeterminate = true, Visibility = Visibility.Collapsed
        };
        // The indeterminate bar starts collapsed; only SetBusy shows it, and only while a worker
        // runs.
        _progress.SetResourceReference(Control.ForegroundProperty, "PrimaryBrush");
        AutomationProperties.SetName(_progress, L("Str_CertCatalog_Refresh"));
        footer.Children.Add(_progress);
        _message = Label(string.Empty, true);
        _message.Margin = new Thickness(0, 6, 0, 0);
        _message.Visibility = Visibility.Collapsed;
        // A polite live region lets screen readers announce status and error text without
        // interrupting the user.
        AutomationProperties.SetLiveSetting(_message, AutomationLiveSetting.Polite);
        footer.Children.Add(_message);
        _close = UiKit.Make(L("Str_DocumentTools_Close"), true);
        AutomationProperties.SetName(_close, L("Str_DocumentTools_Close"));
        AutomationProperties.SetAutomationId(_close, "CertificateCatalogClose");
        // IsCancel makes Escape click this button, so Escape also goes through the _mutating check
        // in RequestClose.
        _close.IsCancel = true; _close.Click += (_, _) => RequestClose();
        var buttons = DialogParts.Footer(new[] { _close }, Array.Empty<UIElement>());
        DockPanel.SetDock(buttons, Dock.Bottom);
        body.Children.Add(buttons);
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(footer);
        body.Children.Add(controls);
        body.Children.Add(split);
        // The frame receives RequestClose, not Close, as its close callback, so closing from the
        // frame passes the same lock.
        Content = DialogFrame.Frame(this, owner, Title, RequestClose, body);
        // Marks the dialog closed after it has closed, in addition to the flag set in OnClosing.
        Closed += (_, _) => _closed = true;
        // The first catalog read starts only after the window has loaded, and focus goes to the
        // search box first.
        Loaded += async (_, _) => { _search.Focus(); await ReloadAsync(); };
        // With nothing selected yet, this leaves Trust, Untrust and Remove disabled and the
        // details empty until the first load.
        UpdateSelection();
    }

    /// <summary>
    /// The entry comes from the Tag that ApplyFilter set on each row; it is null when no row is
    /// selected.
    /// </summary>
    private CertificateCatalogEntry? Selected => (_list.SelectedItem as ListBoxItem)?.Tag
        as CertificateCatalogEntry;

    /// <summary>
    /// One optimistic concurrency token for a catalog item. Fingerprint alone
    /// identifies the certificate bytes; source alone identifies only a row.
    /// Pairing them lets a refresh preserve the user's selection while still
    /// rejecting a stale action from an earlier snapshot.
    /// </summary>
    private readonly record struct EntryKey(string Fingerprint, CertificateCatalogSource Source);

    private EntryKey? SelectedKey =>
        Selected is { } selected ? new EntryKey(selected.Fingerprint, selected.Source) : null;

    // Reload is fire-and-forget at the Loaded/Refresh call sites. Guard reentry
    // before changing _busy: a second affordance re-enables in SetBusy(false)
    // and would otherwise overwrite the first worker's selection and filter.
    private async Task ReloadAsync()
    {
        if (_busy || _closed) return;
        // The key is taken before the worker starts so the same row can be found again in the new
        // snapshot.
        var selected = SelectedKey;
        SetBusy(true); ShowMessage(string.Empty);
        try
        {
            // Read(true) runs on a pool thread; the await resumes on the UI thread, so the list
            // updates below run there.
            var entries = await Task.Run(() => _catalog.Read(true));
            // If the window closed during the read, the result is dropped.
            if (_closed) return;
            _entries = entries;
            ApplyFilter(selected);
        }
        catch (Exception exception)
        {
            if (!_closed)
            {
                // On a failed read the list is emptied rather than left showing rows from an older
                // snapshot, and then the error is shown.
                _entries = Array.Empty<CertificateCatalogEntry>();
                ApplyFilter(null);
                ShowError(exception, "Str_CertCatalog_LoadError");
            }
        }
        finally { if (!_closed) SetBusy(false); }
    }

    // Rebuild the list from the current snapshot and search text, keeping the
    // selected row where it still exists.
    private void ApplyFilter(EntryKey? selected)
    {
        var search = _search.Text.Trim();
        // Fingerprint matching strips whitespace, colons and hyphens, so a pasted "ab:cd-ef 01"
        // becomes "abcdef01" and matches ignoring case. Subject and issuer still use the trimmed
        // text. If the search holds only separators, such as "::", the stripped text is empty, so
        // only subject and issuer can match.
        var fingerprintSearch = new string(search.Where(c => !char.IsWhiteSpace(c) && c != ':' && c != '-').ToArray());
        _list.Items.Clear();
        foreach (var entry in _entries.Where(entry =>
            search.Length == 0
            || entry.Subject.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || entry.Issuer.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || fingerprintSearch.Length > 0
                && entry.Fingerprint.Contains(fingerprintSearch, StringComparison.OrdinalIgnoreCase)))
        {
            // An entry with an empty subject shows its fingerprint, so every row has visible text.
            var subject = Label(entry.Subject.Length == 0 ? entry.Fingerprint : entry.Subject);
            subject.TextWrapping = TextWrapping.NoWrap;
            subject.TextTrimming = TextTrimming.CharacterEllipsis;
            subject.ToolTip = entry.Subject;
            // Clearing the TextBrush reference set by Label lets the subject inherit the row's
            // foreground, including its selected-state colour.
            subject.ClearValue(TextBlock.ForegroundProperty);

            var details = Label(SourceLabel(entry.Source) + "\n" + Status(entry), true);
            details.FontSize = 11;
            // A local Foreground would override the style below, so it is cleared before the style
            // is applied.
            details.ClearValue(TextBlock.ForegroundProperty);
            // The details text is muted normally, but while its ListBoxItem is selected the
            // trigger binds it to the item's own Foreground, so it stays readable on the selection
            // highlight.
            var detailsStyle = new Style(typeof(TextBlock));
            detailsStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush")));
            var selection = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding(nameof(ListBoxItem.IsSelected))
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor,
                        typeof(ListBoxItem), 1)
                },
                Value = true
            };
            selection.Setters.Add(new Setter(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(Foreground))
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor,
                    typeof(ListBoxItem), 1)
            }));
            detailsStyle.Triggers.Add(selection);
            details.Style = detailsStyle;

            var content = new StackPanel();
            content.Children.Add(subject);
            content.Children.Add(details);
            var item = new ListBoxItem
            {
                Content = content,
                Tag = entry,
                // A two-line row needs more vertical room than a single-line item.
                Padding = new Thickness(8, 6, 8, 6)
            };
            // Screen readers get the shown title, the source and the status in one name, for
            // example "Subject, Local, Trusted, Expired".
            AutomationProperties.SetName(item, $"{subject.Text}, {SourceLabel(entry.Source)}, {Status(entry)}");
            _list.Items.Add(item);
            // Record-struct equality compares both fingerprint and source; a null key matches no
            // entry.
            if (selected == new EntryKey(entry.Fingerprint, entry.Source))
                _list.SelectedItem = item;
        }

        // If the earlier row is gone or was never chosen, the first row is selected, so a
        // non-empty list always shows details.
        if (_list.SelectedIndex < 0 && _list.Items.Count > 0)
            _list.SelectedIndex = 0;
        // The empty hint stays hidden while a worker runs, so "no certificates" does not flash
        // during a load.
        _empty.Visibility = _list.Items.Count == 0 && !_busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        var selected = Selected;
        // Read-only entries leave all three change buttons disabled.
        var mutable = selected is not null && !selected.IsReadOnly;
        // Disabling here is the reentrancy boundary: the handlers do not
        // separately poll async state on a later dispatcher pass.
        _trust.IsEnabled = !_busy && mutable && selected!.IsCertificateAuthority
            && !selected.IsTrustedRoot;
        _untrust.IsEnabled = !_busy && mutable && selected!.IsTrustedRoot;
        _remove.IsEnabled = !_busy && mutable;

        // Only one of Trust and Untrust is shown, matching the entry's state.
        _trust.Visibility = selected?.IsTrustedRoot == true
            ? Visibility.Collapsed : Visibility.Visible;
        _untrust.Visibility = selected?.IsTrustedRoot == true
            ? Visibility.Visible : Visibility.Collapsed;
        // Changing selection rewrites the details pane; with no selection it is cleared.
        _details.Text = selected is null ? string.Empty : Details(selected);
    }

    private static string Details(CertificateCatalogEntry entry)
    {
        var text = new System.Text.StringBuilder();
        // Each field becomes a label line, a value line and a blank line; the final TrimEnd drops
        // the trailing blank lines.
        void Add(string key, string value) => text.AppendLine(L(key) + ":").AppendLine(value).AppendLine();
        Add("Str_CertCatalog_Subject", entry.Subject);
        Add("Str_CertCatalog_Issuer", entry.Issuer);
        Add("Str_CertCatalog_Type", L(entry.IsCertificateAuthority
            ? "Str_CertCatalog_CA" : "Str_CertCatalog_Leaf"));
        // Validity times are shown in local time in the current culture's short date and time
        // ("g") format.
        Add("Str_CertCatalog_ValidFrom", entry.NotBefore.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        Add("Str_CertCatalog_ValidUntil", entry.NotAfter.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        Add("Str_CertCatalog_Fingerprint", entry.Fingerprint);
        Add("Str_CertCatalog_Source", SourceLabel(entry.Source));
        Add("Str_CertCatalog_Status", Status(entry));
        if (entry.IsReadOnly) text.AppendLine(L("Str_CertCatalog_ReadOnly"));
        return text.ToString().TrimEnd();
    }

    private static string Status(CertificateCatalogEntry entry)
    {
        var status = L(entry.IsTrustedRoot ? "Str_CertCatalog_Trusted" : "Str_CertCatalog_Untrusted");
        var now = DateTime.UtcNow;
        // Validity is compared in UTC. Expiry is checked first and at most one suffix is added, so
        // a certificate whose NotAfter was yesterday reads "Trusted, Expired".
        if (entry.NotAfter.ToUniversalTime() < now) status += ", " + L("Str_CertCatalog_Expired");
        else if (entry.NotBefore.ToUniversalTime() > now) status += ", " + L("Str_CertCatalog_NotYetValid");
        return status;
    }

    /// <summary>
    /// Any source other than the four Windows stores, including values not listed here, is labelled
    /// as local.
    /// </summary>
    private static string SourceLabel(CertificateCatalogSource source) => L(source switch
    {
        CertificateCatalogSource.WindowsCurrentUserRoot => "Str_CertCatalog_WindowsUserRoots",
        CertificateCatalogSource.WindowsLocalMachineRoot => "Str_CertCatalog_WindowsMachineRoots",
        CertificateCatalogSource.WindowsCurrentUserIntermediate => "Str_CertCatalog_WindowsUserIntermediates",
        CertificateCatalogSource.WindowsLocalMachineIntermediate => "Str_CertCatalog_WindowsMachineIntermediates",
        _ => "Str_CertCatalog_Local"
    });

    private async Task ImportAsync()
    {
        if (_busy || _closed) return;
        // The picker is shown once here, before the worker starts.
        var picker = new FileDialog(FileDialogMode.Open)
        {
            Title = L("Str_CertCatalog_Import"),
            Filter = L("Str_Filter_Cert") + "|*.cer;*.crt;*.pem",
            CheckFileExists = true
        };
        // A cancelled picker returns before any busy state is set, so nothing changes.
        if (picker.ShowDialog(this) != true) return;
        var file = picker.FileName;

        // The worker lambda writes imported, and the message lambda reads it only after the import
        // and the reread succeed, so the message reports the count that Import returned.
        int imported = 0;
        await UpdateCatalogAsync(() => imported = _catalog.Import(file),
            () => string.Format(CultureInfo.CurrentCulture,
                L("Str_CertCatalog_Imported"), imported));
    }

    // Trust and Remove both operate on a snapshot copied before confirmation.
    // After the worker commits, ApplyFilter(key) selects the fresh entry by
    // fingerprint+source rather than by the old list item, preserving the
    // user's row across Refresh and trust changes without resurrecting it.
    private async Task SetTrustAsync(bool trusted)
    {
        // The entry object is copied from the selection before the modal prompt, and the change
        // uses that copy.
        if (_busy || Selected is not { } entry || entry.IsReadOnly) return;
        // This repeats the button rule: only a certificate authority can be trusted.
        if (trusted && !entry.IsCertificateAuthority) return;
        if (trusted && KillerDialog.Show(this, string.Format(CultureInfo.CurrentCulture,
            L("Str_CertCatalog_TrustPrompt"), entry.Subject), Title, MessageBoxButton.YesNo,
            MessageBoxImage.Warning, true) != MessageBoxResult.Yes) return;

        // The catalog is changed by fingerprint alone; the key with its source serves only to
        // reselect the row afterwards.
        await UpdateCatalogAsync(() => _catalog.SetTrusted(entry.Fingerprint, trusted));
    }

    private async Task RemoveAsync()
    {
        if (_busy || Selected is not { } entry || entry.IsReadOnly) return;
        // Removal always asks for confirmation; any answer other than Yes leaves the catalog
        // untouched.
        if (KillerDialog.Show(this, string.Format(CultureInfo.CurrentCulture,
            L("Str_CertCatalog_RemovePrompt"), entry.Subject), Title, MessageBoxButton.YesNo,
            MessageBoxImage.Question, true) != MessageBoxResult.Yes) return;

        // After removal the old key matches no row, so ApplyFilter falls back to the first row.
        await UpdateCatalogAsync(() => _catalog.Remove(entry.Fingerprint));
    }

    // Mutations capture their current selection immediately before awaiting
    // and restore the fresh row after reload. The _mutating flag is stronger
    // than an enabled ButtonBase inside Window.OnClosing: it is the intended
    // close lock for the whole modal worker, not merely for the button click
    // that started it.
    private async Task UpdateCatalogAsync(Action update, Func<string>? successMessage = null)
    {
        if (_busy || _closed) return;
        var selected = SelectedKey;
        // _mutating is set before SetBusy so that SetBusy disables Close for the whole change.
        _mutating = true;
        SetBusy(true); ShowMessage(string.Empty);
        try
        {
            // A failed change shows its error and returns without setting Changed or rereading, so
            // the previous snapshot stays; the finally block still clears the flags.
            try { await Task.Run(update); }
            catch (Exception exception) { ShowError(exception, "Str_CertCatalog_Error"); return; }
            // Changed is set before the reread, so a commit is still reported if the reread then
            // fails.
            Changed = true;
            try
            {
                // The catalog is read again after the change, instead of editing _entries, so the
                // list shows what the store now holds.
                _entries = await Task.Run(() => _catalog.Read(true));
                ApplyFilter(selected);
                if (successMessage is not null) ShowMessage(successMessage());
            }
            catch (Exception exception)
            {
                // A failed reread empties the list rather than showing the pre-change snapshot.
                _entries = Array.Empty<CertificateCatalogEntry>();
                ApplyFilter(null);
                ShowError(exception, "Str_CertCatalog_LoadError");
            }
        }
        finally { _mutating = false; SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Import and Refresh depend only on busy state; the selection-bound buttons are set by
        // UpdateSelection at the end.
        _import.IsEnabled = _refresh.IsEnabled = !busy;
        // Close stays disabled until a mutating worker has finished.
        _close.IsEnabled = !_mutating;
        // The progress bar is visible exactly while busy.
        _progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = _list.Items.Count == 0 && !busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateSelection();
    }

    private void ShowMessage(string message)
    {
        _message.Text = message;
        // An empty string hides the message line, so passing string.Empty clears any earlier
        // status.
        _message.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowError(Exception exception, string prefixKey)
    {
        // The localized prefix and the described problem are shown both in the footer line and in
        // a modal error box.
        var message = L(prefixKey) + "\n" + Describe(exception);
        ShowMessage(message);
        KillerDialog.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Error, true);
    }

    // The close control/Escape is refused while _mutating. The OnClosing below
    // is the second defense for Alt+F4 and code that calls Close() directly.
    private void RequestClose() { if (!_mutating) Close(); }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is cancelled while a change runs; this covers Alt+F4 and direct Close() calls.
        if (_mutating) { e.Cancel = true; return; }
        // Setting busy here disables every action, so no new worker can start while the window
        // closes, and reads still in flight are dropped by the _closed checks.
        _closed = true; SetBusy(true);
        base.OnClosing(e);
    }

    private static TextBlock Label(string text, bool muted = false)
    {
        // Font and brush are resource references, so the text follows theme resources if they
        // change.
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        block.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");
        block.SetResourceReference(TextBlock.ForegroundProperty,
            muted ? "MutedTextBrush" : "TextBrush");
        return block;
    }

    private static Button ListAction(string key, int glyph, string automationId)
    {
        // The click handler is empty because each button's real handler is attached in the
        // constructor.
        var button = DialogParts.IconAction(key, glyph, (_, _) => { });
        AutomationProperties.SetName(button, L(key));
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }

    /// <summary>
    /// Looks up a string resource in the application; with no application, a missing key or a
    /// non-string value, the key itself is returned.
    /// </summary>
    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;

    private string Describe(Exception exception)
    {
        // ProblemOf sorts the exception into a known catalog problem; when it returns null, the
        // exception's own message is shown. Any problem not listed below shows the damaged-catalog
        // text with the catalog path.
        var problem = CertificateCatalog.ProblemOf(exception);
        return problem is null
            ? exception.Message
            : problem.Value switch
            {
                CertificateCatalogProblem.WrongFileType => L("Str_CertCatalog_WrongFileType"),
                CertificateCatalogProblem.NotACertificate => L("Str_CertCatalog_NotACertificate"),
                CertificateCatalogProblem.PrivateKey => L("Str_CertCatalog_PrivateKey"),
                CertificateCatalogProblem.TooLarge => L("Str_CertCatalog_TooLarge"),
                CertificateCatalogProblem.CatalogFull => string.Format(CultureInfo.CurrentCulture,
                    L("Str_CertCatalog_Full"), 256),
                _ => string.Format(CultureInfo.CurrentCulture, L("Str_CertCatalog_Damaged"), _catalog.CatalogPath)
            };
    }

}
