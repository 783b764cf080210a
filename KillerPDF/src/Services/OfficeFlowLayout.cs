/*
 * Turns sections of Office paragraphs and tables into positioned drawing operations on fixed-size
 * pages, in the manner of a simple word-processor flow. Paragraphs go through Tokenize
 * (unbreakable atoms), BreakLines (lines with tab and wrap handling) and DrawLine (measured strips
 * whose ops are relative to the strip's top-left), while tables are measured with Geometry and
 * LayoutRow and drawn with DrawRow. A Paginator stacks strips and rows down the content area,
 * starts new pages on overflow or explicit breaks, and records which section each page belongs to
 * and whether it opened that section. Headers and footers are laid out only after the body, once
 * the total page count is known, so their page fields get real numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Fonts;

namespace KillerPDF.Services;

/// <summary>Office modelini sayfa çizim komutlarına çeviren minimal Word tipi akış motoru.</summary>
internal sealed class OfficeFlowLayout
{
    private readonly OfficeFonts _fonts;
    private readonly double _defaultTab;
    /// <summary>
    /// A default tab interval of 1 point or less is replaced by 36, so NextTabStop always advances
    /// by a positive step.
    /// </summary>
    public OfficeFlowLayout(OfficeFonts fonts, double defaultTab) { _fonts = fonts; _defaultTab = defaultTab > 1 ? defaultTab : 36; }

    /// <summary>
    /// Paginates the body of all sections first, then adds each page's header and footer. Each
    /// paragraph is handed its neighbouring blocks when they are paragraphs, so contextual spacing
    /// can be dropped between paragraphs of the same style; a neighbouring table counts as none.
    /// </summary>
    internal IReadOnlyList<OfficePage> Layout(IReadOnlyList<OfficeSection> sections)
    {
        var p = new Paginator();
        foreach (var section in sections)
        {
            p.StartSection(section);
            var width = section.Page.ContentWidth;
            for (var i = 0; i < section.Blocks.Count; i++)
            {
                var block = section.Blocks[i];
                // Tables are paginated row by row, while paragraphs are first turned into strips
                // and then placed one strip at a time.
                if (block is OfficeTable table) PlaceTable(p, table, width);
                else
                {
                    var paragraph = (OfficeParagraph)block;
                    var prev = i > 0 ? section.Blocks[i - 1] as OfficeParagraph : null;
                    var next = i + 1 < section.Blocks.Count ? section.Blocks[i + 1] as OfficeParagraph : null;
                    foreach (var strip in LayoutParagraph(paragraph, width, prev, next, 0, 0)) p.Place(strip);
                }
            }
        }
        // Only an empty section list leaves the paginator with no pages, since StartSection for
        // the first section always opens one.
        if (p.Pages.Count == 0) return [];

        var total = p.Pages.Count;
        for (var n = 0; n < total; n++)
        {
            var rec = p.Pages[n];
            var section = rec.Section;
            // The first-page header and footer variants apply only on the page that opened its
            // section, and only when the section asks for a distinct title page.
            var first = rec.FirstOfSection && section.TitlePage;
            var headers = first ? section.FirstHeader : section.Header;
            var footers = first ? section.FirstFooter : section.Footer;
            var width = section.Page.ContentWidth;
            if (headers is { Count: > 0 })
            {
                // Headers stack downward from the header distance measured from the page top,
                // shifted right by the left margin.
                var y = section.Page.HeaderDistance;
                foreach (var strip in LayoutBlocks(headers, width, n + 1, total)) { OfficeDraw.AddMoved(rec.Page.Ops, strip.Ops, section.Page.MarginLeft, y); y += strip.Height; }
            }
            if (footers is { Count: > 0 })
            {
                var strips = LayoutBlocks(footers, width, n + 1, total);
                // Footers are stacked so that the last strip ends at the footer distance above the
                // page bottom; e.g. page height 842, distance 36 and strips totalling 28 start at
                // y 778.
                var y = rec.Page.Height - section.Page.FooterDistance - strips.Sum(strip => strip.Height);
                foreach (var strip in strips) { OfficeDraw.AddMoved(rec.Page.Ops, strip.Ops, section.Page.MarginLeft, y); y += strip.Height; }
            }
        }

        return [.. p.Pages.Select(record => record.Page)];
    }

    /// <summary>
    /// Lays out blocks without pagination, for headers, footers and table cells, returning strips
    /// whose ops are relative to each strip's top. Tables met here give one strip per row, always
    /// drawn whole, and the page-break flags of paragraph strips are cleared because these strips
    /// never go through Paginator.Place.
    /// </summary>
    private List<Strip> LayoutBlocks(IReadOnlyList<OfficeBlock> blocks, double width, int page, int pages)
    {
        var strips = new List<Strip>();
        for (var i = 0; i < blocks.Count; i++)
        {
            if (blocks[i] is OfficeTable table)
            {
                var geometry = Geometry(table, width);
                for (var r = 0; r < table.Rows.Count; r++)
                {
                    var layout = LayoutRow(table, geometry, r, page, pages);
                    strips.Add(new Strip { Height = layout.Height, Ops = DrawRow(table, geometry, layout, null, layout.Height) });
                }
            }
            else
            {
                var paragraph = (OfficeParagraph)blocks[i];
                var prev = i > 0 ? blocks[i - 1] as OfficeParagraph : null;
                var next = i + 1 < blocks.Count ? blocks[i + 1] as OfficeParagraph : null;
                foreach (var strip in LayoutParagraph(paragraph, width, prev, next, page, pages)) { strip.BreakBefore = false; strips.Add(strip); }
            }
        }
        return strips;
    }

    /// <summary>
    /// Horizontal table placement: the table's left edge plus each grid column's left offset and
    /// width, in the coordinates of the content width.
    /// </summary>
    private sealed record OfficeTableGeometry(double Left, double[] ColumnLefts, double[] ColumnWidths);

    /// <summary>
    /// One cell of a row with its laid-out content strips and horizontal extent, which covers
    /// several grid columns when the cell spans.
    /// </summary>
    private sealed class CellLayout
    {
        internal required OfficeTableCell Cell { get; init; }
        internal List<Strip> Content { get; init; } = [];
        internal double X { get; init; }
        internal double Width { get; init; }
        internal double ContentHeight => Content.Sum(strip => strip.Height);
    }

    /// <summary>
    /// A measured row; Height is the final height including padding and any height rule, and Index
    /// points back into table.Rows for border and height decisions.
    /// </summary>
    private sealed class RowLayout
    {
        internal int Index { get; init; }
        internal double Height { get; set; }
        internal List<CellLayout> Cells { get; init; } = [];
    }

    /// <summary>
    /// Grid width comes from the larger of the declared column count and the furthest cell end
    /// (Column + Span), at least one. With no usable declared widths all columns share the width
    /// equally; otherwise unsized columns split the leftover width but get at least 18 each. The
    /// result is then scaled down to fit the width minus the indent, never below 36. Example: width
    /// 400 and columns [100, 0, 0] give [100, 150, 150]; with indent 20 the 380 available scales
    /// them by 0.95 to [95, 142.5, 142.5].
    /// </summary>
    private static OfficeTableGeometry Geometry(OfficeTable table, double width)
    {
        var columnCount = Math.Max(table.Columns.Count, table.Rows.Count == 0 ? 1 : table.Rows.Max(row => row.Cells.Count == 0 ? 0 : row.Cells.Max(cell => cell.Column + cell.Span)));
        columnCount = Math.Max(1, columnCount);
        var widths = new double[columnCount];
        var total = 0.0;
        for (var i = 0; i < columnCount; i++) { widths[i] = i < table.Columns.Count ? Math.Max(0, table.Columns[i]) : 0; total += widths[i]; }
        if (total <= 0.5)
        {
            for (var i = 0; i < columnCount; i++) widths[i] = width / columnCount;
            total = width;
        }
        else
        {
            var unsizedCount = widths.Count(value => value <= 0);
            if (unsizedCount > 0)
            {
                var average = Math.Max(18, (width - total) / unsizedCount);
                for (var i = 0; i < columnCount; i++) if (widths[i] <= 0) widths[i] = average;
                total = widths.Sum();
            }
        }

        var available = Math.Max(36, width - Math.Max(0, table.Indent));
        if (total > available)
        {
            var scale = available / total;
            for (var i = 0; i < columnCount; i++) widths[i] *= scale;
            total = available;
        }
        // Centre and right alignment ignore the indent; left alignment uses the indent but pulls
        // the table back so it does not pass the right edge, never going below zero.
        var left = table.Alignment switch
        {
            OfficeAlignment.Center => Math.Max(0, (width - total) / 2),
            OfficeAlignment.Right => Math.Max(0, width - total),
            _ => Math.Max(0, Math.Min(table.Indent, width - total))
        };
        var lefts = new double[columnCount];
        var x = left;
        for (var i = 0; i < columnCount; i++) { lefts[i] = x; x += widths[i]; }
        return new OfficeTableGeometry(left, lefts, widths);
    }

    /// <summary>
    /// Cell positions are clamped into the grid, so out-of-range column indexes or spans still map
    /// to existing columns. Cells merged from above get no content and never grow the row; the row
    /// is as tall as its tallest cell plus top and bottom padding.
    /// </summary>
    private RowLayout LayoutRow(OfficeTable table, OfficeTableGeometry geometry, int rowIndex, int page, int pages)
    {
        var row = table.Rows[rowIndex];
        var layout = new RowLayout { Index = rowIndex };
        var contentHeight = 0.0;
        foreach (var cell in row.Cells)
        {
            var start = Math.Clamp(cell.Column, 0, geometry.ColumnWidths.Length - 1);
            var end = Math.Clamp(cell.Column + cell.Span - 1, start, geometry.ColumnWidths.Length - 1);
            var x = geometry.ColumnLefts[start];
            var width = geometry.ColumnLefts[end] + geometry.ColumnWidths[end] - x;
            // Content width keeps at least 4 points even when the padding is wider than the cell.
            var contentWidth = Math.Max(4, width - table.PaddingLeft - table.PaddingRight);
            var content = cell.MergedFromAbove ? [] : LayoutBlocks(cell.Blocks, contentWidth, page, pages);
            var cellLayout = new CellLayout { Cell = cell, X = x, Width = width, Content = content };
            layout.Cells.Add(cellLayout);
            contentHeight = Math.Max(contentHeight, cellLayout.ContentHeight);
        }
        var exact = contentHeight + table.PaddingTop + table.PaddingBottom;
        // A positive row height is either exact, with overflowing content clipped in DrawRow, or a
        // minimum; the final height is kept at 2 or more.
        if (row.Height > 0) exact = row.ExactHeight ? row.Height : Math.Max(exact, row.Height);
        layout.Height = Math.Max(exact, 2);
        return layout;
    }

    /// <summary>
    /// Produces a row's ops relative to its top edge at y 0, in three passes so shading lies under
    /// content and borders lie on top. When taken is null each cell's full content is drawn and
    /// vertically aligned within height; when taken is given, only the strip range taken[i] of cell
    /// i is drawn, top-aligned, as one fragment of a row split across pages.
    /// </summary>
    private static List<OfficeDrawOp> DrawRow(OfficeTable table, OfficeTableGeometry geometry, RowLayout layout, (int From, int Count)[]? taken, double height)
    {
        var ops = new List<OfficeDrawOp>();
        var columns = geometry.ColumnWidths.Length;
        var lastRow = layout.Index == table.Rows.Count - 1;
        foreach (var cell in layout.Cells)
            if (cell.Cell.Shading is { } shading) ops.Add(new OfficeRectOp(cell.X, 0, cell.Width, height, shading));

        for (var i = 0; i < layout.Cells.Count; i++)
        {
            var cell = layout.Cells[i];
            var range = taken is null ? (From: 0, Count: cell.Content.Count) : taken[i];
            var usedHeight = 0.0;
            for (var index = range.From; index < range.From + range.Count; index++) usedHeight += cell.Content[index].Height;
            var top = table.PaddingTop;
            if (taken is null)
            {
                // Vertical alignment uses the space left after padding and content: e.g. height
                // 60, padding 4 and 4 and content 30 leave 22, so Center moves the content down 11
                // and Bottom moves it down 22.
                var extra = height - table.PaddingTop - table.PaddingBottom - usedHeight;
                if (extra > 0)
                {
                    top += cell.Cell.VerticalAlignment switch
                    {
                        OfficeCellAlignment.Center => extra / 2,
                        OfficeCellAlignment.Bottom => extra,
                        _ => 0
                    };
                }
            }
            var content = new List<OfficeDrawOp>();
            var y = top;
            for (var index = range.From; index < range.From + range.Count; index++)
            {
                OfficeDraw.AddMoved(content, cell.Content[index].Ops, cell.X + table.PaddingLeft, y);
                y += cell.Content[index].Height;
            }
            // Exact-height rows clip each cell's content to the cell box, so text taller than the
            // row is cut off at the row edge.
            if (table.Rows[layout.Index].ExactHeight) ops.Add(new OfficeClipOp(cell.X, 0, cell.Width, height, content));
            else ops.AddRange(content);
        }

        for (var i = 0; i < layout.Cells.Count; i++)
        {
            var laidOut = layout.Cells[i];
            var cell = laidOut.Cell;
            var first = cell.Column <= 0;
            // A cell touching the grid's first or last column gets the table's outer left or right
            // border instead of the inside vertical one.
            var last = cell.Column + cell.Span >= columns;
            // Per-cell border overrides win; otherwise the first row takes the table's top border
            // and later rows the inside horizontal one. Vertical merges leave out the edge shared
            // by the merged cells, so they read as one box.
            var top = cell.MergedFromAbove ? null : (cell.Top is { } topOverride ? topOverride.Border : (layout.Index == 0 ? table.Top : table.InsideHorizontal));
            var bottom = cell.MergesBelow ? null : (cell.Bottom is { } bottomOverride ? bottomOverride.Border : (lastRow ? table.Bottom : table.InsideHorizontal));
            var leftBorder = cell.Left is { } leftOverride ? leftOverride.Border : (first ? table.Left : table.InsideVertical);
            var rightBorder = cell.Right is { } rightOverride ? rightOverride.Border : (last ? table.Right : table.InsideVertical);
            var left = laidOut.X; var right = laidOut.X + laidOut.Width;
            if (top is not null) ops.Add(new OfficeLineOp(left, 0, right, 0, top.Width, top.Color));
            if (bottom is not null) ops.Add(new OfficeLineOp(left, height, right, height, bottom.Width, bottom.Color));
            if (leftBorder is not null) ops.Add(new OfficeLineOp(left, 0, left, height, leftBorder.Width, leftBorder.Color));
            if (rightBorder is not null) ops.Add(new OfficeLineOp(right, 0, right, height, rightBorder.Width, rightBorder.Color));
        }
        return ops;
    }

    /// <summary>
    /// Places rows through the paginator and keeps each row whole where it can: a row that fits is
    /// drawn in place, and a row no taller than a full page moves to a new page. Rows that still do
    /// not fit are split across pages cell strip by cell strip, starting on the current page.
    /// </summary>
    private void PlaceTable(Paginator paginator, OfficeTable table, double width)
    {
        if (table.Rows.Count == 0) return;
        var geometry = Geometry(table, width);
        var headers = new List<RowLayout>();
        // Opens a new page and repeats the leading header rows on it, unless the row being placed
        // is itself one of them; header rows taller than half the page are left out so they cannot
        // fill the page on their own.
        void NewPageWithHeaders(int currentRow)
        {
            paginator.NewPage();
            if (currentRow < headers.Count) return;
            foreach (var header in headers)
                if (header.Height < paginator.FullHeight / 2) paginator.Draw(DrawRow(table, geometry, header, null, header.Height), header.Height);
        }
        // Header rows are the unbroken run of Header-flagged rows at the start of the table; they
        // are measured once and reused both for their own placement and for repeating.
        for (var i = 0; i < table.Rows.Count && table.Rows[i].Header; i++) headers.Add(LayoutRow(table, geometry, i, 0, 0));

        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            var layout = rowIndex < headers.Count ? headers[rowIndex] : LayoutRow(table, geometry, rowIndex, 0, 0);
            // The 0.01 tolerance lets a row that matches the remaining space exactly still fit
            // despite rounding.
            if (layout.Height <= paginator.Remaining + 0.01) { paginator.Draw(DrawRow(table, geometry, layout, null, layout.Height), layout.Height); continue; }
            if (layout.Height <= paginator.FullHeight && !paginator.Empty) { NewPageWithHeaders(rowIndex); paginator.Draw(DrawRow(table, geometry, layout, null, layout.Height), layout.Height); continue; }

            // consumed[i] counts the strips of cell i already drawn; each pass takes the next
            // strips that fit and advances it.
            var consumed = new int[layout.Cells.Count];
            // force lets the first strip of each cell be drawn even when it does not fit, so a
            // strip taller than the free space still makes progress; it is off only for the first
            // pass on a page that already has content.
            var force = paginator.Empty;
            while (true)
            {
                var available = paginator.Remaining - table.PaddingTop - table.PaddingBottom;
                var taken = new (int From, int Count)[layout.Cells.Count];
                var highest = 0.0;
                var moved = false;
                for (var i = 0; i < layout.Cells.Count; i++)
                {
                    var content = layout.Cells[i].Content;
                    var start = consumed[i];
                    var end = start;
                    var used = 0.0;
                    // Strips are taken in order while they fit into available; e.g. with 100
                    // available and strips of 40, 40 and 30, the first two are taken and the 30
                    // waits for the next page.
                    while (end < content.Count && (used + content[end].Height <= available || (end == start && force)))
                    {
                        used += content[end].Height;
                        end++;
                    }
                    taken[i] = (start, end - start);
                    consumed[i] = end;
                    highest = Math.Max(highest, used);
                    moved |= end > start;
                }
                // The row is done only when every cell has drawn all its strips; cells with no
                // content count as done from the start.
                var allDone = layout.Cells.Select((cell, index) => consumed[index] >= cell.Content.Count).All(finished => finished);
                // A fragment is drawn when some cell advanced or every cell is finished; its
                // height is the tallest taken content plus padding.
                if (moved || allDone)
                {
                    var rowHeight = highest + table.PaddingTop + table.PaddingBottom;
                    // On the final fragment an at-least row height is honoured, but capped by the
                    // space left on the page.
                    if (allDone && table.Rows[rowIndex].Height > 0 && !table.Rows[rowIndex].ExactHeight) rowHeight = Math.Max(rowHeight, Math.Min(table.Rows[rowIndex].Height, paginator.Remaining));
                    paginator.Draw(DrawRow(table, geometry, layout, taken, rowHeight), rowHeight);
                }
                if (allDone) break;
                // Cells still have strips, so continue on a new page with repeated headers and
                // force progress from now on.
                NewPageWithHeaders(rowIndex);
                force = true;
            }
        }
    }

    private enum AtomKind { Text, Space, Tab, Break, PageBreak, Picture }

    /// <summary>Satır içeriği bölünemeyen küçük akış birimi: kelime parçası, boşluk, tab vb.</summary>
    private sealed class Atom
    {
        internal AtomKind Kind { get; init; }
        internal string Text { get; init; } = "";
        internal TrueTypeFont? Font { get; init; }
        internal required OfficeRunStyle Style { get; init; }
        internal double Width { get; set; }
        /// <summary>
        /// Glue marks a text or picture atom that may not be separated from the atom before it,
        /// because no break opportunity lay between them; BreakLines keeps a glued run together on
        /// one line.
        /// </summary>
        internal bool Glue { get; set; }
        internal PdfImage? Image { get; init; }
        internal double ImageHeight { get; init; }
        /// <summary>
        /// Set only for absolute position tabs, which align to the left indent, page centre or
        /// right indent instead of the paragraph's tab stops.
        /// </summary>
        internal OfficeTabKind? Absolute { get; init; }
    }

    /// <summary>
    /// An atom fixed at a horizontal position on a line; X stays settable because pending tabs,
    /// alignment and justification shift items after they are placed.
    /// </summary>
    private sealed class Placed(Atom atom, double x)
    {
        internal Atom Atom { get; } = atom;
        internal double X { get; set; } = x;
    }

    /// <summary>
    /// HardEnd marks lines ended by an explicit break or the paragraph end, which justification
    /// leaves ragged; BreakBefore asks the paginator for a new page before the line; Leaders
    /// records fill-character runs for tabs with leaders.
    /// </summary>
    private sealed class Line
    {
        internal List<Placed> Items { get; } = [];
        internal bool HardEnd { get; set; }
        internal bool BreakBefore { get; set; }
        internal bool HasTab { get; set; }
        internal double Start { get; set; }
        internal List<(double From, double To, char Char, OfficeRunStyle Style)> Leaders { get; } = [];
    }

    /// <summary>
    /// A horizontal slice of output with its own height and ops relative to its top-left; Spacer
    /// strips carry only paragraph spacing and are dropped by the paginator at the top of a page.
    /// </summary>
    private sealed class Strip
    {
        internal double Height { get; init; }
        internal bool BreakBefore { get; set; }
        internal bool Spacer { get; init; }
        internal List<OfficeDrawOp> Ops { get; init; } = [];
    }

    /// <summary>
    /// Code points in these ranges are treated as CJK, which Tokenize turns into one atom per
    /// character so a line may break between any two of them.
    /// </summary>
    private static bool IsCjk(int scalar) => scalar is >= 0x2e80 and <= 0x9fff or >= 0xac00 and <= 0xd7af or >= 0xf900 and <= 0xfaff or >= 0xff00 and <= 0xffef or >= 0x20000 and <= 0x2fa1f;

    /// <summary>
    /// Splits a paragraph into atoms while tracking breakable, whether the next text atom may start
    /// a new line. Spaces, tabs, breaks, pictures, CJK characters and trailing hyphens or slashes
    /// open a break opportunity, while a text atom right after another text atom, such as across a
    /// font or style change, is glued to it.
    /// </summary>
    private List<Atom> Tokenize(OfficeParagraph paragraph, double width, int page, int pages)
    {
        var atoms = new List<Atom>();
        var breakable = true;
        // A list label becomes a text atom followed by a tab, so the tab stops decide where the
        // item text starts.
        if (!string.IsNullOrEmpty(paragraph.Label))
        {
            AddText(paragraph.Label, paragraph.LabelStyle ?? paragraph.MarkStyle);
            atoms.Add(new Atom { Kind = AtomKind.Tab, Style = paragraph.LabelStyle ?? paragraph.MarkStyle });
            breakable = true;
        }
        var maximum = Math.Max(4, width - paragraph.IndentLeft - paragraph.IndentRight);
        foreach (var inline in paragraph.Inlines)
        {
            switch (inline)
            {
                case OfficeText text: AddText(text.Text, text.Style); break;
                case OfficeField field: AddText(field.Kind == OfficeFieldKind.Page ? page.ToString(CultureInfo.CurrentCulture) : pages.ToString(CultureInfo.CurrentCulture), field.Style); break;
                case OfficeTab tab: atoms.Add(new Atom { Kind = AtomKind.Tab, Style = tab.Style, Absolute = tab.Absolute }); breakable = true; break;
                case OfficeLineBreak br: atoms.Add(new Atom { Kind = br.Page ? AtomKind.PageBreak : AtomKind.Break, Style = br.Style }); breakable = true; break;
                case OfficePicture picture:
                    // Pictures wider than the space between the indents are scaled down with their
                    // aspect ratio kept; e.g. a 600 by 300 picture in 400 points of space becomes
                    // 400 by 200.
                    var ratio = Math.Min(1, maximum / Math.Max(1, picture.Width));
                    atoms.Add(new Atom { Kind = AtomKind.Picture, Image = picture.Image, Style = paragraph.MarkStyle, Width = picture.Width * ratio, ImageHeight = picture.Height * ratio, Glue = !breakable });
                    breakable = true;
                    break;
            }
        }
        return atoms;

        void AddText(string text, OfficeRunStyle style)
        {
            // Text is first split into segments that share one font, so each atom is measured with
            // the font that will draw it.
            foreach (var (span, font) in _fonts.Segments(text, style))
            {
                var word = new StringBuilder();
                void Flush()
                {
                    if (word.Length == 0) return;
                    var value = word.ToString();
                    atoms.Add(new Atom { Kind = AtomKind.Text, Text = value, Font = font, Style = style, Width = OfficeFonts.Width(value, font, style.DrawSize), Glue = !breakable });
                    breakable = false;
                    word.Clear();
                }
                foreach (var r in span.EnumerateRunes())
                {
                    if (r.Value == ' ') { Flush(); atoms.Add(new Atom { Kind = AtomKind.Space, Text = " ", Font = font, Style = style, Width = OfficeFonts.Width(" ", font, style.DrawSize) }); breakable = true; continue; }
                    if (IsCjk(r.Value)) { Flush(); breakable = true; word.Append(r.ToString()); Flush(); breakable = true; continue; }
                    word.Append(r.ToString());
                    // A hyphen or slash stays on the end of its word and a break is allowed after
                    // it: "well-known" becomes "well-" followed by a non-glued "known".
                    if (r.Value is '-' or '/') { Flush(); breakable = true; }
                }
                Flush();
            }
        }
    }

    /// <summary>
    /// Places atoms on lines from left to right, with x as the pen position from the content's left
    /// edge. The first line starts at the left indent plus the first-line indent, later lines at
    /// the left indent. Right, centre and other non-left tabs stay pending until the next tab or
    /// line end, when the text typed after them is shifted into place.
    /// </summary>
    private List<Line> BreakLines(OfficeParagraph paragraph, List<Atom> atoms, double width)
    {
        var lines = new List<Line>();
        var usableRight = width - paragraph.IndentRight;
        var line = new Line { Start = paragraph.IndentLeft + paragraph.FirstLine };
        double x = line.Start;
        (OfficeTabKind Kind, double Position, int Item, double Start, char Leader, OfficeRunStyle Style)? pending = null;

        void ResolvePending()
        {
            if (pending is not { } tab) return;
            pending = null;
            // A right tab ends the following text at the stop and a centre tab centres it there,
            // but never before the tab's own start: e.g. right stop 300, tab at x 100 and 50
            // points of text give target 250 and shift the text by 150.
            var size = x - tab.Start;
            var target = tab.Kind == OfficeTabKind.Center ? tab.Position - size / 2 : tab.Position - size;
            target = Math.Max(tab.Start, target);
            var delta = target - tab.Start;
            for (var index = tab.Item; index < line.Items.Count; index++) line.Items[index].X += delta;
            x += delta;
            if (tab.Leader != 0 && delta > 0) line.Leaders.Add((tab.Start, target, tab.Leader, tab.Style));
        }

        void Finish(bool hard, bool pageBreakAfter)
        {
            ResolvePending();
            line.HardEnd = hard;
            lines.Add(line);
            var pending = pageBreakAfter;
            // A page break after the finished line is carried by the new line's BreakBefore flag.
            line = new Line { Start = paragraph.IndentLeft, BreakBefore = pending };
            x = line.Start;
        }

        // Spaces alone do not count as content, so a line holding only spaces can still take an
        // oversized group or a far tab stop.
        bool HasContent() => line.Items.Any(item => item.Atom.Kind != AtomKind.Space);

        for (var index = 0; index < atoms.Count;)
        {
            var atom = atoms[index];
            switch (atom.Kind)
            {
                case AtomKind.Break:
                case AtomKind.PageBreak:
                    if (line.Items.Count == 0) line.Items.Add(new Placed(new Atom { Kind = AtomKind.Space, Style = atom.Style, Width = 0 }, x));
                    // Breaks end the line as a hard end, so justification does not stretch it; a
                    // page break also flags the following line to start a new page.
                    Finish(true, atom.Kind == AtomKind.PageBreak);
                    index++;
                    continue;
                case AtomKind.Space:
                    // Leading spaces are dropped on lines that began by wrapping, but kept at the
                    // start of a paragraph and after an explicit break.
                    if (line.Items.Count == 0 && lines.Count > 0 && !lines[^1].HardEnd) { index++; continue; }
                    line.Items.Add(new Placed(atom, x));
                    x += atom.Width;
                    index++;
                    continue;
                case AtomKind.Tab:
                    ResolvePending();
                    line.HasTab = true;
                    if (atom.Absolute is { } kind)
                    {
                        // Absolute tabs target the page centre, the right indent or the left
                        // indent; a left one moves the pen directly, the others become pending.
                        var target = kind switch { OfficeTabKind.Center => width / 2, OfficeTabKind.Right => usableRight, _ => paragraph.IndentLeft };
                        pending = kind == OfficeTabKind.Left ? null : (kind, target, line.Items.Count, x, '\0', atom.Style);
                        if (kind == OfficeTabKind.Left) x = Math.Max(x, target);
                        index++;
                        continue;
                    }
                    var stop = NextTabStop(paragraph, x);
                    // A tab whose next stop lies beyond the right indent wraps the line and is
                    // consumed, unless the line has no content yet.
                    if (stop.Position > usableRight + 0.01 && HasContent()) { Finish(false, false); index++; continue; }
                    if (stop.Kind == OfficeTabKind.Left)
                    {
                        if (stop.Leader != 0) line.Leaders.Add((x, stop.Position, stop.Leader, atom.Style));
                        x = stop.Position;
                    }
                    else pending = (stop.Kind, stop.Position, line.Items.Count, x, stop.Leader, atom.Style);
                    index++;
                    continue;
            }
            // A text or picture atom together with the glued atoms after it forms one group that
            // must land on a single line.
            var end = index + 1;
            while (end < atoms.Count && atoms[end].Glue && atoms[end].Kind is AtomKind.Text or AtomKind.Picture) end++;
            double groupWidth = 0;
            for (var i = index; i < end; i++) groupWidth += atoms[i].Width;
            // An overflowing group wraps to the next line without advancing index, so it is
            // retried there; while a right or centre tab is pending the group is placed anyway. If
            // the line has no content the group is broken into single characters and retried, and
            // once it cannot be split further it is placed even though it overflows.
            if (x + groupWidth > usableRight + 0.01 && HasContent() && pending is null) Finish(false, false);
            else if (x + groupWidth > usableRight + 0.01 && !HasContent() && end - index >= 1 && SplitGroup(atoms, index, end))
                { }
            else
            {
                for (var i = index; i < end; i++) { line.Items.Add(new Placed(atoms[i], x)); x += atoms[i].Width; }
                index = end;
            }
        }
        // Leftover items, an empty paragraph (which still yields one line) and a page break at the
        // very end each produce a final line.
        if (line.Items.Count > 0 || lines.Count == 0 || line.BreakBefore) Finish(true, false);
        return lines;
    }

    /// <summary>
    /// Replaces a group with one text atom per character, each free to break except the first,
    /// which keeps the group's own glue. Returns false when splitting would change nothing, such as
    /// a lone single-character atom or a lone picture, so BreakLines then places it as it is.
    /// </summary>
    private static bool SplitGroup(List<Atom> atoms, int start, int end)
    {
        var replacement = new List<Atom>();
        var changed = false;
        for (var index = start; index < end; index++)
        {
            var atom = atoms[index];
            if (atom.Kind != AtomKind.Text || atom.Font is null) { replacement.Add(atom); continue; }
            var first = true;
            foreach (var rune in atom.Text.EnumerateRunes())
            {
                var text = rune.ToString();
                replacement.Add(new Atom { Kind = AtomKind.Text, Text = text, Font = atom.Font, Style = atom.Style, Width = OfficeFonts.Width(text, atom.Font, atom.Style.DrawSize), Glue = first && index == start && atom.Glue });
                first = false;
            }
            changed |= atom.Text.EnumerateRunes().Skip(1).Any() || index > start;
        }
        if (!changed) return false;
        atoms.RemoveRange(start, end - start);
        atoms.InsertRange(start, replacement);
        return true;
    }

    /// <summary>
    /// Returns the first explicit stop more than 0.01 beyond x. With a hanging indent (negative
    /// first-line indent) the left indent acts as a left stop while the pen is still before it and
    /// no explicit stop comes first. Otherwise default stops repeat every _defaultTab: with 36, x
    /// 40 gives 72 and x 36 also gives 72, since a pen already on a stop moves to the next.
    /// </summary>
    private OfficeTabStop NextTabStop(OfficeParagraph paragraph, double x)
    {
        OfficeTabStop? explicitStop = null;
        foreach (var stop in paragraph.Tabs.OrderBy(stop => stop.Position)) if (stop.Position > x + 0.01) { explicitStop = stop; break; }
        if (paragraph.FirstLine < 0 && x < paragraph.IndentLeft - 0.01 && (!explicitStop.HasValue || explicitStop.Value.Position > paragraph.IndentLeft)) return new OfficeTabStop(paragraph.IndentLeft, OfficeTabKind.Left, '\0');
        return explicitStop ?? new OfficeTabStop((Math.Floor(x / _defaultTab + 0.0001) + 1) * _defaultTab, OfficeTabKind.Left, '\0');
    }

    /// <summary>
    /// Returns the paragraph as strips: an optional space-before spacer, one strip per line and an
    /// optional space-after spacer. Contextual spacing suppresses space before or after when the
    /// neighbouring paragraph has the same style id, and a page break before is set on the first
    /// strip, whatever kind it is.
    /// </summary>
    private List<Strip> LayoutParagraph(OfficeParagraph paragraph, double width, OfficeParagraph? previous, OfficeParagraph? next, int page, int pages)
    {
        var strips = new List<Strip>();
        var before = paragraph.ContextualSpacing && previous?.StyleId == paragraph.StyleId && previous is not null ? 0 : paragraph.SpaceBefore;
        var after = paragraph.ContextualSpacing && next?.StyleId == paragraph.StyleId && next is not null ? 0 : paragraph.SpaceAfter;
        if (before > 0) strips.Add(new Strip { Height = before, Spacer = true });
        var atoms = Tokenize(paragraph, width, page, pages);
        var lines = BreakLines(paragraph, atoms, width);
        // Only the paragraph's final line is passed as lastLine, which keeps it out of
        // justification.
        for (var i = 0; i < lines.Count; i++) strips.Add(DrawLine(paragraph, lines[i], width, i == lines.Count - 1));
        if (after > 0) strips.Add(new Strip { Height = after, Spacer = true });
        if (paragraph.PageBreakBefore && strips.Count > 0) strips[0].BreakBefore = true;
        return strips;
    }

    /// <summary>
    /// Measures a line's height from the fonts and pictures on it, applies the paragraph's
    /// line-spacing rule and alignment, and turns the items into draw ops relative to the strip's
    /// top-left, with text on a shared baseline.
    /// </summary>
    private Strip DrawLine(OfficeParagraph paragraph, Line line, double width, bool lastLine)
    {
        var ascent = 0.0; var descent = 0.0; var gap = 0.0; var measured = false;
        foreach (var item in line.Items)
        {
            var atom = item.Atom;
            // Pictures sit on the baseline and only raise the ascent; raised text adds its rise to
            // the ascent.
            if (atom.Kind == AtomKind.Picture) { ascent = Math.Max(ascent, atom.ImageHeight); measured = true; continue; }
            if (atom.Font is null) continue;
            var metrics = _fonts.Metrics(atom.Font); var size = atom.Style.Size;
            ascent = Math.Max(ascent, metrics.Ascent * size + Math.Max(0, atom.Style.Rise));
            descent = Math.Max(descent, metrics.Descent * size);
            gap = Math.Max(gap, metrics.Gap * size);
            measured = true;
        }
        // A line with no measurable items, such as an empty paragraph, takes its height from the
        // paragraph mark's primary font.
        if (!measured)
        {
            var metrics = _fonts.Metrics(_fonts.Primary(paragraph.MarkStyle));
            ascent = metrics.Ascent * paragraph.MarkStyle.Size; descent = metrics.Descent * paragraph.MarkStyle.Size; gap = metrics.Gap * paragraph.MarkStyle.Size;
        }
        var natural = ascent + descent + gap;
        // Exact uses the given value (at least 1), AtLeast never goes below the natural height,
        // and otherwise LineValue is a multiplier; e.g. a natural height of 14 with 1.5 gives 21.
        var height = paragraph.LineRule switch
        {
            OfficeLineRule.Exact => Math.Max(1, paragraph.LineValue),
            OfficeLineRule.AtLeast => Math.Max(natural, paragraph.LineValue),
            _ => natural * (paragraph.LineValue > 0 ? paragraph.LineValue : 1.0)
        };
        // The baseline sits one descent above the strip bottom, so extra height from line spacing
        // goes above the text.
        var baseline = height - descent;
        var last = line.Items.FindLastIndex(item => item.Atom.Kind != AtomKind.Space);
        var lineEnd = last >= 0 ? line.Items[last].X + line.Items[last].Atom.Width : line.Start;
        var usableRight = width - paragraph.IndentRight;
        var extra = usableRight - lineEnd;
        // Lines containing tabs keep their positions, since the tab stops already fix where their
        // text goes.
        if (extra > 0.01 && !line.HasTab)
        {
            switch (paragraph.Alignment)
            {
                case OfficeAlignment.Center: foreach (var item in line.Items) item.X += extra / 2; break;
                case OfficeAlignment.Right: foreach (var item in line.Items) item.X += extra; break;
                case OfficeAlignment.Justify:
                    // Justification stretches only the spaces between the first and last visible
                    // item, and not on the last or a hard-ended line: e.g. 12 spare points over 4
                    // spaces move the words after the first to fourth space by 3, 6, 9 and 12.
                    if (!lastLine && !line.HardEnd)
                    {
                        var first = line.Items.FindIndex(item => item.Atom.Kind != AtomKind.Space);
                        var spaces = 0;
                        for (var i = Math.Max(first, 0); i < last; i++) if (line.Items[i].Atom.Kind == AtomKind.Space) spaces++;
                        if (spaces > 0)
                        {
                            var stretch = extra / spaces; var shifted = 0.0;
                            for (var i = Math.Max(first, 0); i <= last; i++)
                            {
                                line.Items[i].X += shifted;
                                if (line.Items[i].Atom.Kind == AtomKind.Space && i < last) shifted += stretch;
                            }
                        }
                    }
                    break;
            }
        }

        var background = new List<OfficeDrawOp>();
        var rendered = new List<OfficeDrawOp>();
        // Paragraph shading fills the band between the indents for the full line height.
        if (paragraph.Shading is { } paragraphShading) background.Add(new OfficeRectOp(paragraph.IndentLeft, 0, Math.Max(0, usableRight - paragraph.IndentLeft), height, paragraphShading));
        foreach (var (from, to, leader, style) in line.Leaders)
        {
            var text = leader.ToString();
            var font = _fonts.Primary(style);
            // Leaders are skipped when the font has no glyph for the leader character.
            if (font.GetGlyphId(leader) == 0) continue;
            var glyphWidth = OfficeFonts.Width(text, font, style.DrawSize);
            if (glyphWidth <= 0) continue;
            // Leader characters fill the tab gap right-aligned, ending half a glyph before the
            // target: from 100 to 200 with 5-point dots gives 19 dots starting at 102.5.
            var count = (int)Math.Floor((to - from - glyphWidth) / glyphWidth);
            if (count > 0) rendered.Add(new OfficeTextOp(to - glyphWidth * (count + 0.5), baseline, new string(leader, count), font, style.DrawSize, style.Color));
        }

        for (var index = 0; index < line.Items.Count;)
        {
            var item = line.Items[index];
            var atom = item.Atom;
            if (atom.Kind == AtomKind.Picture && atom.Image is not null)
            {
                rendered.Add(new OfficeImageOp(atom.Image, item.X, baseline - atom.ImageHeight, atom.Width, atom.ImageHeight));
                index++;
                continue;
            }
            if (atom.Font is null || atom.Kind is not (AtomKind.Text or AtomKind.Space)) { index++; continue; }
            // Neighbouring text and space items with the same font and style that touch exactly
            // are merged into one text op; justified spaces break the contact, so each word is
            // then drawn on its own.
            var text = new StringBuilder(atom.Text);
            var expected = item.X + atom.Width;
            var scan = index + 1;
            for (; scan < line.Items.Count; scan++)
            {
                var next = line.Items[scan];
                if (next.Atom.Kind is not (AtomKind.Text or AtomKind.Space) || next.Atom.Font != atom.Font || next.Atom.Style != atom.Style || Math.Abs(next.X - expected) > 0.01) break;
                text.Append(next.Atom.Text);
                expected = next.X + next.Atom.Width;
            }
            // A run that includes the line's last visible item, or lies after it, loses its
            // trailing spaces and is measured again, so highlight and underline stop at the text.
            var trimmedTrailing = scan > last;
            var value = trimmedTrailing ? text.ToString().TrimEnd(' ') : text.ToString();
            var actualWidth = trimmedTrailing ? OfficeFonts.Width(value, atom.Font, atom.Style.DrawSize) : expected - item.X;
            var style = atom.Style;
            var drawY = baseline - style.Rise;
            // Highlights span the line's ascent and descent around the baseline, whatever the
            // run's rise.
            if (style.Highlight is { } highlight && actualWidth > 0) background.Add(new OfficeRectOp(item.X, Math.Max(0, baseline - ascent), actualWidth, ascent + descent, highlight));
            if (value.Length > 0) rendered.Add(new OfficeTextOp(item.X, drawY, value, atom.Font, style.DrawSize, style.Color));
            // Underline sits 12% of the size below the drawn baseline and strike 28% above it,
            // both with a stroke of 6% of the size but at least 0.5.
            var weight = Math.Max(0.5, style.DrawSize * 0.06);
            if (style.Underline && actualWidth > 0) rendered.Add(new OfficeLineOp(item.X, drawY + style.DrawSize * 0.12, item.X + actualWidth, drawY + style.DrawSize * 0.12, weight, style.Color));
            if (style.Strike && actualWidth > 0) rendered.Add(new OfficeLineOp(item.X, drawY - style.DrawSize * 0.28, item.X + actualWidth, drawY - style.DrawSize * 0.28, weight, style.Color));
            index = scan;
        }
        // Background ops come first in the list so they are painted under the text and lines.
        background.AddRange(rendered);
        return new Strip { Height = height, Ops = background, BreakBefore = line.BreakBefore };
    }

    /// <summary>
    /// Ties a page to the section whose setup and headers apply, and to whether it is that
    /// section's first page, which picks the title-page header and footer.
    /// </summary>
    private sealed class PageRecord(OfficePage page, OfficeSection section, bool firstOfSection)
    {
        internal OfficePage Page { get; } = page;
        internal OfficeSection Section { get; } = section;
        internal bool FirstOfSection { get; } = firstOfSection;
    }

    /// <summary>
    /// Fills pages top to bottom; _y is the next free y on the current page in page coordinates,
    /// and the usable band runs from the section's top margin to the page height minus its bottom
    /// margin. StartSection must come before anything is placed, since NewPage and the margin
    /// properties read the current section.
    /// </summary>
    private sealed class Paginator
    {
        private readonly List<PageRecord> _pages = [];
        private OfficeSection _section = null!;
        private OfficePage _page = null!;
        private double _y;
        private bool _sectionStarted;
        internal IReadOnlyList<PageRecord> Pages => _pages;
        internal OfficeSection Section => _section;
        private double Top => _section.Page.MarginTop;
        private double Bottom => _page.Height - _section.Page.MarginBottom;
        internal double Remaining => Bottom - _y;
        internal double FullHeight => Bottom - Top;
        /// <summary>
        /// A page counts as empty while nothing sits below the top margin, within 0.01.
        /// </summary>
        internal bool Empty => _y <= Top + 0.01;

        internal void StartSection(OfficeSection section)
        {
            // A continuous section keeps writing on the current page, which stays recorded under
            // the earlier section; any other section, and the very first one, starts a new page.
            var sameSection = _page is not null && section.Continuous;
            _section = section;
            _sectionStarted = false;
            if (!sameSection) NewPage();
        }

        internal void NewPage()
        {
            var setup = _section.Page;
            _page = new OfficePage(setup.Width, setup.Height);
            // The first page created after StartSection is flagged as the section's first page.
            _pages.Add(new PageRecord(_page, _section, !_sectionStarted));
            _sectionStarted = true;
            _y = setup.MarginTop;
        }

        /// <summary>
        /// Places a paragraph strip: a break-before starts a new page unless the page is already
        /// empty, spacers are dropped at the top of a page, and a strip that overflows moves to a
        /// new page. A strip taller than a whole page is still drawn on an empty page and runs past
        /// the bottom margin.
        /// </summary>
        internal void Place(OfficeFlowLayout.Strip strip)
        {
            if (strip.BreakBefore && !Empty) NewPage();
            if (strip.Spacer && Empty) return;
            if (_y + strip.Height > Bottom + 0.01 && !Empty)
            {
                NewPage();
                if (strip.Spacer) return;
            }
            Draw(strip.Ops, strip.Height);
        }

        /// <summary>
        /// Draws ops at the current position shifted right by the left margin and advances _y by
        /// the given height without checking for overflow, so callers decide on page breaks first.
        /// </summary>
        internal void Draw(IEnumerable<OfficeDrawOp> ops, double height)
        {
            OfficeDraw.AddMoved(_page.Ops, ops, _section.Page.MarginLeft, _y);
            _y += height;
        }
    }
}
