using System.Globalization;
using System.Text;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Writing;

namespace KillerPdf.Engine.Editing;

/// <summary>
/// Editable page overlays, written by incremental update: each is a form XObject that the page
/// paints from a content stream of its own appended to /Contents, so removing it takes out exactly
/// that stream. The editing bytes are the form's page-piece data (/PieceInfo, ISO 32000-1 14.5),
/// the place the format keeps for a program's own data. The page's earlier content is wrapped in
/// q … Q once, so no graphics state it leaves behind moves the overlays.
/// </summary>
public static class PdfEditablePageOverlayEditor
{
    /// <summary>On an appended content stream: the form it paints, or /Wrap for the q and Q around the page's own content.</summary>
    private const string Marker = "KillerPDFOverlayForm";

    public static byte[] AppendMany(PdfDocument document, PdfEditablePageOverlayUnit[] units)
    {
        ArgumentNullException.ThrowIfNull(units);
        var update = new PdfIncrementalUpdateBuilder(document);
        var pages = update.PageTree().Pages;
        var boxes = PdfPageInformation.Read(document);
        string date = "(D:" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z)";
        foreach (var unit in units)
        {
            int page = pages[unit.PageIndex].Page;
            var box = boxes[unit.PageIndex];
            double w = unit.Width, h = unit.Height;
            // The form draws the page as shown; its matrix turns that back onto the unrotated box.
            var (width, height, matrix) = ((unit.Rotation % 360 + 360) % 360) switch
            {
                90 => (h, w, $"0 1 -1 0 {N(w)} 0"),
                180 => (w, h, $"-1 0 0 -1 {N(w)} {N(h)}"),
                270 => (h, w, $"0 -1 1 0 0 {N(h)}"),
                _ => (w, h, "1 0 0 1 0 0"),
            };
            string resources = unit.Content.WriteResources(update.Writer);
            int data = update.Writer.Add("<< /Filter /FlateDecode >>", PdfObjectWriter.Deflate(unit.EditingData));
            string description = PdfIncrementalUpdateBuilder.Text(new PdfString((byte[])[0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(unit.Description ?? "")]));
            int form = update.Writer.Add("<< /Type /XObject /Subtype /Form /BBox [0 0 " + N(width) + " " + N(height) + "] /Matrix [" + matrix +
                "] /Resources " + resources + " /LastModified " + date + " /PieceInfo << /KillerPDF << /LastModified " + date +
                " /Private << /EditingData " + data + " 0 R /Description " + description + " >> >> >> /Filter /FlateDecode >>",
                PdfObjectWriter.Deflate(unit.Content.Content));

            var dictionary = (PdfDictionary)update.Current(page);
            var contents = Contents(dictionary, update.Current);
            if (!contents.Any(item => Marked(item, update.Current) is PdfName))
            {
                contents.Insert(0, Stream(update, "q\n", Name("Wrap")));
                contents.Add(Stream(update, "Q\n", Name("Wrap")));
            }
            string name = "KillerPDFOverlay" + form;
            contents.Add(Stream(update, $"q 1 0 0 1 {N(box.Left)} {N(box.Bottom)} cm /{name} Do Q\n", new PdfIndirectReference(form, 0)));
            var pageResources = update.Current(PdfPageTree.Inherited(dictionary, "Resources", update.Current)) as PdfDictionary ?? new PdfDictionary([]);
            var xObjects = update.Current(pageResources.Get("XObject")) as PdfDictionary ?? new PdfDictionary([]);
            // The page gets resources of its own, so a dictionary it shares with other pages stays as it was.
            update.ReplaceObject(page, dictionary.With("Contents", new PdfArray(contents))
                .With("Resources", pageResources.With("XObject", xObjects.With(name, new PdfIndirectReference(form, 0)))));
        }
        return update.Build();
    }

    /// <summary>The overlays the pages paint, in page order and, on a page, in painting order.</summary>
    public static IReadOnlyList<PdfEditablePageOverlay> Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var overlays = new List<PdfEditablePageOverlay>();
        var pages = PdfPageTree.Read(document.CrossReferences.Trailer, document.Resolve).Pages;
        for (int index = 0; index < pages.Count; index++)
        {
            if (document.Resolve(pages[index].Page) is not PdfDictionary page) continue;
            foreach (var item in Contents(page, document.Resolve))
            {
                if (Marked(item, document.Resolve) is not PdfIndirectReference form
                    || document.Resolve(form.ObjectNumber) is not PdfStream drawing
                    || Resolve(Resolve(Resolve(drawing.Dictionary.Get("PieceInfo"), document.Resolve, "KillerPDF"), document.Resolve, "Private"),
                        document.Resolve, "EditingData") is not PdfStream data)
                    continue;
                var bytes = data.Dictionary.Get("Filter") is PdfName ? PdfObjectWriter.Inflate(data.EncodedData.Span) : data.EncodedData.ToArray();
                overlays.Add(new PdfEditablePageOverlay(index, form.ObjectNumber, bytes));
            }
        }
        return overlays;
    }

    /// <summary>Takes <paramref name="overlays"/> off their pages; a page left with none loses the wrap too.</summary>
    public static byte[] Remove(PdfDocument document, PdfEditablePageOverlay[] overlays)
    {
        ArgumentNullException.ThrowIfNull(overlays);
        var update = new PdfIncrementalUpdateBuilder(document);
        var pages = update.PageTree().Pages;
        foreach (var group in overlays.GroupBy(overlay => overlay.PageIndex))
        {
            int page = pages[group.Key].Page;
            var forms = group.Select(overlay => overlay.FormObjectNumber).ToHashSet();
            var dictionary = (PdfDictionary)update.Current(page);
            var contents = Contents(dictionary, update.Current);
            contents.RemoveAll(item => Marked(item, update.Current) is PdfIndirectReference form && forms.Contains(form.ObjectNumber));
            if (!contents.Any(item => Marked(item, update.Current) is PdfIndirectReference))
                contents.RemoveAll(item => Marked(item, update.Current) is PdfName);
            dictionary = dictionary.With("Contents", contents.Count == 0 ? null : new PdfArray(contents));
            if (update.Current(dictionary.Get("Resources")) is PdfDictionary resources && update.Current(resources.Get("XObject")) is PdfDictionary xObjects)
            {
                var kept = xObjects.Where(entry => !(entry.Value is PdfIndirectReference form && forms.Contains(form.ObjectNumber)));
                dictionary = dictionary.With("Resources", resources.With("XObject", new PdfDictionary(kept)));
            }
            update.ReplaceObject(page, dictionary);
        }
        return update.Build();
    }

    /// <summary>The page's content streams as a list of references (or direct values).</summary>
    private static List<PdfObject> Contents(PdfDictionary page, Func<int, PdfObject> resolve) => page.Get("Contents") switch
    {
        null => [],
        PdfArray array => [.. array],
        PdfIndirectReference reference when resolve(reference.ObjectNumber) is PdfArray array => [.. array],
        var single => [single],
    };

    private static PdfObject? Marked(PdfObject item, Func<int, PdfObject> resolve)
        => (PdfPageTree.Resolve(item, resolve) as PdfStream)?.Dictionary.Get(Marker);

    private static PdfIndirectReference Stream(PdfIncrementalUpdateBuilder update, string content, PdfObject marker)
        => new(update.Add(new PdfStream(new PdfDictionary([new(Name(Marker), marker)]), Encoding.ASCII.GetBytes(content))), 0);

    private static PdfObject? Resolve(PdfObject? dictionary, Func<int, PdfObject> resolve, string key)
        => (PdfPageTree.Resolve(dictionary, resolve) as PdfDictionary)?.Get(key) is { } value ? PdfPageTree.Resolve(value, resolve) : null;

    private static PdfName Name(string value) => PdfIncrementalUpdateBuilder.Name(value);

    private static string N(double value) => value.ToString("0.#####", CultureInfo.InvariantCulture);
}
