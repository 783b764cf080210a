using System.Globalization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;
using KillerPdf.Engine.Writing;
using DocumentSession = KillerPDF.Controls.PdfViewer.DocumentSession;

namespace KillerPDF.Shell;

/// <summary>
/// The page and export commands: each opens its dialog and hands the answer to the executor that
/// does the work. A change to the front document goes through <see cref="SaveTempAndReload"/>;
/// an export writes a file the user names and leaves the document as it was.
/// </summary>
internal sealed partial class MainWindow
{
    private void DeletePages()
    {
        if (_viewer.Active is not { } session) return;
        var undo = ShortcutTable.KsAll.First(row => row.LabelKey == "Str_Cmd_Undo").Caps;
        var dialog = new DeletePagesDialog(this, session.Pages.Count, (session.Page + 1).ToString(CultureInfo.CurrentCulture), Thumbnail,
            string.Join(" / ", undo.Select(cap => ShortcutCustomizeDialog.ChordLabel(Shortcuts.Current.Effective(cap)))));
        if (dialog.ShowDialog() != true) return;
        var pages = dialog.Pages;
        SaveTempAndReload(true, true, path =>
        {
            PdfEngineIntegration.RemovePages(path, pages);
            session.MoveMarkup(item => pages.Contains(item.PageIndex) ? null : (item.PageIndex - pages.Count(page => page < item.PageIndex), default));
        });
    }

    /// <summary>Turns the current page a quarter (<paramref name="turn"/> degrees, clockwise when
    /// positive), one undo step; its marks turn with it (<see cref="AnnotationRotate.Remap"/>).</summary>
    private void RotatePage(int turn)
    {
        if (_viewer.Active is not { } session) return;
        int page = session.Page;
        SaveTempAndReload(true, true, path => PdfEngineIntegration.TurnPage(path, page, turn),
            turns => turns[page] = TextTurn.Normalize(turn), selectedPageAfterReload: page);
    }

    /// <summary>Pages of an open tab (all of them, or a range) or whole files, put in at the place the dialog names.</summary>
    private void InsertPages()
    {
        if (_viewer.Active is not { } target) return;
        var tabs = _viewer.Sessions;
        var dialog = new InsertPagesDialog(this, [.. tabs.Select(tab => new InsertPagesSource(tab.Title, tab.OriginalFile, tab.Pages.Count))], target.Pages.Count);
        if (dialog.ShowDialog() != true) return;
        var sources = new List<(Func<string> File, IReadOnlyList<int>? Pages)>();
        if (dialog.FromDisk)
        {
            var picker = new FileDialog(FileDialogMode.Open) { Title = Loc("Str_InsertPages_Title"), Filter = Loc("Str_Filter_Pdf") + "|*.pdf", Multiselect = true };
            if (picker.ShowDialog(this) != true) return;
            sources.AddRange(picker.FileNames.Select(file => ((Func<string>)(() => file), (IReadOnlyList<int>?)null)));
        }
        else
        {
            var tab = tabs[dialog.SourceIndex];
            if (!MayExport(tab)) return;
            // The tab is copied when the edit runs, where a failure is reported as the edit's.
            sources.Add((() => PlainCopy(tab), dialog.AllPages ? null : [.. Enumerable.Range(dialog.FirstPage - 1, dialog.LastPage - dialog.FirstPage + 1)]));
        }
        SaveTempAndReload(true, true, path =>
        {
            var editor = new PdfIncrementalPageEditor(PdfDocument.Open(File.ReadAllBytes(path)));
            int at = dialog.InsertAt;
            foreach (var (file, chosen) in sources)
            {
                var source = PdfEngineIntegration.OpenForReading(File.ReadAllBytes(file()));
                var pages = chosen ?? [.. Enumerable.Range(0, PdfPageInformation.Read(source).Count)];
                editor.InsertImportedPages(at, source, pages);
                at += pages.Count;
            }
            AtomicFileOutput.Write(path, editor.Build());
            target.MoveMarkup(item => (item.PageIndex < dialog.InsertAt ? item.PageIndex : item.PageIndex + at - dialog.InsertAt, default));
        }, selectedPageAfterReload: dialog.InsertAt);
    }

    /// <summary>
    /// A range or list of pages goes to one file the user names; every page, or every N pages, to
    /// files named after the base name in a folder the user picks. The pages keep their turn.
    /// </summary>
    private void SplitPages()
    {
        if (_viewer.Active is not { } session || !MayExport(session)) return;
        string stem = Path.GetFileNameWithoutExtension(session.Title), page = (session.Page + 1).ToString(CultureInfo.CurrentCulture);
        int[] selected = [.. SelectedPages().Select(index => index + 1)];
        var dialog = new SplitDialog(this, Loc("Str_Split_Title"), session.Pages.Count, selected, string.Join(", ", selected), stem);
        if (dialog.ShowDialog() != true) return;
        string folder;
        IReadOnlyList<PageSplitPart> parts;
        if (dialog.Choice is SplitChoice.Range or SplitChoice.List)
        {
            if (PickOutput("Str_Split_Title", "PDF|*.pdf", Path.Combine(Path.GetDirectoryName(session.OriginalFile)!, stem + "-" + page + ".pdf")) is not { } file) return;
            (folder, parts) = (Path.GetDirectoryName(file)!, [new PageSplitPart(Path.GetFileName(file), dialog.Pages)]);
        }
        else
        {
            var picker = new FileDialog(FileDialogMode.Folder) { Title = Loc("Str_Split_Title"), AcceptHighlightedFolder = true };
            if (picker.ShowDialog(this) != true) return;
            folder = picker.FileName;
            parts = PageSplit.Plan(dialog.Choice == SplitChoice.EveryPage ? PageSplitMode.EveryPage : PageSplitMode.EveryN,
                session.Pages.Count, dialog.PagesPerFile, dialog.BaseName);
            if (PageSplit.Existing(folder, parts) is [var first, ..] && KillerDialog.Show(this, string.Format(Loc("Str_Overwrite_Confirm"), first),
                    Program.AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning, defaultResult: MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
        }
        if (PageSplit.WouldReplace(folder, parts, session.OriginalFile))
        {
            KillerDialog.Show(this, Loc("Str_Split_ReplacesSource"), Program.AppName, icon: MessageBoxImage.Warning);
            return;
        }
        var rotations = session.Pages.Select((info, index) => (info.Rotation, index)).ToDictionary(pair => pair.index, pair => pair.Rotation);
        AttemptCommand(() =>
        {
            int written = PageSplit.Write(MarkedCopy(session), folder, parts, rotations, overwrite: true);
            // One file extracted opens; many are only counted.
            if (written == 1) Open(Path.Combine(folder, parts[0].FileName));
            else KillerDialog.Show(this, string.Format(Loc("Str_Split_Written"), written, folder), Program.AppName, icon: MessageBoxImage.Information);
        });
    }

    private void MergeFiles()
    {
        var dialog = new MergeFilesDialog(this, offerPages: true);
        if (dialog.ShowDialog() == true) ApplyMerge(dialog);
    }

    partial void ApplyMerge(MergeFilesDialog dialog)
    {
        if (dialog.Paths.Count == 0) return;
        string merged = App.MakeTempFile("merge");
        try
        {
            // The files' pages are appended one file after another, then arranged as the dialog's page view left them.
            var editor = new PdfIncrementalPageEditor(PdfDocument.Open(new PdfDocumentBuilder().Build()));
            var counts = new List<(string Path, int Count)>();
            foreach (string path in dialog.Paths)
            {
                var source = PdfEngineIntegration.OpenForReading(File.ReadAllBytes(path));
                int count = PdfPageInformation.Read(source).Count;
                editor.InsertImportedPages(counts.Sum(file => file.Count), source, [.. Enumerable.Range(0, count)]);
                counts.Add((path, count));
            }
            AtomicFileOutput.Write(merged, editor.Build());
            if (dialog.PageOrder is { } order && MergePageArrangement.Plan(order, counts) is { } plan) MergePageArrangement.Apply(merged, plan);
            var session = new DocumentSession(Path.ChangeExtension(dialog.Paths[0], null) + "-merged.pdf", OpenedProtection.Capture(merged, null),
                PdfAccess.Unrestricted, untitled: true) { Dirty = true };
            session.Load(merged);
            _viewer.Add(session);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            KillerDialog.Show(this, failure.Message, Program.AppName, icon: MessageBoxImage.Warning);
        }
    }

    /// <summary>A smaller copy in a file the user names, sealed again under the document's encryption.</summary>
    private void ReduceSize()
    {
        if (_viewer.Active is not { } session) return;
        var dialog = new ReduceSizeDialog(this);
        dialog.ShowDialog();
        if (!dialog.Confirmed || PickOutput("Str_Reduce_Title", "PDF|*.pdf", session.OriginalFile) is not { } file) return;
        AttemptCommand(() =>
        {
            var result = ProtectedDocumentFiles.ReduceSize(MarkedCopy(session), file, App.MakeTempFile("reduce"),
                new PdfImageDownsampleOptions(dialog.Downsample, dialog.Dpi, dialog.Quality), CancellationToken.None, session.Protection);
            KillerDialog.Show(this, string.Format(Loc("Str_Reduce_Done"), ByteSizeText.Format(result.Before), ByteSizeText.Format(result.After))
                + (result.Repaired > 0 ? "\n\n" + Loc("Str_Save_ReferenceRepairs") : ""), Program.AppName, icon: MessageBoxImage.Information);
        });
    }

    private void DivideSpreads()
    {
        if (_viewer.Active is not { } session) return;
        int[] selected = SelectedPages();
        var dialog = new SpreadDivideDialog(this, PagePreview(session, session.Page), selected.Length, session.Pages.Count);
        dialog.ShowDialog();
        if (!dialog.Confirmed) return;
        IReadOnlyCollection<int>? pages = dialog.Scope switch
        {
            SpreadDivideDialog.DivideScope.AllPages => null,
            SpreadDivideDialog.DivideScope.SelectedPages => selected,
            _ => [session.Page],
        };
        bool Divided(int page) => pages is null || pages.Contains(page);
        SaveTempAndReload(true, true, path =>
        {
            AtomicFileOutput.Write(path, PdfSpreadDivision.Divide(File.ReadAllBytes(path), dialog.Direction, dialog.Position, pages));
            // A divided page's mark goes to the part its middle lies in, moved as that part's corner is.
            session.MoveMarkup(item =>
            {
                int at = item.PageIndex + Enumerable.Range(0, item.PageIndex).Count(Divided);
                var size = session.Canvas(item.PageIndex);
                var line = dialog.Direction == PdfSpreadDivisionDirection.LeftRight ? new Vector(size.Width * dialog.Position, 0) : new Vector(0, size.Height * dialog.Position);
                var box = PdfViewer.Bounds(item);
                bool second = Divided(item.PageIndex) && (Vector)(box.TopLeft + (Vector)box.Size / 2) * line > line.LengthSquared;
                return second ? (at + 1, -line) : (at, default);
            });
        });
    }

    /// <summary>
    /// Turns an area of the current page into a picture of it at the chosen resolution: what the
    /// area showed is rendered, the content under it is cut out as a redaction cuts it, and the
    /// picture is laid where it was. An area the engine could clear only by rasterising the whole
    /// page keeps its content under the picture.
    /// </summary>
    private void RasterizeRegion()
    {
        if (_viewer.Active is not { } session) return;
        int index = session.Page;
        var info = session.Pages[index];
        var preview = PagePreview(session, index);
        bool turned = info.Rotation is 90 or 270;
        // The preview shows the page as it is shown: its sides swap when it is turned on its side.
        double shownWidth = turned ? info.Height : info.Width, shownHeight = turned ? info.Width : info.Height;
        double toPoints = shownWidth / preview.PixelWidth;
        var dialog = new RasterizeRegionDialog(this, preview, region => string.Format(CultureInfo.CurrentCulture, Loc("Str_Raster_Area"),
            Math.Round(region.Width * toPoints), Math.Round(region.Height * toPoints), index + 1));
        dialog.ShowDialog();
        if (!dialog.Confirmed || dialog.Region is not { IsEmpty: false } area) return;
        SaveTempAndReload(true, true, path =>
        {
            int box = (int)Math.Ceiling(Math.Max(shownWidth, shownHeight) * dialog.Dpi / 72);
            PdfRenderedPage shot;
            using (var render = PdfPageRenderSession.OpenEngineFirst(path, box, box))
            {
                var (width, height) = render.FittedDimensions(index, box, box);
                double kx = width / (double)preview.PixelWidth, ky = height / (double)preview.PixelHeight;
                shot = render.RenderFittedRegion(index, box, box, (int)(area.X * kx), (int)(area.Y * ky),
                    (int)Math.Ceiling(area.Width * kx), (int)Math.Ceiling(area.Height * ky));
            }
            var rgb = new byte[shot.Width * shot.Height * 3];
            for (int from = 0, to = 0; to < rgb.Length; from += 4, to += 3)
                (rgb[to], rgb[to + 1], rgb[to + 2]) = (shot.Pixels[from + 2], shot.Pixels[from + 1], shot.Pixels[from]);
            var (left, bottom, right, top) = RedactionGeometry.CanvasToPage(area, info.Width, info.Height, preview.PixelWidth, preview.PixelHeight, info.Rotation);
            PdfRedactionRegion[] regions = [new(index, new PdfContentBounds(left, bottom, right, top))];
            if (PdfEngineIntegration.AnalyzeRedaction(PdfEngineIntegration.OpenForReading(File.ReadAllBytes(path)), regions).RasterPages.Count == 0)
                PdfEngineIntegration.ApplyRedaction(path, regions, [], _ => false);
            // The overlay draws in the page as shown, from its lower-left corner.
            var picture = new PdfContentStreamBuilder().DrawImage(PdfImage.FromRgb(shot.Width, shot.Height, rgb, CompressionLevel.Optimal),
                area.X * toPoints, shownHeight - area.Bottom * toPoints, area.Width * toPoints, area.Height * toPoints);
            AtomicFileOutput.Write(path, PdfEditablePageOverlayEditor.AppendMany(PdfDocument.Open(File.ReadAllBytes(path)),
                [new(index, info.Width, info.Height, picture, [], Loc("Str_Raster_Title"), info.Rotation)]));
        });
    }

    /// <summary>The document's text as Word, Excel, CSV, JSON or plain text, through the macro step that exports it.</summary>
    private void ExportDocument()
    {
        if (_viewer.Active is not { } session || !MayExport(session)) return;
        var dialog = new ExportDocumentDialog(this);
        dialog.ShowDialog();
        if (!dialog.Confirmed) return;
        var step = new PdfMacroStep(PdfMacroOperation.ExportStructuredData, new Dictionary<string, string>
        {
            ["format"] = dialog.Format.ToString(), ["mode"] = dialog.OfficeMode.ToString(), ["range"] = dialog.Range,
        });
        string planned = PdfMacroExportFiles.Plan(new PdfMacro(session.Title, [step]), [session.OriginalFile])[1];
        string extension = PdfStructuredExportMacro.Extension(dialog.Format);
        if (PickOutput("Str_ExportDoc_Suffix", extension[1..].ToUpperInvariant() + "|*" + extension, planned) is not { } file) return;
        AttemptCommand(() => AtomicFileOutput.Write(file, PdfStructuredExportMacro.Execute(step, File.ReadAllBytes(PlainCopy(session)),
            new Dictionary<string, string>(), CancellationToken.None).Export!.Data.ToArray()));
    }

    /// <summary>A table found on the current page, as the user corrected it, to XLSX or CSV.</summary>
    private void ExportTable()
    {
        if (_viewer.Active is not { } session || !MayExport(session)) return;
        var dialog = new TableExportDialog(this, session.Parsed, session.Page, PagePreview(session, session.Page), session.Pages[session.Page].Rotation, 1);
        dialog.ShowDialog();
        if (dialog.Result is not { } table) return;
        string extension = dialog.Format == PdfTableExportFormat.Csv ? ".csv" : ".xlsx";
        if (PickOutput("Str_TableExport_Title", extension[1..].ToUpperInvariant() + "|*" + extension,
                Path.ChangeExtension(session.OriginalFile, extension)) is { } file)
            AttemptCommand(() => AtomicFileOutput.Write(file, PdfTableExport.Write(table, dialog.Format)));
    }

    /// <summary>The document as saving would write it (under its own encryption), alone in a ZIP.</summary>
    private void ExportZip()
    {
        if (_viewer.Active is not { } session
            || PickOutput("Str_Cmd_ExportZip", "ZIP|*.zip", Path.ChangeExtension(session.OriginalFile, ".zip")) is not { } file) return;
        AttemptCommand(() =>
        {
            // The archive names its member after the file it reads, so the copy takes the document's name.
            string finished = Path.Combine(Directory.CreateDirectory(App.MakeImportDirectory()).FullName, session.Title);
            string source = session.WithMarkup();
            if (PdfRestrictions.HasEncryption(source)) File.Copy(source, finished);
            else ProtectedDocumentFiles.Publish(source, finished, session.Protection);
            PdfZipExport.Write(finished, file);
        });
    }

    /// <summary>What a dropped folder or ZIP holds, shown before any of it opens: such a drop can
    /// bring in files the user did not look at.</summary>
    private bool ReviewImport(IReadOnlyList<DropImportFile> files)
        => new ImportReviewDialog(this, Loc("Str_Exchange_Import"), string.Join(Environment.NewLine, files.Select(file => file.Name)), null)
            .ShowDialog() == true;

    /// <summary>The sidebar's picture of a page, once it has been rendered.</summary>
    private PageThumbnailVm? Thumbnail(int page)
        => _pages.Items[page] is StackPanel { Children: [Border { Child: Image { Source: { } picture } }, ..] } ? new PageThumbnailVm { Thumbnail = picture } : null;

    /// <summary>The page as shown, fitted into <paramref name="box"/> pixels, for the dialogs that
    /// pick an area of it.</summary>
    private static BitmapSource PagePreview(DocumentSession session, int page, int box = 1000)
    {
        using var render = PdfPageRenderSession.OpenEngineFirst(session.Path, box, box, session.Protection);
        return PdfViewer.Frozen(render.RenderFittedPage(page, box, box));
    }

    /// <summary>A plain copy of what the tab shows, for work that reads it as a file of its own.</summary>
    private static string PlainCopy(DocumentSession session)
    {
        string copy = App.MakeTempFile("copy");
        session.Document.SavePlainThrowawayCopy(copy);
        return copy;
    }

    /// <summary>A plain copy of what the tab shows with its marks and typed values written in, as a save writes them.</summary>
    private static string MarkedCopy(DocumentSession session) => session.HasMarkup ? session.WithMarkup() : PlainCopy(session);

    /// <summary>Whether the document's permissions let its content go to another file; the user is told when not.</summary>
    private bool MayExport(DocumentSession session)
    {
        if (session.Access.Allows(PdfOutput.Data)) return true;
        UnlockOwnerRestrictions(session, "Str_Export_Refused", UnlockPurpose.Output);
        return false;
    }

    /// <summary>A file to write, named by the user; an existing one only when they agree to replace it.</summary>
    private string? PickOutput(string titleKey, string filter, string fileName)
    {
        var picker = new FileDialog(FileDialogMode.Save) { Title = Loc(titleKey), Filter = filter, FileName = fileName, RequireFilterExtension = true };
        return picker.ShowDialog(this) == true && OutputOverwrite.Confirm(this, picker.FileName, out _) ? picker.FileName : null;
    }
}
