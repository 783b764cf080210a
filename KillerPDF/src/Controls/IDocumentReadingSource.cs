using System.Collections.Generic;
using System.Windows;
using KillerPDF.Services;

namespace KillerPDF.Controls;

/// <summary>Source of page text, geometry and selection for the read-only
/// reading workspace, so the workspace stays independent of how the document
/// is rendered.</summary>
internal interface IDocumentReadingSource
{
    int PageCount { get; }
    int CurrentPage { get; }

    /// <summary>Opaque version token; changes when the document changes so the
    /// reading UI rebuilds instead of trusting stale indexes/caches.</summary>
    object Version { get; }

    PageReadingText PageText(int page);

    /// <summary>Per page geometry for the character range; empty when unmapped.</summary>
    IReadOnlyList<Rect> ScreenRects(int page, int startCaret, int endCaret);

    /// <summary>Which page/caret lies under a control-relative point, or null.</summary>
    (int Page, int Caret)? CaretFromScreenPoint(Point point);

    /// <summary>Caret intervals currently visible, per page.</summary>
    IReadOnlyList<(int Page, int StartCaret, int EndCaret)> VisibleCaretRanges();

    /// <summary>
    /// Start and end may lie on different pages, so one selection can span pages; Selection reports
    /// the same four values, or null.
    /// </summary>
    void Select(int startPage, int startCaret, int endPage, int endCaret);
    (int StartPage, int StartCaret, int EndPage, int EndCaret)? Selection { get; }

    /// <summary>
    /// This is also ScrollToCaret's fallback when that method is not overridden, in which case
    /// alignToTop is ignored.
    /// </summary>
    void ScrollToPage(int page);

    /// <summary>Scrolls to a caret; by default falls back to scrolling to its page.</summary>
    void ScrollToCaret(int page, int caret, bool? alignToTop = null) => ScrollToPage(page);

    /// <summary>
    /// Both events carry no arguments, so listeners re-read PageText, Selection or Version
    /// themselves.
    /// </summary>
    event System.Action TextChanged;
    event System.Action SelectionChanged;
}
