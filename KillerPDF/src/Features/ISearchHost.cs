namespace KillerPDF.Features;

/// <summary>What the in-document search needs of the host window — the native (pdfium) and
/// OCR-text search engines plus the scroll → highlight → repaint pipeline live in a
/// MainWindow partial, and this stays the entry point MainWindow hands them to.
/// It extends IShellServices and restates that interface's CurrentPageIndex.</summary>
internal interface ISearchHost : IShellServices
{
    /// <summary>The live document path, for the one-shot OCR-cache disk probe.</summary>
    string? CurrentFile { get; }
    /// <summary>The live search revision — SearchSnapshot's source applies it to the
    /// service before reporting the state, so the two cannot disagree;
    /// <see cref="CaptureSearchSnapshot"/> adds the identity (ADR 0041).</summary>
    long SearchRevision { get; }
    /// <summary>
    /// Gives the run its revision identity, built on SearchRevision and NativeSearchRevisionId, for
    /// comparing against later state.
    /// </summary>
    KillerPDF.Services.CurrentSearchSnapshot CaptureSearchSnapshot();
    /// <summary>
    /// Restated from IShellServices so search callers see the page index next to GoToPage.
    /// </summary>
    new int CurrentPageIndex { get; }
    /// <summary>
    /// Takes a zero-based index, the same basis as CurrentPageIndex.
    /// </summary>
    void GoToPage(int pageIdx);
    /// <summary>
    /// The plain result line, and the fallback SetResultNote uses when a host has no styled line.
    /// </summary>
    void SetResultText(string text);
    /// <summary>The result line with its count suffix styled apart, the tooltip kept
    /// whole: on a narrow window the fixed-width suffix is all that survives of a long
    /// query, and a visible "1 / 2" can be mistaken for a real count.</summary>
    void SetResultCount(string text, string tooltip);
    /// <summary>
    /// Only clears the painted highlights, with no re-collect or repaint as RepaintHighlights does.
    /// </summary>
    void ClearHighlights();
    /// <summary>Clear + re-collect + repaint — for the pass's one end-point update after a
    /// (possibly sweep-foregrounded) run; per-page progress uses the cheap
    /// CollectHighlightsFor + Repaint pair instead.</summary>
    void RepaintHighlights();
    /// <summary>
    /// Takes a page-space rectangle given as left, bottom, right, top, so the vertical edges follow
    /// the page's upward axis.
    /// </summary>
    bool IsCovered(int pageIdx, double left, double bottom, double right, double top);

    /// <summary>The run's revision identity. Null for a host (Night Read, OCR-text,
    /// tests) that keeps no revision; <see cref="CaptureSearchSnapshot"/> falls back to
    /// the bare counter there, which those hosts already equate with work (ADR 0041).</summary>
    Guid? NativeSearchRevisionId => null;

    /// <summary>True when the page is within the visible viewport (the focal page counts as
    /// on someone's screen) — foreground-first ordering for the off-thread native search.
    /// Hosts without one default every page to foreground-style handling.</summary>
    bool IsPageOnScreen(int pageIdx) => true;

    /// <summary>Shows the Replace row when the loaded file is writable — the replace fields
    /// bind to the native search stream, which pdfium always produces (ADR 0031 V6).
    /// Hosts without a row (Night Read, tests) ignore it.</summary>
    void ShowReplaceAvailable(bool available) { }

    /// <summary>The result line with a muted note — for placeholders and notices the engine
    /// did NOT author (the "File not found: …" path embed) that must not read beside real
    /// match counts (ADR 0033 slice 2). Hosts without a styled line degrade to the plain
    /// text, exactly like SetResultCount's own fallback.</summary>
    void SetResultNote(string text, string? tooltip) => SetResultText(text);
}
