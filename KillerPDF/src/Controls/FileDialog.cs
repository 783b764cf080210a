using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Enumeration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using KillerPDF.Services;

namespace KillerPDF.Controls;

internal enum FileDialogMode { Open, Save, Folder }

/// <summary>
/// The app's own Open, Save and Folder picker, in the app's dialog frame and theme: places on the
/// left, the folder's entries in the middle, the name and type below. Folders are read off the UI
/// thread (<see cref="PickerListingWork"/>, <see cref="PickerDirectoryListing"/>).
/// </summary>
internal sealed class FileDialog(FileDialogMode mode)
{
    /// <summary>Where the next picker opens when the caller names no folder.</summary>
    private static string? _lastFolder;

    internal string Title { get; set; } = "";
    /// <summary>"Label|*.a;*.b|Label|*.*"; empty shows every file.</summary>
    internal string Filter { get; set; } = "";
    internal string FileName { get; set; } = "";
    internal string DefaultExt { get; set; } = "";
    internal bool Multiselect { get; set; }
    /// <summary>
    /// Only Open requires an existing file by default.
    /// </summary>
    internal bool CheckFileExists { get; set; } = mode == FileDialogMode.Open;
    internal bool CheckPathExists { get; set; } = true;
    /// <summary>Save: a name without one of the chosen type's extensions gets the first of them.</summary>
    internal bool RequireFilterExtension { get; set; }
    /// <summary>Folder: a highlighted folder is the answer, rather than the folder shown.</summary>
    internal bool AcceptHighlightedFolder { get; set; }
    internal IReadOnlyList<string> FileNames { get; private set; } = [];

    internal bool? ShowDialog(Window owner)
    {
        var window = new PickerWindow(this, owner);
        // Cancel and closing both return false, never null. FileNames, FileName and the remembered
        // folder then stay as they were.
        if (window.ShowDialog() != true) return false;
        FileNames = window.Chosen;
        // Finish is always given at least one path, so Chosen[0] exists.
        FileName = window.Chosen[0];
        // The field is static, so every picker in the process shares it.
        _lastFolder = window.Folder;
        return true;
    }

    private sealed class PickerWindow : Window
    {
        private readonly FileDialog _dialog;
        private readonly (string Label, string[] Patterns)[] _types;
        private readonly ObservableCollection<PickerEntry> _rows = [];
        private readonly PickerListingWork _work = new();
        private readonly ListBox _list = new();
        private readonly TextBox _path = UiKit.Field(), _name = UiKit.Field();
        private readonly ComboBox _type = UiKit.Combo();
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly Button _accept;
        private bool _busy, _available;

        internal string Folder { get; private set; } = "";
        internal IReadOnlyList<string> Chosen { get; private set; } = [];

        internal PickerWindow(FileDialog dialog, Window owner)
        {
            _dialog = dialog;
            // Types always returns at least one type, so index 0 and the Math.Max(0, …) lookups
            // are valid.
            _types = Types(dialog.Filter);
            Title = "KillerPDF - " + dialog.Title;
            Width = 820;
            Height = 540;
            MinWidth = 560;
            MinHeight = 360;
            UseLayoutRounding = true;
            DialogFrame.Configure(this, owner, resizable: true);

            var places = new ListBox { Width = 170, ItemsSource = Places(), ItemTemplate = Row(nameof(PickerPlace.Icon), nameof(PickerPlace.Label), null) };
            places.SelectionChanged += (_, _) => { if (places.SelectedItem is PickerPlace place) Navigate(place.Path); };
            _list.ItemsSource = _rows;
            _list.ItemTemplate = Row(null, nameof(PickerEntry.Name), EntryDetail.Instance);
            _list.SelectionMode = dialog.Multiselect ? SelectionMode.Extended : SelectionMode.Single;
            VirtualizingPanel.SetIsVirtualizing(_list, true);
            _list.SelectionChanged += (_, _) => Highlighted();
            _list.MouseDoubleClick += (_, _) => Activate(_list.SelectedItem as PickerEntry);
            _list.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                // Handled first, so Enter goes no further. Whether Enter opens a folder or accepts
                // depends on the selection count and whether the selected item is a folder.
                if (PickerAcceptRule.ListEnterOpensFolder(_list.SelectedItems.Count, _list.SelectedItem is PickerEntry { IsFolder: true }))
                    Navigate(((PickerEntry)_list.SelectedItem).Path);
                else Accept();
            };
            // Quotes are trimmed so that a pasted "C:\path" works.
            _path.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Navigate(_path.Text.Trim().Trim('"')); } };
            _name.TextChanged += (_, _) => Refresh();
            foreach (var (label, _) in _types) _type.Items.Add(label);
            _type.SelectedIndex = 0;
            // Patterns are applied when a folder is listed, so a new type lists the folder again.
            _type.SelectionChanged += (_, _) => Navigate(Folder);
            _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");

            // At a root GetParent returns null, so Up does nothing.
            Button up = DialogParts.IconAction("Str_Picker_Up", 0xE74A, (_, _) => { if (Directory.GetParent(Folder) is { } parent) Navigate(parent.FullName); });
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(up, Dock.Left);
            top.Children.Add(up);
            top.Children.Add(_path);

            var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            Button cancel = UiKit.Make(L("Str_Btn_Cancel"));
            cancel.IsCancel = true;
            _accept = UiKit.Make(L(dialog.Mode switch
            {
                FileDialogMode.Save => "Str_Btn_Save",
                FileDialogMode.Folder => "Str_Picker_SelectFolder",
                _ => "Str_Btn_Open",
            }), primary: true);
            _accept.IsDefault = true;
            _accept.Click += (_, _) => Accept();
            StackPanel buttons = UiKit.ButtonRow(cancel, _accept);
            DockPanel.SetDock(buttons, Dock.Right);
            bottom.Children.Add(buttons);
            // Folder mode has no name box and no type list.
            if (dialog.Mode != FileDialogMode.Folder)
            {
                _type.Margin = new Thickness(8, 0, 8, 0);
                DockPanel.SetDock(_type, Dock.Right);
                bottom.Children.Add(_type);
                bottom.Children.Add(_name);
            }

            var body = new DockPanel { Margin = new Thickness(16, 6, 16, 16) };
            DockPanel.SetDock(top, Dock.Top);
            body.Children.Add(top);
            DockPanel.SetDock(_status, Dock.Bottom);
            body.Children.Add(_status);
            DockPanel.SetDock(bottom, Dock.Bottom);
            body.Children.Add(bottom);
            Grid wellOfPlaces = DialogParts.Well(places);
            wellOfPlaces.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(wellOfPlaces, Dock.Left);
            body.Children.Add(wellOfPlaces);
            body.Children.Add(DialogParts.Well(_list));
            Content = DialogFrame.Frame(this, owner, Title, Close, body);

            string start = dialog.FileName;
            _name.Text = Path.GetFileName(start);
            // A fully qualified FileName opens in its own folder. Otherwise the picker opens in
            // the last folder used, else Documents. Either way, the name part goes in the name
            // box.
            Navigate(Path.IsPathFullyQualified(start) && Path.GetDirectoryName(start) is { } named ? named
                : _lastFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            Closed += (_, _) => _work.Dispose();
            Loaded += (_, _) => (dialog.Mode == FileDialogMode.Save ? _name : (Control)_list).Focus();
        }

        private void Navigate(string folder)
        {
            // An empty path, such as an empty path box, is ignored and the current folder stays.
            if (folder.Length == 0) return;
            Folder = folder;
            _path.Text = folder;
            _status.Text = "";
            // Accept stays disabled until the listing either finishes or fails.
            _busy = true;
            Refresh();
            string[] patterns = _types[Math.Max(0, _type.SelectedIndex)].Patterns;
            bool foldersOnly = _dialog.Mode == FileDialogMode.Folder;
            // The task is discarded. Errors reach the failure callback, which clears _busy so the
            // dialog does not stay disabled.
            _ = _work.RunAsync(
                token => PickerDirectoryListing.Read(folder, showHidden: false, token),
                async (listing, token) =>
                {
                    _available = listing.Exists;
                    if (listing.Error is not null) _status.Text = listing.Error;
                    PickerEntry[] rows = listing.Entries
                        .Where(e => e.IsFolder || !foldersOnly && patterns.Any(p => FileSystemName.MatchesSimpleExpression(p, e.Name)))
                        .OrderByDescending(e => e.IsFolder).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
                    // Rows go into the bound collection through these callbacks. The yield lets
                    // input and rendering run at background priority between steps.
                    await PickerListingWork.PublishAsync(rows, _rows.Clear, _rows.Add,
                        async () => await Dispatcher.Yield(DispatcherPriority.Background), token);
                    _busy = false;
                    Refresh();
                },
                failure =>
                {
                    _available = false;
                    _busy = false;
                    _status.Text = failure.Message;
                    Refresh();
                });
        }

        private void Highlighted()
        {
            // Only a single highlighted file fills the name box. A multiple selection leaves the
            // typed name alone.
            if (_dialog.Mode != FileDialogMode.Folder && _list.SelectedItem is PickerEntry { IsFolder: false } file && _list.SelectedItems.Count == 1)
                _name.Text = file.Name;
        }

        private void Activate(PickerEntry? entry)
        {
            if (entry is null) return;
            if (entry.IsFolder) Navigate(entry.Path);
            else Accept();
        }

        private void Refresh() =>
            _accept.IsEnabled = PickerAcceptRule.CanAccept(_busy, _available, false, _dialog.Mode == FileDialogMode.Folder, _name.Text);

        private void Accept()
        {
            // Enter and double-click call this directly, so the button's enabled state is checked
            // here too.
            if (!_accept.IsEnabled) return;
            if (_dialog.Mode == FileDialogMode.Folder)
            {
                // A highlighted folder counts only when AcceptHighlightedFolder is set. Otherwise
                // the answer is the folder shown.
                Finish([_dialog.AcceptHighlightedFolder && _list.SelectedItem is PickerEntry { IsFolder: true } folder ? folder.Path : Folder]);
                return;
            }
            PickerEntry[] files = _list.SelectedItems.OfType<PickerEntry>().Where(e => !e.IsFolder).ToArray();
            // Several files in Open mode are returned as they are, skipping the name box and the
            // existence checks.
            if (_dialog.Mode == FileDialogMode.Open && files.Length > 1)
            {
                Finish(files.Select(e => e.Path).ToArray());
                return;
            }
            string name = _name.Text.Trim().Trim('"');
            if (name.Length == 0) return;
            // Combine keeps a typed absolute path as is, and GetFullPath resolves "..". For
            // example, "..\a.pdf" from C:\x\y gives C:\x\a.pdf.
            string path = Path.GetFullPath(Path.Combine(Folder, name));
            // A typed folder name opens that folder instead of accepting it.
            if (Directory.Exists(path))
            {
                _name.Text = "";
                Navigate(path);
                return;
            }
            // The extension is added before the existence check, so the check sees the final name.
            if (_dialog.Mode == FileDialogMode.Save) path = WithExtension(path);
            bool missing = _dialog.CheckFileExists && !File.Exists(path)
                || _dialog.CheckPathExists && !Directory.Exists(Path.GetDirectoryName(path));
            if (missing)
            {
                _status.Text = string.Format(CultureInfo.CurrentCulture, L("Str_Picker_NotFound"), path);
                return;
            }
            Finish([path]);
        }

        /// <summary>DefaultExt goes on a bare name; RequireFilterExtension puts the chosen type's first extension on any other.</summary>
        private string WithExtension(string path)
        {
            string[] patterns = _types[Math.Max(0, _type.SelectedIndex)].Patterns;
            // This is the first pattern extension that is more than a dot and has no wildcard:
            // "*.pdf" gives ".pdf", while "*.*" and "*" give none.
            string? required = patterns.Select(p => Path.GetExtension(p)).FirstOrDefault(e => e.Length > 1 && !e.Contains('*'));
            // DefaultExt is added only to a name with no extension at all: "report" with "pdf" or
            // ".pdf" becomes "report.pdf".
            if (Path.GetExtension(path).Length == 0 && _dialog.DefaultExt.Length > 0)
                path += "." + _dialog.DefaultExt.TrimStart('.');
            // Matching ignores case, so "a.PDF" stays as it is, while "a.txt" under "*.pdf"
            // becomes "a.txt.pdf".
            if (_dialog.RequireFilterExtension && required is not null
                && !patterns.Any(p => FileSystemName.MatchesSimpleExpression(p, Path.GetFileName(path))))
                path += required;
            return path;
        }

        private void Finish(string[] paths)
        {
            Chosen = paths;
            DialogResult = true;
        }

        /// <summary>Pairs of label and patterns; an empty filter is one type that shows every file.</summary>
        private static (string, string[])[] Types(string filter)
        {
            string[] parts = filter.Split('|');
            // An empty filter, or one with no '|', becomes a single type that matches every file.
            if (parts.Length < 2) return [("*.*", ["*"])];
            // "PDF|*.pdf|All|*.*" has four parts and gives two types. An odd trailing part is
            // dropped.
            return Enumerable.Range(0, parts.Length / 2)
                .Select(i => (parts[2 * i], parts[2 * i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
                .ToArray();
        }

        /// <summary>The usual user folders, then every ready drive.</summary>
        private static List<PickerPlace> Places()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var places = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    Path.Combine(profile, "Downloads"),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                }
                .Where(Directory.Exists)
                .Select(path => new PickerPlace(Path.GetFileName(path), path, pinned: true))
                .ToList();
            // Drives that are not ready, such as an empty removable drive, are skipped.
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                places.Add(new PickerPlace(drive.Name, drive.RootDirectory.FullName));
            return places;
        }

        /// <summary>A list row: an icon, the name, and a muted detail on the right.</summary>
        private static DataTemplate Row(string? icon, string name, IValueConverter? detail)
        {
            var row = new FrameworkElementFactory(typeof(DockPanel));
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetValue(FrameworkElement.WidthProperty, 16d);
            image.SetValue(FrameworkElement.HeightProperty, 16d);
            image.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
            // With no icon path, the binding passes the whole entry to EntryIcon.
            image.SetBinding(Image.SourceProperty, icon is null ? new Binding { Converter = EntryIcon.Instance } : new Binding(icon));
            row.AppendChild(image);
            if (detail is not null)
            {
                var info = new FrameworkElementFactory(typeof(TextBlock));
                info.SetValue(DockPanel.DockProperty, Dock.Right);
                info.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 0, 0));
                info.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
                info.SetBinding(TextBlock.TextProperty, new Binding { Converter = detail });
                row.AppendChild(info);
            }
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetBinding(TextBlock.TextProperty, new Binding(name));
            row.AppendChild(text);
            return new DataTemplate { VisualTree = row };
        }

        private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;
    }

    /// <summary>
    /// This exposes the primary constructor's mode to the nested window.
    /// </summary>
    private FileDialogMode Mode => mode;

    /// <summary>The entry's shell icon.</summary>
    private sealed class EntryIcon : IValueConverter
    {
        internal static readonly EntryIcon Instance = new();

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is PickerEntry entry ? ShellIcons.Small(entry.Path, entry.IsFolder) : null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>Size and date for a file, the date alone for a folder.</summary>
    private sealed class EntryDetail : IValueConverter
    {
        internal static readonly EntryDetail Instance = new();

        /// <summary>
        /// A file shows its size, four spaces and the date in "g" format. A folder shows the date
        /// alone.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is not PickerEntry entry ? ""
            : (entry.IsFolder ? "" : ByteSizeText.Format(entry.Size) + "    ") + entry.Modified.ToString("g", CultureInfo.CurrentCulture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
