using System.Security.Cryptography;
using System.Windows;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPdf.Engine.ColorManagement;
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

    /// <summary>Shows the front document (before) beside a file the user picks (after), in a window
    /// of their own (<see cref="ComparisonView"/>) with their structural comparison.</summary>
    private void CompareStructure()
    {
        if (_viewer.Active is not { } front) return;
        var picker = new FileDialog(FileDialogMode.Open) { Title = Loc("Str_DocumentTools_StructuralComparison"), Filter = "PDF|*.pdf" };
        if (picker.ShowDialog(this) != true || OpenSession(Path.GetFullPath(picker.FileName)) is not { } after) return;
        // The front tab keeps its own page and zoom: the pane shows what it shows in a session of its own.
        var before = new DocumentSession(front.OriginalFile, front.Protection, front.Access);
        bool shown = false;
        AttemptCommand(() =>
        {
            before.Load(front.Path);
            var window = new Window { Title = $"{Program.AppName} - {Loc("Str_DocumentTools_StructuralComparison")}", Width = 1200, Height = 800 };
            DialogFrame.Configure(window, this, resizable: true, modeless: true);
            window.Content = DialogFrame.Frame(window, this, window.Title, window.Close, new ComparisonView(before, after));
            window.Closed += (_, _) => Release();
            window.Show();
            shown = true;
        });
        if (!shown) Release();

        void Release()
        {
            before.Close();
            after.Close();
        }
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

    /// <summary>Colour management: import ICC profiles into the app's library, choose the working
    /// CMYK profile rendering and printing open CMYK with, and soft-proof the front document through a
    /// printer profile (kept as a proof preset) or a preset saved before.</summary>
    private void ManageColour()
    {
        var dialog = new DocumentCommandDialog(this, Loc("Str_CM_Title"),
            ("Str_CM_ImportProfile", Loc("Str_CM_ImportProfile"), ImportColourProfile),
            ("Str_CM_WorkingCmyk", Loc("Str_CM_WorkingCmyk"), ChooseWorkingCmyk),
            ("Str_CM_PrinterProfile", Loc("Str_CM_PrinterProfile"), ChoosePrinterProfile),
            ("Str_CM_ProofPreset", Loc("Str_CM_ProofPreset"), ChooseProofPreset),
            ("Str_CM_ProofToggle", Loc("Str_CM_ProofToggle"), ToggleProof),
            ("Str_CM_RestorePresets", Loc("Str_CM_RestorePresets"), () => AttemptCommand(() => new ProofPresetLibrary().RestorePrevious())));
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

    /// <summary>A printer profile of the library to proof with: it is kept as a proof preset under its
    /// name and the front document is proofed with it.</summary>
    private void ChoosePrinterProfile()
    {
        var library = new ProofProfileLibrary();
        var profiles = library.GetCmykProfiles().Concat(library.GetRgbPrinterProfiles()).ToList();
        var dialog = new DocumentListDialog(this, Loc("Str_CM_PrinterProfile"), profiles.Select(profile => profile.Name));
        if (dialog.ShowDialog() != true) return;
        var profile = profiles[dialog.SelectedIndex];
        AttemptCommand(() =>
        {
            var settings = new PdfDocumentProofSettings(true, library.LoadProfile(profile.ContentSha256), null, false);
            new ProofPresetLibrary().Save(PdfProofPreset.Capture(profile.Name, settings), replaceExisting: true);
            ApplyProof(settings);
        });
    }

    private void ChooseProofPreset() => AttemptCommand(() =>
    {
        var presets = new ProofPresetLibrary().GetPresets();
        var dialog = new DocumentListDialog(this, Loc("Str_CM_ProofPreset"), presets.Select(preset => preset.Name));
        if (dialog.ShowDialog() == true) ApplyProof(new ProofProfileLibrary().Resolve(presets[dialog.SelectedIndex]).Settings);
    });

    /// <summary>Turns the front document's proof on or off; without a preset it proofs with no
    /// printer profile, which the viewer reports as unavailable.</summary>
    private void ToggleProof()
    {
        if (_viewer.Active is not { } session) return;
        var proof = session.Proof ?? new PdfDocumentProofSettings(false, null, null, false);
        AttemptCommand(() => ApplyProof(proof with { Enabled = !proof.Enabled }));
    }

    /// <summary>Proofs the front document with <paramref name="settings"/>, keeps them for its content
    /// (<see cref="DocumentProofStore"/>) and renders it again.</summary>
    private void ApplyProof(PdfDocumentProofSettings? settings)
    {
        if (_viewer.Active is not { } session || settings is null) return;
        new DocumentProofStore().Save(session.OriginalFile, ProofIdentity(session), settings);
        (session.Proof, session.ProofNotice, session.ProofCue) = (settings, null, null);
        _viewer.Rerender();
    }

    /// <summary>Puts back the proof the document's content was last shown with; one kept for its
    /// earlier content is offered, and kept for this content when taken. A store that cannot be
    /// read leaves the proof off: the document opens all the same.</summary>
    private void RestoreProof(DocumentSession session)
    {
        try
        {
            var (store, profiles, identity) = (new DocumentProofStore(), new ProofProfileLibrary(), ProofIdentity(session));
            var restored = store.Restore(session.OriginalFile, identity, profiles);
            if (restored.PreviousForReview is [.., var previous] && profiles.Resolve(previous.Preset).Settings is { Enabled: true } kept
                && KillerDialog.Show(this, string.Format(Loc("Str_CM_PreviousProof"), session.Title), Program.AppName,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                store.Save(session.OriginalFile, identity, kept);
                restored = store.Restore(session.OriginalFile, identity, profiles);
            }
            (session.Proof, session.ProofCue) = (restored.Settings, restored.ProfileNoticeKey);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or FormatException or NotSupportedException)
        {
        }
    }

    /// <summary>The content a document's proof is kept for: the bytes its tab shows.</summary>
    private static string ProofIdentity(DocumentSession session) => Convert.ToHexString(SHA256.HashData(session.Bytes));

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
