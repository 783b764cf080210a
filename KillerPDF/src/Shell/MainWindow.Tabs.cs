using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using KillerPDF.Controls;
using KillerPDF.Features;
using KillerPDF.Services;
using KillerPDF.ViewModels;
using KillerPdf.Engine.Authoring;
using DocumentSession = KillerPDF.Controls.PdfViewer.DocumentSession;

namespace KillerPDF.Shell;

/// <summary>
/// The documents: opening (passwords, protection, pictures), saving, closing, printing, the
/// changes commands make and their undo, recent files, closed tabs, dropped files and the session
/// the next start restores.
/// </summary>
internal sealed partial class MainWindow
{
    private const string RecentSetting = "RecentFiles";
    private const int RecentLimit = 10;

    /// <summary>Opens a document in this window; one already open comes to the front instead.
    /// Pictures become a new PDF, one page each; Word, Excel, EPUB and DjVu files a new PDF converted from them.</summary>
    internal void OpenDocument(string path) => Open(path);

    /// <summary><paramref name="snapshotName"/> names a file taken out of a dropped ZIP into this
    /// process's temporary folder: it opens untitled under the entry's name, so a save asks where.</summary>
    private DocumentSession? Open(string path, string? snapshotName = null)
    {
        path = Path.GetFullPath(path);
        if (ImagesToPdfPlan.IsPicture(path)) return OpenPictures([path]);
        if (OfficeConversion.IsSupported(path)) return OpenMade(path, pdf => File.WriteAllBytes(pdf, OfficeConversion.ToPdf(path)));
        if (IsNative(path)) return OpenMade(path, pdf => ConvertNative(path, pdf));
        if (_viewer.Sessions.FirstOrDefault(open => string.Equals(open.OriginalFile, path, StringComparison.OrdinalIgnoreCase)) is { } known)
        {
            _viewer.Activate(known);
            return known;
        }
        if (OpenSession(path) is not { } session) return null;
        // A copy recovery wrote holds changes its original lacks: it goes back under the original's
        // path, or is a made document again, while its seal can still be applied. A made one is
        // named in the copy's folder: the proof store (RestoreProof) refuses a bare file name.
        if (_recovering.Take(path) is { } recovered && RenderFailureRecovery.MayReturnHome(recovered, session.Protection))
            (session.OriginalFile, session.Untitled, session.Dirty) = (recovered.OriginalPath ?? Path.Combine(Path.GetDirectoryName(path)!, recovered.SuggestedName), recovered.OriginalPath is null, true);
        if (snapshotName is not null) (session.OriginalFile, session.Untitled) = (Path.Combine(Path.GetDirectoryName(path)!, snapshotName), true);
        RestoreProof(session);
        _viewer.Add(session);
        if (!session.Untitled) Remember(session.OriginalFile);
        return session;
    }

    /// <summary>A tab for the PDF at <paramref name="path"/>, not shown yet: a locked file asks for
    /// its password. Null when it does not open, which the user is told.</summary>
    private DocumentSession? OpenSession(string path)
    {
        try
        {
            string? password = null;
            var access = PdfRestrictions.Read(path, null);
            // A locked file asks for its password until it opens or the user gives up.
            while (access.Refusal is PdfRestrictions.LockedMessage or PdfRestrictions.WrongPasswordMessage)
            {
                if ((password = AskPassword(Path.GetFileName(path), password is not null)) is null) return null;
                access = PdfRestrictions.Read(path, password);
            }
            if (access.Role == PdfAccessRole.Refused) throw new InvalidDataException(access.Refusal);
            var protection = OpenedProtection.Capture(path, password);
            string shown = path;
            // An encrypted file is worked on as a plain copy, sealed again when saved: the marks saved
            // in it come out of a plain file only (PdfOverlayAnnotations.TakeEditableTail).
            if (protection.KeepsEncryption && password is null)
            {
                string working = App.MakeTempFile("open");
                var prepared = ProtectedDocumentFiles.PrepareWorkingCopy(path, working, (_, _) => false);
                if (prepared.Stripped) (shown, protection) = (working, prepared.Protection);
            }
            else if (protection.KeepsEncryption && protection.OpenHeld(File.ReadAllBytes(path)) is { } unlocked)
            {
                shown = App.MakeTempFile("open");
                PdfEngineIntegration.WritePlainThrowawayCopy(unlocked, shown);
            }
            var session = new DocumentSession(path, protection, access);
            session.Load(shown);
            return session;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException or NotSupportedException)
        {
            KillerDialog.Show(this, string.Format(Loc("Str_Open_Failed"), Path.GetFileName(path), failure.Message),
                Program.AppName, icon: MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>The pictures as a new PDF, one page each, opened as an unsaved document named
    /// after the first.</summary>
    private DocumentSession? OpenPictures(IReadOnlyList<string> pictures) =>
        OpenMade(pictures[0], pdf => File.WriteAllBytes(pdf, ImagesToPdfPlan.Build(pictures.Select(Picture))));

    /// <summary>A PDF that <paramref name="write"/> makes from <paramref name="source"/>, opened as
    /// an unsaved document named after it.</summary>
    private DocumentSession? OpenMade(string source, Action<string> write)
    {
        string pdf = App.MakeTempFile("made");
        try
        {
            write(pdf);
            var session = new DocumentSession(Path.ChangeExtension(source, ".pdf"), OpenedProtection.Capture(pdf, null),
                PdfAccess.Unrestricted, untitled: true) { Dirty = true };
            session.Load(pdf);
            _viewer.Add(session);
            return session;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidDataException
            or NotSupportedException or FormatException or InvalidOperationException or TimeoutException
            or System.Runtime.InteropServices.ExternalException)
        {
            string reason = failure is OfficeNotInstalledException office ? string.Format(Loc("Str_Office_NotInstalled"), office.Application) : failure.Message;
            KillerDialog.Show(this, string.Format(Loc("Str_Open_Failed"), Path.GetFileName(source), reason),
                Program.AppName, icon: MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>A picture for a page: a JPEG as it is, anything else as its pixels, with its resolution.</summary>
    private static (PdfImage Picture, double DpiX, double DpiY) Picture(string path)
    {
        var frame = BitmapFrame.Create(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        if (frame.Decoder is JpegBitmapDecoder) return (PdfImage.FromJpeg(File.ReadAllBytes(path)), frame.DpiX, frame.DpiY);
        var pixels = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        var rgba = new byte[pixels.PixelWidth * pixels.PixelHeight * 4];
        pixels.CopyPixels(rgba, pixels.PixelWidth * 4, 0);
        for (int i = 0; i < rgba.Length; i += 4) (rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]);
        return (PdfImage.FromRgba(pixels.PixelWidth, pixels.PixelHeight, rgba, CompressionLevel.Optimal), frame.DpiX, frame.DpiY);
    }

    /// <summary>A password for the file <paramref name="name"/>; with <paramref name="owner"/>, its
    /// owner password, to unlock what its permissions refuse. Null when the user gives up.</summary>
    private string? AskPassword(string name, bool wrong, bool owner = false)
    {
        var box = new PasswordBox { Margin = new Thickness(0, 10, 0, 0), MinWidth = 300 };
        var dialog = new Window { Title = Program.AppName + " - " + Loc("Str_Password_Title") };
        DialogFrame.Configure(dialog, this, extendGlass: false, sizeToContent: true);
        var open = UiKit.Make(Loc(owner ? "Str_Password_Unlock" : "Str_Btn_Open"), primary: true);
        open.IsDefault = true;
        open.Click += (_, _) => dialog.DialogResult = true;
        var cancel = UiKit.Make(Loc("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        var body = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };
        body.Children.Add(new TextBlock { Text = string.Format(Loc(owner ? (wrong ? "Str_Password_OwnerWrong" : "Str_Password_OwnerPrompt") : wrong ? "Str_Password_Wrong" : "Str_Password_Prompt"), name), TextWrapping = TextWrapping.Wrap, MaxWidth = 360 });
        body.Children.Add(box);
        body.Children.Add(DialogParts.Footer(cancel, open));
        dialog.Content = DialogFrame.Frame(dialog, this, dialog.Title, dialog.Close, body);
        dialog.Loaded += (_, _) => box.Focus();
        return dialog.ShowDialog() == true ? box.Password : null;
    }

    private void OpenWithPicker()
    {
        var picker = new FileDialog(FileDialogMode.Open)
        {
            Title = Loc("Str_Btn_Open"),
            Filter = Loc("Str_Open_Filter") + "|*.pdf;" + string.Join(";", ImagesToPdfPlan.Extensions.Concat(OfficeConversion.Extensions).Concat(NativeExtensions).Select(extension => "*" + extension)),
            Multiselect = true,
        };
        if (picker.ShowDialog(this) == true) foreach (string path in picker.FileNames) Open(path);
    }

    /// <summary>Writes the document to its file; a document made here asks for a name first.</summary>
    private bool Save(DocumentSession session) => session.Untitled ? SaveAs(session) : SaveTo(session, session.OriginalFile);

    private bool SaveAs(DocumentSession session)
    {
        var picker = new FileDialog(FileDialogMode.Save)
        {
            Title = Loc("Str_Cmd_SaveAs"), Filter = "PDF|*.pdf", DefaultExt = ".pdf", FileName = Path.GetFileName(session.OriginalFile),
        };
        if (picker.ShowDialog(this) != true) return false;
        string target = SaveFileNamePolicy.ApplyExtension(picker.FileName, ".pdf", true, true);
        if (!SaveTo(session, target)) return false;
        session.OriginalFile = target;
        session.Untitled = false;
        Remember(target);
        _viewer.Refresh();
        return true;
    }

    /// <summary>
    /// The file shown carries every change. A plain one goes out under the original's encryption
    /// (<see cref="ProtectedDocumentFiles.Publish"/>); an encrypted one is the original unchanged,
    /// copied as it is.
    /// </summary>
    private bool SaveTo(DocumentSession session, string destination)
    {
        try
        {
            var saved = session.CopyToSave(destination);
            string source = saved.Path;
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            {
                if (PdfRestrictions.HasEncryption(source)) PdfEngineIntegration.ReplaceFileAtomically(source, destination);
                else ProtectedDocumentFiles.Publish(source, destination, session.Protection);
            }
            session.Dirty = false;
            _viewer.Refresh();
            if (saved.SkippedPictures > 0)
                KillerDialog.Show(this, saved.Note(string.Format(Loc("Str_Save_Saved"), Path.GetFileName(destination)), Loc("Str_Save_PicturesSkipped")),
                    Program.AppName, icon: MessageBoxImage.Warning);
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            KillerDialog.Show(this, string.Format(Loc("Str_Save_Failed"), Path.GetFileName(destination), failure.Message),
                Program.AppName, icon: MessageBoxImage.Warning);
            return false;
        }
    }

    internal bool SaveActiveDocument() => _viewer.Active is { } session && Save(session);

    /// <summary>Closes a tab, asking first about unsaved changes; it joins the closed tabs.</summary>
    private bool CloseTab(DocumentSession session)
    {
        if (session.Dirty && !ConfirmDiscard(session)) return false;
        if (!session.Untitled) ClosedTabs.Remember(session.OriginalFile);
        _viewer.Remove(session);
        return true;
    }

    /// <summary>Save, discard or keep: false when the user keeps the document open.</summary>
    private bool ConfirmDiscard(DocumentSession session)
    {
        _viewer.Activate(session);
        var answer = KillerDialog.Show(this, string.Format(Loc("Str_Save_AskBeforeClose"), session.Title), Program.AppName,
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return answer == MessageBoxResult.Yes ? Save(session) : answer == MessageBoxResult.No;
    }

    private void ReopenClosedTab()
    {
        if (ClosedTabs.Take() is { } path) Open(path);
    }

    /// <summary>Prints the front document: the print window previews it and takes the pages,
    /// copies, sides and colour, the print dialog the printer.</summary>
    private void Print()
    {
        if (_viewer.Active is not { } session) return;
        if (session.Access.Print == PrintAllowance.Forbidden)
        {
            UnlockOwnerRestrictions(session, "Str_Print_Refused", UnlockPurpose.Output);
            return;
        }
        try
        {
            string path = session.WithMarkup();
            var window = new PrintWindow(this, path, session.Protection, session.Pages, session.Page,
                PreviewSpreads.FromViewer(session.Mode is ViewMode.TwoPage or ViewMode.BookMode, session.Mode == ViewMode.BookMode));
            if (window.ShowDialog() != true) return;
            // The system dialog opens on the window's choices, for the printer; what it hands back
            // (the same choices unless changed there) is printed.
            var shown = session.Pages.Select(PdfViewer.DisplaySize).ToArray();
            var dialog = new PrintDialog();
            dialog.PrintTicket = PrintJobTicket.Apply(dialog.PrintTicket, new PrintJobTicket.Settings(
                PrintOrientationPolicy.IsLandscape([.. shown.Select(size => size.Width)], [.. shown.Select(size => size.Height)], session.Page),
                window.TwoSided, window.Grayscale, null, null), window.Copies, fromDriverDialog: false);
            if (dialog.ShowDialog() != true) return;
            App.PrintPages(path, session.Access.Print, session.Protection, dialog.PrintQueue, dialog.PrintTicket, window.Pages);
        }
        catch (Exception failure) when (failure is IOException or InvalidOperationException or System.Printing.PrintSystemException)
        {
            KillerDialog.Show(this, failure.Message, Program.AppName, icon: MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The pipeline of the commands that change a document: the front document is written to a new
    /// plain working copy, <paramref name="finalizeSavedFile"/> changes that copy, and the tab shows
    /// it, marked changed, with the state before kept for undo. With <paramref name="keepAnnotations"/>
    /// the markup stays in the tab, as it is or as the change moves it along with the pages
    /// (<see cref="DocumentSession.MoveMarkup"/>); otherwise the markup and typed form values ride
    /// in the copy through the change and come back out of it where their pages kept their place
    /// and frame. <paramref name="remapRotations"/> fills in the quarter turns
    /// the change gives pages (page index to degrees), which turn their marks along.
    /// <paramref name="preserveRenderedPages"/> belongs to a render cache this viewer does not keep.
    /// The long steps run once the window shows it is busy (<see cref="BusyCue"/>), so the change
    /// is done after this returns, except under a modal dialog (below); <paramref name="onPublished"/>
    /// runs when it is done. A document whose permissions refuse changes is offered for unlocking.
    /// </summary>
    internal async void SaveTempAndReload(bool keepAnnotations, bool preserveZoom,
        Action<string>? finalizeSavedFile = null, Action<Dictionary<int, int>>? remapRotations = null,
        int? selectedPageAfterReload = null, UndoEntry? documentUndo = null, bool preserveRenderedPages = false, Action? onPublished = null)
    {
        if (_viewer.Active is not { } session) return;
        if (!session.Access.MayModify)
        {
            UnlockOwnerRestrictions(session, "Str_Edit_ReadOnly", UnlockPurpose.Edit);
            return;
        }
        string working = App.MakeTempFile("edit");
        UndoEntry? undo = null;
        long revision = session.Revision;
        try
        {
            // A window under a modal dialog (the accessibility review) shows no cue: the steps run
            // at once there, so the dialog's call finds the change done when it returns.
            var done = await BusyCue.ThenRun(() => (Cursor, ForceCursor) = (Cursors.Wait, true),
                async () => { if (!ComponentDispatcher.IsThreadModal) await Dispatcher.Yield(DispatcherPriority.ApplicationIdle); }, () =>
                {
                    // A tab closed while the change waited is let go: its document is released.
                    if (!_viewer.Sessions.Contains(session)) throw new OperationCanceledException();
                    (undo, revision) = (documentUndo ?? Checkpoint(session), session.Revision);
                    session.Document.SavePlainThrowawayCopy(working);
                    session.CarryMarkup(working, remapRotations, keepAnnotations);
                    finalizeSavedFile?.Invoke(working);
                    session.Load(working, carried: !keepAnnotations);
                    return undo;
                });
            UndoHistoryBudget.PushBounded(session.Undo, done, entry => new FileInfo(entry.File).Length, 50, 1L << 30);
            session.Redo.Clear();
            if (!session.Dirty) session.Unchanged = done;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException
            or ArgumentException or FormatException or NotSupportedException or OperationCanceledException)
        {
            // Unless the result was loaded, the markup the change had moved, turned or taken out is as it was.
            if (session.Revision == revision) session.Restore(undo?.Markup);
            // A change the user called off midway (a page they would not have turned into a picture, a tab they closed) needs no word.
            if (failure is not OperationCanceledException) KillerDialog.Show(this, failure.Message, Program.AppName, icon: MessageBoxImage.Warning);
            return;
        }
        finally
        {
            (Cursor, ForceCursor) = (null, false);
        }
        session.Dirty = true;
        if (selectedPageAfterReload is int page) session.Page = page;
        if (!preserveZoom) session.Fit = FitMode.FitWidth;
        _viewer.Refresh();
        _viewer.GoToPage(session.Page);
        onPublished?.Invoke();
    }

    /// <summary>A copy of the file the tab shows, for undo.</summary>
    private static UndoEntry Checkpoint(DocumentSession session)
    {
        string copy = App.MakeTempFile("undo");
        File.Copy(session.Path, copy);
        return new UndoEntry(copy, session.Page, session.Snapshot());
    }

    /// <summary>Undo (or redo): the tab shows the checkpoint, and what it showed goes to the other
    /// history. Back at what the file has, the tab is unchanged (<see cref="DocumentSession.Unchanged"/>).</summary>
    private void StepHistory(bool back)
    {
        if (_viewer.Active is not { } session) return;
        var (from, to) = back ? (session.Undo, session.Redo) : (session.Redo, session.Undo);
        if (!UndoHistoryBudget.TryApply(from, entry =>
        {
            try
            {
                var current = Checkpoint(session);
                session.Load(entry.File);
                session.Restore(entry.Markup);
                to.Push(current);
                if (!session.Dirty) session.Unchanged = current;
                session.Dirty = !ReferenceEquals(entry, session.Unchanged);
                session.Page = entry.PageIndex;
                return true;
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                KillerDialog.Show(this, failure.Message, Program.AppName, icon: MessageBoxImage.Warning);
                return false;
            }
        })) return;
        _viewer.Refresh();
        _viewer.GoToPage(session.Page);
    }

    private static IReadOnlyList<string> RecentFiles =>
        (ThemeManager.GetSetting(RecentSetting) ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);

    private void Remember(string path)
    {
        ThemeManager.SetSetting(RecentSetting, string.Join('|', RecentFilesList.With(RecentFiles, path, RecentLimit)));
        _viewer.Placeholder = BuildStartPanel();
    }

    /// <summary>What an empty window shows: how to open a document, and the recent files.</summary>
    private UIElement BuildStartPanel()
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 460 };
        var hint = new TextBlock { Text = Loc("Str_Start_Hint"), FontSize = 16, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        panel.Children.Add(hint);
        var open = UiKit.Make(Loc("Str_Btn_Open"), primary: true);
        open.Margin = new Thickness(0, 14, 0, 18);
        open.HorizontalAlignment = HorizontalAlignment.Center;
        open.Click += (_, _) => OpenWithPicker();
        panel.Children.Add(open);
        var recent = RecentFiles.Where(File.Exists).ToList();
        if (recent.Count == 0) return panel;
        panel.Children.Add(UiKit.GroupLabel(Loc("Str_Start_Recent")));
        foreach (string path in recent)
        {
            var row = new Button
            {
                Content = Path.GetFileName(path) + "   " + RecentFilesList.DateLabel(File.GetLastWriteTime(path)),
                ToolTip = path,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            row.SetResourceReference(StyleProperty, "MenuRowButton");
            row.Click += (_, _) => Open(path);
            panel.Children.Add(row);
        }
        panel.Children.Add(UiKit.LinkLabel(Loc("Str_Start_ClearRecent"), () =>
        {
            ThemeManager.SetSetting(RecentSetting, "");
            _viewer.Placeholder = BuildStartPanel();
        }));
        return panel;
    }

    /// <summary>This window's tabs as the session keeps them: real files only, each at its page and zoom.</summary>
    private SessionWindow Snapshot() => new([SessionStore.PaneFrom(
        _viewer.Sessions.Where(session => !session.Untitled).Select(session => (session.OriginalFile, session.Page, session.Zoom)),
        _viewer.Active?.OriginalFile, path => path.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))]);

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Dropped files, folders and ZIPs, within the drop limits: one PDF opens; pictures alone become
    /// one new PDF; anything more is offered for merging or for opening separately. What a folder or
    /// ZIP held is listed for review first. Files taken out of a ZIP stay in the process's temporary
    /// folder while their tabs show them, untitled; the merge dialog names them as the ZIP did.
    /// </summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } dropped) return;
        e.Handled = true;
        DropImportBatch batch;
        try
        {
            batch = DropImport.Prepare(dropped, App.MakeImportDirectory());
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidDataException or DropImportException)
        {
            KillerDialog.Show(this, failure.Message, Program.AppName, icon: MessageBoxImage.Warning);
            return;
        }
        if (batch.Files.Count == 0 || batch.IncludedContainer && !ReviewImport(batch.Files)) return;
        List<string> files = [.. batch.Files.Select(file => file.Path)];
        var snapshots = batch.Files.Where(file => file.TemporarySnapshot).ToDictionary(file => file.Path, file => file.Name);
        if (files.All(ImagesToPdfPlan.IsPicture))
        {
            OpenPictures(files);
            return;
        }
        if (files.Count == 1)
        {
            Open(files[0], snapshots.GetValueOrDefault(files[0]));
            return;
        }
        var merge = new MergeFilesDialog(this, files, offerOpenSeparately: true, snapshots);
        if (merge.ShowDialog() != true) return;
        if (merge.OpenSeparately) foreach (string path in merge.Paths) Open(path, snapshots.GetValueOrDefault(path));
        else ApplyMerge(merge);
    }

    /// <summary>Merges the files the dialog holds, in its order, into a new document and opens it:
    /// the merge command's own second half.</summary>
    partial void ApplyMerge(MergeFilesDialog dialog);
}
