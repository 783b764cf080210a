/*
 * Turns a Word package held in memory into the byte array that OfficeDraw.Write produces. Reader
 * reads the theme, styles, numbering and default tab stop once in its constructor, then Read walks
 * the flattened body into sections of paragraph and table blocks. OfficeFlowLayout then lays those
 * sections out, and the drawing step writes the result. While reading, Reader swaps its current
 * part path and relationship map in and out for headers, footers and notes, and restores them
 * afterwards. It also keeps a stack of open fields, a queue of text-box blocks and a list of note
 * references that run across runs and paragraphs, so it is good for one Read only.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using KillerPdf.Engine.Authoring;

namespace KillerPDF.Services;

/// <summary>Reads WordprocessingML properly rather than scraping text: paragraph and
/// character styles resolved through basedOn, run formatting, alignment and indents,
/// list numbering, images, text boxes, headers and footers, footnotes and endnotes,
/// page-number fields, and formatted tables with header rows and merged cells.</summary>
internal static class DocxConverter
{
    /// <summary>
    /// The archive is disposed only when this method returns, so it stays open through layout and
    /// drawing. The Reader constructor must run before Read, because Read depends on the styles,
    /// numbering and DefaultTab that the constructor loads.
    /// </summary>
    internal static byte[] Convert(byte[] package)
    {
        using var archive = OfficePackage.Open(package);
        var reader = new Reader(archive);
        var sections = reader.Read();
        // DefaultTab is read after Read has run, but the constructor has already set it from the
        // settings part, or left it at 36 points.
        var authored = new OfficeFlowLayout(new OfficeFonts(), reader.DefaultTab).Layout(sections);
        return OfficeDraw.Write(authored);
    }

    /// <summary>
    /// Matches on local name only and ignores the namespace, so a prefixed element and an
    /// unprefixed one both match. A null parent, or no matching child, gives null.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName)
        => parent?.Elements().FirstOrDefault(element => element.Name.LocalName == localName);

    // A namespaced attribute wins over a bare one of the same local name.
    private static string? Attr(XElement? element, string localName)
    {
        // Among several namespaced attributes with the same local name, the last one wins. A bare
        // attribute is taken only while nothing else has been found. For example, val="0" followed
        // by w:val="1" gives "1", and so does the reverse order.
        if (element == null) return null;
        XAttribute? found = null;
        foreach (var attribute in element.Attributes())
            if (attribute.Name.LocalName == localName && (attribute.Name.Namespace != XNamespace.None || found == null))
                found = attribute;
        return found?.Value;
    }

    /// <summary>
    /// Follows the on/off convention, where a missing val means on, so an empty b element is true.
    /// Only "0", "false" and "off" turn it off. A null element also yields true, so callers check
    /// that the element exists first.
    /// </summary>
    private static bool Toggle(XElement? element)
        => Attr(element, "val") is not ("0" or "false" or "off");

    /// <summary>
    /// Unlike the single-argument form, a missing attribute here means false. Only "1", "true" and
    /// "on" count as set.
    /// </summary>
    private static bool Toggle(XElement? element, string attribute)
        => Attr(element, attribute) is "1" or "true" or "on";

    /// <summary>
    /// Parsing uses the invariant culture and rejects NaN and infinities. A null, empty or
    /// malformed string gives null instead of throwing.
    /// </summary>
    private static double? Number(string? value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null;

    /// <summary>
    /// Converts twentieths of a point to points; for example, "720" becomes 36. A null from Number
    /// carries through the lifted division unchanged.
    /// </summary>
    private static double? Twips(string? value) => Number(value) / 20;

    /// <summary>
    /// Maps the fixed highlight palette names to RGB. Any other name, including "none", gives null,
    /// which clears an inherited highlight when Apply assigns it.
    /// </summary>
    private static OfficeColor? HighlightColor(string? name) => name switch
    {
        "yellow" => new OfficeColor(255, 255, 0),
        "green" => new OfficeColor(0, 255, 0),
        "cyan" => new OfficeColor(0, 255, 255),
        "magenta" => new OfficeColor(255, 0, 255),
        "blue" => new OfficeColor(0, 0, 255),
        "red" => new OfficeColor(255, 0, 0),
        "darkBlue" => new OfficeColor(0, 0, 128),
        "darkCyan" => new OfficeColor(0, 128, 128),
        "darkGreen" => new OfficeColor(0, 128, 0),
        "darkMagenta" => new OfficeColor(128, 0, 128),
        "darkRed" => new OfficeColor(128, 0, 0),
        "darkYellow" => new OfficeColor(128, 128, 0),
        "darkGray" => new OfficeColor(128, 128, 128),
        "lightGray" => new OfficeColor(192, 192, 192),
        "black" => new OfficeColor(0, 0, 0),
        "white" => new OfficeColor(255, 255, 255),
        _ => null,
    };

    /// <summary>
    /// Nullable fields let each layer override only what it sets: document defaults, the style
    /// chain, character styles and direct formatting, applied in that order. Null means inherit,
    /// and fallback values are supplied only in ToStyle.
    /// </summary>
    private sealed class RunProps
    {
        internal string? Font;
        internal double? Size;
        internal bool? Bold, Italic, Underline, Strike, Caps, Hidden;
        internal OfficeColor? Color;
        internal OfficeColor? Highlight;
        internal OfficeVerticalPosition? Position;
        internal bool ColorAuto;
        /// <summary>
        /// This is a shallow copy. It is enough because Apply only ever assigns fields and never
        /// mutates a held object.
        /// </summary>
        internal RunProps Clone() => (RunProps)MemberwiseClone();

        /// <summary>
        /// Child elements are applied in document order, so a later element of the same kind
        /// overrides an earlier one. Elements not listed in the switch leave the properties
        /// untouched.
        /// </summary>
        internal void Apply(XElement? rPr, OfficeTheme theme)
        {
            if (rPr == null) return;
            foreach (var e in rPr.Elements())
                switch (e.Name.LocalName)
                {
                    case "rFonts":
                        // The theme and the fixed name can both appear; the theme wins.
                        string? ascii = Attr(e, "ascii") ?? Attr(e, "hAnsi");
                        string? themeFont = Attr(e, "asciiTheme") ?? Attr(e, "hAnsiTheme");
                        // A theme reference picks the theme's major font when its name starts with
                        // "major", for example "majorHAnsi"; any other name picks the minor font.
                        // If the chosen name is blank, the font already held is kept.
                        if (themeFont != null) ascii = themeFont.StartsWith("major", StringComparison.OrdinalIgnoreCase) ? theme.MajorFont : theme.MinorFont;
                        if (!string.IsNullOrWhiteSpace(ascii)) Font = ascii;
                        break;
                    case "sz":
                        var halfPoints = Number(Attr(e, "val"));
                        // Sizes are stored in half-points, so "24" gives 12 points. A zero,
                        // negative or unparseable value leaves the inherited size in place.
                        if (halfPoints is > 0) Size = halfPoints / 2;
                        break;
                    case "b": Bold = Toggle(e); break;
                    case "i": Italic = Toggle(e); break;
                    case "strike":
                    // Single and double strike both map to the one Strike flag, and small caps
                    // below share the Caps flag with full caps.
                    case "dstrike":
                        Strike = Toggle(e);
                        break;
                    case "caps":
                    case "smallCaps":
                        Caps = Toggle(e);
                        break;
                    case "vanish":
                    case "specVanish":
                        Hidden = Toggle(e);
                        break;
                    case "u":
                        // Every val except "none" turns underline on, including a missing val and
                        // styles such as double or wave.
                        Underline = Attr(e, "val") != "none";
                        break;
                    case "color":
                        var name = Attr(e, "val");
                        // "auto" clears any explicit colour, so ToStyle falls back to black for
                        // this run.
                        if (string.Equals(name, "auto", StringComparison.OrdinalIgnoreCase))
                        {
                            Color = null;
                            ColorAuto = true;
                        }
                        else if (OfficeColor.Parse(name) is { } color)
                        {
                            Color = color;
                            ColorAuto = false;
                        }
                        break;
                    case "highlight":
                        Highlight = HighlightColor(Attr(e, "val"));
                        break;
                    case "shd":
                        // A shading fill becomes the highlight only when it parses as a colour;
                        // otherwise the earlier highlight stays.
                        if (OfficeColor.Parse(Attr(e, "fill")) is { } shading) Highlight = shading;
                        break;
                    case "vertAlign":
                        // Any other vertAlign value, baseline included, resets the position to the
                        // enum default.
                        Position = Attr(e, "val") switch
                        {
                            "superscript" => OfficeVerticalPosition.Superscript,
                            "subscript" => OfficeVerticalPosition.Subscript,
                            _ => OfficeVerticalPosition.Baseline,
                        };
                        break;
                }
        }

        /// <summary>
        /// Supplies fallbacks for everything nothing set: Times New Roman, 10 points, no emphasis
        /// and black. Highlight stays null when unset.
        /// </summary>
        internal OfficeRunStyle ToStyle() => new(
            Font ?? "Times New Roman",
            Size ?? 10,
            Bold ?? false,
            Italic ?? false,
            Underline ?? false,
            Strike ?? false,
            Color ?? OfficeColor.Black,
            Highlight,
            Position ?? default);
    }

    // Paragraph properties resolved, like runs, from docDefaults, the style
    // chain and direct formatting.
    private sealed class ParaProps
    {
        /// <summary>
        /// Like RunProps, a null value means inherit, and ReadParagraph fills in the defaults. Tabs
        /// is never null and accumulates across layers.
        /// </summary>
        internal OfficeAlignment? Alignment;
        internal double? IndentLeft, IndentRight, FirstLine;
        internal double? Before, After, Line;
        internal OfficeLineRule? Rule;
        internal bool? PageBreakBefore, Contextual;
        internal int? NumId;
        internal int? Level;
        internal OfficeColor? Shading;
        internal List<OfficeTabStop> Tabs = [];

        /// <summary>
        /// Tabs gets a copy because Apply changes the list in place with RemoveAll and Add. Without
        /// the copy, a clone handed out by Resolve would alter the cached resolved properties.
        /// </summary>
        internal ParaProps Clone()
        {
            var copy = (ParaProps)MemberwiseClone();
            copy.Tabs = [.. Tabs];
            return copy;
        }

        internal void Apply(XElement? pPr)
        {
            if (pPr == null) return;
            foreach (var e in pPr.Elements())
                switch (e.Name.LocalName)
                {
                    case "jc":
                        // Right and end map to Right; the justify family, including kashida
                        // variants, maps to Justify. Left, start and any unknown value fall to
                        // Left.
                        Alignment = Attr(e, "val") switch
                        {
                            "center" => OfficeAlignment.Center,
                            "right" or "end" => OfficeAlignment.Right,
                            "both" or "distribute" or "lowKashida" or "mediumKashida" or "highKashida" => OfficeAlignment.Justify,
                            _ => OfficeAlignment.Left,
                        };
                        break;
                    case "ind":
                        // Left and start are alternative names for the same indent. A missing
                        // attribute leaves the inherited value alone.
                        if (Twips(Attr(e, "left") ?? Attr(e, "start")) is { } left) IndentLeft = left;
                        if (Twips(Attr(e, "right") ?? Attr(e, "end")) is { } right) IndentRight = right;
                        if (Twips(Attr(e, "firstLine")) is { } first) FirstLine = first;
                        // A hanging indent is stored as a negative first-line indent, and it wins
                        // over firstLine because it is applied second. For example, hanging="360"
                        // gives FirstLine -18.
                        if (Twips(Attr(e, "hanging")) is { } hanging) FirstLine = -hanging;
                        break;
                    case "spacing":
                        if (Twips(Attr(e, "before")) is { } before) Before = before;
                        if (Twips(Attr(e, "after")) is { } after) After = after;
                        // Auto-spacing replaces any explicit before or after value with a fixed 14
                        // points.
                        if (Toggle(e, "beforeAutospacing")) Before = 14;
                        if (Toggle(e, "afterAutospacing")) After = 14;
                        // Exact and at-least heights are in twips and become points. Any other
                        // rule, including a missing one, is a multiple in 240ths of a line, so 276
                        // gives 1.15.
                        if (Number(Attr(e, "line")) is { } line)
                            switch (Attr(e, "lineRule"))
                            {
                                case "exact":
                                    Rule = OfficeLineRule.Exact;
                                    Line = line / 20;
                                    break;
                                case "atLeast":
                                    Rule = OfficeLineRule.AtLeast;
                                    Line = line / 20;
                                    break;
                                default:
                                    Rule = OfficeLineRule.Multiple;
                                    Line = line / 240;
                                    break;
                            }
                        break;
                    case "pageBreakBefore":
                        PageBreakBefore = Toggle(e);
                        break;
                    case "contextualSpacing":
                        Contextual = Toggle(e);
                        break;
                    case "numPr":
                        var num = Child(e, "numId");
                        var ilvl = Child(e, "ilvl");
                        // An unparseable numId or ilvl keeps the value inherited from earlier
                        // layers.
                        if (num != null && int.TryParse(Attr(num, "val"), out var numId)) NumId = numId;
                        if (ilvl != null && int.TryParse(Attr(ilvl, "val"), out var level)) Level = level;
                        break;
                    case "shd":
                        // This assigns even when the fill fails to parse, so an unreadable fill
                        // clears inherited paragraph shading.
                        Shading = OfficeColor.Parse(Attr(e, "fill"));
                        break;
                    case "tabs":
                        // Custom stops extend or remove the inherited set; clear removes too.
                        foreach (var tab in e.Elements().Where(child => child.Name.LocalName == "tab"))
                        {
                            // A tab without a readable position is skipped entirely.
                            if (Twips(Attr(tab, "pos")) is not { } position) continue;
                            var type = Attr(tab, "val") ?? "left";
                            // Any stop within half a point of the new position is removed first. A
                            // redefinition therefore replaces the old stop, and a clear deletes
                            // it.
                            Tabs.RemoveAll(stop => Math.Abs(stop.Position - position) < 0.5);
                            if (type == "clear") continue;
                            var kind = type switch
                            {
                                "center" => OfficeTabKind.Center,
                                "right" or "end" => OfficeTabKind.Right,
                                "decimal" => OfficeTabKind.Decimal,
                                _ => OfficeTabKind.Left,
                            };
                            // A bar tab still removes any stop at its position but adds none.
                            if (type == "bar") continue;
                            // Dot styles become '.', hyphen becomes '-', and underscore or heavy
                            // become '_'. No leader, or an unknown one, becomes the null
                            // character.
                            var leader = Attr(tab, "leader") switch
                            {
                                "dot" or "middleDot" => '.',
                                "hyphen" => '-',
                                "underscore" or "heavy" => '_',
                                _ => '\0',
                            };
                            Tabs.Add(new OfficeTabStop(position, kind, leader));
                        }
                        break;
                }
        }
    }

    // A style definition: optional basedOn parent plus stored paragraph and run
    // properties. Resolution walks the chain from base to leaf.
    private sealed record StyleDef(string Id, string Type, string? BasedOn, XElement? PPr, XElement? RPr, XElement? TblPr, XElement? TcPr);

    // A numbering level: its properties element, run formatting of the label,
    // start value, display format and label text (%1.-style with placeholders).
    private sealed class NumberingLevel
    {
        internal XElement? PPr, RPr;
        /// <summary>
        /// These values apply only when the level element lacks the matching child. ReadLevel sets
        /// Text to empty when lvlText is missing.
        /// </summary>
        internal int Start = 1;
        internal string Format = "decimal";
        internal string Text = "%1.";
        // What follows the label: tab, space or nothing.
        internal string Suffix = "tab";
    }

    /// <summary>
    /// Holds both the package-wide tables and a mutable reading position. _part and _rels always
    /// describe the part whose XML is being read, and every image lookup depends on them.
    /// </summary>
    private sealed class Reader
    {
        private readonly ZipArchive _archive;
        /// <summary>
        /// This is the path of the part being read. It also prefixes image cache keys.
        /// </summary>
        private string _part = "word/document.xml";
        /// <summary>
        /// Maps relationship ids to target paths for the current part only. Headers, footers and
        /// notes swap in their own maps.
        /// </summary>
        private Dictionary<string, string> _rels = [];
        private readonly OfficeTheme _theme;

        // Styles, numbering and settings are read once up front; resolved style
        // pairs are cached.
        private readonly Dictionary<string, StyleDef> _styles = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed first by abstract numbering id and then by level index.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, NumberingLevel>> _abstractLevels = [];
        /// <summary>
        /// Maps each concrete numbering id to its abstract definition and to per-level start
        /// overrides.
        /// </summary>
        private readonly Dictionary<int, (int Abstract, Dictionary<int, int> Overrides)> _nums = [];
        /// <summary>
        /// Holds nine counters per numId, one per level. A zero means the level has not been used
        /// since it was last reset.
        /// </summary>
        private readonly Dictionary<int, int[]> _counters = [];
        /// <summary>
        /// Resolved properties are cached per pair of paragraph style and table style, because the
        /// table style chain is applied underneath the paragraph style.
        /// </summary>
        private readonly Dictionary<(string Style, string? TableStyle), (ParaProps, RunProps)> _resolved = [];
        /// <summary>
        /// A failed decode is cached as null, so a broken image is not decoded again.
        /// </summary>
        private readonly Dictionary<string, PdfImage?> _images = new(StringComparer.Ordinal);

        /// <summary>
        /// If several paragraph styles are flagged as default, the last one read wins.
        /// </summary>
        private readonly string? _defaultParagraphStyle;
        private readonly XElement? _defaultRPr, _defaultPPr;
        /// <summary>
        /// This is 36 points unless settings give a default tab stop larger than one point.
        /// </summary>
        internal double DefaultTab { get; } = 36;

        // Footnotes and endnotes are collected per part and emitted once, in
        // reference order, after the body; each reference gets a rising
        // superscript number.
        private readonly List<(string Kind, string Id, int Number)> _notes = [];

        // Complex-field state: begin/instr/separate/end runs, with nested fields
        // kept on a stack.
        private readonly Stack<FieldFrame> _fields = new();
        /// <summary>
        /// Blocks from text boxes found in the paragraph being read. AddBlock emits them right
        /// after that paragraph.
        /// </summary>
        private List<OfficeBlock>? _pending;

        private sealed class FieldFrame
        {
            /// <summary>
            /// Set once the separate marker is seen. Before that, the field's runs are instruction
            /// text and are hidden by Showing.
            /// </summary>
            internal bool InResult;
            /// <summary>
            /// Set when the field is drawn live, so its cached result text is not drawn a second
            /// time.
            /// </summary>
            internal bool Suppress;
            internal StringBuilder Instruction { get; } = new();
        }

        internal Reader(ZipArchive archive)
        {
            _archive = archive;
            // The main part path is looked up in the package, with the usual document.xml path
            // passed in as the fallback.
            var main = OfficePackage.MainPart(_archive, "word/document.xml");
            _part = main;
            _rels = OfficePackage.Relationships(_archive, main);
            // The theme is read before any run properties are resolved, because theme font
            // references are resolved through it.
            _theme = OfficeTheme.Read(PartByType(main, "theme"));

            // Styles, numbering and settings live in their own parts and matter
            // to every later lookup, so resolve them before any body content.
            var stylesPart = PartByType(main, "styles")?.Root;
            if (stylesPart != null)
            {
                var defaults = Child(stylesPart, "docDefaults");
                _defaultRPr = Child(Child(defaults, "rPrDefault"), "rPr");
                _defaultPPr = Child(Child(defaults, "pPrDefault"), "pPr");
                foreach (var style in stylesPart.Elements().Where(element => element.Name.LocalName == "style"))
                {
                    // Styles without an id cannot be referenced and are skipped. A repeated id
                    // replaces the earlier definition.
                    var id = Attr(style, "styleId");
                    if (id == null) continue;
                    // A style with no type attribute counts as a paragraph style.
                    var type = Attr(style, "type") ?? "paragraph";
                    _styles[id] = new StyleDef(id, type, Attr(Child(style, "basedOn"), "val"),
                        Child(style, "pPr"), Child(style, "rPr"), Child(style, "tblPr"), Child(style, "tcPr"));
                    if (type == "paragraph" && Toggle(style, "default")) _defaultParagraphStyle = id;
                }
            }

            var numbering = PartByType(main, "numbering")?.Root;
            if (numbering != null)
            {
                foreach (var abstractNum in numbering.Elements().Where(element => element.Name.LocalName == "abstractNum"))
                {
                    // Abstract definitions and levels with unparseable ids are skipped. A repeated
                    // level index replaces the earlier level.
                    if (!int.TryParse(Attr(abstractNum, "abstractNumId"), out var abstractId)) continue;
                    var levels = new Dictionary<int, NumberingLevel>();
                    foreach (var lvl in abstractNum.Elements().Where(element => element.Name.LocalName == "lvl"))
                    {
                        if (!int.TryParse(Attr(lvl, "ilvl"), out var ilvl)) continue;
                        levels[ilvl] = ReadLevel(lvl);
                    }
                    _abstractLevels[abstractId] = levels;
                }
                foreach (var num in numbering.Elements().Where(element => element.Name.LocalName == "num"))
                {
                    if (!int.TryParse(Attr(num, "numId"), out var numId)) continue;
                    // A num without a parseable abstractNumId is dropped, so paragraphs that
                    // reference it get no numbering.
                    if (!int.TryParse(Attr(Child(num, "abstractNumId"), "val"), out var abstractId)) continue;
                    var overrides = new Dictionary<int, int>();
                    // Each level override contributes only its startOverride value, keyed by
                    // level, and only when both numbers parse.
                    foreach (var over in num.Elements().Where(element => element.Name.LocalName == "lvlOverride"))
                        if (int.TryParse(Attr(over, "ilvl"), out var ilvl))
                            if (int.TryParse(Attr(Child(over, "startOverride"), "val"), out var start))
                                overrides[ilvl] = start;
                    _nums[numId] = (abstractId, overrides);
                }
            }

            var settings = PartByType(main, "settings")?.Root;
            // Values of one point or less are ignored, which guards layout against a zero or tiny
            // tab interval.
            if (settings != null)
                if (Twips(Attr(Child(settings, "defaultTabStop"), "val")) is { } tab && tab > 1)
                    DefaultTab = tab;
        }

        private static NumberingLevel ReadLevel(XElement level)
        {
            var lvl = new NumberingLevel();
            if (int.TryParse(Attr(Child(level, "start"), "val"), out var start)) lvl.Start = start;
            lvl.Format = Attr(Child(level, "numFmt"), "val") ?? "decimal";
            lvl.Text = Attr(Child(level, "lvlText"), "val") ?? "";
            lvl.PPr = Child(level, "pPr");
            lvl.RPr = Child(level, "rPr");
            // With no suff element, the label is followed by a tab.
            lvl.Suffix = Attr(Child(level, "suff"), "val") ?? "tab";
            return lvl;
        }

        /// <summary>
        /// Finds the related part of the given short type name for a source part and loads its XML.
        /// Returns null when no such relationship exists.
        /// </summary>
        private XDocument? PartByType(string source, string type)
            => OfficePackage.RelationshipsByType(_archive, source).TryGetValue(type, out var target)
                ? OfficePackage.Xml(_archive, target)
                : null;

        /// <summary>
        /// Body elements are read in order into the current section. Each paragraph carrying sectPr
        /// closes a section, and the body's own sectPr closes the last one. Notes are appended to
        /// that last section before it is closed, so they follow all body content.
        /// </summary>
        internal IReadOnlyList<OfficeSection> Read()
        {
            var document = OfficePackage.Xml(_archive, _part)
                ?? throw new InvalidDataException("The Word document part is missing.");
            var body = Child(document.Root, "body") ?? throw new InvalidDataException("The Word document has no body.");

            var sections = new List<OfficeSection>();
            // The main part's relationships are kept so that header and footer references in each
            // sectPr resolve against the main document part.
            var saved = _rels;
            var current = new OfficeSection();
            OfficeSection? previous = null;

            // Page setup is applied and headers and footers are inherited from the previous
            // section at close time. The finished section is added, and a fresh one starts.
            void CloseSection(XElement? sectPr)
            {
                ApplySection(current, sectPr, previous);
                sections.Add(current);
                previous = current;
                current = new OfficeSection();
            }

            foreach (var element in Flatten(body.Elements()))
            {
                // The body-level sectPr is handled after the loop and never becomes a block.
                if (element.Name.LocalName == "sectPr") continue;
                AddBlock(current.Blocks, element, null);
                // A paragraph carrying sectPr ends the section it terminates; the
                // main relationship context must be back for the sectPr's own rels.
                var paragraphSectPr = element.Name.LocalName == "p" ? Child(Child(element, "pPr"), "sectPr") : null;
                if (paragraphSectPr != null)
                {
                    _rels = saved;
                    CloseSection(paragraphSectPr);
                }
            }
            _rels = saved;
            // Each recorded note reference was numbered as it was met, so notes land after the
            // last body paragraph in reference order.
            AddNotes(current.Blocks);
            var bodySect = Child(body, "sectPr");
            // A missing body sectPr still closes the section, using default page setup and any
            // inherited headers and footers.
            CloseSection(bodySect);
            // An empty final section after a non-empty one contributes nothing;
            // drop it.
            if (sections.Count > 1 && sections[^1].Blocks.Count == 0 && sections[^2].Blocks.Count > 0)
                sections.RemoveAt(sections.Count - 1);
            return sections;
        }

        // Content controls wrap real body content; recurse into them and
        // alternate-content branches so the block list matches what renders.
        private static IEnumerable<XElement> Flatten(IEnumerable<XElement> elements)
        {
            // Yields lazily and recursively, so wrappers nested inside wrappers are also
            // unwrapped.
            foreach (var element in elements)
                switch (element.Name.LocalName)
                {
                    case "sdt":
                        foreach (var child in Flatten(Child(element, "sdtContent")?.Elements() ?? []))
                            yield return child;
                        break;
                    case "customXml":
                    case "smartTag":
                        foreach (var child in Flatten(element.Elements())) yield return child;
                        break;
                    case "AlternateContent":
                        // Emit the first branch that is present.
                        var branch = Child(element, "Choice") ?? Child(element, "Fallback");
                        foreach (var child in Flatten(branch?.Elements() ?? [])) yield return child;
                        break;
                    default:
                        yield return element;
                        break;
                }
        }

        /// <summary>
        /// Only paragraphs and tables become blocks. Other body-level elements are ignored.
        /// </summary>
        private void AddBlock(List<OfficeBlock> blocks, XElement element, string? tableStyle)
        {
            switch (element.Name.LocalName)
            {
                case "p":
                    // Clearing before the paragraph means only text boxes anchored in this
                    // paragraph follow it.
                    _pending = null;
                    blocks.Add(ReadParagraph(element, tableStyle));
                    // Queued text-box blocks come right after their anchor paragraph, in the order
                    // they were queued.
                    if (_pending is { Count: > 0 } queued) blocks.AddRange(_pending);
                    _pending = null;
                    break;
                case "tbl":
                    blocks.Add(ReadTable(element));
                    break;
            }
        }

        /// <summary>
        /// Passes the table style through, so paragraphs inside table cells resolve against the
        /// table's style chain.
        /// </summary>
        private List<OfficeBlock> ReadBlocks(IEnumerable<XElement> elements, string? tableStyle)
        {
            var blocks = new List<OfficeBlock>();
            foreach (var element in Flatten(elements)) AddBlock(blocks, element, tableStyle);
            return blocks;
        }

        /// <summary>
        /// Builds the page setup from OfficePageSetup defaults and overrides only the values sectPr
        /// supplies. Headers and footers start as copies of the previous section's and are replaced
        /// per reference type.
        /// </summary>
        private void ApplySection(OfficeSection section, XElement? sectPr, OfficeSection? previous)
        {
            var page = new OfficePageSetup();
            // Headers and footers carry forward from the previous section unless
            // this one names its own.
            if (previous != null)
            {
                section.Header = previous.Header;
                section.Footer = previous.Footer;
                section.FirstHeader = previous.FirstHeader;
                section.FirstFooter = previous.FirstFooter;
            }
            if (sectPr != null)
            {
                var size = Child(sectPr, "pgSz");
                // A size of 36 points or less is treated as unusable and keeps the default.
                if (Twips(Attr(size, "w")) is { } width && width > 36) page.Width = width;
                if (Twips(Attr(size, "h")) is { } height && height > 36) page.Height = height;
                var margins = Child(sectPr, "pgMar");
                // Top and bottom margins use absolute values, so a negative margin becomes
                // positive. Left and right margins are taken as given.
                if (Twips(Attr(margins, "top")) is { } top) page.MarginTop = Math.Abs(top);
                if (Twips(Attr(margins, "bottom")) is { } bottom) page.MarginBottom = Math.Abs(bottom);
                if (Twips(Attr(margins, "left") ?? Attr(margins, "start")) is { } left) page.MarginLeft = left;
                if (Twips(Attr(margins, "right") ?? Attr(margins, "end")) is { } right) page.MarginRight = right;
                if (Twips(Attr(margins, "header")) is { } headerD) page.HeaderDistance = headerD;
                if (Twips(Attr(margins, "footer")) is { } footerD) page.FooterDistance = footerD;
                section.Continuous = Attr(Child(sectPr, "type"), "val") == "continuous";
                // A titlePg element without a val counts as on. A missing element means no
                // distinct first page.
                section.TitlePage = Child(sectPr, "titlePg") is { } titlePage && Toggle(titlePage);
                foreach (var reference in sectPr.Elements())
                {
                    if (reference.Name.LocalName is not ("headerReference" or "footerReference")) continue;
                    var id = Attr(reference, "id");
                    // A reference with no id, or an id not in the main relationships, is skipped.
                    if (id == null || !_rels.TryGetValue(id, out var partPath)) continue;
                    // A part that cannot be loaded yields an empty list, and that empty list still
                    // replaces the inherited header or footer.
                    var blocks = ReadHeaderFooter(partPath);
                    var type = Attr(reference, "type") ?? "default";
                    var isHeader = reference.Name.LocalName == "headerReference";
                    // Only default and first references are used. Other reference types are read
                    // but not assigned.
                    if (type == "default")
                    {
                        if (isHeader) section.Header = blocks;
                        else section.Footer = blocks;
                    }
                    else if (type == "first")
                    {
                        if (isHeader) section.FirstHeader = blocks;
                        else section.FirstFooter = blocks;
                    }
                }
            }
            // If the side margins leave less than 36 points of width, both are reset to 36. For
            // example, a 612-point page with 300-point margins on each side gives 600 > 576, so
            // both become 36.
            if (page.MarginLeft + page.MarginRight > page.Width - 36) page.MarginLeft = page.MarginRight = 36;
            if (page.MarginTop + page.MarginBottom > page.Height - 36) page.MarginTop = page.MarginBottom = 36;
            section.Page = page;
        }

        // Headers and footers carry their own relationships; swap them in so
        // linked images resolve against the part that declared them.
        private List<OfficeBlock> ReadHeaderFooter(string part)
        {
            // The current part and relationships are restored in finally, so an exception while
            // reading cannot leave the body reading against the header part.
            var savedPart = _part;
            var savedRels = _rels;
            try
            {
                // A missing part, or one without a root, gives no blocks.
                if (OfficePackage.Xml(_archive, part) is not { Root: { } root }) return [];
                _part = part;
                _rels = OfficePackage.Relationships(_archive, part);
                return ReadBlocks(root.Elements(), null);
            }
            finally
            {
                _part = savedPart;
                _rels = savedRels;
            }
        }

        // Notes render after the body, each with its reference number at the
        // front of its first paragraph.
        private void AddNotes(List<OfficeBlock> blocks)
        {
            // Runs while _part is still the main part, so the footnotes and endnotes parts are
            // found through the main document's relationships.
            if (_notes.Count == 0) return;
            var notesParts = OfficePackage.RelationshipsByType(_archive, _part);
            var mainPart = _part;
            var mainRels = _rels;
            var parts = new Dictionary<string, (string Path, Dictionary<string, XElement> Entries)>(StringComparer.Ordinal);
            foreach (var (kind, typeName) in new[] { ("footnote", "footnotes"), ("endnote", "endnotes") })
            {
                if (!notesParts.TryGetValue(typeName, out var notesPart)) continue;
                if (OfficePackage.Xml(_archive, notesPart) is not { Root: { } root }) continue;
                var entries = new Dictionary<string, XElement>(StringComparer.Ordinal);
                // Every note is indexed by id, but only ids recorded in _notes are emitted.
                foreach (var note in root.Elements())
                    if (Attr(note, "id") is { } id) entries[id] = note;
                parts[kind] = (notesPart, entries);
            }
            var first = true;
            // Iterates a snapshot, because reading note content can add entries to _notes through
            // note references.
            foreach (var (kind, id, number) in _notes.ToList())
            {
                if (!parts.TryGetValue(kind, out var source) || !source.Entries.TryGetValue(id, out var note)) continue;
                // Each note is read against its own part's relationships, so images inside notes
                // resolve correctly.
                _part = source.Path;
                _rels = OfficePackage.Relationships(_archive, source.Path);
                var noteBlocks = ReadBlocks(note.Elements(), null);
                if (noteBlocks.FirstOrDefault() is OfficeParagraph paragraph)
                {
                    // The number uses the note paragraph's mark style raised to superscript,
                    // followed by a space.
                    var mark = paragraph.MarkStyle with { Position = OfficeVerticalPosition.Superscript };
                    paragraph.Inlines.Insert(0, new OfficeText($"{number} ", mark));
                    // The first emitted note gets at least 18 points above it, which separates the
                    // notes from the body text.
                    if (first) paragraph.SpaceBefore = Math.Max(paragraph.SpaceBefore, 18);
                }
                first = false;
                blocks.AddRange(noteBlocks);
            }
            _part = mainPart;
            _rels = mainRels;
        }

        // Style chain from base to leaf, with cycle protection for hand-written
        // or tampered styles.
        private IEnumerable<StyleDef> Chain(string? id)
        {
            // Walks basedOn from the leaf and stops at a null id, an unknown id or a repeated id,
            // then reverses the list so the base comes first. For example, Heading1 based on
            // Normal gives [Normal, Heading1]. The cycle A→B→A started at A gives [B, A].
            var result = new List<StyleDef>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (id != null && seen.Add(id) && _styles.TryGetValue(id, out var style))
            {
                result.Add(style);
                id = style.BasedOn;
            }
            result.Reverse();
            return result;
        }

        private (ParaProps Para, RunProps Run) Resolve(string? styleId, string? tableStyle)
        {
            // A paragraph without pStyle uses the default paragraph style. If there is none
            // either, the null id still works as part of the cache key and gives an empty chain.
            styleId ??= _defaultParagraphStyle;
            if (_resolved.TryGetValue((styleId!, tableStyle), out var cached))
                return (cached.Item1.Clone(), cached.Item2.Clone());
            var para = new ParaProps();
            var run = new RunProps();
            // Layers apply in order: document defaults, then the table style chain, then the
            // paragraph style chain. A later layer overrides an earlier one field by field.
            para.Apply(_defaultPPr);
            run.Apply(_defaultRPr, _theme);
            foreach (var style in Chain(tableStyle))
            {
                para.Apply(style.PPr);
                run.Apply(style.RPr, _theme);
            }
            foreach (var style in Chain(styleId))
            {
                para.Apply(style.PPr);
                run.Apply(style.RPr, _theme);
            }
            _resolved[(styleId!, tableStyle)] = (para, run);
            return (para.Clone(), run.Clone());
        }

        private OfficeParagraph ReadParagraph(XElement element, string? tableStyle)
        {
            var pPr = Child(element, "pPr");
            var styleId = Attr(Child(pPr, "pStyle"), "val");
            var (resolved, baseRun) = Resolve(styleId, tableStyle);

            // Direct paragraph properties on top of the resolved chain.
            var direct = new ParaProps();
            // This separate object exists only to learn the numbering reference from direct
            // formatting before the list level is applied. Direct formatting is reapplied onto
            // resolved below.
            direct.Apply(pPr);
            var numId = direct.NumId ?? resolved.NumId;
            // A direct numId or level wins over the style's. A missing level means level 0.
            var ilvl = direct.Level ?? resolved.Level ?? 0;
            NumberingLevel? numbering = null;
            // numId 0 means no numbering, so neither it nor a missing numId gets a list level.
            if (numId is not (null or 0)) numbering = Level(numId.Value, ilvl);

            if (numbering != null)
            {
                // The list level's paragraph properties apply over the style's;
                // direct formatting applies over both.
                resolved.Apply(numbering.PPr);
            }
            // Direct properties are applied last, so they override both the style chain and the
            // list level's indents.
            resolved.Apply(pPr);

            // The mark's run properties: the resolved run, then direct
            // paragraph-mark formatting.
            var markRun = baseRun.Clone();
            // The mark's own rPr shapes the label and note numbers only. Body runs start from
            // baseRun, without it.
            markRun.Apply(Child(pPr, "rPr"), _theme);
            var paragraph = new OfficeParagraph
            {
                StyleId = styleId ?? _defaultParagraphStyle,
                MarkStyle = markRun.ToStyle() with { Underline = false, Strike = false, Highlight = null },
                Alignment = resolved.Alignment ?? default,
                IndentLeft = resolved.IndentLeft ?? 0,
                IndentRight = resolved.IndentRight ?? 0,
                FirstLine = resolved.FirstLine ?? 0,
                SpaceBefore = resolved.Before ?? 0,
                SpaceAfter = resolved.After ?? 0,
                LineValue = resolved.Line ?? 1,
                LineRule = resolved.Rule ?? default,
                PageBreakBefore = resolved.PageBreakBefore ?? false,
                ContextualSpacing = resolved.Contextual ?? false,
                Shading = resolved.Shading,
            };
            // Tabs is copied into the paragraph, so later changes to resolved do not reach it.
            paragraph.Tabs.AddRange(resolved.Tabs);

            if (numbering != null && numId.HasValue)
            {
                // Level-text generation; an empty label adds nothing.
                var label = Label(numId.Value, ilvl, numbering);
                // An empty label means the format was none or the level text was empty. The
                // counter has still advanced.
                if (label.Length > 0)
                {
                    // The label starts from the paragraph mark's formatting, without underline or
                    // highlight, and then takes the level's own rPr.
                    var runForLabel = markRun.Clone();
                    runForLabel.Underline = false;
                    runForLabel.Highlight = null;
                    string? symbolFont = null;
                    if (numbering.RPr != null)
                    {
                        // The level's rPr is read into a fresh RunProps, so symbolFont is the
                        // level's own font and not one inherited from the paragraph.
                        var levelProps = new RunProps();
                        levelProps.Apply(numbering.RPr, _theme);
                        symbolFont = levelProps.Font;
                        runForLabel.Apply(numbering.RPr, _theme);
                    }
                    if (numbering.Format == "bullet")
                    {
                        // Symbol-font and private-use bullet characters are remapped to standard
                        // glyphs first. The font is then switched back so those glyphs render in
                        // the text font.
                        label = Bullet(label, symbolFont);
                        runForLabel.Font = markRun.Font; // the label takes the paragraph mark's font, not the symbol font
                    }
                    // A space suffix appends one space; the nothing suffix adds nothing.
                    paragraph.Label = numbering.Suffix == "space" ? label + " " : label;
                    paragraph.LabelStyle = runForLabel.ToStyle();
                    // Labels followed by a space or nothing flow as ordinary text;
                    // tab-suffixed labels stay separate.
                    if (numbering.Suffix != "tab")
                    {
                        // Labels without a tab suffix become the first inline and leave Label
                        // null, so layout sees only tab-suffixed labels as separate labels.
                        paragraph.Inlines.Add(new OfficeText(paragraph.Label, paragraph.LabelStyle));
                        paragraph.Label = null;
                    }
                }
            }

            // Runs start from the style-resolved run properties, not from the paragraph mark's
            // direct formatting.
            CollectInlines(element.Elements(), paragraph, baseRun);
            return paragraph;
        }

        private NumberingLevel? Level(int numId, int level)
        {
            // Returns null when the numId, its abstract definition or the requested level is
            // missing, and the paragraph is then unnumbered.
            if (!_nums.TryGetValue(numId, out var num)) return null;
            if (!_abstractLevels.TryGetValue(num.Abstract, out var levels)) return null;
            return levels.TryGetValue(level, out var found) ? found : null;
        }

        // A level's start value: the num's override first, then the level's own.
        private static int Start(int level, (int Abstract, Dictionary<int, int> Overrides) num, Dictionary<int, NumberingLevel> levels)
        {
            // A num-level start override takes precedence. A level with no definition starts at 1.
            if (num.Overrides.TryGetValue(level, out var start)) return start;
            return levels.TryGetValue(level, out var found) ? found.Start : 1;
        }

        /// <summary>
        /// Counters belong to the concrete numId, so two nums sharing one abstract definition count
        /// separately. For example, at level 0 with start 1, the first call gives 1 and the next
        /// gives 2. Entering level 1 gives its start value, and returning to level 0 gives 3 and
        /// resets level 1 to zero.
        /// </summary>
        private string Label(int numId, int level, NumberingLevel numbering)
        {
            if (!_nums.TryGetValue(numId, out var num)) return "";
            if (!_abstractLevels.TryGetValue(num.Abstract, out var levels)) return "";
            if (!_counters.TryGetValue(numId, out var counters)) _counters[numId] = counters = new int[9];
            // Levels outside 0 to 8 are clamped into the nine-slot counter array.
            level = Math.Clamp(level, 0, 8);
            counters[level] = counters[level] == 0 ? Start(level, num, levels) : counters[level] + 1;
            // Deeper counters reset whenever a shallower level advances, so a sub-list restarts
            // under each new parent item.
            for (var deeper = level + 1; deeper < counters.Length; deeper++) counters[deeper] = 0;
            // A format of none shows no label, though its counter still advances.
            if (numbering.Format == "none") return "";
            var text = numbering.Text;
            var sb = new StringBuilder();
            // Only single-digit placeholders are replaced. For example, "%1.%2" with counters [2,
            // 1] gives "2.1", and "%0" clamps to level 0. A placeholder for a level not yet used
            // shows that level's start value.
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '%' && i + 1 < text.Length && char.IsAsciiDigit(text[i + 1]))
                {
                    var reference = Math.Clamp(text[i + 1] - '1', 0, 8);
                    var count = counters[reference] == 0 ? Start(reference, num, levels) : counters[reference];
                    // Each placeholder is formatted with the referenced level's numFmt, not the
                    // current level's.
                    var format = levels.TryGetValue(reference, out var raw) ? raw.Format : "decimal";
                    sb.Append(FormatNumber(count, format));
                    i++;
                }
                else sb.Append(text[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unknown formats fall back to decimal. decimalZero pads to two digits, so 7 gives "07"
        /// while 123 stays "123".
        /// </summary>
        private static string FormatNumber(int value, string format) => format switch
        {
            "upperRoman" => Roman(value).ToUpperInvariant(),
            "lowerRoman" => Roman(value),
            "upperLetter" => Letters(value).ToUpperInvariant(),
            "lowerLetter" => Letters(value),
            "decimalZero" => value.ToString("00", CultureInfo.InvariantCulture),
            "ordinal" => value.ToString(CultureInfo.InvariantCulture) + Ordinal(value),
            "bullet" => "", // the level text holds the bullet character itself
            _ => value.ToString(CultureInfo.InvariantCulture),
        };

        // English ordinal suffixes.
        private static string Ordinal(int value) => (value % 100) switch
        {
            11 or 12 or 13 => "th",
            _ => (value % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" },
        };

        /// <summary>
        /// Values outside 1 to 3999 fall back to decimal digits. Otherwise a greedy subtraction
        /// over the pairs builds the numeral, so 1994 becomes m, cm, xc and iv, giving "mcmxciv".
        /// </summary>
        private static string Roman(int value)
        {
            if (value is <= 0 or > 3999) return value.ToString(CultureInfo.InvariantCulture);
            var pairs = new (int V, string S)[]
            {
                (1000, "m"), (900, "cm"), (500, "d"), (400, "cd"), (100, "c"), (90, "xc"),
                (50, "l"), (40, "xl"), (10, "x"), (9, "ix"), (5, "v"), (4, "iv"), (1, "i"),
            };
            var sb = new StringBuilder();
            foreach (var (amount, symbol) in pairs)
                while (value >= amount) { sb.Append(symbol); value -= amount; }
            return sb.ToString();
        }

        private static string Letters(int value)
        {
            // Zero and negative values fall back to digits. Beyond z, the letter repeats: 1 gives
            // "a", 26 gives "z", 27 gives "aa" and 28 gives "bb".
            if (value <= 0) return value.ToString(CultureInfo.InvariantCulture);
            return new string((char)('a' + (value - 1) % 26), (value - 1) / 26 + 1);
        }

        // Bullet levels often name an icon font (Symbol, Wingdings) with a
        // PUA code point; map those to the nearest standard-font glyph.
        private static string Bullet(string label, string? font)
        {
            // Every character is remapped when the font is a Symbol or Wingdings font. Otherwise
            // only private-use characters are remapped.
            var symbolFont = font != null && (font.Contains("Symbol", StringComparison.OrdinalIgnoreCase)
                || font.Contains("Wingdings", StringComparison.OrdinalIgnoreCase));
            var sb = new StringBuilder();
            foreach (var raw in label)
            {
                // Characters in U+F000 to U+F0FF are shifted down to their single-byte code. For
                // example, U+F0B7 becomes 0xB7, which is 183, and the table maps that to '•'.
                var code = raw is >= '\uF000' and <= '\uF0FF' ? raw - 0xF000 : raw;
                if ((raw is >= '\uE000' and <= '\uF8FF') || symbolFont)
                    sb.Append(code switch
                    {
                        183 => '•',
                        167 => '▪',
                        216 => '➢',
                        252 => '✓',
                        118 => '❖',
                        110 => '■',
                        113 or 111 => raw == 'o' ? 'o' : '□',
                        _ => code is >= 32 and < 127 && !symbolFont ? (char)code : '•',
                    });
                else sb.Append(raw);
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when no field is open, or when every open field is in its result part and not
        /// replaced by a live field. Instruction text and suppressed cached results are therefore
        /// dropped.
        /// </summary>
        private bool Showing => _fields.All(frame => frame.InResult && !frame.Suppress);

        private void CollectInlines(IEnumerable<XElement> elements, OfficeParagraph paragraph, RunProps paraRun)
        {
            // Wrappers such as hyperlinks, insertions and content controls are walked for their
            // runs. Elements not named in the switch add nothing.
            foreach (var child in elements)
            {
                switch (child.Name.LocalName)
                {
                    case "r":
                        ReadRun(child, paragraph, paraRun);
                        break;
                    case "hyperlink":
                    case "customXml":
                    case "smartTag":
                    case "ins":
                    case "bdo":
                    case "dir":
                    case "moveTo":
                        CollectInlines(child.Elements(), paragraph, paraRun);
                        break;
                    case "sdt":
                        CollectInlines(Child(child, "sdtContent")?.Elements() ?? [], paragraph, paraRun);
                        break;
                    case "fldSimple":
                        // A page-number or page-count field becomes a live field styled from its
                        // first descendant run. Any other simple field falls through to its cached
                        // result runs.
                        if (FieldKind((Attr(child, "instr") ?? "").Trim()) is { } simpleKind)
                        {
                            var styled = paraRun.Clone();
                            styled.Apply(Child(child.Descendants().FirstOrDefault(node => node.Name.LocalName == "r"), "rPr"), _theme);
                            paragraph.Inlines.Add(new OfficeField(simpleKind, styled.ToStyle()));
                        }
                        else CollectInlines(child.Elements(), paragraph, paraRun);
                        break;
                    case "oMathPara":
                    case "oMath":
                        // Rendered as linear text in the paragraph's own style.
                        var formula = string.Concat(child.Descendants().Where(node => node.Name.LocalName == "t").Select(node => node.Value));
                        if (formula.Length > 0 && Showing)
                            paragraph.Inlines.Add(new OfficeText(formula, paraRun.ToStyle()));
                        break;
                    case "AlternateContent":
                        // Prefers the Choice branch over Fallback. If both are missing, an empty
                        // sequence is walked.
                        var formulaBranch = Child(child, "Choice") ?? Child(child, "Fallback");
                        CollectInlines(formulaBranch?.Elements() ?? [], paragraph, paraRun);
                        break;
                }
            }
        }

        // Only page-number fields are drawn live; everything else keeps its
        // cached result text.
        private static OfficeFieldKind? FieldKind(string instruction)
        {
            // Only the first word of the instruction counts, case-insensitively; for example, "
            // page \* MERGEFORMAT" gives "PAGE". An empty instruction gives null.
            var name = instruction.TrimStart().Split(' ', 2)[0].ToUpperInvariant();
            return name switch
            {
                "PAGE" => OfficeFieldKind.Page,
                "NUMPAGES" or "SECTIONPAGES" => OfficeFieldKind.NumPages,
                _ => null,
            };
        }

        private void ReadRun(XElement run, OfficeParagraph paragraph, RunProps paraRun)
        {
            // Run properties layer the paragraph's resolved run, then the rStyle character style
            // chain, then direct rPr.
            var rPr = Child(run, "rPr");
            var props = paraRun.Clone();
            var rStyle = Attr(Child(rPr, "rStyle"), "val");
            foreach (var style in Chain(rStyle)) props.Apply(style.RPr, _theme);
            props.Apply(rPr, theme: _theme);
            // Hidden runs still take part in field tracking below, but emit no visible content.
            var hidden = props.Hidden ?? false;
            var runStyle = props.ToStyle();

            void Text(string text)
            {
                if (hidden || !Showing || text.Length == 0) return;
                // Caps and smallCaps both fully uppercase the text, using the current culture.
                if (props.Caps == true) text = text.ToUpper(CultureInfo.CurrentCulture);
                // Coalesce runs that ended up with identical resolved styles so
                // layout sees words, not one token per formatting fragment.
                if (paragraph.Inlines.Count > 0 && paragraph.Inlines[^1] is OfficeText previous && previous.Style == runStyle)
                {
                    paragraph.Inlines[^1] = previous with { Text = previous.Text + text };
                    return;
                }
                paragraph.Inlines.Add(new OfficeText(text, runStyle));
            }

            foreach (var element in run.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "t":
                        Text(element.Value);
                        break;
                    case "tab":
                        // A plain tab carries no alignment of its own.
                        if (!hidden && Showing) paragraph.Inlines.Add(new OfficeTab(runStyle, null));
                        break;
                    case "ptab":
                        if (!hidden && Showing)
                            paragraph.Inlines.Add(new OfficeTab(runStyle, Attr(element, "alignment") switch
                            {
                                "center" => OfficeTabKind.Center,
                                "right" => OfficeTabKind.Right,
                                _ => OfficeTabKind.Left,
                            }));
                        break;
                    case "br":
                        // Only type="page" makes a page break; any other break type is a line
                        // break.
                        if (!hidden && Showing) paragraph.Inlines.Add(new OfficeLineBreak(runStyle, Attr(element, "type") == "page"));
                        break;
                    case "cr":
                        if (!hidden && Showing) paragraph.Inlines.Add(new OfficeLineBreak(runStyle, false));
                        break;
                    case "noBreakHyphen":
                        Text("-");
                        break;
                    case "sym":
                        // The char attribute is hex. Glyphs in Symbol or Wingdings fonts go
                        // through Bullet for a standard-font equivalent.
                        if (int.TryParse(Attr(element, "char"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                        {
                            var glyph = ((char)code).ToString();
                            var font = Attr(element, "font");
                            Text(font != null && (font.Contains("Symbol", StringComparison.OrdinalIgnoreCase)
                                || font.Contains("Wingdings", StringComparison.OrdinalIgnoreCase))
                                ? Bullet(glyph, font) : glyph);
                        }
                        break;
                    case "fldChar":
                        switch (Attr(element, "fldCharType"))
                        {
                            // Every begin pushes a frame, so nested fields inside an outer
                            // instruction or result are tracked separately.
                            case "begin":
                                _fields.Push(new FieldFrame());
                                break;
                            case "separate":
                                if (_fields.Count > 0)
                                {
                                    var frame = _fields.Peek();
                                    if (FieldKind(frame.Instruction.ToString()) is { } separateKind)
                                    {
                                        // A live field inside a hidden outer result stays
                                        // hidden; its cached result is suppressed.
                                        if (_fields.Skip(1).All(outer => outer.InResult && !outer.Suppress) && !hidden)
                                            paragraph.Inlines.Add(new OfficeField(separateKind, runStyle));
                                        frame.Suppress = true;
                                    }
                                    // From here on the frame is in its result part, so ordinary
                                    // result text shows unless the frame was suppressed.
                                    frame.InResult = true;
                                }
                                break;
                            case "end":
                                if (_fields.Count > 0)
                                {
                                    var finished = _fields.Pop();
                                    // A live field that ends without a separate marker has no
                                    // cached result, so it is drawn at its end instead.
                                    if (!finished.InResult && FieldKind(finished.Instruction.ToString()) is { } endKind && Showing && !hidden)
                                        paragraph.Inlines.Add(new OfficeField(endKind, runStyle));
                                }
                                break;
                        }
                        break;
                    case "instrText":
                        // Instruction text split across several runs is concatenated onto the
                        // innermost open field.
                        if (_fields.Count > 0) _fields.Peek().Instruction.Append(element.Value);
                        break;
                    case "footnoteReference":
                    case "endnoteReference":
                        if (hidden || !Showing) break;
                        if (Attr(element, "id") is not { } noteId) break;
                        // Note numbers count all references in reading order, footnotes and
                        // endnotes together. AddNotes later uses the recorded kind and id to emit
                        // the note bodies.
                        var number = _notes.Count + 1;
                        _notes.Add((element.Name.LocalName == "footnoteReference" ? "footnote" : "endnote", noteId, number));
                        paragraph.Inlines.Add(new OfficeText(number.ToString(CultureInfo.CurrentCulture), runStyle with { Position = OfficeVerticalPosition.Superscript }));
                        break;
                    case "drawing":
                        if (hidden || !Showing) break;
                        ReadDrawing(element, paragraph);
                        break;
                    case "pict": // VML images and legacy text boxes
                        if (hidden || !Showing) break;
                        ReadVml(element, paragraph);
                        break;
                    case "object":
                        if (hidden || !Showing) break;
                        ReadVml(element, paragraph);
                        break;
                    case "AlternateContent":
                        var branch = Child(element, "Choice") ?? Child(element, "Fallback");
                        // A run-level alternate-content branch is rebuilt as a run with the same
                        // rPr, so hidden state and formatting are resolved again. A null rPr is
                        // simply left out of the new element.
                        if (branch != null) ReadRun(new XElement(run.Name, rPr, branch.Elements()), paragraph, paraRun);
                        break;
                }
            }
        }

        private void ReadDrawing(XElement drawing, OfficeParagraph paragraph)
        {
            // Only the first extent and the first blip in the drawing are used. Extents are in
            // EMUs at 12700 per point, so cx="914400" gives 72 points.
            var extent = drawing.Descendants().FirstOrDefault(element => element.Name.LocalName == "extent");
            var width = (Number(Attr(extent, "cx")) ?? 0) / 12700; // EMU to points
            var height = (Number(Attr(extent, "cy")) ?? 0) / 12700;
            var blip = drawing.Descendants().FirstOrDefault(element => element.Name.LocalName == "blip");
            if (Attr(blip, "embed") is { } rel)
                if (Image(rel) is { } image)
                {
                    // A missing or zero extent falls back to the image's pixel size scaled by
                    // 0.75. For example, a 200-pixel-wide image becomes 150 points wide.
                    if (width <= 0 || height <= 0) { width = image.Width * 0.75; height = image.Height * 0.75; }
                    paragraph.Inlines.Add(new OfficePicture(image, width, height));
                }
            // Text boxes inside a drawing are queued to follow the paragraph.
            if (drawing.Descendants().FirstOrDefault(element => element.Name.LocalName == "txbxContent") is { } content)
                QueueTextBox(content);
        }

        // VML pictures size from the shape's style; text-box content is queued
        // to land after the paragraph that carries the anchor.
        private void ReadVml(XElement pict, OfficeParagraph paragraph)
        {
            if (pict.Descendants().FirstOrDefault(element => element.Name.LocalName == "imagedata") is { } data
                && Attr(data, "id") is { } rel && Image(rel) is { } image)
            {
                // Size comes from the style attribute of the element that contains the imagedata,
                // which is usually the shape.
                var size = VmlSize(Attr(data.Parent, "style"));
                var width = size.Width;
                var height = size.Height;
                if (width <= 0 || height <= 0) { width = image.Width * 0.75; height = image.Height * 0.75; }
                paragraph.Inlines.Add(new OfficePicture(image, width, height));
            }
            if (pict.Descendants().FirstOrDefault(element => element.Name.LocalName == "txbxContent") is { } content)
                QueueTextBox(content);
        }

        private void QueueTextBox(XElement content)
        {
            // The current paragraph's queue is saved, because reading the text-box content runs
            // AddBlock, which resets _pending for each inner paragraph. Restoring it and then
            // appending keeps several text boxes in one paragraph in order.
            var outer = _pending;
            _pending = null;
            var inner = ReadBlocks(content.Elements(), null);
            _pending = outer ?? [];
            _pending.AddRange(inner);
        }

        // CSS-style width and height in points; a missing extent stays 0.
        private static (double Width, double Height) VmlSize(string? style)
        {
            // For example, "width:72pt;height:1in" gives (72, 72). Declarations without a colon,
            // and properties other than width and height, are ignored.
            double width = 0, height = 0;
            if (style == null) return (0, 0);
            foreach (var declaration in style.Split(';'))
            {
                var parts = declaration.Split(':', 2);
                if (parts.Length != 2) continue;
                var value = CssLength(parts[1].Trim());
                switch (parts[0].Trim().ToLowerInvariant())
                {
                    case "width": width = value; break;
                    case "height": height = value; break;
                }
            }
            return (width, height);
        }

        private static double CssLength(string value)
        {
            double unit = 1;
            // Only the first matching suffix is stripped. A number without a suffix counts as
            // points, so "96px" gives 72 and "2.54cm" gives 72.
            foreach (var (suffix, scale) in new (string, double)[] { ("pt", 1), ("in", 72), ("cm", 72.0 / 2.54), ("mm", 72.0 / 25.4), ("px", 0.75) })
                if (value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    unit = scale;
                    value = value[..^suffix.Length];
                    break;
                }
            // An unknown unit such as "em" leaves text that does not parse, which gives 0 and
            // triggers the pixel-size fallback in ReadVml.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number * unit : 0;
        }

        private PdfImage? Image(string relationshipId)
        {
            // The key includes the current part, because different parts can reuse the same
            // relationship id for different images.
            var key = _part + "#" + relationshipId;
            if (_images.TryGetValue(key, out var cached)) return cached;
            PdfImage? image = null;
            if (_rels.TryGetValue(relationshipId, out var target))
            {
                var bytes = OfficePackage.Bytes(_archive, target);
                // A missing target or unreadable bytes leave the image null, so the caller draws
                // no picture.
                if (bytes != null) image = OfficeImages.Decode(bytes);
            }
            return _images[key] = image;
        }

        private OfficeTable ReadTable(XElement element)
        {
            var table = new OfficeTable();
            var tblPr = Child(element, "tblPr");
            var styleId = Attr(Child(tblPr, "tblStyle"), "val");
            // Table-level properties layer the table style chain from base to leaf, then the
            // table's own tblPr.
            foreach (var style in Chain(styleId))
                ApplyTableProps(table, style.TblPr);
            ApplyTableProps(table, tblPr);

            // Each gridCol width becomes a column width in points. A missing width becomes 0.
            foreach (var col in Child(element, "tblGrid")?.Elements().Where(child => child.Name.LocalName == "gridCol") ?? [])
                table.Columns.Add(Twips(Attr(col, "w")) ?? 0);

            // Rows and cells go through Flatten, so rows or cells wrapped in content controls are
            // still found.
            foreach (var rowElement in Flatten(element.Elements()).Where(child => child.Name.LocalName == "tr"))
            {
                var row = new OfficeTableRow();
                var trPr = Child(rowElement, "trPr");
                // As with other toggles, a tblHeader element without a val marks a header row.
                row.Header = Child(trPr, "tblHeader") is { } header && Toggle(header);
                if (Child(trPr, "trHeight") is { } height && Twips(Attr(height, "val")) is { } value)
                {
                    row.Height = value;
                    // Any height rule other than exact is stored with ExactHeight false.
                    row.ExactHeight = Attr(height, "hRule") == "exact";
                }
                // gridBefore skips that many leading grid columns, so with "2" the first cell sits
                // in column 2.
                var column = int.TryParse(Attr(Child(trPr, "gridBefore"), "val"), out var before) ? before : 0;
                foreach (var cellElement in Flatten(rowElement.Elements()).Where(child => child.Name.LocalName == "tc"))
                {
                    var cell = new OfficeTableCell
                    {
                        Column = column,
                    };
                    var props = Child(cellElement, "tcPr");
                    if (int.TryParse(Attr(Child(props, "gridSpan"), "val"), out var span) && span > 1)
                        cell.Span = span;
                    var vMerge = Child(props, "vMerge");
                    // A vMerge without val, or with any val other than restart, continues the
                    // merge from the cell above.
                    if (vMerge != null && Attr(vMerge, "val") != "restart") cell.MergedFromAbove = true;
                    cell.Shading = OfficeColor.Parse(Attr(Child(props, "shd"), "fill"));
                    cell.VerticalAlignment = Attr(Child(props, "vAlign"), "val") switch
                    {
                        "center" => OfficeCellAlignment.Center,
                        "bottom" => OfficeCellAlignment.Bottom,
                        _ => OfficeCellAlignment.Top,
                    };
                    var borders = Child(props, "tcBorders");
                    if (borders != null)
                    {
                        // Each edge yields null when absent, which means no override, so the
                        // table's borders apply there.
                        cell.Top = Override(Child(borders, "top"));
                        cell.Bottom = Override(Child(borders, "bottom"));
                        cell.Left = Override(Child(borders, "left") ?? Child(borders, "start"));
                        cell.Right = Override(Child(borders, "right") ?? Child(borders, "end"));
                    }
                    // The cell's tcPr is excluded and its content is read with the table style id,
                    // so cell paragraphs resolve through the table style.
                    cell.Blocks.AddRange(ReadBlocks(cellElement.Elements().Where(child => child.Name.LocalName != "tcPr"), styleId));
                    row.Cells.Add(cell);
                    // Column positions advance by each cell's span. This grid column is what the
                    // merge pass below matches between rows.
                    column += cell.Span;
                }
                table.Rows.Add(row);
            }

            // Mark, per cell, whether the row below continues a vertical merge at
            // the same grid column.
            for (var index = 0; index + 1 < table.Rows.Count; index++)
                foreach (var cell in table.Rows[index].Cells)
                    cell.MergesBelow = table.Rows[index + 1].Cells.Any(below => below.Column == cell.Column && below.MergedFromAbove);
            // Each cell's MergesBelow flag has been set by now when the cell in the next row at
            // the same grid column continues a vertical merge.
            return table;
        }

        private static void ApplyTableProps(OfficeTable table, XElement? tblPr)
        {
            // Every setting applies only when present, so layering style properties and then
            // direct properties lets a later layer override single edges or values.
            if (tblPr == null) return;
            var borders = Child(tblPr, "tblBorders");
            if (borders != null)
            {
                // An edge set to nil or none assigns a null border, which removes an inherited
                // border.
                if (OverrideIn(borders, "top") is { } top) table.Top = top.Border;
                if (OverrideIn(borders, "bottom") is { } bottom) table.Bottom = bottom.Border;
                if ((OverrideIn(borders, "left") ?? OverrideIn(borders, "start")) is { } left) table.Left = left.Border;
                if ((OverrideIn(borders, "right") ?? OverrideIn(borders, "end")) is { } right) table.Right = right.Border;
                if (OverrideIn(borders, "insideH") is { } insideH) table.InsideHorizontal = insideH.Border;
                if (OverrideIn(borders, "insideV") is { } insideV) table.InsideVertical = insideV.Border;
            }
            var indent = Child(tblPr, "tblInd");
            // Only twip-based indents, with type dxa or no type, are read. Other width types leave
            // the indent unchanged.
            if (indent != null && Attr(indent, "type") is null or "dxa" && Twips(Attr(indent, "w")) is { } width)
                table.Indent = width;
            if (Child(tblPr, "jc") is { } jc)
                table.Alignment = Attr(jc, "val") switch
                {
                    "center" => OfficeAlignment.Center,
                    "right" or "end" => OfficeAlignment.Right,
                    _ => OfficeAlignment.Left,
                };
            var margins = Child(tblPr, "tblCellMar");
            if (margins != null)
            {
                if ((MarginIn(margins, "left") ?? MarginIn(margins, "start")) is { } left) table.PaddingLeft = left;
                if ((MarginIn(margins, "right") ?? MarginIn(margins, "end")) is { } right) table.PaddingRight = right;
                if (MarginIn(margins, "top") is { } top) table.PaddingTop = top;
                if (MarginIn(margins, "bottom") is { } bottom) table.PaddingBottom = bottom;
            }
        }

        private static OfficeBorderOverride? Override(XElement? edge)
        {
            // An absent edge gives null, meaning keep the inherited border. An edge set to nil or
            // none gives an override whose border is null.
            if (edge == null) return null;
            var value = Attr(edge, "val") ?? "single";
            if (value is "nil" or "none") return new OfficeBorderOverride((OfficeBorder?)null);
            const double minimum = 0.25;
            // sz is in eighths of a point and defaults to 4, which is 0.5 points. For example,
            // sz="12" gives 1.5. Anything below a quarter point is raised to 0.25.
            var thickness = Math.Max(minimum, (Number(Attr(edge, "sz")) ?? 4) / 8); // eighths of a point
            // A double border needs enough weight to show both rules.
            if (value == "double") thickness = Math.Max(thickness, 1.5);
            // A colour that does not parse, or is missing, becomes black.
            var color = OfficeColor.Parse(Attr(edge, "color")) ?? OfficeColor.Black;
            return new OfficeBorderOverride(new OfficeBorder(thickness, color));
        }

        private static OfficeBorderOverride? OverrideIn(XElement borders, string name)
            => Override(Child(borders, name));

        private static double? MarginIn(XElement margins, string name)
        {
            // Only dxa or untyped margins are read, and they convert from twips to points. Other
            // width types give null and leave the padding unchanged.
            var edge = Child(margins, name);
            return edge != null && Attr(edge, "type") is null or "dxa" && Twips(Attr(edge, "w")) is { } value ? value : null;
        }
    }
}
