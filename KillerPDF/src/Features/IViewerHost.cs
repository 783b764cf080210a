/*
 * Defines what composed viewer features need from the shell, on top of IShellServices. This covers
 * dirty marking, sidebar and search state, menus, overlays, tool panels, placement, OCR, tab and
 * pane moves, and the forwarding of viewer events. Most members take the PdfViewer they act on, so
 * a feature names its viewer rather than relying on a current one. Save-and-reload runs through
 * one SaveTempAndReload call with optional callbacks, an optional page to select and an optional
 * undo entry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using KillerPDF.Controls;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Features;

/// <summary>
/// What composed features need from the shell.
/// </summary>
internal interface IViewerHost : IShellServices
{
    // --- state & services the composed units read and mutate ---
    void MarkDirty(PdfViewer viewer, bool dirty = true);
    /// <summary>
    /// Members that take a PdfViewer apply to that viewer only.
    /// </summary>
    void ReconcileHistoryDirty(PdfViewer viewer);
    void SetTool(EditTool tool);
    /// <summary>
    /// This is read-only, so features can query which sidebar tab is showing but must go through
    /// the shell's own members to change it.
    /// </summary>
    bool SidebarShowingOutlines { get; }
    void PopulateRecentFilesList(PdfViewer viewer);
    void SwitchSidebarToPagesTab();
    /// <summary>
    /// The two flags let one call cover both whether a document is open and whether this is the
    /// startup state.
    /// </summary>
    void SyncSidebarToDocState(bool hasDoc, bool startup);
    void OpenFile(string path);
    void SaveAsWithName(string fileName);
    /// <summary>
    /// Both methods return a bool to the caller rather than throwing for the outcome.
    /// </summary>
    bool SaveActiveDocument();
    bool UnlockOwnerRestrictions();
    void UpdateFooterFade();
    void UpdateTabStripFade();
    /// <summary>
    /// These getters hand out the shell's own controls, so a feature that changes them changes what
    /// the shell shows.
    /// </summary>
    Border SearchBar { get; }
    SearchController Search { get; }
    TextBlock FileNameLabel { get; }
    TreeView OutlineTree { get; }
    Button SidebarOutlinesTab { get; }
    TextBlock StatusText { get; }
    FrameworkElement ShortcutsOverlay { get; }
    CheckBox LinkConfirmCheck { get; }

    // --- menu & card menus ---
    ContextMenu MakeThemedMenu();
    /// <summary>
    /// The tiles come as a read-only list and are laid out in the given number of columns.
    /// </summary>
    void FillCardMenu(ContextMenu menu, int columns, IReadOnlyList<ViewerCardTile> tiles);

    void ShowObjectCard(PdfViewer viewer, ViewerObjectCard card, UIElement target);

    // --- search bar ---
    void CloseSearchBar();

    // --- signature popup ---
    void HideSignaturePopup();

    // --- app shell: save/reload pipeline & navigation recording ---
    void SaveTempAndReload(bool keepAnnotations, bool preserveZoom,
        Action<string>? finalizeSavedFile = null, Action<Dictionary<int, int>>? remapRotations = null,
        int? selectedPageAfterReload = null, UndoEntry? documentUndo = null, bool preserveRenderedPages = false, Action? onPublished = null);
    void RecordNavJump();
    /// <summary>
    /// The return type is nullable, so a caller must handle an annotation that has no partner.
    /// </summary>
    PageAnnotation? PairPartner(PageAnnotation annotation);

    // --- overlays ---
    void RenderStamps(PdfViewer viewer, int page);
    void OpenStampTool(PdfViewer viewer);
    /// <summary>
    /// The hit test is per page, with the point given in that page's coordinates.
    /// </summary>
    bool StampHitTest(PdfViewer viewer, int page, Point position);
    /// <summary>
    /// Search highlights are drawn onto the canvas the caller passes in for that page.
    /// </summary>
    void ApplySearchHighlights(int page, Canvas canvas);
    void HighlightSearchResultsOnCurrentPage();

    // --- tool settings panels & styling ---
    void ShowTextSettings();
    void HideTextSettings();
    void StyleEditBox(TextBox textBox);
    void ApplyTextStyleToSelection();
    void ShowDrawSettings(EditTool tool);
    void HideDrawSettings();
    /// <summary>
    /// Returns a new element that wraps the given content.
    /// </summary>
    FrameworkElement BuildBarHost(FrameworkElement content);

    // --- placement & images & signatures ---
    void PlaceImageFromDialog(Point position, int pageIndex);
    void PlaceSignature(Point position, int pageIndex);
    void ShowSignaturePopup();
    /// <summary>
    /// The field is addressed by its object number and page, and the last four values give its
    /// rectangle.
    /// </summary>
    void FillSignField(bool initials, int objectNumber, int pageIndex, double x, double y, double width, double height);

    // --- shapes ---
    void ShapeToolMouseDown(int pageIndex, Point position, MouseButtonEventArgs e);
    void CommitShapeDrag(int pageIndex);
    void UpdateShapePolyRubber(MouseEventArgs e);

    // --- OCR selection & the shortcuts overlay ---
    void OcrRegion(int pageIndex, Rect canvasBounds);
    void ShowShortcutsOverlayExclusive();
    SolidColorBrush SwatchDimBorder { get; }

    // --- helpers the units call ---
    PageAnnotation CloneAnnotation(PageAnnotation annotation);
    /// <summary>
    /// The two flags can be combined, giving underline, strike-through, both or neither.
    /// </summary>
    TextDecorationCollection BuildDecorations(bool underline, bool strike);
    void FadeOverlayOut(UIElement element);
    void FadeOutAndRemoveBar(Border bar);
    string WordsToText(IEnumerable<PdfExtractedWord> words);
    MenuItem MakeMenuItem(string header, RoutedEventHandler click, string gesture, string glyph);
    string GestureFor(string cap);
    /// <summary>
    /// Both flags are read-only shell state that features query while handling input.
    /// </summary>
    bool FullScreen { get; }
    bool SpaceHeld { get; }

    void PopulateContextMenu(PdfViewer viewer, Point point, int pageIndex);

    void RefreshPageList(PdfViewer viewer);

    void LoadOutlines(PdfViewer viewer);

    Cursor CursorForTool(EditTool tool);

    // --- viewer events ---
    void ViewerPageChanged(PdfViewer viewer, int pageIndex);
    void ViewerNavigationChanged(PdfViewer viewer);
    void EnsureSidebarPageVisible(PdfViewer viewer, int pageIndex);
    void ScrollSidebar(PdfViewer viewer, double delta);
    void ClearSidebarPages(PdfViewer viewer);
    void ViewerZoomChanged(PdfViewer viewer, double zoomLevel);

    // --- page jump & zoom display ---
    string PageJumpText { get; set; }

    /// <summary>
    /// These setters are write-only, while PageJumpText can be both read and set.
    /// </summary>
    bool PageJumpEnabled { set; }
    bool CloseFileEnabled { set; }

    string PageTotalText { set; }

    void SelectAllPageJumpText();

    /// <summary>
    /// The fit tag and the display text are passed together so the zoom control can show both in
    /// one call.
    /// </summary>
    void SyncZoomDisplay(string fitTag, string displayText);

    string SelectedZoomTag { get; }

    void CollapseZoomTextSelection();

    // --- viewer surface events ---
    void ViewerScrolled(PdfViewer viewer, double horizontalRatio, double verticalRatio);
    void ViewerFocused();
    /// <summary>
    /// These take the raw sender and event arguments so the shell can forward routed events
    /// unchanged.
    /// </summary>
    void ViewerSizeChanged(PdfViewer viewer, object sender, SizeChangedEventArgs e);
    void ViewerDrop(PdfViewer viewer, object sender, DragEventArgs e);
    void ViewerDragOver(PdfViewer viewer, object sender, DragEventArgs e);
    void ViewerDropZoneClick(object sender, MouseButtonEventArgs e);
    void ClearRecentFiles(object sender, MouseButtonEventArgs e);
    void ViewerBackgroundRightClick(object sender, MouseButtonEventArgs e);
    void ViewerTabStripMouseDown(object sender, MouseButtonEventArgs e);

    // --- tabs, panes & windows ---
    void NewDocumentTab(PdfViewer viewer);
    /// <summary>
    /// True places the tab strip at the bottom and false at the top.
    /// </summary>
    void SetTabPlacement(bool bottom);
    bool IsViewerFocused(PdfViewer viewer);
    bool IsSplitView { get; }
    bool IsViewportLayoutReady { get; }
    void FocusViewer(PdfViewer viewer);
    bool OtherViewerHasFile(PdfViewer viewer, string originalFile);
    /// <summary>
    /// The return type is not nullable.
    /// </summary>
    PdfViewer TabDropTarget(PdfViewer source, MouseEventArgs e);
    void UpdateTabDragFeedback(PdfViewer source, PdfViewer.DocumentSession session, MouseEventArgs e, PdfViewer target);
    void HideTabDragFeedback();
    void MoveTabToPane(PdfViewer source, PdfViewer target, PdfViewer.DocumentSession session, MouseEventArgs e);
    bool IsOutsideWindow(MouseEventArgs e);
    void TearOutTab(PdfViewer source, PdfViewer.DocumentSession session);
    /// <summary>
    /// Each entry pairs a string with its window.
    /// </summary>
    IReadOnlyList<(string, Window)> OtherDocumentWindows();
    void MoveTabToWindow(PdfViewer source, PdfViewer.DocumentSession session, Window target);
    /// <summary>
    /// Returns a bool, unlike MoveTabToWindow, which takes an explicit target.
    /// </summary>
    bool TryMoveTabToWindowUnderCursor(PdfViewer source, PdfViewer.DocumentSession session);
    /// <summary>
    /// Runs the given action in the context of the given viewer.
    /// </summary>
    void RunWithViewerContext(PdfViewer viewer, Action work);
}
