using KillerPdf.Engine.Writing;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using static KillerPdf.Engine.Diagnostics.SharpRead;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpDocument = PdfSharp.Pdf.PdfDocument;
using SharpPage = PdfSharp.Pdf.PdfPage;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// Draws source pages onto new sheets as form XObjects: each page's chosen box is scaled to fit
/// its cell, centred, turned with the page's own rotation (and a quarter turn more when that fits
/// better and the preset allows), and clipped to the box. Printer's marks follow the preset.
/// </summary>
internal sealed class SheetComposer : IDisposable
{
    private readonly PdfImpositionPreset _preset;
    private readonly XPdfForm _form;
    private readonly (XRect Box, int Rotation)[] _pages;
    private readonly SharpDocument _output = new();
    private readonly double _cellWidth, _cellHeight;

    internal SheetComposer(ReadOnlyMemory<byte> source, PdfImpositionPreset preset)
    {
        _preset = preset;
        _cellWidth = (preset.SheetWidth - 2 * preset.Margin - (preset.Columns - 1) * preset.Gutter) / preset.Columns;
        _cellHeight = (preset.SheetHeight - 2 * preset.Margin - (preset.Rows - 1) * preset.Gutter) / preset.Rows;
        if (preset.Columns < 1 || preset.Rows < 1 || !(_cellWidth > 0) || !(_cellHeight > 0))
            throw new ArgumentException("The sheet leaves no room for its cells inside the margin and gutters.", nameof(preset));
        var read = PdfReader.Open(new MemoryStream(source.ToArray(), false), PdfDocumentOpenMode.Import);
        FormWriter.KeepMetadata(read, _output);
        _pages = [.. read.Pages.Cast<SharpPage>().Select(page => (Box(page, preset.SourceBox), (page.Rotate % 360 + 360) % 360))];
        // PDFsharp turns a form by its page's /Rotate but still sizes and flips it unturned, so the
        // forms come from upright copies of the pages and Draw does the turning. A form carries only
        // the page's content, so the annotations a printed page shows are drawn into the copies.
        var upright = new SharpDocument();
        foreach (SharpPage page in read.Pages)
        {
            var added = upright.AddPage(page);
            added.Rotate = 0;
            PdfSanitizer.Paint(upright, added, Entries(Get(added, "/Annots")).Select(Value).OfType<SharpDictionary>(), printed: true);
        }
        var copy = new MemoryStream();
        upright.Save(copy);
        copy.Position = 0;
        _form = XPdfForm.FromStream(copy);
    }

    internal int PageCount => _pages.Length;

    /// <summary>Fills the cells of new sheets with <paramref name="slots"/> in order, row by row from the top left.</summary>
    internal void Place(IEnumerable<Slot> slots, CancellationToken token)
    {
        foreach (var sheet in slots.Chunk(_preset.Columns * _preset.Rows))
        {
            token.ThrowIfCancellationRequested();
            var placed = new List<XRect>();
            Sheet(g =>
            {
                for (int index = 0; index < sheet.Length; index++)
                {
                    if (sheet[index].Page is not int page) continue;
                    var cell = new XRect(_preset.Margin + index % _preset.Columns * (_cellWidth + _preset.Gutter),
                        _preset.Margin + index / _preset.Columns * (_cellHeight + _preset.Gutter), _cellWidth, _cellHeight);
                    var (scale, rotation) = Fit(page, cell.Width, cell.Height);
                    var (width, height) = Turned(page, rotation);
                    double x = cell.X + cell.Width / 2 + sheet[index].Shift, y = cell.Y + cell.Height / 2;
                    Draw(g, page, x, y, scale, rotation);
                    placed.Add(new XRect(x - width * scale / 2, y - height * scale / 2, width * scale, height * scale));
                }
                return placed;
            });
        }
    }

    /// <summary>
    /// Enlarges one page over Columns × Rows sheets: the printable areas, less
    /// <paramref name="overlap"/> where neighbours meet, together hold the page scaled to fit.
    /// </summary>
    internal void Poster(int page, double overlap, CancellationToken token)
    {
        double tileWidth = _preset.SheetWidth - 2 * _preset.Margin, tileHeight = _preset.SheetHeight - 2 * _preset.Margin;
        if (overlap < 0 || overlap >= Math.Min(tileWidth, tileHeight))
            throw new ArgumentOutOfRangeException(nameof(overlap), "The overlap must be less than a tile.");
        double posterWidth = _preset.Columns * (tileWidth - overlap) + overlap, posterHeight = _preset.Rows * (tileHeight - overlap) + overlap;
        var (scale, rotation) = Fit(page, posterWidth, posterHeight);
        for (int tile = 0; tile < _preset.Columns * _preset.Rows; tile++)
        {
            token.ThrowIfCancellationRequested();
            var area = new XRect(_preset.Margin, _preset.Margin, tileWidth, tileHeight);
            double x = _preset.Margin - tile % _preset.Columns * (tileWidth - overlap) + posterWidth / 2;
            double y = _preset.Margin - tile / _preset.Columns * (tileHeight - overlap) + posterHeight / 2;
            Sheet(g =>
            {
                var state = g.Save();
                g.IntersectClip(area);
                Draw(g, page, x, y, scale, rotation);
                g.Restore(state);
                return [area];
            });
        }
    }

    internal byte[] Save() => FormWriter.Save(_output);

    public void Dispose() => _form.Dispose();

    /// <summary>Adds a sheet, lets <paramref name="draw"/> place pages and return their rectangles, then adds the marks.</summary>
    private void Sheet(Func<XGraphics, List<XRect>> draw)
    {
        var sheet = _output.AddPage();
        sheet.Width = XUnit.FromPoint(_preset.SheetWidth);
        sheet.Height = XUnit.FromPoint(_preset.SheetHeight);
        int number = _output.PageCount;
        using (var g = XGraphics.FromPdfPage(sheet))
        {
            // A duplex sheet turned over on its short edge gets its back printed upside down, so
            // that both sides read the same way up.
            if (_preset.Duplex && _preset.BindingEdge == PdfImpositionBindingEdge.ShortEdge && number % 2 == 0)
                g.RotateAtTransform(180, new XPoint(_preset.SheetWidth / 2, _preset.SheetHeight / 2));
            Marks(g, draw(g));
        }
        if (_preset.IncludePageInformation && _preset.Margin > 4)
            PageStamp.Append(sheet, $"{_preset.Name}  {number}", _preset.Margin, _preset.SheetHeight - _preset.Margin / 2 - 2, Math.Min(6, _preset.Margin / 2));
    }

    private void Draw(XGraphics g, int page, double x, double y, double scale, int rotation)
    {
        var box = _pages[page].Box;
        _form.PageIndex = page;
        var state = g.Save();
        g.TranslateTransform(x, y);
        g.RotateTransform(rotation);
        g.ScaleTransform(scale);
        g.IntersectClip(new XRect(-box.Width / 2, -box.Height / 2, box.Width, box.Height));
        g.DrawImage(_form, -box.Width / 2 - box.X, -box.Height / 2 - box.Y, _form.PointWidth, _form.PointHeight);
        g.Restore(state);
    }

    /// <summary>The scale that fits the page into the space, and the rotation it is drawn at.</summary>
    private (double Scale, int Rotation) Fit(int page, double width, double height)
    {
        double ScaleAt(int rotation)
        {
            var (w, h) = Turned(page, rotation);
            return Math.Min(width / w, height / h);
        }
        int rotation = _pages[page].Rotation;
        return _preset.RotateToFit && ScaleAt(rotation + 90) > ScaleAt(rotation) * 1.0001
            ? (ScaleAt(rotation + 90), (rotation + 90) % 360) : (ScaleAt(rotation), rotation);
    }

    private (double Width, double Height) Turned(int page, int rotation)
    {
        var box = _pages[page].Box;
        return rotation % 180 == 0 ? (box.Width, box.Height) : (box.Height, box.Width);
    }

    private void Marks(XGraphics g, List<XRect> placed)
    {
        var ink = new XPen(XColor.FromCmyk(1, 1, 1, 1), 0.25);
        double width = _preset.SheetWidth, height = _preset.SheetHeight, margin = _preset.Margin;
        if (_preset.IncludeCropMarks)
            foreach (var rect in placed)
                foreach (double x in new[] { rect.Left, rect.Right })
                    foreach (double y in new[] { rect.Top, rect.Bottom })
                    {
                        double outX = x == rect.Left ? -1 : 1, outY = y == rect.Top ? -1 : 1;
                        g.DrawLine(ink, x + outX * 3, y, x + outX * 12, y);
                        g.DrawLine(ink, x, y + outY * 3, x, y + outY * 12);
                    }
        if (_preset.IncludeRegistrationMarks && margin > 4)
        {
            double r = Math.Min(6, margin / 3);
            foreach (var (x, y) in new[] { (width / 2, margin / 2), (width / 2, height - margin / 2), (margin / 2, height / 2), (width - margin / 2, height / 2) })
            {
                g.DrawEllipse(ink, x - r * 0.6, y - r * 0.6, r * 1.2, r * 1.2);
                g.DrawLine(ink, x - r, y, x + r, y);
                g.DrawLine(ink, x, y - r, x, y + r);
            }
        }
        if (_preset.IncludeFoldMarks)
        {
            // Folds run through the middle of each gutter; the marks sit in the margins.
            var dashed = new XPen(ink) { DashStyle = XDashStyle.Dash };
            for (int column = 1; column < _preset.Columns; column++)
            {
                double x = margin + column * (_cellWidth + _preset.Gutter) - _preset.Gutter / 2;
                g.DrawLine(dashed, x, 0, x, margin * 0.6);
                g.DrawLine(dashed, x, height - margin * 0.6, x, height);
            }
            for (int row = 1; row < _preset.Rows; row++)
            {
                double y = margin + row * (_cellHeight + _preset.Gutter) - _preset.Gutter / 2;
                g.DrawLine(dashed, 0, y, margin * 0.6, y);
                g.DrawLine(dashed, width - margin * 0.6, y, width, y);
            }
        }
        if (_preset.IncludeColorBars && margin > 4)
        {
            double size = Math.Min(10, margin * 0.6);
            double[][] inks = [[1, 0, 0, 0], [0, 1, 0, 0], [0, 0, 1, 0], [0, 0, 0, 1], [1, 1, 0, 0], [1, 0, 1, 0], [0, 1, 1, 0], [0, 0, 0, 0.5]];
            for (int index = 0; index < inks.Length; index++)
                g.DrawRectangle(new XSolidBrush(XColor.FromCmyk(inks[index][0], inks[index][1], inks[index][2], inks[index][3])),
                    margin + index * size, height - margin / 2 - size / 2, size, size);
        }
    }

    /// <summary>The chosen box within the media box, measured from its top-left corner (XGraphics
    /// space); a box the page lacks falls back to the crop box, then the media box.</summary>
    private static XRect Box(SharpPage page, PdfImpositionSourceBox which)
    {
        var media = page.MediaBox;
        var box = which switch
        {
            PdfImpositionSourceBox.Bleed => page.EffectiveBleedBoxReadOnly,
            PdfImpositionSourceBox.Trim => page.EffectiveTrimBoxReadOnly,
            PdfImpositionSourceBox.Art => page.EffectiveArtBoxReadOnly,
            _ => page.EffectiveCropBoxReadOnly,
        };
        if (box.IsZero) box = media;
        return new XRect(box.X1 - media.X1, media.Y2 - box.Y2, box.Width, box.Height);
    }
}
