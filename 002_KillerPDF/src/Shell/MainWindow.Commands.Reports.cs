using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPdf.Engine.Diagnostics;
using KillerPdf.Engine.Documents;
using DocumentSession = KillerPDF.Controls.PdfViewer.DocumentSession;

namespace KillerPDF.Shell;

/// <summary>
/// The document tools that inspect the front document: the reports <see cref="LocalizedReports"/>
/// formats, the accessibility review with its repairs, the separations preview, the structural
/// comparison with another file, and colour management (the working CMYK profile).
/// </summary>
internal sealed partial class MainWindow
{
    private void ShowPrintProduction() =>
        ShowDocumentReport("Str_DocumentTools_PrintProduction", document => LocalizedReports.PrintProduction(PdfPrintProductionReport.Read(document)));

    private void ShowLayers() =>
        ShowDocumentReport("Str_DocumentTools_Layers", document => LocalizedReports.Layers(PdfOptionalContentInfo.Read(document)));

    private void ShowPortfolio() =>
        ShowDocumentReport("Str_DocumentTools_Portfolio", document => LocalizedReports.Portfolio(PdfCollectionInfo.Read(document)));

    private void ShowNavigationAudit() =>
        ShowDocumentReport("Str_DocumentTools_NavigationAudit", document => LocalizedReports.NavigationAudit(PdfNavigationAudit.Audit(document)));

    /// <summary>Preflight against the profile the user picks.</summary>
    private void RunPreflight()
    {
        if (_viewer.Active is null) return;
        PdfPreflightProfile[] profiles = [PdfPreflightProfile.General, PdfPreflightProfile.Attachments, PdfPreflightProfile.PrintProduction];
        string[] labels = ["Str_Rep_Pre_Profile_General", "Str_Rep_Pre_Profile_Attachments", "Str_Rep_Pre_Profile_PrintProduction"];
        var choice = new DocumentListDialog(this, Loc("Str_DocumentTools_PreflightProfile"), labels.Select(Loc));
        if (choice.ShowDialog() != true) return;
        var profile = profiles[choice.SelectedIndex];
        ShowDocumentReport("Str_DocumentTools_Preflight", document => LocalizedReports.Preflight(PdfPreflightReport.Run(document, profile)));
    }

    /// <summary>Compares the front document (before) with a file the user picks (after).</summary>
    private void CompareStructure()
    {
        if (_viewer.Active is null) return;
        var picker = new FileDialog(FileDialogMode.Open) { Title = Loc("Str_DocumentTools_StructuralComparison"), Filter = "PDF|*.pdf" };
        if (picker.ShowDialog(this) != true) return;
        ShowDocumentReport("Str_DocumentTools_StructuralComparison", document => LocalizedReports.StructuralComparison(
            PdfStructuralComparison.Compare(document, PdfEngineIntegration.OpenForReading(File.ReadAllBytes(picker.FileName)))));
    }

    /// <summary>The ink plates the front document prints with, one at a time, and their report.</summary>
    private void ShowSeparations() =>
        ReadFrontDocument(session =>
        {
            var preview = PdfSeparationPreview.Read(session.Parsed);
            return new SeparationPreviewDialog(this, session.Path, session.Protection, session.Pages.Count, session.Page,
                [.. preview.Plates.Select(plate => new SeparationPreviewDialog.Plate(plate.Name, plate.PageIndexes))],
                () => ShowRunReport(Loc("Str_DocumentTools_Separations"), LocalizedReports.SeparationPreview(preview)));
        })?.ShowDialog();

    /// <summary>
    /// The accessibility review. Each repair it accepts goes through <see cref="SaveTempAndReload"/>
    /// as one undo step, and its undo is the window's; the review goes on with the bytes the tab
    /// then shows. A tool it asks for runs once it closed.
    /// </summary>
    private void ReviewAccessibility()
    {
        if (_viewer.Active is not { } session) return;
        long revision = session.Revision;
        var dialog = new AccessibilityReviewDialog(this, session.Bytes, 1, session.Access.MayModify,
            repaired =>
            {
                SaveTempAndReload(true, true, path => File.WriteAllBytes(path, repaired));
                return Taken();
            },
            () =>
            {
                StepHistory(true);
                return Taken();
            },
            () => _viewer.Active == session && session.Revision == revision, protection: session.Protection);
        dialog.ShowDialog();
        if (dialog.RequestedTool is { } tool) Run(tool);

        // The bytes the tab shows after a change, or null when the change did not take.
        byte[]? Taken()
        {
            if (session.Revision == revision) return null;
            revision = session.Revision;
            return session.Bytes;
        }
    }

    /// <summary>Colour management: import ICC profiles into the app's library, and choose the working
    /// CMYK profile rendering and printing open CMYK with.</summary>
    private void ManageColour()
    {
        var dialog = new DocumentCommandDialog(this, Loc("Str_CM_Title"),
            ("Str_CM_ImportProfile", Loc("Str_CM_ImportProfile"), ImportColourProfile),
            ("Str_CM_WorkingCmyk", Loc("Str_CM_WorkingCmyk"), ChooseWorkingCmyk));
        if (dialog.ShowDialog() == true) dialog.Command?.Invoke();
    }

    private void ImportColourProfile()
    {
        var picker = new FileDialog(FileDialogMode.Open) { Title = Loc("Str_CM_ImportProfile"), Filter = "ICC|*.icc;*.icm" };
        if (picker.ShowDialog(this) != true) return;
        AttemptCommand(() => new ProofProfileLibrary().Import(Path.GetFileNameWithoutExtension(picker.FileName), File.ReadAllBytes(picker.FileName)));
    }

    private void ChooseWorkingCmyk()
    {
        var library = new ProofProfileLibrary();
        var profiles = library.GetCmykProfiles().ToList();
        string? current = library.GetWorkingCmykProfileSha256();
        var dialog = new DocumentListDialog(this, Loc("Str_CM_WorkingCmyk"), [Loc("Str_CM_NoWorkingCmyk"), .. profiles.Select(profile => profile.Name)])
        {
            SelectedIndex = 1 + profiles.FindIndex(profile => profile.ContentSha256 == current),
        };
        if (dialog.ShowDialog() != true) return;
        AttemptCommand(() =>
        {
            library.SetWorkingCmykProfile(dialog.SelectedIndex == 0 ? null : profiles[dialog.SelectedIndex - 1].ContentSha256);
            WorkingCmykProfiles.Invalidate();
            _viewer.Rerender();
        });
    }

    /// <summary>Reads a report off the front document and shows its text.</summary>
    private void ShowDocumentReport(string titleKey, Func<PdfDocument, string> format)
    {
        if (ReadFrontDocument(session => format(session.Parsed)) is { } text) ShowRunReport(Loc(titleKey), text);
    }

    /// <summary>What <paramref name="read"/> makes of the front document; null when there is none
    /// or it cannot be read, which the user is told.</summary>
    private T? ReadFrontDocument<T>(Func<DocumentSession, T> read) where T : class
    {
        T? value = null;
        if (_viewer.Active is { } session) AttemptCommand(() => value = read(session));
        return value;
    }
}
