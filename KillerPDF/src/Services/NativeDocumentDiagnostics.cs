using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Formats.Djvu;
using KillerPdf.Engine.Formats.Epub;

namespace KillerPDF.Services;

/// <summary>
/// What a native document could not keep, spelled out instead of silently
/// dropped.
/// </summary>
internal static class NativeDocumentDiagnostics
{
    /// <summary>
    /// The DjVu codes that raise a notice, each a way a page can lose content.
    /// </summary>
    internal static IReadOnlyList<string> RaisingDjvuCodes { get; } = new[]
    {
        "IncludedComponentUnsupported",
        "PageVersionUnsupported",
        "TextEncodingInvalid",
        "UnrecognizedChunkSkipped",
    };

    /// <summary>
    /// Only the four listed codes raise a notice; any other DjVu code, including one spelled with
    /// different case, passes silently.
    /// </summary>
    internal static bool RaisesNotice(DjvuDiagnostic notice)
        => RaisingDjvuCodes.Contains(notice.Code);

    /// <summary>
    /// The resource key is built from the raw code, so a code with no matching resource reaches the
    /// screen as whatever the locale lookup returns for an unknown key.
    /// </summary>
    internal static string DjvuReasonKey(string code) => "Str_Djvu_Reason_" + code;

    /// <summary>
    /// Any format other than DjVu gets the EPUB wording, so a new format would fall into the EPUB
    /// strings.
    /// </summary>
    internal static NativeNoticeWording WordingFor(PdfDocumentFormat format)
        => format == PdfDocumentFormat.Djvu
            ? new NativeNoticeWording(
                "Str_Djvu_Diagnostics_Notice",
                "Str_Djvu_Diagnostics_Title",
                "Str_Djvu_Diagnostics_Intro",
                "Str_Djvu_Diagnostics_None")
            : new NativeNoticeWording(
                "Str_Epub_Diagnostics_Notice",
                "Str_Epub_Diagnostics_Title",
                "Str_Epub_Diagnostics_Intro",
                "Str_Epub_Diagnostics_None");

    private static IReadOnlyList<NativeDiagnosticRow> BuildDjvu(
        NativeWorkingDocument document,
        Func<string, string> loc)
    {
        // One row per page, the notices without a page under a row of their
        // own: each reason once on screen, every message in the report.
        return document.DjvuNotices
            .GroupBy(notice => notice.PageIndex)
            .Select(group =>
            {
                // Page indexes are zero-based in the notices and shown one-based, so page index 0
                // reads as page 1; a null index heads the document-wide row.
                string heading = group.Key is { } index
                    ? string.Format(loc("Str_Djvu_Diagnostics_Page"), index + 1)
                    : loc("Str_Djvu_Diagnostics_Document");
                // Distinct collapses repeated reasons on screen, while the report keeps one line
                // per notice, with its message, even for duplicates.
                string[] reasons = group
                    .Select(notice => loc(DjvuReasonKey(notice.Code)))
                    .Distinct()
                    .ToArray();

                return new NativeDiagnosticRow(heading, reasons)
                {
                    ReportLines = group
                        .Select(notice => loc(DjvuReasonKey(notice.Code)) + " (" + notice.Message + ")")
                        .ToArray(),
                };
            })
            .ToArray();
    }

    /// <summary>
    /// An undefined enum value, such as one cast from an unknown number, falls back to the
    /// XmlNotLocalized key so the lookup always names a key that exists.
    /// </summary>
    internal static string ReasonKey(EpubOmissionReason reason)
        => "Str_Epub_Reason_" + (Enum.IsDefined(reason) ? reason : EpubOmissionReason.XmlNotLocalized);

    /// <summary>The export text of a row list, headings flush and detail indented.</summary>
    internal static string Report(IReadOnlyList<NativeDiagnosticRow> rows)
    {
        System.Text.StringBuilder text = new();

        foreach (NativeDiagnosticRow row in rows)
        {
            text.AppendLine(row.Heading);
            foreach (string line in row.ReportLines)
                text.Append("  ").AppendLine(line);
        }

        return text.ToString();
    }

    /// <summary>
    /// What the viewer shows while a document has not been paginated in
    /// full: the pages counted so far against the total. Null once
    /// pagination has finished.
    /// </summary>
    internal static string? CountingNote(
        NativeWorkingDocument document,
        Func<string, string> loc)
    {
        // Both checks run before the pagination test, so a null argument throws even when no note
        // would be shown.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(loc);

        if (!document.IsPaginating)
            return null;

        (int paginated, int total) = document.PaginationProgress;
        return string.Format(
            loc("Str_Epub_Diagnostics_Counting"),
            paginated, total);
    }

    /// <summary>
    /// The dialog's rows, one per chapter with findings, in reading order.
    /// </summary>
    internal static IReadOnlyList<NativeDiagnosticRow> Build(
        NativeWorkingDocument document,
        Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(loc);

        // DjVu rows come back in the order GroupBy meets the pages, not sorted by page.
        if (document.Format == PdfDocumentFormat.Djvu)
            return BuildDjvu(document, loc);

        // Findings are grouped by the chapter they concern, each chapter
        // keeping the lines for the screen and those for the report.
        SortedDictionary<int, (List<string> screen, List<string> report)> lines = [];
        // Refusals are added first, then omissions, then ignored declarations, so within one
        // chapter the lines keep that order.
        foreach (EpubChapterDiagnostic diagnostic in document.ChapterDiagnostics)
        {
            // A spine document the renderer refused: one line naming it, one
            // for the reason.
            (List<string> screen, List<string> report) = Line(diagnostic.SpineIndex);
            // The line names the chapter's Href; ItemHref, when present, is appended to the reason
            // instead.
            string what = string.Format(loc("Str_Epub_Diagnostics_ChapterRefused"), diagnostic.Href);
            string reason = string.Format(
                loc("Str_Epub_Diagnostics_Reason"),
                loc(ReasonKey(diagnostic.Reason)));
            if (!string.IsNullOrEmpty(diagnostic.ItemHref))
                reason += " (" + diagnostic.ItemHref + ")";

            screen.Add(what);
            report.Add(what);
            screen.Add(reason);
            report.Add(reason + " (" + diagnostic.Message + ")");
        }

        foreach (EpubChapterDiagnostic diagnostic in document.ContentDiagnostics)
        {
            // Content left out of a chapter: the omission is named only when
            // the engine identified the item.
            (List<string> screen, List<string> report) = Line(diagnostic.SpineIndex);
            if (!string.IsNullOrEmpty(diagnostic.ItemHref))
            {
                // The heading is only added when ItemHref is set, yet the text formats the chapter
                // Href; the item itself shows in the reason's parentheses.
                string item = string.Format(loc("Str_Epub_Diagnostics_ItemOmitted"), diagnostic.Href);
                screen.Add(item);
                report.Add(item);
            }

            string reason = string.Format(
                loc("Str_Epub_Diagnostics_Reason"),
                loc(ReasonKey(diagnostic.Reason)));
            if (!string.IsNullOrEmpty(diagnostic.ItemHref))
                reason += " (" + diagnostic.ItemHref + ")";

            screen.Add(reason);
            report.Add(reason + " (" + diagnostic.Message + ")");
        }

        foreach (EpubIgnoredDeclarations ignored in document.IgnoredDeclarations)
        {
            // A zero or negative count adds nothing and creates no chapter row of its own.
            if (ignored.Count <= 0)
                continue;

            string text = string.Format(loc("Str_Epub_Diagnostics_Ignored"), ignored.Count);
            (List<string> screen, List<string> report) = Line(ignored.SpineIndex);
            screen.Add(text);
            report.Add(text);
        }

        // Chapters follow the reading order; those outside it go last, by
        // spine index.
        Dictionary<int, int> order = document.ReadingOrder.Select((spine, position) => (spine, position))
            .ToDictionary(pair => pair.spine, pair => pair.position);

        // Example: reading order [4, 2] gives spine 4 position 0 and spine 2 position 1; a finding
        // on spine 7 sorts last, and two outside chapters fall back to spine order.
        return lines
            .OrderBy(pair => order.TryGetValue(pair.Key, out int at) ? at : int.MaxValue)
            .ThenBy(pair => pair.Key)
            .Select(pair => new NativeDiagnosticRow(
                string.Format(loc("Str_Epub_Diagnostics_Chapter"), pair.Key + 1),
                pair.Value.screen.AsReadOnly())
            {
                ReportLines = pair.Value.report.AsReadOnly(),
            })
            .ToArray();

        (List<string> screen, List<string> report) Line(int spineIndex)
        {
            // Rows are created on first use, so only chapters with at least one line ever reach
            // the result.
            if (!lines.TryGetValue(spineIndex, out (List<string> screen, List<string> report) line))
            {
                line = (new List<string>(), new List<string>());
                lines.Add(spineIndex, line);
            }

            return line;
        }
    }
}
