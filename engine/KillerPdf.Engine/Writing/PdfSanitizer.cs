using System.Text;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using static KillerPdf.Engine.Diagnostics.SharpRead;
using PdfDocument = KillerPdf.Engine.Documents.PdfDocument;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace KillerPdf.Engine.Writing;

/// <summary>
/// Takes out of a document the structures that hold content besides its pages' drawing: the
/// finishing pass of a redaction, and the flattening of the burn and of macro steps. The file is
/// rewritten whole, so nothing removed stays behind in an earlier revision.
/// </summary>
public static class PdfSanitizer
{
    /// <summary>The markup annotations; a popup only ever belongs to one, so it goes with them.</summary>
    private static readonly string[] Markup = ["Text", "FreeText", "Line", "Square", "Circle", "Polygon", "PolyLine", "Highlight",
        "Underline", "Squiggly", "StrikeOut", "Caret", "Ink", "Stamp", "FileAttachment", "Sound", "Redact", "Popup"];

    /// <summary>
    /// The document without what each flag names: comments (markup annotations and their popups);
    /// attachments (embedded files, file attachment annotations, associated files); form fields,
    /// whose widgets are drawn into their pages as they appear; layers, with what the default
    /// configuration hides removed and the rest kept as plain content; JavaScript (document scripts
    /// and every action that runs one); links; bookmarks.
    /// </summary>
    /// <exception cref="InvalidOperationException">The document cannot be changed without its owner password.</exception>
    public static byte[] Apply(PdfDocument document, bool removeComments = false, bool removeAttachments = false, bool flattenForms = false,
        bool removeLayers = false, bool removeJavaScript = false, bool removeLinks = false, bool removeBookmarks = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        var sharp = document.OpenSharp(PdfDocumentOpenMode.Modify);
        var catalog = Catalog(sharp);
        // Layers go first, so that a widget on a hidden layer is gone before the forms are drawn.
        HashSet<int>? hidden = removeLayers
            ? [.. PdfOptionalContentInfo.Read(document).Groups.Where(group => !group.IsInitiallyVisible).Select(group => group.ObjectNumber)]
            : null;
        foreach (var page in sharp.Pages.Cast<PdfPage>())
        {
            if (hidden is not null && ContentStream.Decode(page) is (var content, null)
                && Strip(content, FormWriter.Inherited(page, "/Resources") as SharpDictionary, hidden) is { } shown)
                PdfContentRedaction.SetContent(sharp, page, shown);
            if (Array(page, "/Annots") is not { } annotations) continue;
            var kept = new List<PdfItem>();
            var flat = new List<SharpDictionary>();
            foreach (var entry in annotations.Elements)
            {
                var annotation = Value(entry) as SharpDictionary;
                string? subtype = Name(annotation, "/Subtype");
                if (hidden is not null && Hidden(Get(annotation, "/OC"), hidden) || removeComments && Markup.Contains(subtype)
                    || removeAttachments && subtype == "FileAttachment" || removeLinks && subtype == "Link")
                    continue;
                if (flattenForms && subtype == "Widget") flat.Add(annotation!);
                else kept.Add(entry);
            }
            annotations.Elements.Clear();
            foreach (var entry in kept) annotations.Elements.Add(entry);
            Paint(sharp, page, flat);
        }
        if (hidden is not null)
            foreach (var form in sharp.Internals.GetAllObjects().OfType<SharpDictionary>().Where(item => item.Stream is not null && Name(item, "/Subtype") == "Form"))
                if (ContentStream.Decode(form) is (var content, true) && Strip(content, Dict(form, "/Resources"), hidden) is { } shown)
                {
                    form.Elements.Remove("/DecodeParms");
                    form.Elements.SetName("/Filter", "/FlateDecode");
                    form.Stream.Value = PdfObjectWriter.Deflate(shown);
                }
        foreach (var dictionary in Dictionaries(sharp))
        {
            if (removeAttachments) dictionary.Elements.Remove("/AF");
            if (hidden is not null)
            {
                dictionary.Elements.Remove("/OC");
                if (Dict(dictionary, "/Properties") is { } properties)
                    foreach (string key in properties.Elements.Keys.Where(key => Name(Dict(properties, key), "/Type") is "OCG" or "OCMD").ToList())
                        properties.Elements.Remove(key);
            }
            if (!removeJavaScript) continue;
            foreach (string key in new[] { "/A", "/OpenAction" }.Where(key => IsScript(Get(dictionary, key))))
                dictionary.Elements.Remove(key);
            if (Dict(dictionary, "/AA") is not { } triggers) continue;
            foreach (string key in triggers.Elements.Keys.Where(key => IsScript(Get(triggers, key))).ToList())
                triggers.Elements.Remove(key);
            if (triggers.Elements.Count == 0) dictionary.Elements.Remove("/AA");
        }
        var names = Dict(catalog, "/Names");
        if (removeAttachments) names?.Elements.Remove("/EmbeddedFiles");
        if (removeJavaScript) names?.Elements.Remove("/JavaScript");
        if (flattenForms) catalog.Elements.Remove("/AcroForm");
        if (removeLayers) catalog.Elements.Remove("/OCProperties");
        if (removeBookmarks) catalog.Elements.Remove("/Outlines");
        return FormWriter.Save(sharp);
    }

    /// <summary>
    /// The content without what hidden layers draw (their marked sections and XObjects), the shown
    /// layers' sections kept as marked content of no layer; null when nothing changes.
    /// </summary>
    private static byte[]? Strip(byte[] data, SharpDictionary? resources, HashSet<int> hidden)
    {
        var properties = Dict(resources, "/Properties");
        var objects = Dict(resources, "/XObject");
        var output = new MemoryStream();
        int last = 0, depth = 0, hiddenAt = 0;
        foreach (var operation in ContentStream.Parse(data))
        {
            bool drop = hiddenAt > 0;
            string? replacement = null;
            switch (operation.Operator)
            {
                case "BMC" or "BDC":
                    depth++;
                    if (drop || operation.Operands is not [ContentName { Value: "OC" }, ContentName name]) break;
                    if (Hidden(properties?.Elements["/" + name.Value], hidden)) (drop, hiddenAt) = (true, depth);
                    else replacement = "/OC BMC";
                    break;
                case "EMC":
                    if (depth > 0 && depth-- == hiddenAt) hiddenAt = 0;
                    break;
                case "Do":
                    drop |= operation.Operands is [ContentName form] && Hidden(Get(Dict(objects, "/" + form.Value), "/OC"), hidden);
                    break;
            }
            if (!drop && replacement is null) continue;
            output.Write(data, last, operation.Start - last);
            output.Write(Encoding.ASCII.GetBytes(replacement ?? ""));
            last = operation.End;
        }
        if (last == 0) return null;
        output.Write(data, last, data.Length - last);
        return output.ToArray();
    }

    /// <summary>Whether a group, or a membership dictionary by its /OCGs and /P, is off in the default configuration.</summary>
    private static bool Hidden(PdfItem? item, HashSet<int> hidden)
    {
        if (Value(item) is not SharpDictionary group) return false;
        if (Name(group, "/Type") != "OCMD") return ObjectNumber(item) is int number && hidden.Contains(number);
        var members = group.Elements["/OCGs"];
        bool[] shown = [.. (Value(members) is SharpArray ? Entries(members) : members is null ? [] : [members])
            .Select(member => ObjectNumber(member) is not int number || !hidden.Contains(number))];
        return shown.Length > 0 && Name(group, "/P") switch
        {
            "AllOn" => !shown.All(on => on),
            "AnyOff" => shown.All(on => on),
            "AllOff" => shown.Any(on => on),
            _ => !shown.Any(on => on),
        };
    }

    /// <summary>
    /// Draws the annotations' appearances into the page after its own drawing, which is closed in
    /// a state of its own, so they land where they lay. <paramref name="printed"/> draws only those
    /// a printed page shows: with the Print flag and without NoView.
    /// </summary>
    internal static void Paint(SharpDocument sharp, PdfPage page, IEnumerable<SharpDictionary> annotations, bool printed = false)
    {
        string drawing = string.Concat(annotations.Select(annotation => Draw(page, annotation, printed)));
        if (drawing.Length > 0)
            PdfContentRedaction.SetContent(sharp, page, [.. "q\n"u8, .. ContentStream.Decode(page).Data, .. Encoding.Latin1.GetBytes("Q\n" + drawing)]);
    }

    /// <summary>
    /// Paints an annotation's normal appearance (for a button, the state its /AS names) into its /Rect
    /// as a viewer places it: the appearance's /BBox, taken through its /Matrix, fitted to the
    /// rectangle. A hidden annotation, or one without an appearance, paints nothing.
    /// </summary>
    private static string Draw(PdfPage page, SharpDictionary widget, bool printed)
    {
        int flags = (int)(Number(widget, "/F") ?? 0);
        var normal = Get(Dict(widget, "/AP"), "/N");
        if (normal is SharpDictionary { Stream: null } states) normal = Get(states, "/" + Name(widget, "/AS"));
        if ((flags & 2) != 0 || printed && (flags & 36) != 4 || normal is not SharpDictionary { Stream: not null, Reference: not null } form
            || Numbers(widget, "/Rect") is not [var x1, var y1, var x2, var y2] || Numbers(form, "/BBox") is not [var bx1, var by1, var bx2, var by2])
            return "";
        double[] m = Numbers(form, "/Matrix") is { Length: 6 } given ? given : [1, 0, 0, 1, 0, 0];
        var corners = new[] { (bx1, by1), (bx2, by1), (bx1, by2), (bx2, by2) }
            .Select(p => (X: m[0] * p.Item1 + m[2] * p.Item2 + m[4], Y: m[1] * p.Item1 + m[3] * p.Item2 + m[5])).ToList();
        double left = corners.Min(c => c.X), bottom = corners.Min(c => c.Y), width = corners.Max(c => c.X) - left, height = corners.Max(c => c.Y) - bottom;
        if (width <= 0 || height <= 0) return "";
        double sx = Math.Abs(x2 - x1) / width, sy = Math.Abs(y2 - y1) / height;
        form.Elements.SetName("/Subtype", "/Form");
        var objects = Child(FormWriter.Inherited(page, "/Resources") as SharpDictionary ?? Child(page, "/Resources"), "/XObject");
        int index = objects.Elements.Count;
        string name;
        while (objects.Elements.ContainsKey(name = "/Flat" + index)) index++;
        objects.Elements[name] = form.Reference;
        return "q " + string.Join(" ", new[] { sx, 0, 0, sy, Math.Min(x1, x2) - sx * left, Math.Min(y1, y2) - sy * bottom }.Select(ContentStream.Number))
            + " cm " + name + " Do Q\n";
    }

    /// <summary>Whether an action, or one chained after it, runs JavaScript.</summary>
    private static bool IsScript(PdfItem? action, int depth = 0)
        => action is SharpDictionary dictionary && depth < 64 && (Name(dictionary, "/S") == "JavaScript" || dictionary.Elements.ContainsKey("/JS")
            || Items(Get(dictionary, "/Next")).Any(next => IsScript(next, depth + 1)));

    private static double[] Numbers(SharpDictionary dictionary, string key) => [.. Items(Get(dictionary, key)).Select(Number).OfType<double>()];

    /// <summary>The dictionary under <paramref name="key"/>, made when there is none.</summary>
    private static SharpDictionary Child(SharpDictionary parent, string key)
    {
        if (Dict(parent, key) is { } child) return child;
        parent.Elements[key] = child = new SharpDictionary(parent.Owner);
        return child;
    }

    /// <summary>Every dictionary of the file: the objects and the dictionaries written inside them.</summary>
    private static List<SharpDictionary> Dictionaries(SharpDocument sharp)
    {
        var found = new List<SharpDictionary>();
        foreach (var item in sharp.Internals.GetAllObjects()) Visit(item, 0);
        return found;

        void Visit(PdfItem item, int depth)
        {
            if (item is SharpDictionary dictionary) found.Add(dictionary);
            if (depth < 32)
                foreach (var child in item switch { SharpDictionary d => (IEnumerable<PdfItem>)d.Elements.Values, SharpArray a => a.Elements, _ => [] })
                    if (child is SharpDictionary or SharpArray && child is PdfObject { Reference: null }) Visit(child, depth + 1);
        }
    }
}
