using System.Globalization;
using System.Reflection;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;

namespace KillerPDF.Services;

/// <summary>
/// Burns stamps and markup into a PDF. Each page gets one drawing per pass, laid over its content
/// by an incremental update (the original bytes stay as they were), drawn as the page is shown:
/// its /Rotate turned further by the viewer's turns not yet written, which the file keeps as they
/// are.
/// </summary>
internal static partial class PdfEngineBurn
{
    /// <summary>
    /// A watermark macro step. Its settings are StampSpec fields by name, in invariant text
    /// ("wmText", "wmRange", "numbersEnabled", "numEdge": "Top", ...); the watermark is on unless a
    /// setting turns it off.
    /// </summary>
    internal static PdfMacroOperationResult ExecuteWatermarkMacro(PdfMacroStep step, ReadOnlyMemory<byte> source,
        IReadOnlyDictionary<string, string> values, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(step);
        var spec = new StampSpec { WmEnabled = true };
        foreach (var (key, text) in step.Settings ?? new Dictionary<string, string>())
        {
            var field = typeof(StampSpec).GetField(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw new ArgumentException($"A watermark step has no setting \"{key}\".");
            field.SetValue(spec, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text, true)
                : Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture));
        }
        return new(Stamp(source.ToArray(), spec, null, null, token));
    }

    /// <summary>The watermark and page numbers of <paramref name="spec"/> on the pages its ranges cover.</summary>
    internal static byte[] Stamp(byte[] source, StampSpec spec, int? onlyPage, IReadOnlyDictionary<int, int>? rotations, CancellationToken token)
    {
        var document = PdfDocument.Open(source);
        var pages = PdfPageInformation.Read(document);
        HashSet<int> marked = spec.WmEnabled ? [.. PdfBurn.StampPageRange(spec.WmRange, pages.Count)] : [];
        HashSet<int> numbered = spec.NumbersEnabled ? [.. PdfBurn.StampPageRange(spec.NumRange, pages.Count)] : [];
        PdfImage? picture = marked.Count > 0 && spec.WmIsImage
            ? OfficeImages.Decode(File.ReadAllBytes(spec.WmImagePath)) ?? throw new InvalidDataException("The watermark picture cannot be read.")
            : null;
        var fonts = new OfficeFonts();
        var units = new List<PdfEditablePageOverlayUnit>();
        for (int index = 0; index < pages.Count; index++)
        {
            if (onlyPage is { } only && only != index || !marked.Contains(index) && !numbered.Contains(index))
                continue;
            token.ThrowIfCancellationRequested();
            var (turn, width, height) = Shown(pages[index], index, rotations);
            var content = new PdfContentStreamBuilder();
            if (marked.Contains(index))
            {
                double angle = spec.WmAngle * Math.PI / 180;
                content.SaveState().SetOpacity(spec.WmOpacity, spec.WmOpacity).Transform(1, 0, 0, 1, width / 2, height / 2);
                if (picture is not null)
                {
                    double w = width * spec.WmImageScale, h = w * picture.Height / picture.Width;
                    content.DrawImage(picture, -w / 2, -h / 2, w, h);
                }
                else
                {
                    var style = new OfficeRunStyle(spec.FontName, spec.WmFontSize);
                    var metrics = fonts.Metrics(fonts.Primary(style));
                    content.Transform(Math.Cos(angle), Math.Sin(angle), -Math.Sin(angle), Math.Cos(angle), 0, 0)
                        .SetFillRgb(spec.WmColorR / 255.0, spec.WmColorG / 255.0, spec.WmColorB / 255.0);
                    // Centred on the ink between the baseline's ascent and descent.
                    ShowLine(content, fonts, style, spec.WmText, -fonts.Measure(spec.WmText, style) / 2,
                        (metrics.Descent - metrics.Ascent) / 2 * style.Size);
                }
                content.RestoreState();
            }
            if (numbered.Contains(index))
            {
                string label = spec.NumFormat.Replace("{n}", (index + spec.NumStart).ToString(CultureInfo.InvariantCulture))
                    .Replace("{total}", (pages.Count + spec.NumStart - 1).ToString(CultureInfo.InvariantCulture));
                var style = new OfficeRunStyle(spec.FontName, spec.NumFontSize);
                var metrics = fonts.Metrics(fonts.Primary(style));
                double labelWidth = fonts.Measure(label, style);
                double x = spec.NumAlignment switch
                {
                    PdfPageFurnitureAlignment.Left => spec.NumMargin,
                    PdfPageFurnitureAlignment.Right => width - spec.NumMargin - labelWidth,
                    _ => (width - labelWidth) / 2,
                };
                double y = spec.NumEdge == PdfPageFurnitureEdge.Top
                    ? height - spec.NumMargin - metrics.Ascent * style.Size
                    : spec.NumMargin + metrics.Descent * style.Size;
                ShowLine(content.SetFillRgb(0, 0, 0), fonts, style, label, x, y);
            }
            units.Add(new(index, pages[index].Width, pages[index].Height, content, [], "Stamps", turn));
        }
        return units.Count == 0 ? source : PdfEditablePageOverlayEditor.AppendMany(document, [.. units]);
    }

    /// <summary>The page's turn as shown and its shown width and height in points.</summary>
    private static (int Turn, double Width, double Height) Shown(PdfPageInformation page, int index, IReadOnlyDictionary<int, int>? rotations)
    {
        int turn = ((page.Rotation + (rotations?.GetValueOrDefault(index) ?? 0)) % 360 + 360) % 360;
        return turn % 180 == 0 ? (turn, page.Width, page.Height) : (turn, page.Height, page.Width);
    }

    /// <summary>
    /// One line of text from (x, baseline), y upward, each run in the installed face that covers it;
    /// glyphs go down in the order the line is shown (BidiLine), as WPF lays it out on the screen.
    /// <paramref name="spacing"/> is the character spacing (Tc) set for it, which each run's glyphs add.
    /// </summary>
    private static void ShowLine(PdfContentStreamBuilder content, OfficeFonts fonts, OfficeRunStyle style, string text, double x, double baseline, double spacing = 0)
    {
        foreach (var (piece, font) in fonts.Segments(BidiLine.Visual(text), style))
        {
            content.BeginText().SetFont(font, style.Size).SetTextMatrix(1, 0, 0, 1, x, baseline).ShowUnicodeText(piece).EndText();
            x += OfficeFonts.Width(piece, font, style.Size) + spacing * piece.EnumerateRunes().Count();
        }
    }
}
