/*
 * Finds query matches in a document and turns them into page rectangles for highlighting or
 * redaction. Three paths feed the same SearchResult shape: a parsed-content path that searches PDF
 * pages and visible note overlays, a native path over a captured revision that reads plain text
 * first and page regions only for matched pages, and the current-snapshot path that chooses
 * between them. Every path records pages that failed to read instead of silently dropping them.
 * PageFailures throws when no page at all could be read. The redaction helpers build on the same
 * page loading and word and letter geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using KillerPdf.Engine;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services
{
    internal sealed partial class SearchService
    {
        /// <summary>
        /// Cap on highlight areas across one whole native search. The counter is passed by ref
        /// through Locate for every page, so the limit applies to the total, not to each page.
        /// </summary>
        private const int MaximumNativeHighlightAreas = 200_000;
        /// <summary>
        /// A page's diagnostics are compared to these strings exactly by LostContent. A match marks
        /// the page unreadable even though its other content was read.
        /// </summary>
        private static readonly string[] LostContentNotes = new[]
        {
            "Page content is missing because a stream could not be decoded.",
            "Page content was truncated because a stream could not be decoded.",
        };

        /// <summary>
        /// Merges three sources of matches: parsed page content, annotations, and the snapshot's
        /// own text sources. Page and annotation matches are dropped when the snapshot already
        /// covers them. Unreadable pages from all three are returned deduplicated and sorted
        /// ascending.
        /// </summary>
        internal static (IReadOnlyList<PdfRedactionMatch> Matches, IReadOnlyList<int> UnreadablePages) FindCurrentRedaction(
            CurrentSearchSnapshot snapshot, PdfRedactionSearchOptions options)
        {
            var pageContent = LoadPagesForReview(snapshot.Bytes, snapshot.Protection);
            var pages = pageContent.Pages;
            // A match with no areas is tested by its overall bounds instead. If any one of its
            // areas is covered, the whole match is dropped.
            var matches = PdfRedactionSearch.Find(pages, options)
                .Matches.Where(match => !(match.Areas.Count > 0 ? match.Areas : new[] { match.Bounds }).Any(
                    area => snapshot.IsCovered(match.PageIndex, area))).ToList();
            var annotations = PdfRedactionSearch.FindInAnnotations(
                PdfEngineIntegration.OpenForReading(snapshot.Bytes, snapshot.Protection), options);
            // An annotation whose Id equals a snapshot source's WidgetId is skipped, because the
            // loop below adds matches from that source's Content instead.
            matches.AddRange(annotations.Matches.Where(match =>
                !snapshot.Text.Any(source => source.WidgetId == match.Id) &&
                !snapshot.IsCovered(match.PageIndex, match.Bounds)));
            foreach (var source in snapshot.Text)
            {
                foreach (var span in PdfRedactionSearch.FindInText(source.Content, options))
                {
                    // The id is built from the widget id, or else the annotation id, plus the
                    // page, span position and length. Bounds fall back to the source's own box
                    // when it has no RedactionBounds. A source with a FieldName is reported as a
                    // form field.
                    matches.Add(new(
                        $"current:{source.WidgetId ?? source.AnnotationId.ToString()}:{source.Page}:{span.Position}:{span.Length}",
                        source.Page, span.Text,
                        source.RedactionBounds ?? new PdfContentBounds(source.Left, source.Bottom, source.Right, source.Top),
                        -1, 0, options.ReasonCode, options.OverlayText,
                        source.FieldName == null ? PdfRedactionTargetKind.Text : PdfRedactionTargetKind.FormField));
                }
            }
            // Example: content pages [3], annotation pages [1, 3] and snapshot pages [2] give [1,
            // 2, 3].
            var unreadablePages = pageContent.UnreadablePages.Concat(annotations.UnreadableAnnotationPages)
                .Concat(snapshot.UnreadablePages).Distinct().Order().ToArray();
            return (matches.AsReadOnly(), unreadablePages);
        }

        /// <summary>
        /// With a native revision, the native result is returned as is, without the snapshot's text
        /// sources or unreadable pages. Otherwise the byte search runs first, and then the
        /// snapshot's findable text sources add their own hits.
        /// </summary>
        internal static SearchResult Search(
            CurrentSearchSnapshot snapshot, string query, bool matchCase, bool wholeWord,
            CancellationToken cancellationToken)
        {
            var revision = snapshot.NativeRevision;
            if (revision != null) return SearchNative(revision, query, matchCase, wholeWord, cancellationToken);
            var result = Search(snapshot.Bytes, snapshot.Protection, query, matchCase, wholeWord, cancellationToken);
            // The Contains check keeps a page already reported by the byte search from being
            // listed twice.
            foreach (int page in snapshot.UnreadablePages)
                if (!result.UnreadablePages.Contains(page)) result.UnreadablePages.Add(page);
            foreach (var source in snapshot.Text.Where(source => source.Findable))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var span in TextReplacePlanner.FindSpans(source.Content, query, matchCase, wholeWord))
                {
                    // Each span's hit and rectangle use the whole source box, not a slice for the
                    // span's own characters.
                    result.Hits.Add(new SearchHit(
                        source.Page, source.Left, source.Bottom, source.Right, source.Top, span.Start, span.Length)
                    { Source = source });
                    // A page joins ResultPages only when its rectangle list is first created. A
                    // page that already has hits from the byte search is therefore not listed
                    // again.
                    if (!result.PageRects.TryGetValue(source.Page, out var rectangles))
                    {
                        result.PageRects[source.Page] = rectangles = new();
                        result.ResultPages.Add(source.Page);
                    }
                    rectangles.Add((source.Left, source.Bottom, source.Right, source.Top));
                    result.TotalHits++;
                }
            }
            return result;
        }

        // Native hits found without geometry are located here, reading their
        // page once for all of them.
        internal static IReadOnlyList<SearchHit> LocateNative(
            PdfCapturedReadRevision revision, int pageIndex, IReadOnlyList<SearchHit> hits,
            System.Threading.CancellationToken cancellationToken)
        {
            // Closing the captured revision counts as cancellation, so a search over a closed
            // document stops with OperationCanceledException.
            void CheckCancellation()
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (revision.IsClosed)
                    throw new OperationCanceledException("The captured native document was closed.");
            }
            CheckCancellation();
            // The lease is held until Locate returns, because the page's regions are read through
            // it.
            using var lease = revision.Rent(cancellationToken);
            var page = lease.ReadNativeTextPage(pageIndex);
            int highlightAreas = 0;
            // Locate requires spans sorted by start. The hits come back in that sorted order, not
            // in the order given, and keep only start and length from the input.
            return Locate(pageIndex, page,
                [.. hits.Select(hit => (hit.Start, hit.Length)).Order()],
                ref highlightAreas, CheckCancellation);
        }

        /// <summary>
        /// Locates every span with one forward sweep over the page's regions. Regions enter a
        /// candidate set when they start before a span's end, and leave it once they end at or
        /// before a later span's start. The first pass counts how many spans touch each region. The
        /// second pass builds rectangles from those counts. Spans must be sorted by start, or
        /// regions already passed over would be missed.
        /// </summary>
        private static List<SearchHit> Locate(
            int pageIndex, PdfReadTextPage page, IReadOnlyList<(int Start, int Length)> spans,
            ref int highlightAreas, Action checkCancellation)
        {
            var located = new List<SearchHit>(spans.Count);
            var regions = page.Regions.OrderBy(region => region.Start).ToArray();
            var overlapping = new SortedDictionary<int, PdfReadTextRegion>();
            // Region indices are keyed by end offset, so the region that ends first is evicted
            // first, whatever order the regions started in.
            var closing = new PriorityQueue<int, int>();
            var coverage = new int[regions.Length];
            // One list of touched regions per span, filled in span order. The second loop replays
            // spans in that same order to read them back.
            var hitRegions = new List<(int Region, PdfReadTextRegion Areas)>[spans.Count];
            int nextRegion = 0;
            int nextHit = 0;
            foreach (var span in spans)
            {
                checkCancellation();
                // Regions arrive ordered by start, so closing times are not: a region
                // that starts earlier can run longer, so earliness alone does not say
                // when it stops matching, and several regions may close together.
                while (closing.TryPeek(out var closed, out var end) && end <= span.Start)
                {
                    checkCancellation();
                    closing.Dequeue();
                    overlapping.Remove(closed);
                }
                // Regions are only ever admitted going forward. One that ends at or before this
                // span's start is skipped for good, which is sound because later spans start no
                // earlier.
                while (nextRegion < regions.Length && regions[nextRegion].Start < span.Start + span.Length)
                {
                    checkCancellation();
                    var region = regions[nextRegion];
                    int end = region.Start + region.Length;
                    if (end > span.Start)
                    {
                        overlapping.Add(nextRegion, region);
                        closing.Enqueue(nextRegion, end);
                    }
                    nextRegion++;
                }
                var areas = new List<(int Region, PdfReadTextRegion Areas)>();
                foreach (var (index, area) in overlapping)
                {
                    checkCancellation();
                    // The candidate set can still hold a region that misses this span. Example:
                    // span (0, 10) admits a region starting at 5, but the next span (2, 1) covers
                    // only offsets 2 to 3, so that region is skipped for it.
                    if (area.Start >= span.Start + span.Length || area.Start + area.Length <= span.Start) continue;
                    // The check comes before the increment, so the shared counter never passes the
                    // cap.
                    if (highlightAreas == MaximumNativeHighlightAreas)
                        throw new SearchLimitException("Native search exceeded the highlight area limit.");
                    areas.Add((index, area));
                    // This counts spans per region. A count of two or more makes the second pass
                    // split the region instead of using its full box.
                    coverage[index]++;
                    highlightAreas++;
                }
                hitRegions[nextHit++] = areas;
            }
            nextHit = 0;
            foreach (var span in spans)
            {
                var rectangles = new List<PdfContentBounds>();
                foreach (var (index, area) in hitRegions[nextHit++])
                {
                    // A region shared by several hits is split among them; one
                    // matched by a single hit keeps its whole box.
                    rectangles.Add(coverage[index] >= 2
                        ? ShareOfRegion(area, span.Start, span.Length, page.Text)
                        : area.Bounds);
                }
                // A span that touches no region gets a zero box and HasGeometry false. AddHits
                // then adds the hit without any rectangles.
                bool any = rectangles.Count > 0;
                double left = any ? rectangles.Min(area => area.Left) : 0;
                double bottom = any ? rectangles.Min(area => area.Bottom) : 0;
                double right = any ? rectangles.Max(area => area.Right) : 0;
                double top = any ? rectangles.Max(area => area.Top) : 0;
                // The source carries the whole page text, so callers can read around the span's
                // offsets.
                var source = new SearchTextSource(
                    pageIndex, left, bottom, right, top, page.Text, Guid.Empty, null, false);
                located.Add(new SearchHit(pageIndex, left, bottom, right, top, span.Start, span.Length)
                {
                    Source = source, HasGeometry = any, Areas = rectangles.AsReadOnly()
                });
            }
            return located;
        }

        // One slice of a region covered by a hit, in the region's own frame. Text
        // flows along the region's longer side, so the part between two offsets is
        // the same share of either axis; only the writing direction picks the
        // side it runs from.
        internal static PdfContentBounds ShareOfRegion(
            PdfReadTextRegion region, int start, int length, string pageText)
        {
            var whole = region.Bounds;
            // A region of zero or negative length cannot be divided, so the whole box is returned.
            if (region.Length <= 0) return whole;
            // Both offsets are clamped to the region and turned into fractions. Example: region
            // start 10, length 20, hit start 15, length 10 give from 0.25 and to min(25, 30) - 10
            // = 15 / 20 = 0.75. In a left-to-right box with Left 0 and Width 100, that yields Left
            // 25 and Right 75.
            double from = (double)(int.Max(start, region.Start) - region.Start) / region.Length;
            double to = (double)(int.Min(start + length, region.Start + region.Length) - region.Start) / region.Length;
            // A box more than twice as tall as it is wide is treated as vertical text running from
            // the top down.
            if (whole.Height > whole.Width * 2)
                return whole with { Top = whole.Top - whole.Height * from, Bottom = whole.Top - whole.Height * to };
            return StartsRightToLeft(pageText, region)
                ? whole with { Left = whole.Right - whole.Width * to, Right = whole.Right - whole.Width * from }
                : whole with { Left = whole.Left + whole.Width * from, Right = whole.Left + whole.Width * to };
        }

        /// <summary>
        /// Only the first letter in the region decides the direction. Digits, spaces and
        /// punctuation are passed over, and a region with no letters counts as left-to-right.
        /// </summary>
        private static bool StartsRightToLeft(string pageText, PdfReadTextRegion region)
        {
            // The range is clamped to the page text, so region offsets outside the string cannot
            // index past it.
            for (int i = int.Max(0, region.Start), end = int.Min(pageText.Length, region.Start + region.Length);
                 i < end; i++)
            {
                char c = pageText[i];
                if (char.IsLetter(c))
                    return c is >= '\u0590' and <= '\u08ff' or >= '\ufb1d' and <= '\ufb4f' or >= '\ufb50' and <= '\ufdff' or >= '\ufe70' and <= '\ufeff';
            }
            return false;
        }

        private static SearchResult SearchNative(
            PdfCapturedReadRevision revision, string query, bool matchCase, bool wholeWord,
            CancellationToken cancellationToken)
        {
            void CheckCancellation()
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (revision.IsClosed)
                    throw new OperationCanceledException("The captured native document was closed.");
            }
            // The result carries the revision id even when it is returned empty.
            var result = new SearchResult { NativeRevisionId = revision.Id };
            // A blank query returns before waiting for pagination or renting a lease.
            if (string.IsNullOrWhiteSpace(query)) return result;
            // Map pages start before any is readable; searching first would find
            // nothing in a document that merely has not been scanned yet.
            revision.WaitForPagination(cancellationToken);
            using var lease = revision.Rent(cancellationToken);
            var failures = new PageFailures();
            int highlightAreas = 0;
            // For XPS revisions the hits are built from plain text only and carry no geometry.
            // Pages are then never reread for regions.
            bool annotations = revision.Format == PdfDocumentFormat.Xps;
            var matchedPages = new List<int>();
            var matchesByPage = new Dictionary<int, List<(int Start, int Length)>>();
            var annotationText = new Dictionary<int, string>();
            int hitCount = 0;
            // First pass: plain text for every page. A page that fails here is recorded and never
            // searched again.
            for (int page = 0; page < revision.PageCount; page++)
            {
                CheckCancellation();
                string text;
                IReadOnlyList<TextReplacePlanner.MatchSpan> spans;
                try
                {
                    text = lease.ReadNativeText(page);
                }
                catch (Exception error) when (CanSkipPage(error))
                {
                    RecordUnreadablePage(page, error);
                    continue;
                }
                spans = TextReplacePlanner.FindSpans(text, query, matchCase, wholeWord);
                if (spans.Count == 0) continue;
                hitCount += spans.Count;
                // The total is checked after the page's hits are added, so the page that crosses
                // 100,000 matches throws before any hit is stored.
                if (hitCount > 100_000)
                    throw new SearchLimitException("Native search exceeded the match limit.");
                matchedPages.Add(page);
                matchesByPage[page] = spans.Select(span => (span.Start, span.Length)).ToList();
                // The page text is kept only for XPS pages, which need it for their hit sources.
                // The other branch rereads the page with its regions instead.
                if (annotations) annotationText[page] = text;
            }
            if (annotations)
            {
                // Pages were recorded in ascending order in the first pass, so this sort leaves
                // the list as it is.
                result.UnreadablePages.Sort();
                foreach (var pageIndex in matchedPages)
                {
                    CheckCancellation();
                    var source = new SearchTextSource(
                        pageIndex, 0, 0, 0, 0, annotationText[pageIndex], Guid.Empty, null, false);
                    AddHits(result, pageIndex, matchesByPage[pageIndex].Select(span =>
                        new SearchHit(pageIndex, 0, 0, 0, 0, span.Start, span.Length)
                        { Source = source, HasGeometry = false, Located = false }).ToList());
                }
            }
            else
            {
                var pages = new Dictionary<int, PdfReadTextPage>();
                // Matched pages are reread here with their regions. The loop runs backwards, so
                // pages that fail now are recorded out of order, and the sort below restores
                // ascending order.
                for (int i = matchedPages.Count - 1; i >= 0; i--)
                {
                    CheckCancellation();
                    int page = matchedPages[i];
                    try { pages[page] = lease.ReadNativeTextPage(page); }
                    catch (Exception error) when (CanSkipPage(error)) { RecordUnreadablePage(page, error); }
                }
                result.UnreadablePages.Sort();
                foreach (var page in matchedPages)
                {
                    CheckCancellation();
                    // A page whose region read failed is already listed as unreadable, so its
                    // plain-text matches are dropped.
                    if (!pages.TryGetValue(page, out var text)) continue;
                    AddHits(result, page, Locate(page, text, matchesByPage[page], ref highlightAreas, CheckCancellation));
                }
            }
            CheckCancellation();
            // A page can fail at most once, in one pass or the other, so the failure count never
            // exceeds the page count.
            failures.RequireAReadablePage(revision.PageCount);
            return result;

            // A local function, so every failure updates the result's pages and messages together
            // with the shared failure count.
            void RecordUnreadablePage(int pageIndex, Exception error)
            {
                result.UnreadablePages.Add(pageIndex);
                result.UnreadableMessages[pageIndex] = error.Message;
                failures.Refused(error);
            }
        }

        private static void AddHits(SearchResult result, int pageIndex, IReadOnlyList<SearchHit> hits)
        {
            // An empty list returns at once, so a page is listed in ResultPages only when it has
            // at least one hit.
            if (hits.Count == 0) return;
            result.ResultPages.Add(pageIndex);
            foreach (var hit in hits)
            {
                result.Hits.Add(hit);
                // Hits without geometry still count in Hits and TotalHits but add no rectangles.
                // Their page can be in ResultPages without a PageRects entry.
                if (hit.HasGeometry)
                {
                    if (!result.PageRects.TryGetValue(pageIndex, out var rectangles))
                        result.PageRects[pageIndex] = rectangles = new();
                    rectangles.AddRange(hit.Areas.Select(area => (area.Left, area.Bottom, area.Right, area.Top)));
                }
                result.TotalHits++;
            }
        }

        /// <summary>
        /// A blank query or path returns an empty result before the file is read. The whole file is
        /// read into memory and opened without protection.
        /// </summary>
        public static SearchResult Search(string filePath, string query, bool matchCase = false, bool wholeWord = false)
        {
            if (string.IsNullOrWhiteSpace(query) || string.IsNullOrWhiteSpace(filePath)) return new SearchResult();
            return Search(File.ReadAllBytes(filePath), null, query, matchCase, wholeWord, CancellationToken.None);
        }

        /// <summary>
        /// Searches each page's parsed content, then appends hits from visible note overlays. A
        /// page that throws is recorded and skipped. A page with lost content keeps its hits but is
        /// also flagged unreadable.
        /// </summary>
        internal static SearchResult Search(
            byte[] source, OpenedProtection? protection, string query, bool matchCase, bool wholeWord, CancellationToken cancellationToken)
        {
            var sr = new SearchResult();
            if (string.IsNullOrWhiteSpace(query)) return sr;
            using var doc = PdfContentDocument.Open(source, protection);
            var failures = new PageFailures();
            for (int i = 0; i < doc.NumberOfPages; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PdfPageContent page;
                List<(double left, double bottom, double right, double top)> hitRects;
                try
                {
                    // GetPage is one-based, while every result collection uses zero-based page
                    // indices.
                    page = doc.GetPage(i + 1);
                    var pageHits = FindHitsOnPage(page, i, query, matchCase, wholeWord);
                    sr.Hits.AddRange(pageHits);
                    hitRects = pageHits.Select(hit => (hit.left, hit.bottom, hit.right, hit.top)).ToList();
                }
                catch (Exception error) when (CanSkipPage(error))
                {
                    sr.UnreadablePages.Add(i);
                    sr.UnreadableMessages[i] = error.Message;
                    failures.Refused(error);
                    continue;
                }
                // This check runs after a successful read, so a page can have hits and still be
                // listed as unreadable.
                var lost = failures.LostContent(page);
                if (lost != null) { sr.UnreadablePages.Add(i); sr.UnreadableMessages[i] = lost; }
                if (hitRects.Count > 0)
                {
                    sr.PageRects[i] = hitRects;
                    sr.ResultPages.Add(i);
                    sr.TotalHits += hitRects.Count;
                }
            }
            // The all-pages-failed check runs before overlays are read, so a document with no
            // readable page throws even if its notes would match.
            failures.RequireAReadablePage(doc.NumberOfPages);
            AddOverlayHits(sr, source, protection, query, matchCase, wholeWord, cancellationToken);
            return sr;
        }

        /// <summary>
        /// Adds hits from visible text-note overlays. A note counts only when the comment reader
        /// resolved it at the same page and annotation index with the same object number. Each
        /// span's hit uses the note's whole box, moved into page-relative coordinates.
        /// </summary>
        internal static void AddOverlayHits(
            SearchResult result, byte[] source, OpenedProtection? protection, string query,
            bool matchCase, bool wholeWord, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var document = PdfEngineIntegration.OpenForReading(source, protection);
            cancellationToken.ThrowIfCancellationRequested();
            var overlays = PdfOverlayAnnotations.Read(document);
            if (overlays.Count == 0) return;
            cancellationToken.ThrowIfCancellationRequested();
            var unreadablePages = new List<int>();
            // The comment reader fills unreadablePages for pages whose annotations failed.
            // ToDictionary throws if the same page and annotation index occurs twice.
            var resolvedComments = PdfCommentReader.Read(document, true, unreadablePages)
                .ToDictionary(comment => (comment.PageIndex, comment.AnnotationIndex));
            var pages = PdfPageInformation.Read(document);
            foreach (var overlay in overlays)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (overlay.Annotation is not TextAnnotation note || !ReplacementLayers.IsVisible(note)) continue;
                bool resolved = resolvedComments.TryGetValue((note.PageIndex, overlay.AnnotationIndex), out var comment)
                    && comment.ObjectNumber == overlay.ObjectNumber;
                // An unresolved note on a page where annotations failed flags that page, unless
                // the page is already listed.
                if (!resolved && overlay.AnnotationIndex >= 0 && unreadablePages.Contains(note.PageIndex)
                    && !result.UnreadablePages.Contains(note.PageIndex))
                {
                    result.UnreadablePages.Add(note.PageIndex);
                    // Sorting after each insertion keeps the list ascending.
                    result.UnreadablePages.Sort();
                    // TryAdd keeps any message the page already has.
                    result.UnreadableMessages.TryAdd(note.PageIndex, "An annotation on this page could not be read.");
                }
                // Unresolved notes and notes without bounds add no hits, whether or not their page
                // was flagged.
                if (!resolved || comment!.Bounds is not { } bounds) continue;
                foreach (var span in TextReplacePlanner.FindSpans(note.Content, query, matchCase, wholeWord))
                {
                    var page = pages[note.PageIndex];
                    // The page's Left and Bottom are subtracted to move the note box into
                    // page-relative coordinates.
                    var hit = new SearchHit(note.PageIndex, bounds.Left - page.Left, bounds.Bottom - page.Bottom,
                        bounds.Right - page.Left, bounds.Top - page.Bottom, span.Start, span.Length);
                    result.Hits.Add(hit);
                    if (!result.PageRects.TryGetValue(note.PageIndex, out var rectangles))
                    {
                        result.PageRects[note.PageIndex] = rectangles = new List<(double, double, double, double)>();
                        result.ResultPages.Add(note.PageIndex);
                    }
                    rectangles.Add((hit.left, hit.bottom, hit.right, hit.top));
                    result.TotalHits++;
                }
            }
        }

        // Memory exhaustion and cancellation must show rather than silently skip;
        // any other failure leaves the page among the unreadable ones.
        private static bool CanSkipPage(Exception ex) =>
            ex is not (OutOfMemoryException or OperationCanceledException);

        private sealed partial class PageFailures
        {
            /// <summary>
            /// Counts pages whose read threw. The first exception is kept so it can become the
            /// inner exception.
            /// </summary>
            private int _count;
            private Exception? _first;

            internal void Refused(Exception failure) { _count++; _first ??= failure; }

            // A page whose stream could not be decoded reads as fewer words than it shows;
            // the note says which way it was lost.
            internal string? LostContent(PdfPageContent page) =>
                page.Diagnostics.FirstOrDefault(note => LostContentNotes.Contains(note));

            /// <summary>
            /// Throws only when every page failed. A zero-page document never throws, because no
            /// failure was recorded.
            /// </summary>
            internal void RequireAReadablePage(int pageCount)
            {
                if (_first != null && _count == pageCount)
                    throw new InvalidDataException("No page of the document could be read: " + _first.Message, _first);
            }
        }

        // Page numbers one-based, in human units, with the rest
        // summarised once the message grows past ten of them.
        internal static string SkippedPagesText(IEnumerable<int> zeroBasedPages)
        {
            // Example: pages 0 to 11 give "1, 2, 3, 4, 5, 6, 7, 8, 9, 10, ...". An empty input
            // gives an empty string.
            var pages = zeroBasedPages.Select(page => page + 1).ToList();
            const int shown = 10;
            string list = string.Join(", ", pages.Take(shown).Select(
                page => page.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            return pages.Count <= shown ? list : list + ", ...";
        }

        /// <summary>
        /// The page index passed is 0 because only the rectangles are returned.
        /// </summary>
        internal static List<(double left, double bottom, double right, double top)> FindMatchesOnPage(PdfPageContent page, string query, bool matchCase = false, bool wholeWord = false) =>
            FindHitsOnPage(page, 0, query, matchCase, wholeWord)
                .Select(hit => (hit.left, hit.bottom, hit.right, hit.top))
                .ToList();

        /// <summary>
        /// Reuses the redaction search on one page. Each match's areas are joined into one box, and
        /// its start and length are read from the match Id.
        /// </summary>
        private static List<SearchHit> FindHitsOnPage(PdfPageContent page, int pageIndex, string query, bool matchCase, bool wholeWord)
        {
            var hits = new List<SearchHit>();
            // Folding comes before the empty check, so a query that folds to nothing returns no
            // hits.
            query = PdfSearchText.Fold(query);
            if (query.Length == 0) return hits;
            var options = new PdfRedactionSearchOptions
            {
                Query = wholeWord ? @"(?<![\p{L}\p{Nd}_])" + Regex.Escape(query) + @"(?![\p{L}\p{Nd}_])" : query,
                Kind = wholeWord ? PdfRedactionSearchKind.Regex : PdfRedactionSearchKind.Text,
                MatchCase = matchCase,
            };
            foreach (var match in PdfRedactionSearch.Find(new[] { page }, options).Matches)
            {
                var bounds = match.Areas.Count > 0
                    ? new PdfContentBounds(
                        match.Areas.Min(area => area.Left), match.Areas.Min(area => area.Bottom),
                        match.Areas.Max(area => area.Right), match.Areas.Max(area => area.Top))
                    : match.Bounds;
                // The second and third colon-separated fields of the Id are taken as start and
                // length. int.Parse throws if either is not an integer.
                var id = match.Id.Split(':');
                hits.Add(new SearchHit(
                    pageIndex, bounds.Left, bounds.Bottom, bounds.Right, bounds.Top,
                    int.Parse(id[1], System.Globalization.CultureInfo.InvariantCulture),
                    int.Parse(id[2], System.Globalization.CultureInfo.InvariantCulture)));
            }
            return hits;
        }

        /// <summary>
        /// With no list supplied, read failures are not caught and lost content throws
        /// InvalidDataException.
        /// </summary>
        internal static Dictionary<int, List<(double left, double bottom, double right, double top)>> FindExactMatches(string filePath, string query) =>
            FindExactMatches(filePath, query, false, false, null);

        internal static Dictionary<int, List<(double left, double bottom, double right, double top)>> FindExactMatches(
            string filePath, string query, out List<int> unreadablePages)
        {
            unreadablePages = new();
            return FindExactMatches(filePath, query, false, false, unreadablePages);
        }

        internal static Dictionary<int, List<(double left, double bottom, double right, double top)>> FindExactMatches(
            string filePath, string query, bool matchCase, bool wholeWord, out List<int> unreadablePages)
        {
            unreadablePages = new();
            return FindExactMatches(filePath, query, matchCase, wholeWord, unreadablePages);
        }

        /// <summary>
        /// Opens by path without protection. Failed pages are caught, and counted toward the
        /// all-failed check, only when a list is supplied. Otherwise the exception propagates from
        /// the first bad page.
        /// </summary>
        private static Dictionary<int, List<(double left, double bottom, double right, double top)>> FindExactMatches(
            string filePath, string query, bool matchCase, bool wholeWord, List<int>? unreadablePages)
        {
            var result = new Dictionary<int, List<(double left, double bottom, double right, double top)>>();
            if (string.IsNullOrWhiteSpace(query) || string.IsNullOrWhiteSpace(filePath)) return result;
            using var doc = PdfContentDocument.Open(filePath);
            var failures = new PageFailures();
            for (int i = 0; i < doc.NumberOfPages; i++)
            {
                PdfPageContent page;
                List<(double left, double bottom, double right, double top)> hits;
                try
                {
                    page = doc.GetPage(i + 1);
                    hits = FindExactMatchesOnPage(page, query, matchCase, wholeWord);
                }
                catch (Exception ex) when (unreadablePages != null && CanSkipPage(ex))
                {
                    unreadablePages.Add(i);
                    failures.Refused(ex);
                    continue;
                }
                string? lost = failures.LostContent(page);
                if (lost != null)
                {
                    // Without somewhere to record it, refusing to believe is still
                    // the right answer; the page must never be reported absent.
                    if (unreadablePages == null) throw new InvalidDataException(lost);
                    unreadablePages.Add(i);
                }
                // Pages without hits get no entry, so the dictionary keys are exactly the matched
                // pages.
                if (hits.Count > 0) result[i] = hits;
            }
            failures.RequireAReadablePage(doc.NumberOfPages);
            return result;
        }

        /// <summary>
        /// Reads the whole file first and then shares the byte-array path.
        /// </summary>
        internal static (IReadOnlyList<PdfPageContent?> Pages, IReadOnlyList<int> UnreadablePages) LoadPagesForReview(
            string filePath, OpenedProtection? protection) => LoadPagesForReview(File.ReadAllBytes(filePath), protection);

        /// <summary>
        /// Returns one entry per page, in page order. A page that threw is null, so later code can
        /// index pages directly.
        /// </summary>
        internal static (IReadOnlyList<PdfPageContent?> Pages, IReadOnlyList<int> UnreadablePages) LoadPagesForReview(
            byte[] source, OpenedProtection? protection)
        {
            using var doc = PdfContentDocument.Open(source, protection);
            var pages = new List<PdfPageContent?>(doc.NumberOfPages);
            var unreadablePages = new List<int>();
            var failures = new PageFailures();
            for (int i = 0; i < doc.NumberOfPages; i++)
            {
                PdfPageContent page;
                try { page = doc.GetPage(i + 1); }
                catch (Exception ex) when (CanSkipPage(ex))
                {
                    pages.Add(null);
                    unreadablePages.Add(i);
                    failures.Refused(ex);
                    continue;
                }
                pages.Add(page);
                // A page with lost content stays in the list, so its readable parts are still
                // searched, but it is also listed as unreadable.
                if (failures.LostContent(page) != null) unreadablePages.Add(i);
            }
            failures.RequireAReadablePage(doc.NumberOfPages);
            return (pages, unreadablePages);
        }

        internal static Dictionary<int, List<(double left, double bottom, double right, double top)>> FindRedactionTermAreas(string filePath, string term) =>
            FindRedactionTermAreas(filePath, new[] { term });

        /// <summary>
        /// Collects rectangles for every non-blank term, from page text and from annotations. If
        /// any page or annotation could not be read, it throws RedactionPagesSkippedException
        /// instead of returning the partial result.
        /// </summary>
        internal static Dictionary<int, List<(double left, double bottom, double right, double top)>> FindRedactionTermAreas(
            string filePath, IEnumerable<string> terms)
        {
            var result = new Dictionary<int, List<(double left, double bottom, double right, double top)>>();
            if (string.IsNullOrWhiteSpace(filePath)) return result;
            // Blank terms are dropped. The rest are left untrimmed here, because
            // FindExactMatchesOnPage trims its own query.
            var validTerms = terms.Where(term => !string.IsNullOrWhiteSpace(term)).ToList();
            if (validTerms.Count == 0) return result;
            var source = File.ReadAllBytes(filePath);
            var pageContent = LoadPagesForReview(source, null);
            var pages = pageContent.Pages;
            var document = PdfEngineIntegration.OpenForReading(source, null);
            var widgetUnreadablePages = new SortedSet<int>();
            foreach (var term in validTerms)
            {
                for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
                {
                    if (pages[pageIndex] is not { } page) continue;
                    var hits = FindExactMatchesOnPage(page, term, false, false);
                    // Text rectangles are appended without a duplicate check, so a spot matched by
                    // two terms appears twice.
                    if (hits.Count > 0) RectsOn(pageIndex).AddRange(hits);
                }
                // A short deadline bounds each term's annotation search.
                var searchOptions = new PdfRedactionSearchOptions
                { Kind = PdfRedactionSearchKind.Text, Query = term.Trim(), Timeout = TimeSpan.FromSeconds(2) };
                var review = PdfRedactionSearch.FindInAnnotations(document, searchOptions);
                widgetUnreadablePages.UnionWith(review.UnreadableAnnotationPages);
                foreach (var match in review.Matches)
                {
                    var rects = RectsOn(match.PageIndex);
                    var rect = (match.Bounds.Left, match.Bounds.Bottom, match.Bounds.Right, match.Bounds.Top);
                    // Annotation rectangles are added only when an equal tuple is not already on
                    // the page.
                    if (!rects.Contains(rect)) rects.Add(rect);
                }
            }
            // Both kinds of failed pages are checked only after every term has been searched.
            if (widgetUnreadablePages.Count > 0 || pageContent.UnreadablePages.Count > 0)
                throw new RedactionPagesSkippedException(widgetUnreadablePages.ToArray(), pageContent.UnreadablePages);
            return result;

            // Creates a page's list on first use, so pages without matches get no key.
            List<(double left, double bottom, double right, double top)> RectsOn(int page)
            {
                if (!result.TryGetValue(page, out var list))
                    result[page] = list = new();
                return list;
            }
        }

        /// <summary>
        /// Turns each hit into one rectangle per word it touches. A word's rectangle is the union
        /// of the touched letters' boxes, or the whole word box when the letters do not add up to
        /// the word's length. A hit that spans two words therefore gives two rectangles.
        /// </summary>
        internal static List<(double left, double bottom, double right, double top)> FindExactMatchesOnPage(PdfPageContent page, string query, bool matchCase = false, bool wholeWord = false)
        {
            // Unlike FindHitsOnPage, the folded query is also trimmed, so surrounding spaces never
            // stop a match.
            query = PdfSearchText.Fold(query).Trim();
            if (query.Length == 0) return new List<(double, double, double, double)>();
            var rects = new List<(double, double, double, double)>();
            foreach (var hit in FindHitsOnPage(page, 0, query, matchCase, wholeWord))
            {
                int offset = 0;
                foreach (var word in page.Words)
                {
                    // Offsets count the words as if joined with one character between them.
                    // Example: "foo" covers 0 to 3 and "barbaz" covers 4 to 10. A hit at start 5,
                    // length 2 touches only the second word, and in it the letters at 5 and 6.
                    int end = offset + word.Text.Length;
                    if (end > hit.Start && offset < hit.Start + hit.Length)
                    {
                        var boxes = new List<PdfContentBounds>();
                        int letterOffset = offset;
                        foreach (var letter in word.Letters)
                        {
                            int letterEnd = letterOffset + letter.Value.Length;
                            if (letterEnd > hit.Start && letterOffset < hit.Start + hit.Length) boxes.Add(letter.BoundingBox);
                            letterOffset = letterEnd;
                        }
                        // When the letters' lengths do not add up to the word's length, the letter
                        // offsets cannot be trusted, so the whole word box is used.
                        var bounds = boxes.Count > 0 && letterOffset == end
                            ? new PdfContentBounds(boxes.Min(box => box.Left), boxes.Min(box => box.Bottom), boxes.Max(box => box.Right), boxes.Max(box => box.Top))
                            : word.BoundingBox;
                        rects.Add((bounds.Left, bounds.Bottom, bounds.Right, bounds.Top));
                    }
                    // The extra 1 accounts for the single separator assumed between words.
                    offset = end + 1;
                }
            }
            return rects;
        }
    }
}
