using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>The macro term-redaction pass. It finds the term hits, analyses the content stream,
/// lets the user decide on pages that need rasterising, and then applies the redaction to a
/// working copy of the document.</summary>
internal static class MacroRedactionPass
{
    /// <summary>Redacts the marked regions plus every hit of the terms in a working copy of the
    /// source. Pages the user skips drop out before ApplyRedaction, so nothing on them is erased.
    /// Returns null when nothing is left to redact.</summary>
    /// <param name="decide">Presents the raster roster; lists the approved pages, returns false to cancel.</param>
    /// <param name="approveMore">Handed to ApplyRedaction, which asks it about further pages that
    /// need rasterising.</param>
    internal static Outcome? Run(
        ReadOnlyMemory<byte> source, IReadOnlyCollection<string> terms,
        IEnumerable<PdfRedactionRegion> marked, string workingPath,
        RasterDecision decide, Func<IReadOnlyList<int>, bool> approveMore,
        CancellationToken token)
    {
        // The working copy is written first because the term search reads the file at this path,
        // and ApplyRedaction later rewrites this same file in place while the source bytes stay as
        // they were.
        File.WriteAllBytes(workingPath, source.ToArray());

        var regions = marked.ToList();
        token.ThrowIfCancellationRequested();
        foreach (var (pageIndex, pageAreas) in SearchService.FindRedactionTermAreas(workingPath, terms))
        {
            foreach (var (x, y, width, height) in pageAreas)
            {
                regions.Add(new PdfRedactionRegion(pageIndex, new PdfContentBounds(x, y, width, height)));
            }
        }
        if (regions.Count == 0)
        {
            return null;
        }

        // The analysis reads the original source bytes, not the working file, so the raster plan
        // reflects the unredacted document.
        var plan = PdfEngineIntegration.AnalyzeRedaction(PdfEngineIntegration.OpenForReading(source), regions);
        // Pages whose raster escalation the user sanctioned.
        var forceRasterPages = new List<int>();
        // Pages the user chose to leave untouched; their regions are dropped before the apply.
        var skippedPages = new HashSet<int>();
        // The user is asked only when some page needs rasterising; otherwise both lists stay empty
        // and no page is forced or skipped.
        if (plan.RasterPages.Count > 0 &&
            !decide(plan.RasterPages, forceRasterPages, skippedPages))
        {
            // Declining at the raster roster ends the whole pass exactly like a cancelled token.
            throw new OperationCanceledException(token);
        }
        regions.RemoveAll(region => skippedPages.Contains(region.PageIndex));
        if (regions.Count == 0)
        {
            // Every region fell on a skipped page: the source is left as it is.
            return null;
        }

        token.ThrowIfCancellationRequested();
        PdfEngineIntegration.ApplyRedaction(workingPath, regions, forceRasterPages, approveMore);
        // Counts are taken after skipped pages were removed; Pages counts distinct page indices,
        // so several areas on one page count once.
        return new Outcome(File.ReadAllBytes(workingPath), regions.Count,
            regions.Select(region => region.PageIndex).Distinct().Count(), forceRasterPages.Count);
    }

    /// <summary>What a pass did, minus anything the caller owns (page counts, save policy).</summary>
    internal sealed record Outcome(byte[] Bytes, int Areas, int Pages, int Rasterized);

    /// <summary>Presents the raster roster to the user (a modal gate the window owns).
    /// <paramref name="approved"/> receives the sanctioned pages; the return value says whether
    /// the user may proceed at all.</summary>
    internal delegate bool RasterDecision(
        IReadOnlyList<int> rasterPages, List<int> approved, HashSet<int> skipped);
}
