using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPDF.Services.Signing;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Signing;
using DocumentSession = KillerPDF.Controls.PdfViewer.DocumentSession;

namespace KillerPDF.Shell;

/// <summary>
/// The security commands: protecting a copy, redaction (marks found, their look, applying them for
/// good and stripping what the finish dialog names), the signatures pane and its report, the
/// trusted-certificate catalog, and the comments.
/// </summary>
internal sealed partial class MainWindow
{
    private readonly ListBox _signatures = new();
    private readonly DockPanel _signaturesPane = new() { Visibility = Visibility.Collapsed };

    /// <summary>The look of the marks made next (RedactionPropertiesDialog).</summary>
    private Color _redactionFill = Colors.Black;
    private string? _redactionOverlay;

    /// <summary>The dialog writes the protected copy itself; it reads a plain copy of what the tab
    /// shows, marks in, so a document opened with its password is protected as it shows.</summary>
    private void Protect()
    {
        if (_viewer.Active is not { } session) return;
        // Protecting again replaces the document's own protection: only for those who may remove it.
        if (!session.Access.MayRemoveProtection)
        {
            UnlockOwnerRestrictions(session, "Str_Edit_ReadOnly", UnlockPurpose.Edit);
            return;
        }
        if (ReadFrontDocument(MarkedCopy) is { } plain) new ProtectDocumentDialog(this, plain, session.OriginalFile).ShowDialog();
    }

    /// <summary>
    /// Tells that the document's permissions refuse what was asked (<paramref name="refusalKey"/>)
    /// and offers to unlock it: its owner password is asked for until it opens the file as its owner
    /// (<see cref="PdfRestrictions"/>), and the tab shows the document again with full access, for
    /// the command to be given again. What the document holds stays as it is.
    /// </summary>
    private void UnlockOwnerRestrictions(DocumentSession session, string refusalKey, UnlockPurpose purpose)
    {
        if (KillerDialog.Show(this, Loc(refusalKey) + "\n\n" + Loc(purpose == UnlockPurpose.Edit ? "Str_Password_UnlockEdit" : "Str_Password_UnlockOutput"),
                Program.AppName, MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
        for (bool wrong = false; AskPassword(session.Title, wrong, owner: true) is { } password; wrong = true)
        {
            var access = PdfRestrictions.Read(session.OriginalFile, password);
            switch (access.Role == PdfAccessRole.Owner ? UnlockOutcome.Unlocked
                : access.Refusal is null or PdfRestrictions.WrongPasswordMessage ? UnlockOutcome.WrongPassword : UnlockOutcome.Failed)
            {
                case UnlockOutcome.WrongPassword:
                    continue;
                case UnlockOutcome.Unlocked:
                    // The file shown opens again, no longer read-only.
                    AttemptCommand(() =>
                    {
                        session.Access = access;
                        session.Load(session.Path);
                    });
                    _viewer.Refresh();
                    return;
                default:
                    KillerDialog.Show(this, access.Refusal!, Program.AppName, icon: MessageBoxImage.Warning);
                    return;
            }
        }
    }

    /// <summary>The redaction marks of the document: its /Redact annotations, read through the façade.</summary>
    private static List<RedactionMark> RedactionMarks(DocumentSession session) =>
        [.. PdfEngineIntegration.ReadRedactionMarks(session.Parsed).Select(mark => new RedactionMark(mark.PageIndex,
            mark.Left, mark.Bottom, mark.Right, mark.Top, mark.OverlayText, mark.FillColor is { } fill
                ? Color.FromRgb((byte)Math.Round(fill.Red * 255), (byte)Math.Round(fill.Green * 255), (byte)Math.Round(fill.Blue * 255))
                : null, mark.AnnotationFlags))];

    /// <summary>Makes <paramref name="marks"/> the front document's redaction marks, as a change with undo.</summary>
    private void WriteRedactionMarks(IReadOnlyList<RedactionMark> marks) =>
        SaveTempAndReload(true, true, path => RedactionPageEdit.Apply(path, new RedactionMarkSnapshot(marks, null, null), _ => { }));

    /// <summary>Finds text to redact; the matches checked become marks in the look chosen last.</summary>
    private void FindRedactions()
    {
        if (_viewer.Active is not { } session) return;
        var dialog = new RedactionFindDialog(this, () => SearchService.LoadPagesForReview(session.Bytes, session.Protection)!, () => session.Parsed);
        if (dialog.ShowDialog() != true) return;
        // A match over several words is marked word by word, as its areas are.
        WriteRedactionMarks([.. RedactionMarks(session), .. dialog.Checked.SelectMany(match =>
            (match.Areas.Count > 0 ? match.Areas : [match.Bounds]).Select(area => new RedactionMark(match.PageIndex,
                area.Left, area.Bottom, area.Right, area.Top, match.OverlayText ?? _redactionOverlay, _redactionFill, PrintFlag)))]);
    }

    /// <summary>Annotation flag 4 (Print): a mark prints, as it shows.</summary>
    private const long PrintFlag = 4;

    /// <summary>The look of the marks made next, and of those there already when the dialog says so.</summary>
    private void RedactionProperties()
    {
        var marks = _viewer.Active is { } session ? RedactionMarks(session) : [];
        var dialog = new RedactionPropertiesDialog(this, _redactionFill, _redactionOverlay, marks.Count);
        if (dialog.ShowDialog() != true) return;
        (_redactionFill, _redactionOverlay) = (dialog.Fill, dialog.OverlayText);
        if (dialog.ApplyToExisting)
            WriteRedactionMarks([.. marks.Select(mark => mark with { Fill = dialog.Fill, OverlayText = dialog.OverlayText })]);
    }

    /// <summary>
    /// Applies the marks for good (<see cref="MacroRedactionPass"/>, which asks before a page must
    /// become a picture), strips what the finish dialog names, and, when it says so, saves the
    /// result as a copy beside the original, which the tab then stands for.
    /// </summary>
    private void FinishRedaction()
    {
        if (_viewer.Active is not { } session) return;
        var regions = RedactionMarks(session).Select(mark =>
            new PdfRedactionRegion(mark.PageIndex, new PdfContentBounds(mark.Left, mark.Bottom, mark.Right, mark.Top))).ToList();
        if (regions.Count == 0)
        {
            KillerDialog.Show(this, Loc("Str_Redact_NoMarks"), Loc("Str_RedactFinish_Title"), icon: MessageBoxImage.Information);
            return;
        }
        string copy = Path.Combine(Path.GetDirectoryName(session.OriginalFile) ?? "", Path.GetFileNameWithoutExtension(session.OriginalFile) + "-redacted.pdf");
        var finish = new RedactionFinishDialog(this, Path.GetFileName(copy));
        if (finish.ShowDialog() != true) return;
        bool AskRaster(IReadOnlyList<int> pages) => KillerDialog.Show(this, string.Format(Loc("Str_Redact_RasterPages"),
            SearchService.SkippedPagesText(pages)), Loc("Str_RedactFinish_Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        // A page the user would not have turned into a picture calls the change off: the document stays as it was.
        SaveTempAndReload(true, true, path =>
        {
            MacroRedactionPass.Run(File.ReadAllBytes(path), [], regions, path, (pages, approved, _) =>
            {
                if (!AskRaster(pages)) return false;
                approved.AddRange(pages);
                return true;
            }, AskRaster, CancellationToken.None);
            PdfEngineIntegration.ApplySanitize(path, finish.Choices);
            // The tab's markup is saved as comments, so it goes with them.
            if (finish.Choices.RemoveComments) session.MoveMarkup(_ => null);
        }, onPublished: finish.SaveCopy ? () => SaveCopy(session, copy) : null);
    }

    private void SaveCopy(DocumentSession session, string copy)
    {
        if (!OutputOverwrite.Confirm(this, copy, out _) || !SaveTo(session, copy)) return;
        (session.OriginalFile, session.Untitled) = (copy, false);
        Remember(copy);
        _viewer.Refresh();
    }

    /// <summary>The front document's signatures, checked against the catalog's certificates; the
    /// reason when they cannot be read.</summary>
    private (PdfSignatureInspectionReport? Report, string? Failure) InspectSignatures(DocumentSession session)
    {
        try
        {
            return (new CertificateCatalog().Inspect(session.Parsed), null);
        }
        catch (Exception failure) when (failure is InvalidOperationException or InvalidDataException or NotSupportedException or CryptographicException)
        {
            return (null, failure.Message);
        }
    }

    /// <summary>The signatures pane of the sidebar: each signature field with what its check found,
    /// and the way to the full report and to the trusted certificates.</summary>
    private DockPanel SignaturesPane()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 6, 6) };
        foreach (var (key, run) in new (string, Action)[] { ("Str_DocumentTools_Signatures", ShowSignatureReport), ("Str_CertCatalog_Title", ShowCertificates) })
        {
            var button = Labelled(key);
            button.Margin = new Thickness(0, 0, 6, 0);
            button.Click += (_, _) => run();
            actions.Children.Add(button);
        }
        DockPanel.SetDock(actions, Dock.Bottom);
        _signaturesPane.Children.Add(actions);
        _signaturesPane.Children.Add(_signatures);
        return _signaturesPane;
    }

    private void FillSignatures()
    {
        _signatures.Items.Clear();
        if (_viewer.Active is not { } session) return;
        var (report, failure) = InspectSignatures(session);
        if (report is null || report.Entries.Count == 0)
        {
            _signatures.Items.Add(new ListBoxItem { Content = failure ?? string.Format(Loc("Str_Rep_Sig_Count"), 0), IsEnabled = false });
            return;
        }
        foreach (var entry in report.Entries)
            _signatures.Items.Add(new ListBoxItem
            {
                Content = new TextBlock
                {
                    Text = entry.Signature.FieldName + "\n" + string.Join(" ", SignatureStatus.Keys(entry).Select(Loc)),
                    TextWrapping = TextWrapping.Wrap,
                },
                ToolTip = entry.Signature.SignerName,
            });
    }

    private void ShowSignatures() => ShowPanel(SidebarPanel.Signatures);

    private void ShowSignatureReport()
    {
        if (_viewer.Active is not { } session) return;
        var (report, failure) = InspectSignatures(session);
        if (report is null) KillerDialog.Show(this, failure!, Program.AppName, icon: MessageBoxImage.Warning);
        else ShowRunReport(Loc("Str_DocumentTools_Signatures"), LocalizedReports.Signatures(report, Loc));
    }

    /// <summary>The trusted-certificate catalog; a change to it changes the signatures' verdicts.</summary>
    private void ShowCertificates()
    {
        var dialog = new CertificateCatalogDialog(this);
        dialog.ShowDialog();
        if (dialog.Changed && _signaturesPane.Visibility == Visibility.Visible) FillSignatures();
    }

    /// <summary>
    /// The comments and their replies; what the dialog saved is written into the document. They are
    /// read from a plain copy, as the change's working copy will be, so the edits find them there.
    /// </summary>
    private void ShowComments()
    {
        if (_viewer.Active is not { } session || ReadFrontDocument(PlainCopy) is not { } plain) return;
        // Comments on a page whose annotations cannot all be read are listed as far as they can be.
        var threads = PdfCommentThread.Group(PdfCommentReader.Read(PdfEngineIntegration.OpenForReading(File.ReadAllBytes(plain)), true, new List<int>()));
        var dialog = new CommentsDialog(this, threads, session.Page, Environment.UserName, _viewer.GoToPage);
        dialog.ShowDialog();
        if (dialog.Saved && dialog.Edits is { Count: > 0 } edits)
            SaveTempAndReload(true, true, path => PdfEngineIntegration.ApplyCommentEdits(path, edits));
    }
}
