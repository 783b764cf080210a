using System.Globalization;
using System.Text;
using KillerPdf.Engine.Authoring;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace KillerPdf.Engine.Documents;

/// <summary>Fills a document's form fields.</summary>
public static class PdfFormFiller
{
    /// <summary>
    /// Writes the values into the fields of those full names and returns the whole saved file.
    /// Text and choice fields get a new appearance drawn with their /DA font (its size and style
    /// replaced by <paramref name="textFontSizes"/> and <paramref name="textStyles"/>); check boxes and
    /// radio buttons switch their /AS to the state chosen, a radio value naming a button's state
    /// or its /Opt export value, and empty or "Off" clearing the group. A name no field carries,
    /// or a value for another kind of field, is passed over. The form's XFA is dropped, since
    /// viewers that read it would show its old data.
    /// </summary>
    /// <exception cref="ArgumentException">A radio value that no button of its field has, or a style
    /// font that is not a standard Helvetica, Times or Courier face.</exception>
    /// <exception cref="InvalidOperationException">The document is locked, or only its user password is known.</exception>
    public static byte[] Fill(
        PdfDocument document,
        IReadOnlyDictionary<string, string> textValues,
        IReadOnlyDictionary<string, string> choiceValues,
        IReadOnlyDictionary<string, IReadOnlyList<string>> multiChoiceValues,
        IReadOnlyDictionary<string, bool> checkBoxValues,
        IReadOnlyDictionary<string, string> radioValues,
        IReadOnlyDictionary<string, double> textFontSizes,
        IReadOnlyDictionary<string, FormTextStyle>? textStyles = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var writer = new FormWriter(document.OpenSharp(PdfDocumentOpenMode.Modify));
        if (writer.Form(create: false) is { } form)
        {
            foreach (var field in writer.Fields())
            {
                int flags = FormWriter.Inherited(field.Node, "/Ff") is PdfInteger ff ? ff.Value : 0;
                switch ((FormWriter.Inherited(field.Node, "/FT") as PdfName)?.Value)
                {
                    case "/Tx":
                        bool sized = textFontSizes.TryGetValue(field.Name, out double size);
                        FormTextStyle? style = null;
                        bool styled = textStyles?.TryGetValue(field.Name, out style) == true;
                        if (textValues.TryGetValue(field.Name, out var text)) field.Node.Elements["/V"] = FormWriter.TextString(text);
                        else if (!sized && !styled) break;
                        if (sized || styled) field.Node.Elements["/DA"] = new PdfString(writer.Restyle(writer.Appearance(field.Node), sized ? size : null, style));
                        writer.Redraw(field);
                        break;
                    case "/Ch":
                        if (choiceValues.TryGetValue(field.Name, out var choice)) writer.Select(field, [choice]);
                        else if (multiChoiceValues.TryGetValue(field.Name, out var choices)) writer.Select(field, choices);
                        else break;
                        writer.Redraw(field);
                        break;
                    case "/Btn" when (flags & FormWriter.Radio) != 0:
                        if (radioValues.TryGetValue(field.Name, out var radio)) writer.Choose(field, radio);
                        break;
                    case "/Btn" when (flags & FormWriter.PushButton) == 0:
                        if (checkBoxValues.TryGetValue(field.Name, out bool on)) writer.Check(field, on);
                        break;
                }
            }
            form.Elements.Remove("/XFA");
            // Letters the standard encoding lacks were drawn as '?': let viewers that can do better redraw.
            if (writer.Approximated) form.Elements.SetBoolean("/NeedAppearances", true);
        }
        return FormWriter.Save(writer.Sharp);
    }

    /// <summary>
    /// Gives each widget of the text or choice field called <paramref name="fieldName"/> the border
    /// (none when <paramref name="color"/> is null or <paramref name="width"/> is 0) in its /MK and
    /// /BS, draws it again and returns the whole saved file. Dashed and underlined borders are drawn
    /// so; beveled and inset ones are drawn solid, their /S kept for viewers that draw their own.
    /// </summary>
    /// <exception cref="InvalidOperationException">No text or choice field has that name, the document
    /// is locked, or only its user password is known.</exception>
    public static byte[] SetBorder(PdfDocument document, string fieldName, PdfRgbColor? color, double width, PdfFormFieldBorderStyle style)
    {
        ArgumentNullException.ThrowIfNull(document);
        var writer = new FormWriter(document.OpenSharp(PdfDocumentOpenMode.Modify));
        var field = writer.Fields().FirstOrDefault(field => field.Name == fieldName && (FormWriter.Inherited(field.Node, "/FT") as PdfName)?.Value is "/Tx" or "/Ch")
            ?? throw new InvalidOperationException($"The form has no text or choice field named \"{fieldName}\".");
        bool none = color is null || width <= 0;
        foreach (var widget in field.Widgets)
        {
            if (widget.Elements.GetDictionary("/MK") is not { } mk) widget.Elements["/MK"] = mk = new SharpDictionary(writer.Sharp);
            if (none) mk.Elements.Remove("/BC");
            else mk.Elements["/BC"] = new SharpArray(writer.Sharp, new PdfReal(color!.Red), new PdfReal(color.Green), new PdfReal(color.Blue));
            var bs = new SharpDictionary(writer.Sharp);
            bs.Elements.SetReal("/W", none ? 0 : width);
            bs.Elements.SetName("/S", "/" + "SDBIU"[(int)style]);
            if (style == PdfFormFieldBorderStyle.Dashed) bs.Elements["/D"] = new SharpArray(writer.Sharp, new PdfInteger(3));
            widget.Elements["/BS"] = bs;
        }
        writer.Redraw(field);
        return FormWriter.Save(writer.Sharp);
    }
}

/// <summary>
/// Field-level work on a PDFsharp parse opened for changing: the field tree, values, new text
/// fields and their appearance streams, drawn with the standard fonts' metrics.
/// </summary>
internal sealed class FormWriter(SharpDocument sharp)
{
    internal const int Multiline = 1 << 12, Password = 1 << 13, Radio = 1 << 15, PushButton = 1 << 16, Combo = 1 << 17, Comb = 1 << 24;

    private readonly Dictionary<string, SharpDictionary> _standardFonts = [];

    internal SharpDocument Sharp { get; } = sharp;

    internal bool Approximated { get; private set; }

    internal sealed record Field(string Name, SharpDictionary Node, IReadOnlyList<SharpDictionary> Widgets);

    /// <summary>The catalog's /AcroForm; when <paramref name="create"/>, made with an empty field list if missing.</summary>
    internal SharpDictionary? Form(bool create)
    {
        var catalog = Sharp.Internals.Catalog;
        var form = catalog.Elements.GetDictionary("/AcroForm");
        if (form is not null || !create) return form;
        form = new SharpDictionary(Sharp);
        form.Elements["/Fields"] = new SharpArray(Sharp);
        Sharp.Internals.AddObject(form);
        catalog.Elements["/AcroForm"] = form.Reference;
        return form;
    }

    /// <summary>The terminal fields under /Fields with their full names and widgets, in tree order.</summary>
    internal List<Field> Fields()
    {
        var fields = new List<Field>();
        var seen = new HashSet<SharpDictionary>(ReferenceEqualityComparer.Instance);
        if (Form(false)?.Elements.GetArray("/Fields") is { } top) Walk(top, null, 0);
        return fields;

        void Walk(SharpArray kids, string? parent, int depth)
        {
            foreach (var node in kids.Elements.Select(Resolve).OfType<SharpDictionary>())
            {
                // A kid without /T is a widget of its parent, not a field.
                if (depth > 32 || !seen.Add(node) || parent is not null && !node.Elements.ContainsKey("/T")) continue;
                string name = parent is null ? node.Elements.GetString("/T") : parent + "." + node.Elements.GetString("/T");
                var children = node.Elements.GetArray("/Kids")?.Elements.Select(Resolve).OfType<SharpDictionary>().ToList();
                if (children?.Any(kid => kid.Elements.ContainsKey("/T")) == true) Walk(node.Elements.GetArray("/Kids")!, name, depth + 1);
                else fields.Add(new(name, node, children is { Count: > 0 } ? children : [node]));
            }
        }
    }

    /// <summary>The value of <paramref name="key"/> on the node or the nearest parent that has it.</summary>
    internal static PdfItem? Inherited(SharpDictionary? node, string key)
    {
        for (int depth = 0; node is not null && depth < 64; node = node.Elements.GetDictionary("/Parent"), depth++)
            if (node.Elements.ContainsKey(key)) return Resolve(node.Elements[key]);
        return null;
    }

    internal string Appearance(SharpDictionary node) =>
        (Inherited(node, "/DA") as PdfString)?.Value ?? (Form(false)?.Elements.GetValue("/DA") as PdfString)?.Value ?? "/Helv 0 Tf 0 g";

    /// <summary>A /DA with its size and, for a style, its font and ink replaced.</summary>
    internal string Restyle(string appearance, double? size, FormTextStyle? style)
    {
        var (font, oldSize, ink) = Parse(appearance);
        if (style is not null)
        {
            string baseFont = ResourceNames.ContainsKey(style.FontName) ? style.FontName
                : throw new ArgumentException($"\"{style.FontName}\" is not a standard Helvetica, Times or Courier font.", nameof(style));
            font = ResourceNames[baseFont];
            Font(font, baseFont);
            ink = $"{N(style.Color.Red)} {N(style.Color.Green)} {N(style.Color.Blue)} rg";
        }
        return $"/{font} {N(size ?? oldSize)} Tf {ink}";
    }

    internal void Select(Field field, IReadOnlyList<string> values)
    {
        var options = Options(field.Node);
        if (values.Count == 0) field.Node.Elements.Remove("/V");
        else field.Node.Elements["/V"] = values.Count == 1 ? TextString(values[0]) : new SharpArray(Sharp, [.. values.Select(TextString)]);
        int[] chosen = [.. values.Select(value => options.FindIndex(option => option.Export == value)).Where(index => index >= 0).Order()];
        if (chosen.Length == 0) field.Node.Elements.Remove("/I");
        else field.Node.Elements["/I"] = new SharpArray(Sharp, [.. chosen.Select(index => new PdfInteger(index))]);
    }

    internal void Check(Field field, bool on)
    {
        string? first = null;
        foreach (var widget in field.Widgets)
        {
            string state = OnState(widget) ?? "/Yes";
            first ??= state;
            widget.Elements.SetName("/AS", on ? state : "/Off");
        }
        field.Node.Elements.SetName("/V", on ? first ?? "/Yes" : "/Off");
    }

    internal void Choose(Field field, string value)
    {
        var exports = field.Node.Elements.GetArray("/Opt");
        string? chosen = null;
        if (value.Length > 0 && value != "Off")
        {
            for (int i = 0; i < field.Widgets.Count && chosen is null; i++)
                if (OnState(field.Widgets[i]) is { } state && (state == "/" + value || exports is not null && i < exports.Elements.Count && Resolve(exports.Elements[i]) is PdfString export && export.Value == value))
                    chosen = state;
            if (chosen is null) throw new ArgumentException($"No button of the field \"{field.Name}\" has the value \"{value}\".", nameof(value));
        }
        foreach (var widget in field.Widgets)
            widget.Elements.SetName("/AS", OnState(widget) is { } state && state == chosen ? state : "/Off");
        field.Node.Elements.SetName("/V", chosen ?? "/Off");
    }

    /// <summary>Adds an empty text field with one widget on the page.</summary>
    internal void AddTextField(int pageIndex, string name, PdfContentBounds bounds)
    {
        var form = Form(create: true)!;
        if (form.Elements.GetArray("/Fields") is not { } fields) form.Elements["/Fields"] = fields = new SharpArray(Sharp);
        var page = Sharp.Pages[pageIndex];
        var widget = new SharpDictionary(Sharp);
        widget.Elements.SetName("/Type", "/Annot");
        widget.Elements.SetName("/Subtype", "/Widget");
        widget.Elements.SetName("/FT", "/Tx");
        widget.Elements["/T"] = TextString(name);
        widget.Elements["/Rect"] = new SharpArray(Sharp, new PdfReal(bounds.Left), new PdfReal(bounds.Bottom), new PdfReal(bounds.Right), new PdfReal(bounds.Top));
        widget.Elements.SetInteger("/F", 4);
        // A box with room for more than two lines takes several.
        if (bounds.Height > 30) widget.Elements.SetInteger("/Ff", Multiline);
        widget.Elements["/DA"] = new PdfString("/Helv 0 Tf 0 g");
        Sharp.Internals.AddObject(widget);
        widget.Elements["/P"] = page.Reference;
        fields.Elements.Add(widget.Reference!);
        Annotations(page).Elements.Add(widget.Reference!);
        Redraw(new Field(name, widget, [widget]));
    }

    /// <summary>Draws each widget of a text or choice field again from its current value.</summary>
    internal void Redraw(Field field)
    {
        int flags = Inherited(field.Node, "/Ff") is PdfInteger ff ? ff.Value : 0;
        bool choice = (Inherited(field.Node, "/FT") as PdfName)?.Value == "/Ch";
        var options = choice ? Options(field.Node) : [];
        string[] values = Inherited(field.Node, "/V") switch
        {
            PdfString text => [text.Value],
            SharpArray array => [.. array.Elements.Select(Resolve).OfType<PdfString>().Select(text => text.Value)],
            _ => [],
        };
        foreach (var widget in field.Widgets)
        {
            if (choice && (flags & Combo) == 0)
            {
                var selected = values.Select(value => options.FindIndex(option => option.Export == value)).ToHashSet();
                Draw(field.Node, widget, flags, options.Select(option => option.Display).ToList(), selected, field.Node.Elements.GetInteger("/TI"));
            }
            else
            {
                // A combo box shows the display text of the option whose export value it holds.
                string shown = values.FirstOrDefault() is { } value ? options.FirstOrDefault(option => option.Export == value).Display ?? value : "";
                Draw(field.Node, widget, flags, [(flags & Password) != 0 ? new string('*', shown.Length) : shown], null, 0);
            }
        }
    }

    /// <summary>
    /// Replaces the widget's normal appearance: its /MK background and border, then the lines
    /// clipped to the inner box. A list box draws <paramref name="lines"/> from its top index with the
    /// <paramref name="selected"/> ones marked; anything else draws one value, wrapped when multiline,
    /// one letter a cell for a comb field. Size 0 fits the text to the box.
    /// </summary>
    private void Draw(SharpDictionary node, SharpDictionary widget, int flags, IReadOnlyList<string> lines, ISet<int>? selected, int top)
    {
        var rect = widget.Elements.GetRectangle("/Rect");
        double w = Math.Abs(rect.X2 - rect.X1), h = Math.Abs(rect.Y2 - rect.Y1);
        var (font, size, ink) = Parse(Appearance(node));
        var (fontObject, widths) = Font(font, null);
        int quadding = Inherited(node, "/Q") is PdfInteger q ? q.Value : Form(false)?.Elements.GetInteger("/Q") ?? 0;
        var mk = widget.Elements.GetDictionary("/MK");
        var bs = widget.Elements.GetDictionary("/BS");
        string? fill = Color(mk, "/BG", "rg", "g", "k"), stroke = Color(mk, "/BC", "RG", "G", "K");
        double border = stroke is null ? 0 : bs?.Elements.ContainsKey("/W") == true ? bs.Elements.GetReal("/W") : 1;
        double pad = border + 2, inner = Math.Max(0, w - 2 * pad);

        var content = new StringBuilder();
        if (fill is not null) content.Append($"{fill} 0 0 {N(w)} {N(h)} re f\n");
        string? edge = bs?.Elements.GetName("/S");
        if (border > 0) content.Append(edge == "/U" ? $"{N(border)} w {stroke} 0 {N(border / 2)} m {N(w)} {N(border / 2)} l S\n"
            : $"{(edge == "/D" ? "[3] 0 d " : "")}{N(border)} w {stroke} {N(border / 2)} {N(border / 2)} {N(w - border)} {N(h - border)} re S\n");
        content.Append($"/Tx BMC\nq\n{N(pad)} {N(pad)} {N(inner)} {N(Math.Max(0, h - 2 * pad))} re W n\n");
        double Width(string text) => Encode(text).Sum(b => widths[b]) / 1000.0;
        bool multiline = (flags & Multiline) != 0;
        if (size <= 0)
        {
            size = multiline || selected is not null ? 12 : Math.Clamp((h - 2 * pad) / 1.15, 4, 12);
            if (!multiline && selected is null && Width(lines[0]) * size > inner) size = Math.Max(4, inner / Width(lines[0]));
        }
        double leading = size * 1.15;
        var placed = new List<(string Text, double X, double Y)>();
        if (selected is not null)
        {
            for (int i = Math.Max(0, top), row = 0; i < lines.Count; i++, row++)
            {
                double y = h - pad - (row + 1) * leading;
                if (selected.Contains(i)) content.Append($"0.6 0.75 0.9 rg {N(pad)} {N(y)} {N(inner)} {N(leading)} re f\n");
                placed.Add((lines[i], pad + 1, y + leading - size * 0.9));
            }
        }
        else if (multiline)
        {
            double y = h - pad - size;
            foreach (var line in Wrap(lines[0], text => Width(text) * size, inner))
            {
                placed.Add((line, Aligned(Width(line) * size), y));
                y -= leading;
            }
        }
        else if ((flags & Comb) != 0 && Inherited(node, "/MaxLen") is PdfInteger { Value: > 0 } maxLen)
        {
            double cell = w / maxLen.Value;
            var letters = lines[0].EnumerateRunes().Select(rune => rune.ToString()).ToList();
            for (int i = 0; i < letters.Count; i++)
                placed.Add((letters[i], cell * i + (cell - Width(letters[i]) * size) / 2, (h - size) / 2 + 0.22 * size));
        }
        else
        {
            placed.Add((lines[0], Aligned(Width(lines[0]) * size), (h - size) / 2 + 0.22 * size));
        }
        content.Append($"BT\n/{font} {N(size)} Tf {ink}\n");
        foreach (var (text, x, y) in placed)
            content.Append($"1 0 0 1 {N(x)} {N(y)} Tm ({Escape(Encode(text))}) Tj\n");
        content.Append("ET\nQ\nEMC\n");

        var form = new SharpDictionary(Sharp);
        form.Elements.SetName("/Type", "/XObject");
        form.Elements.SetName("/Subtype", "/Form");
        form.Elements["/BBox"] = new SharpArray(Sharp, new PdfReal(0), new PdfReal(0), new PdfReal(w), new PdfReal(h));
        var fonts = new SharpDictionary(Sharp);
        fonts.Elements["/" + font] = fontObject;
        var resources = new SharpDictionary(Sharp);
        resources.Elements["/Font"] = fonts;
        form.Elements["/Resources"] = resources;
        form.CreateStream(Encoding.Latin1.GetBytes(content.ToString()));
        Sharp.Internals.AddObject(form);
        var appearances = new SharpDictionary(Sharp);
        appearances.Elements["/N"] = form.Reference;
        widget.Elements["/AP"] = appearances;

        double Aligned(double width) => quadding switch
        {
            1 => (w - width) / 2,
            2 => w - pad - width,
            _ => pad,
        };
    }

    /// <summary>
    /// The font a /DA names, from the form's /DR, with its widths. A font the form lacks is added
    /// (<paramref name="baseFont"/>, or Helvetica); a composite font, whose codes a plain string
    /// cannot reach, is drawn with Helvetica in the appearance.
    /// </summary>
    private (PdfItem Font, int[] Widths) Font(string name, string? baseFont)
    {
        var form = Form(create: true)!;
        if (form.Elements.GetDictionary("/DR") is not { } dr) form.Elements["/DR"] = dr = new SharpDictionary(Sharp);
        if (dr.Elements.GetDictionary("/Font") is not { } fonts) dr.Elements["/Font"] = fonts = new SharpDictionary(Sharp);
        if (Resolve(fonts.Elements["/" + name]) is not SharpDictionary font)
        {
            font = Standard(baseFont ?? ResourceNames.FirstOrDefault(pair => pair.Value == name).Key ?? "Helvetica");
            fonts.Elements["/" + name] = font.Reference;
        }
        if (font.Elements.GetName("/Subtype") == "/Type0") font = Standard("Helvetica");
        string family = font.Elements.GetName("/BaseFont");
        int[] widths = [.. Enumerable.Range(0, 256).Select(code => family.Contains("Courier") ? 600
            : code is >= 32 and < 127 ? (family.Contains("Times") ? TimesWidths : HelveticaWidths)[code - 32]
            : family.Contains("Times") ? 500 : 556)];
        if (font.Elements.GetArray("/Widths") is { } stated)
        {
            int first = font.Elements.GetInteger("/FirstChar");
            for (int i = 0; i < stated.Elements.Count && first + i is >= 0 and < 256; i++)
                if (Resolve(stated.Elements[i]) is PdfInteger or PdfReal && stated.Elements.GetReal(i) > 0)
                    widths[first + i] = (int)stated.Elements.GetReal(i);
        }
        return (font.Reference ?? (PdfItem)font, widths);
    }

    private SharpDictionary Standard(string baseFont)
    {
        if (_standardFonts.TryGetValue(baseFont, out var font)) return font;
        font = new SharpDictionary(Sharp);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/" + baseFont);
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        Sharp.Internals.AddObject(font);
        return _standardFonts[baseFont] = font;
    }

    /// <summary>The text in WinAnsiEncoding; a letter it lacks becomes '?'.</summary>
    private byte[] Encode(string text)
    {
        var bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            int high = c == '\uFFFD' ? -1 : WinAnsiHigh.IndexOf(c);
            bytes[i] = c is < (char)0x80 or >= (char)0xA0 and <= (char)0xFF ? (byte)c : high >= 0 ? (byte)(0x80 + high) : (byte)'?';
            if (bytes[i] == '?' && c != '?') Approximated = true;
        }
        return bytes;
    }

    private static string Escape(byte[] bytes)
    {
        var text = new StringBuilder(bytes.Length);
        foreach (byte b in bytes)
            text.Append(b is (byte)'(' or (byte)')' or (byte)'\\' ? "\\" + (char)b : ((char)b).ToString());
        return text.ToString();
    }

    private static IEnumerable<string> Wrap(string text, Func<string, double> width, double available)
    {
        foreach (var paragraph in text.ReplaceLineEndings("\n").Split('\n'))
        {
            string line = "";
            foreach (var word in paragraph.Split(' '))
            {
                string longer = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && width(longer) > available)
                {
                    yield return line;
                    line = word;
                }
                else line = longer;
            }
            yield return line;
        }
    }

    /// <summary>The font resource name, size and ink operators of a /DA string.</summary>
    private static (string Font, double Size, string Ink) Parse(string appearance)
    {
        var tokens = appearance.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();
        int tf = tokens.LastIndexOf("Tf");
        if (tf < 2 || !tokens[tf - 2].StartsWith('/')) return ("Helv", 0, tokens.Count > 0 ? string.Join(' ', tokens) : "0 g");
        string font = tokens[tf - 2][1..];
        double size = double.TryParse(tokens[tf - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double given) && given > 0 ? given : 0;
        tokens.RemoveRange(tf - 2, 3);
        return (font, size, tokens.Count > 0 ? string.Join(' ', tokens) : "0 g");
    }

    /// <summary>The /Opt entries as export value and display text.</summary>
    private static List<(string Export, string Display)> Options(SharpDictionary node) =>
        Inherited(node, "/Opt") is SharpArray options
            ? [.. options.Elements.Select(Resolve).Select(option => option switch
            {
                PdfString text => (text.Value, text.Value),
                SharpArray { Elements.Count: 2 } pair => (pair.Elements.GetString(0), pair.Elements.GetString(1)),
                _ => ("", ""),
            })]
            : [];

    private static string? OnState(SharpDictionary widget) =>
        widget.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N")?.Elements.Keys.FirstOrDefault(key => key != "/Off");

    private static string? Color(SharpDictionary? mk, string key, string rgb, string gray, string cmyk)
    {
        if (mk?.Elements.GetArray(key) is not { } array) return null;
        string components = string.Join(' ', Enumerable.Range(0, array.Elements.Count).Select(i => N(array.Elements.GetReal(i))));
        return array.Elements.Count switch { 1 => components + " " + gray, 3 => components + " " + rgb, 4 => components + " " + cmyk, _ => null };
    }

    /// <summary>The page's /Annots, made when it has none.</summary>
    internal static SharpArray Annotations(PdfPage page)
    {
        if (page.Elements.GetArray("/Annots") is { } annotations) return annotations;
        annotations = new SharpArray(page.Owner);
        page.Elements["/Annots"] = annotations;
        return annotations;
    }

    internal static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

    /// <summary>A PDF text string: PDFDocEncoding for plain ASCII, UTF-16 with its mark otherwise.</summary>
    internal static PdfString TextString(string text) =>
        new(text, text.All(char.IsAscii) ? PdfStringEncoding.PDFDocEncoding : PdfStringEncoding.Unicode);

    /// <summary>
    /// Writes the whole document, keeping the catalog's own XMP metadata (where PDF/UA
    /// identification and the title are held). PDFsharp points /Metadata at XMP of its own making
    /// as the last step before writing, after the objects are numbered, so the file's own stream
    /// is still written: the catalog's reference is turned back to it, padded to the same length
    /// so that no offset moves. PDFsharp's stream is left unreferenced. The reference is looked for
    /// from where the catalog was written, as a stream written before it may hold the same text.
    /// </summary>
    internal static byte[] Save(SharpDocument sharp)
    {
        var own = sharp.Internals.Catalog.Elements["/Metadata"] as PdfReference;
        using var output = new MemoryStream();
        sharp.Save(output, false);
        byte[] bytes = output.ToArray();
        if (own is null || sharp.Internals.Catalog.Elements.GetReference("/Metadata") is not { } made || made == own) return bytes;
        string from = $"/Metadata {made.ObjectNumber} 0 R";
        int catalog = (int)sharp.Internals.Catalog.Reference!.Position;
        int at = bytes.AsSpan(catalog).IndexOf(Encoding.ASCII.GetBytes(from));
        if (at >= 0) Encoding.ASCII.GetBytes("/Metadata " + $"{own.ObjectNumber} 0 R".PadLeft(from.Length - 10)).CopyTo(bytes, catalog + at);
        return bytes;
    }

    /// <summary>Gives a document made of <paramref name="source"/>'s pages the source's XMP metadata, for <see cref="Save"/> to keep.</summary>
    internal static void KeepMetadata(SharpDocument source, SharpDocument made)
    {
        if (Resolve(source.Internals.Catalog.Elements["/Metadata"]) is not SharpDictionary { Stream: { } xmp }) return;
        var copy = new SharpDictionary(made);
        copy.Elements.SetName("/Type", "/Metadata");
        copy.Elements.SetName("/Subtype", "/XML");
        copy.CreateStream(xmp.UnfilteredValue);
        made.Internals.AddObject(copy);
        made.Internals.Catalog.Elements.SetReference("/Metadata", copy);
    }

    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>The standard fonts a style may name, with the resource names form writers give them.</summary>
    private static readonly Dictionary<string, string> ResourceNames = new()
    {
        ["Helvetica"] = "Helv", ["Helvetica-Bold"] = "HeBo", ["Helvetica-Oblique"] = "HeOb", ["Helvetica-BoldOblique"] = "HeBO",
        ["Times-Roman"] = "TiRo", ["Times-Bold"] = "TiBo", ["Times-Italic"] = "TiIt", ["Times-BoldItalic"] = "TiBI",
        ["Courier"] = "Cour", ["Courier-Bold"] = "CoBo", ["Courier-Oblique"] = "CoOb", ["Courier-BoldOblique"] = "CoBO",
    };

    // Advance widths of the printable ASCII letters (32 to 126) in thousandths of the size, from
    // the fonts' metrics. Bold and italic faces are measured with their family's upright widths,
    // which is close enough to place a line in a box.
    private static readonly int[] HelveticaWidths =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556, 556, 556, 556, 556,
        556, 556, 278, 278, 584, 584, 584, 556, 1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556,
        556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    ];

    private static readonly int[] TimesWidths =
    [
        250, 333, 408, 500, 500, 833, 778, 180, 333, 333, 500, 564, 250, 333, 250, 278, 500, 500, 500, 500, 500, 500, 500, 500,
        500, 500, 278, 278, 564, 564, 564, 444, 921, 722, 667, 667, 722, 611, 556, 722, 722, 333, 389, 722, 611, 889, 722, 722,
        556, 722, 667, 556, 611, 722, 722, 944, 722, 722, 611, 333, 278, 333, 469, 500, 333, 444, 500, 444, 500, 444, 333, 500,
        500, 278, 278, 500, 278, 778, 500, 500, 500, 500, 333, 389, 278, 500, 500, 722, 500, 500, 444, 480, 200, 480, 541,
    ];

    // WinAnsiEncoding's codes 0x80 to 0x9F; U+FFFD marks the unused ones.
    private const string WinAnsiHigh =
        "\u20AC\uFFFD\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\uFFFD\u017D\uFFFD"
        + "\uFFFD\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\uFFFD\u017E\u0178";
}
