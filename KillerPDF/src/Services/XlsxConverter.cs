/*
 * Turns an XLSX package into PDF page drawings. A Workbook reads the workbook-level tables once:
 * the sheet list, print areas, shared strings, number formats, fonts, fills, borders and cell
 * formats. Print then lays out one visible sheet at a time: it parses columns, rows, cells and
 * merges, fixes the printed span, page size, margins and scale, splits the span into page-sized
 * blocks, and emits fill, line and clipped text operations. Pages from all sheets are concatenated
 * in workbook order and passed to OfficeDraw.Write, with one OfficeFonts instance shared for
 * measuring and drawing. Static helpers parse A1 references and ranges, find children and
 * attributes by local name, and read invariant-culture numbers.
 */
using KillerPdf.Engine.Fonts;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace KillerPDF.Services;

/// <summary>Renders XLSX cell grids into PDF pages, split by the sheet's page setup.</summary>
internal static class XlsxConverter
{
    /// <summary>
    /// Uses the thread's current culture for number and date display; pass a culture to the
    /// overload below when output must not depend on the machine.
    /// </summary>
    internal static byte[] Convert(byte[] package) => Convert(package, CultureInfo.CurrentCulture);

    /// <summary>
    /// Sheets are printed in the order the workbook lists them, and one OfficeFonts instance serves
    /// every sheet. A package whose workbook XML cannot be loaded fails in the Workbook constructor
    /// with InvalidDataException.
    /// </summary>
    internal static byte[] Convert(byte[] package, CultureInfo culture)
    {
        using ZipArchive archive = OfficePackage.Open(package);
        // All workbook-level tables are filled here, before any sheet is printed, because Print
        // reads them for every sheet.
        Workbook workbook = new(archive, culture);
        OfficeFonts fonts = new();
        List<OfficePage> pages = [];
        foreach (Sheet sheet in workbook.Sheets)
        {
            pages.AddRange(workbook.Print(sheet, fonts));
        }

        return OfficeDraw.Write(pages);
    }

    /// <summary>
    /// Parses an A1-style reference into 1-based (row, column), ignoring "$" anchors and accepting
    /// lowercase letters. Letters form a bijective base-26 number, so "AB" gives 1*26+2 = 28 and
    /// "$C$5" gives (5, 3). Returns null for empty input or a value past 16384 columns or 1048576
    /// rows; checking inside each loop stops the accumulator before long input can overflow it.
    /// </summary>
    private static (int Row, int Column)? Reference(string? reference)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return null;
        }

        int index = 0;
        int column = 0;
        int row = 0;
        reference = reference.Replace("$", "", StringComparison.Ordinal);
        while (index < reference.Length && char.IsAsciiLetter(reference[index]))
        {
            column = (column * 26) + (char.ToUpperInvariant(reference[index]) - 'A' + 1);
            if (column > 16384)
            {
                return null;
            }

            index++;
        }

        while (index < reference.Length && char.IsAsciiDigit(reference[index]))
        {
            row = (row * 10) + (reference[index] - '0');
            if (row > 1048576)
            {
                return null;
            }

            index++;
        }

        // Both parts must be present and the whole string consumed, so "A", "5" and "A1B" all
        // yield null.
        return index == reference.Length && row > 0 && column > 0 ? (row, column) : null;
    }

    /// <summary>
    /// Parses "A1" or "A1:B2", optionally sheet-qualified, into a rectangle with first ≤ last on
    /// both axes. Only text after the last "!" is read, so "'My Sheet'!$D$9:$B$2" gives (2, 2, 9,
    /// 4). A lone reference becomes a one-cell range, anything past a second colon is ignored, and
    /// either endpoint failing Reference makes the whole result null.
    /// </summary>
    private static (int FirstRow, int FirstColumn, int LastRow, int LastColumn)? Range(string? range)
    {
        if (string.IsNullOrWhiteSpace(range))
        {
            return null;
        }

        int sheetMark = range.LastIndexOf('!');
        if (sheetMark >= 0)
        {
            range = range[(sheetMark + 1)..];
        }

        string[] parts = range.Split(':');
        (int FirstRow, int FirstColumn)? start = Reference(parts[0]);
        if (start is null)
        {
            return null;
        }

        (int Row, int Column) = start.Value;
        if (parts.Length is < 2)
        {
            return (Row, Column, Row, Column);
        }

        (int FirstRow, int FirstColumn)? end = Reference(parts[1]);
        if (end is null)
        {
            return null;
        }

        (int lastRow, int lastColumn) = end.Value;
        return (Math.Min(Row, lastRow), Math.Min(Column, lastColumn), Math.Max(Row, lastRow), Math.Max(Column, lastColumn));
    }

    /// <summary>
    /// Matches by local name only, so elements resolve whatever namespace the part uses; returns
    /// the first match, or null when parent is null or has none.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName) => parent?.Elements().FirstOrDefault(element => element.Name.LocalName == localName);

    /// <summary>
    /// Looks up an attribute by local name with a preference: a namespaced match always replaces an
    /// earlier one, while an unnamespaced match is kept only when nothing was found yet. On a sheet
    /// element carrying both a plain id and a namespaced id, the namespaced one wins. Returns null
    /// for a null element or no match.
    /// </summary>
    private static string? Attr(XElement? element, string localName)
    {
        if (element is null)
        {
            return null;
        }

        XAttribute? result = null;
        foreach (XAttribute attribute in element.Attributes())
        {
            if (attribute.Name.LocalName == localName &&
                (attribute.Name.Namespace != XNamespace.None || result is null))
            {
                result = attribute;
            }
        }

        return result?.Value;
    }

    /// <summary>
    /// Presence means on unless val is "0" or "false": &lt;b/&gt; and &lt;b val="1"/&gt; are true,
    /// while &lt;b val="0"/&gt; and a missing element are false.
    /// </summary>
    private static bool On(XElement? element) => element is not null && Attr(element, "val") is not ("0" or "false");

    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads the same on every machine; NaN and
    /// infinities become null, like unparsable text.
    /// </summary>
    private static double? Num(string? value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && double.IsFinite(number)
            ? number : null;

    /// <summary>
    /// Index is the position among all sheet entries, hidden ones included, which is what
    /// print-area localSheetId values are matched against; Part is the resolved relationship
    /// target.
    /// </summary>
    private sealed record Sheet(string Name, string Part, int Index);

    private sealed record FontStyle(string Name, double Size, bool Bold, bool Italic, bool Underline, bool Strike, OfficeColor Color);

    private sealed record BorderEdge(double Width, OfficeColor Color);

    /// <summary>
    /// Fill and border edges are already resolved to colors and widths; NumberFormat and Font stay
    /// as ids and are looked up at draw time.
    /// </summary>
    private sealed record CellFormat(int NumberFormat, int Font, OfficeColor? Fill, BorderEdge? Left, BorderEdge? Right,
        BorderEdge? Top, BorderEdge? Bottom, string? Horizontal, string? Vertical, bool Wrap, int Indent);

    private enum CellKind
    {
        Text,
        Number,
        Boolean,
        Error,
    }

    /// <summary>
    /// Raw holds the display text for text, Boolean and Error cells and is empty for numbers, whose
    /// value is in Number; Style indexes the cell formats.
    /// </summary>
    private sealed record Cell(int Row, int Column, CellKind Kind, string Raw, double Number, int Style);

    /// <summary>
    /// Holds the tables read once in the constructor; Print only reads them, so one Workbook can
    /// print every sheet in turn.
    /// </summary>
    private sealed class Workbook
    {
        private readonly ZipArchive _archive;
        private readonly CultureInfo _culture;
        private readonly OfficeTheme _theme;
        private readonly bool _date1904;
        private readonly List<string> _sharedStrings = [];
        private readonly Dictionary<int, string> _numberFormats = [];
        private readonly List<FontStyle> _fonts = [];
        private readonly List<CellFormat> _formats = [];
        private readonly Dictionary<int, string> _printAreas = [];
        internal List<Sheet> Sheets { get; } = [];

        /// <summary>
        /// Reads the workbook part, its relationships, the theme, the sheet list, print areas,
        /// shared strings and styles, in that order. The theme has to be read before styles because
        /// ReadStyles resolves theme colors and theme fonts through _theme.
        /// </summary>
        internal Workbook(ZipArchive archive, CultureInfo culture)
        {
            _archive = archive;
            _culture = culture;
            string workbookPath = OfficePackage.MainPart(archive, "xl/workbook.xml");
            XDocument workbook = OfficePackage.Xml(archive, workbookPath) ??
                throw new InvalidDataException("The Excel workbook part is missing.");
            Dictionary<string, string> relationships = OfficePackage.Relationships(archive, workbookPath);
            Dictionary<string, string> relationshipTypes = OfficePackage.RelationshipsByType(archive, workbookPath);
            _theme = OfficeTheme.Read(relationshipTypes.TryGetValue("theme", out string? themePath) ? OfficePackage.Xml(archive, themePath) : null);
            XElement? root = workbook.Root;
            // The 1904 flag is passed to number formatting for every numeric cell, so it is read
            // once here.
            _date1904 = Attr(Child(root, "workbookPr"), "date1904") is "1" or "true";
            int index = 0;
            foreach (XElement sheet in Child(root, "sheets")?.Elements() ?? [])
            {
                string? relationship = Attr(sheet, "id");
                // A missing state counts as visible and any other state skips the sheet, but index
                // still advances so later sheets keep the positions that localSheetId refers to.
                string state = Attr(sheet, "state") ?? "visible";
                if (relationship is not null && relationships.TryGetValue(relationship, out string? part) && state == "visible")
                {
                    Sheets.Add(new Sheet(Attr(sheet, "name") ?? "", part, index));
                }

                index++;
            }

            foreach (XElement definedName in Child(root, "definedNames")?.Elements() ?? [])
            {
                // Only sheet-scoped Print_Area names are kept; a later definition for the same
                // sheet replaces an earlier one, and the formula text is parsed later in Print.
                if (Attr(definedName, "name") == "_xlnm.Print_Area" &&
                    int.TryParse(Attr(definedName, "localSheetId"), out int localSheet))
                {
                    _printAreas[localSheet] = definedName.Value;
                }
            }

            // Shared strings are kept in document order because "s" cells refer to them by
            // zero-based position.
            if (relationshipTypes.TryGetValue("sharedStrings", out string? stringsPath))
            {
                XElement? strings = OfficePackage.Xml(archive, stringsPath)?.Root;
                if (strings is not null)
                {
                    foreach (XElement item in strings.Elements().Where(element => element.Name.LocalName == "si"))
                    {
                        _sharedStrings.Add(StringItem(item));
                    }
                }
            }

            if (relationshipTypes.TryGetValue("styles", out string? stylesPath))
            {
                XElement? styles = OfficePackage.Xml(archive, stylesPath)?.Root;
                if (styles is not null)
                {
                    ReadStyles(styles);
                }
            }

            // Guarantees entry 0 in both lists, so Font and Format can fall back to it for any
            // out-of-range id.
            if (_fonts.Count == 0)
            {
                _fonts.Add(new FontStyle(_theme.MinorFont, 11, false, false, false, false, OfficeColor.Black));
            }

            if (_formats.Count == 0)
            {
                _formats.Add(new CellFormat(0, 0, null, null, null, null, null, null, null, false, 0));
            }
        }

        /// <summary>
        /// Concatenates every t element under a string item, covering plain and rich-text runs, but
        /// skips t elements whose parent is rPh, so phonetic text is not printed.
        /// </summary>
        private static string StringItem(XElement item)
        {
            StringBuilder result = new();
            foreach (XElement text in item.Descendants().Where(element => element.Name.LocalName == "t"))
            {
                if (text.Parent?.Name.LocalName != "rPh")
                {
                    result.Append(text.Value);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Resolves a color element in priority order: rgb, then theme index 0–11, then a legacy
        /// indexed value, with rgb and theme results adjusted by their tint. Theme indices 0↔1 and
        /// 2↔3 are swapped before indexing _theme.Colors. Theme values outside 0–11 and indexed
        /// values not listed fall through to null, so each caller applies its own default.
        /// </summary>
        private OfficeColor? Color(XElement? element)
        {
            if (element is null)
            {
                return null;
            }

            if (OfficeColor.Parse(Attr(element, "rgb")) is OfficeColor rgb)
            {
                return Tinted(rgb, element);
            }

            if (int.TryParse(Attr(element, "theme"), out int themeIndex) && themeIndex is >= 0 and < 12)
            {
                int mapped = themeIndex switch
                {
                    0 => 1,
                    1 => 0,
                    2 => 3,
                    3 => 2,
                    _ => themeIndex,
                };
                return Tinted(_theme.Colors[mapped], element);
            }

            if (int.TryParse(Attr(element, "indexed"), out int indexed))
            {
                return indexed switch
                {
                    8 or 64 => OfficeColor.Black,
                    9 or 65 => new OfficeColor(255, 255, 255),
                    10 => new OfficeColor(255, 0, 0),
                    11 => new OfficeColor(0, 255, 0),
                    12 => new OfficeColor(0, 0, 255),
                    13 => new OfficeColor(255, 255, 0),
                    14 => new OfficeColor(255, 0, 255),
                    15 => new OfficeColor(0, 255, 255),
                    22 => new OfficeColor(192, 192, 192),
                    23 => new OfficeColor(128, 128, 128),
                    _ => null,
                };
            }

            return null;
        }

        /// <summary>
        /// Applies OfficeTheme.Tint only when the tint attribute parses as an invariant-culture
        /// number; otherwise the color is returned unchanged.
        /// </summary>
        private static OfficeColor Tinted(OfficeColor color, XElement element) =>
            double.TryParse(Attr(element, "tint"), NumberStyles.Float, CultureInfo.InvariantCulture, out double tint)
                ? OfficeTheme.Tint(color, tint) : color;

        /// <summary>
        /// Fonts and cell formats are appended in document order because fontId and a cell's s
        /// attribute are zero-based positions into them. Fills and borders live only in locals and
        /// are copied into each CellFormat as it is built, so cellXfs has to be read after fills
        /// and borders.
        /// </summary>
        private void ReadStyles(XElement styles)
        {
            foreach (XElement item in Child(styles, "numFmts")?.Elements() ?? [])
            {
                // Custom codes are keyed by numFmtId; Display passes the code when one exists, and
                // ids without an entry pass null.
                if (int.TryParse(Attr(item, "numFmtId"), out int id) && Attr(item, "formatCode") is string code)
                {
                    _numberFormats[id] = code;
                }
            }

            foreach (XElement font in Child(styles, "fonts")?.Elements() ?? [])
            {
                // A missing, unparsable or non-positive size falls back to 11 points.
                double size = double.TryParse(Attr(Child(font, "sz"), "val"), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0 ? value : 11;
                string name = Attr(Child(font, "name"), "val") ?? _theme.MinorFont;
                string? scheme = Attr(Child(font, "scheme"), "val");
                // A scheme of "major" or "minor" replaces the explicit name with the theme's major
                // or minor font; any other scheme value keeps the name.
                if (scheme is not null)
                {
                    name = scheme == "major" ? _theme.MajorFont : scheme == "minor" ? _theme.MinorFont : name;
                }

                // Any u element counts as underlined unless val is "none", so <u/> and
                // val="double" both draw a single underline.
                _fonts.Add(new FontStyle(name, size, On(Child(font, "b")), On(Child(font, "i")),
                    Child(font, "u") is { } underline && Attr(underline, "val") != "none",
                    On(Child(font, "strike")), Color(Child(font, "color")) ?? OfficeColor.Black));
            }

            List<OfficeColor?> fills = [];
            foreach (XElement fill in Child(styles, "fills")?.Elements() ?? [])
            {
                XElement? pattern = Child(fill, "patternFill");
                string? type = Attr(pattern, "patternType");
                // A pattern other than none takes the foreground color, falling back to the
                // background color. An unresolvable color gives null, meaning no fill, the same as
                // patternType none or a missing patternFill.
                fills.Add(type is null or "none" ? null : Color(Child(pattern, "fgColor")) ?? Color(Child(pattern, "bgColor")));
            }

            List<(BorderEdge? Left, BorderEdge? Right, BorderEdge? Top, BorderEdge? Bottom)> borders = [];
            foreach (XElement border in Child(styles, "borders")?.Elements() ?? [])
            {
                // Maps a border style to a width in points: medium and its dashed variants 1,
                // thick and double 1.5, hair 0.25, and anything else, such as thin or dotted, 0.5.
                // The color defaults to black. A missing edge or style none gives null.
                BorderEdge? Edge(string name)
                {
                    XElement? edge = Child(border, name);
                    string? style = Attr(edge, "style");
                    if (style is null or "none")
                    {
                        return null;
                    }

                    double width = style switch
                    {
                        "medium" or "mediumDashed" or "slantDashDot" or "mediumDashDot" or "mediumDashDotDot" => 1,
                        "thick" or "double" => 1.5,
                        "hair" => 0.25,
                        _ => 0.5,
                    };
                    return new BorderEdge(width, Color(Child(edge, "color")) ?? OfficeColor.Black);
                }

                // The left and right edges fall back to the start and end edges when they are
                // absent.
                borders.Add((Edge("left") ?? Edge("start"), Edge("right") ?? Edge("end"), Edge("top"), Edge("bottom")));
            }

            foreach (XElement format in Child(styles, "cellXfs")?.Elements() ?? [])
            {
                int numberFormat = int.TryParse(Attr(format, "numFmtId"), out int numberValue) ? numberValue : 0;
                int font = int.TryParse(Attr(format, "fontId"), out int fontValue) ? fontValue : 0;
                int fill = int.TryParse(Attr(format, "fillId"), out int fillValue) ? fillValue : 0;
                int border = int.TryParse(Attr(format, "borderId"), out int borderValue) ? borderValue : 0;
                XElement? alignment = Child(format, "alignment");
                // An out-of-range borderId yields the default tuple, whose four edges are all
                // null; an out-of-range fillId likewise gives no fill.
                var borderSet = border >= 0 && border < borders.Count ? borders[border] : default;
                _formats.Add(new CellFormat(numberFormat, font, fill >= 0 && fill < fills.Count ? fills[fill] : null,
                    borderSet.Left, borderSet.Right, borderSet.Top, borderSet.Bottom, Attr(alignment, "horizontal"),
                    Attr(alignment, "vertical"), Attr(alignment, "wrapText") is "1" or "true",
                    int.TryParse(Attr(alignment, "indent"), out int indent) ? indent : 0));
            }
        }

        /// <summary>
        /// Any out-of-range index, negative ones included, falls back to entry 0, which the
        /// constructor guarantees exists.
        /// </summary>
        private CellFormat Format(int style) => style >= 0 && style < _formats.Count ? _formats[style] : _formats[0];
        private FontStyle Font(int font) => font >= 0 && font < _fonts.Count ? _fonts[font] : _fonts[0];

        /// <summary>
        /// Lays out one sheet and returns its pages, or none when the sheet part cannot be loaded
        /// or nothing is printable. It collects widths, heights, hidden flags, cells and merges,
        /// and fixes the span from the print area or from the used cells plus text overflow. It
        /// then sizes the page and scale and splits rows and columns into blocks. Pages run down
        /// each column block before moving right. Sizes are in points, with y increasing row by row
        /// from the top margin.
        /// </summary>
        internal IEnumerable<OfficePage> Print(Sheet sheet, OfficeFonts fonts)
        {
            // Fallbacks used when sheetFormatPr gives none: 15-point rows and 8.43-character
            // columns.
            double defaultRow = 15;
            double defaultColumnChars = 8.43;
            Dictionary<int, double> columnWidths = [];
            HashSet<int> hiddenColumns = [];
            Dictionary<int, int> columnStyles = [];
            Dictionary<int, double> rowHeights = [];
            HashSet<int> hiddenRows = [];
            Dictionary<(int Row, int Column), Cell> cells = [];
            Dictionary<(int Row, int Column), (int Row, int Column)> merges = [];
            HashSet<(int Row, int Column)> covered = [];
            int maxRow = 0;
            int maxColumn = 0;

            XDocument? sheetDocument = OfficePackage.Xml(_archive, sheet.Part);
            XElement? root = sheetDocument?.Root;
            if (root is null)
            {
                return [];
            }
            XElement? sheetFormat = Child(root, "sheetFormatPr");
            if (Num(Attr(sheetFormat, "defaultRowHeight")) is double defaultHeight and > 0)
            {
                defaultRow = defaultHeight;
            }

            if (Num(Attr(sheetFormat, "defaultColWidth")) is double defaultColWidth and > 0)
            {
                defaultColumnChars = defaultColWidth;
            }
            else if (Num(Attr(sheetFormat, "baseColWidth")) is double baseWidth and > 0)
            {
                // defaultColWidth takes precedence; otherwise baseColWidth gets 0.71 added, so a
                // base of 8 becomes 8.71 characters.
                defaultColumnChars = baseWidth + 0.71;
            }

            foreach (XElement column in Child(root, "cols")?.Elements() ?? [])
            {
                if (!int.TryParse(Attr(column, "min"), out int first) || !int.TryParse(Attr(column, "max"), out int last))
                {
                    continue;
                }

                // Column ranges are clamped to 1–16384, and a min above max leaves the loop empty.
                // Style 0 or an unparsable style is not stored for the column.
                first = Math.Max(first, 1);
                last = Math.Min(last, 16384);
                double? width = Num(Attr(column, "width"));
                bool hidden = Attr(column, "hidden") is "1" or "true";
                int.TryParse(Attr(column, "style"), out int columnStyle);
                for (int index = first; index <= last; index++)
                {
                    if (width is double value)
                    {
                        columnWidths[index] = value;
                    }

                    if (hidden)
                    {
                        hiddenColumns.Add(index);
                    }

                    if (columnStyle > 0)
                    {
                        columnStyles[index] = columnStyle;
                    }
                }
            }

            // Rows without an r attribute take the previous row number plus one, starting at 1.
            int implicitRow = 0;
            foreach (XElement row in Child(root, "sheetData")?.Elements() ?? [])
            {
                if (!int.TryParse(Attr(row, "r"), out int rowNumber))
                {
                    rowNumber = implicitRow + 1;
                }

                implicitRow = rowNumber;
                // Negative heights are ignored; a height of zero is kept and makes the row take no
                // space, like a hidden one.
                if (Num(Attr(row, "ht")) is double height and >= 0)
                {
                    rowHeights[rowNumber] = height;
                }

                if (Attr(row, "hidden") is "1" or "true")
                {
                    hiddenRows.Add(rowNumber);
                }

                // Cells without r take the column after the previous cell, starting at 1. A parsed
                // r supplies both row and column, even when its row differs from the row
                // element's.
                int implicitColumn = 1;
                foreach (XElement item in row.Elements().Where(element => element.Name.LocalName == "c"))
                {
                    var parsedReference = Reference(Attr(item, "r"));
                    (int rowIndex, int columnIndex) = parsedReference ?? (rowNumber, implicitColumn);
                    implicitColumn = columnIndex + 1;
                    int style = int.TryParse(Attr(item, "s"), out int parsedStyle) ? parsedStyle : 0;
                    string type = Attr(item, "t") ?? "n";
                    string? value = Child(item, "v")?.Value;
                    // s looks up a shared string, and a bad index drops the cell. inlineStr and
                    // str carry text, b maps "1" to TRUE and anything else to FALSE, and e keeps
                    // the error text. d parses an ISO date into an OLE Automation serial, and the
                    // default n type reads a number. A non-numeric default cell with a nonzero
                    // style becomes an empty text cell, so its formatting can still be drawn.
                    Cell? cell = type switch
                    {
                        "s" => int.TryParse(value, out int index) && index >= 0 && index < _sharedStrings.Count
                            ? new Cell(rowIndex, columnIndex, CellKind.Text, _sharedStrings[index], 0, style) : null,
                        "inlineStr" => new Cell(rowIndex, columnIndex, CellKind.Text,
                            StringItem(Child(item, "is") ?? new XElement("is")), 0, style),
                        "str" => new Cell(rowIndex, columnIndex, CellKind.Text, value ?? "", 0, style),
                        "b" => new Cell(rowIndex, columnIndex, CellKind.Boolean, value == "1" ? "TRUE" : "FALSE", 0, style),
                        "e" => new Cell(rowIndex, columnIndex, CellKind.Error, value ?? "#N/A", 0, style),
                        "d" when DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date) =>
                            new Cell(rowIndex, columnIndex, CellKind.Number, "", date.ToOADate(), style),
                        "d" => null,
                        _ when Num(value) is double number => new Cell(rowIndex, columnIndex, CellKind.Number, "", number, style),
                        _ when style != 0 => new Cell(rowIndex, columnIndex, CellKind.Text, "", 0, style),
                        _ => null,
                    };
                    // Empty cells are kept only when their format has a fill or a border edge, so
                    // bare styled blanks neither print nor extend maxRow and maxColumn.
                    if (cell is not null && (cell.Raw.Length > 0 || cell.Kind == CellKind.Number ||
                        Format(style).Fill is not null || Format(style).Left is not null ||
                        Format(style).Right is not null || Format(style).Top is not null ||
                        Format(style).Bottom is not null))
                    {
                        cells[(rowIndex, columnIndex)] = cell;
                        maxRow = Math.Max(maxRow, rowIndex);
                        maxColumn = Math.Max(maxColumn, columnIndex);
                    }
                }
            }

            maxRow = cells.Count == 0 ? 0 : cells.Keys.Max(key => key.Row);
            // Range returns (FirstRow, FirstColumn, LastRow, LastColumn), so in this positional
            // pattern first and last are the top-left row and column, and column and extent are
            // the bottom-right row and column. Each merge is keyed by its top-left cell, with the
            // bottom-right cell as the value.
            foreach (XElement merge in Child(root, "mergeCells")?.Elements() ?? [])
            {
                if (Range(Attr(merge, "ref")) is (int first, int last, int column, int extent))
                {
                    merges[(first, last)] = (column, extent);
                }
            }

            int firstRow = 1;
            int firstColumn = 1;
            bool explicitPrintArea = false;
            // A print area replaces the used range: only its first comma-separated range is read,
            // it sets all four bounds, and it switches off the overflow widening below.
            if (_printAreas.TryGetValue(sheet.Index, out string? printArea))
            {
                var parsed = Range(printArea.Split(',')[0]);
                if (parsed is not null)
                {
                    (firstRow, firstColumn, maxRow, maxColumn) = parsed.Value;
                    explicitPrintArea = true;
                }
            }

            // A sheet with no kept cells and no print area has maxRow 0 and produces no pages.
            if (maxRow < firstRow || maxColumn < firstColumn)
            {
                return [];
            }

            double pageWidth = 612;
            double pageHeight = 792;
            XElement? setup = Child(root, "pageSetup");
            // Without a paperSize, metric regions use code 9 and other regions code 1. Codes 3, 5,
            // 8, 9 and 11 have their own sizes in points, for example 9 → 595×842; any other code,
            // 1 included, gives 612×792.
            int paperSize = int.TryParse(Attr(setup, "paperSize"), out int paper) ? paper : RegionInfo.CurrentRegion.IsMetric ? 9 : 1;
            (double Width, double Height) size = paperSize switch
            {
                5 => (612, 1008),
                8 => (842, 1191),
                9 => (595, 842),
                11 => (420, 595),
                3 => (792, 1224),
                _ => (612, 792),
            };
            (pageWidth, pageHeight) = size;
            // Landscape swaps width and height after the paper size is chosen.
            if (Attr(setup, "orientation") == "landscape")
            {
                (pageWidth, pageHeight) = (pageHeight, pageWidth);
            }

            XElement? margins = Child(root, "pageMargins");
            // Margins are given in inches and converted at 72 points per inch. The default
            // 0.7-inch sides become 50.4 points each, so a 612-point page leaves 511.2 points of
            // room.
            double left = (Num(Attr(margins, "left")) ?? 0.7) * 72;
            double right = (Num(Attr(margins, "right")) ?? 0.7) * 72;
            double top = (Num(Attr(margins, "top")) ?? 0.75) * 72;
            double bottom = (Num(Attr(margins, "bottom")) ?? 0.75) * 72;
            // Room never drops below 72 points, so oversized margins still leave an area to fill
            // and the scale divisions below stay positive.
            double room = Math.Max(72, pageWidth - left - right);
            double roomHeight = Math.Max(72, pageHeight - top - bottom);
            XElement? printOptions = Child(root, "printOptions");
            bool gridLines = Attr(printOptions, "gridLines") is "1" or "true";
            bool centered = Attr(printOptions, "horizontalCentered") is "1" or "true";
            bool verticallyCentered = Attr(printOptions, "verticalCentered") is "1" or "true";

            if (!explicitPrintArea)
            {
                // Without a print area, unwrapped left- or general-aligned text that does not
                // anchor a merge can spill into empty columns on its right, so maxColumn is pushed
                // out far enough to print it. The needed width is the unscaled measure plus 4
                // points. Columns are added while the next cell is absent from cells, and
                // style-only blanks count as present. With 44.25-point columns, text measuring 100
                // points needs 104, so text in column 2 reaches column 4.
                foreach (Cell probe in cells.Values)
                {
                    if (probe.Kind != CellKind.Text || probe.Raw.Length == 0 || merges.ContainsKey((probe.Row, probe.Column)))
                    {
                        continue;
                    }

                    CellFormat probeFormat = Format(probe.Style);
                    if (probeFormat.Wrap || probeFormat.Horizontal is not null and not "general" and not "left")
                    {
                        continue;
                    }

                    FontStyle probeFont = Font(probeFormat.Font);
                    double width = fonts.Measure(probe.Raw, new OfficeRunStyle(probeFont.Name, probeFont.Size, probeFont.Bold,
                        probeFont.Italic, false, false, default, null, OfficeVerticalPosition.Baseline)) + 4;
                    int probeColumn = probe.Column;
                    for (double usableWidth = ColumnWidth(probeColumn); usableWidth < width && probeColumn < 16384 && !cells.ContainsKey((probe.Row, probeColumn + 1)); probeColumn++, usableWidth += ColumnWidth(probeColumn))
                    {
                    }

                    maxColumn = Math.Max(maxColumn, probeColumn);
                }
            }

            double contentWidth = 0;
            double contentHeight = 0;
            for (int row = firstRow; row <= maxRow; row++)
            {
                contentHeight += RowHeight(row);
            }

            for (int column = firstColumn; column <= maxColumn; column++)
            {
                contentWidth += ColumnWidth(column);
            }

            // A span whose rows or columns are all hidden or zero-sized yields no pages.
            if (contentWidth <= 0 || contentHeight <= 0)
            {
                return [];
            }

            // Marks every cell of each merged area except its top-left anchor as covered, within
            // the printed bounds. Covered cells are skipped when drawing and block text spill.
            foreach ((var mergeStart, var mergeEnd) in merges)
            {
                int lastMergeRow = Math.Min(mergeEnd.Row, maxRow);
                int lastMergeColumn = Math.Min(mergeEnd.Column, maxColumn);
                for (int extraRow = Math.Max(mergeStart.Row, firstRow); extraRow <= lastMergeRow; extraRow++)
                {
                    for (int extraColumn = Math.Max(mergeStart.Column, firstColumn); extraColumn <= lastMergeColumn; extraColumn++)
                    {
                        if (extraRow != mergeStart.Row || extraColumn != mergeStart.Column)
                        {
                            covered.Add((extraRow, extraColumn));
                        }
                    }
                }
            }

            // Converts a width in characters to points: add a truncated 128/7 in 1/256 units,
            // multiply by 7, truncate to whole pixels, then convert at 96 pixels per inch. For
            // 8.43: (2158.08 + 18) / 256 ≈ 8.5003, ×7 ≈ 59.5 → 59 pixels → 44.25 points. Hidden
            // columns measure 0.
            double ColumnWidth(int column)
            {
                if (hiddenColumns.Contains(column))
                {
                    return 0;
                }

                double width = columnWidths.TryGetValue(column, out double explicitWidth) ? explicitWidth : defaultColumnChars;
                double padded = (256 * width + Math.Truncate(128D / 7D)) / 256D;
                double pixels = Math.Truncate(padded * 7D);
                return Math.Max(0, pixels * 72D / 96D);
            }

            // Row heights are already in points; hidden rows measure 0 and rows without ht use the
            // sheet default.
            double RowHeight(int row) => hiddenRows.Contains(row) ? 0 : rowHeights.GetValueOrDefault(row, defaultRow);

            // With fitToPage, the scale shrinks to fit fitToWidth pages across and fitToHeight
            // pages down. Each defaults to 1, is ignored when 0 or negative, and never raises the
            // scale above 1. Otherwise a scale percentage from 10 to 400 is used as given. With
            // 511.2 points of room, one page wide, and 1022.4 points of content, the scale becomes
            // 0.5.
            double scale = 1;
            if (Attr(Child(Child(root, "sheetPr"), "pageSetUpPr"), "fitToPage") is "1" or "true")
            {
                int wide = int.TryParse(Attr(setup, "fitToWidth"), out int width) ? width : 1;
                int high = int.TryParse(Attr(setup, "fitToHeight"), out int tall) ? tall : 1;
                if (wide > 0)
                {
                    scale = Math.Min(scale, room * wide / contentWidth);
                }

                if (high > 0)
                {
                    scale = Math.Min(scale, roomHeight * high / contentHeight);
                }
            }
            else if (Num(Attr(setup, "scale")) is double requested and >= 10 and <= 400)
            {
                scale = requested / 100;
            }

            // The floor keeps very large content from shrinking below a tenth of its size.
            scale = Math.Max(0.1, scale);
            // Each break id is a row or column after which a new page starts; an unparsable id
            // becomes -1, which never matches.
            HashSet<int> manualRows = new(Child(root, "rowBreaks")?.Elements().Select(brk => int.TryParse(Attr(brk, "id"), out int value) ? value : -1) ?? []);
            HashSet<int> manualColumns = new(Child(root, "colBreaks")?.Elements().Select(brk => int.TryParse(Attr(brk, "id"), out int value) ? value : -1) ?? []);

            // Greedily packs items first..last into pages whose scaled lengths fit limit, allowing
            // 0.01 points of slack. The first item of a page is always placed, even when larger
            // than limit. Zero-length hidden items never force a break, and a manual break ends
            // the page after its item unless that item is last. With 15-point rows at scale 1 and
            // 648 points of room, 43 rows fit (645 points) and the 44th (660) starts a new page.
            List<(int Start, int End)> Split(int first, int last, Func<int, double> length, double limit, HashSet<int> breaks)
            {
                List<(int Start, int End)> result = [];
                int start = first;
                double used = 0;
                for (int index = first; index <= last; index++)
                {
                    double step = length(index) * scale;
                    if (index > start && used + step > limit + 0.01)
                    {
                        result.Add((start, index - 1));
                        start = index;
                        used = 0;
                    }

                    used += step;
                    if (breaks.Contains(index) && index < last)
                    {
                        result.Add((start, index));
                        start = index + 1;
                        used = 0;
                    }
                }

                if (start <= last)
                {
                    result.Add((start, last));
                }

                return result;
            }

            // A neighbour blocks text spill when it has text, is a number, or lies inside a merged
            // area; style-only blank cells do not block.
            bool Occupied(int row, int column) =>
                cells.TryGetValue((row, column), out Cell? cell) && (cell.Raw.Length > 0 || cell.Kind == CellKind.Number) ||
                covered.Contains((row, column));

            IReadOnlyList<(int Start, int End)> columnPages = Split(firstColumn, maxColumn, ColumnWidth, room, manualColumns);
            IReadOnlyList<(int Start, int End)> rowPages = Split(firstRow, maxRow, RowHeight, roomHeight, manualRows);
            List<OfficePage> pages = [];
            foreach ((int firstPageColumn, int lastPageColumn) in columnPages)
            {
                foreach ((int firstPageRow, int lastPageRow) in rowPages)
                {
                    OfficePage output = new(pageWidth, pageHeight);
                    // Cumulative scaled offsets, with one more entry than the block has columns or
                    // rows: entry 0 is 0 and the last entry is the block's total width or height.
                    double[] columnX = new double[lastPageColumn - firstPageColumn + 2];
                    double[] rowY = new double[lastPageRow - firstPageRow + 2];
                    for (int column = firstPageColumn; column <= lastPageColumn; column++)
                    {
                        columnX[column - firstPageColumn + 1] = columnX[column - firstPageColumn] + ColumnWidth(column) * scale;
                    }

                    for (int row = firstPageRow; row <= lastPageRow; row++)
                    {
                        rowY[row - firstPageRow + 1] = rowY[row - firstPageRow] + RowHeight(row) * scale;
                    }

                    double originX = left + (centered ? Math.Max(0, (room - columnX[^1]) / 2) : 0);
                    double originY = top + (verticallyCentered ? Math.Max(0, (roomHeight - rowY[^1]) / 2) : 0);
                    // The index is clamped, so a column or row past the block, such as a merge end
                    // or lastPageColumn + 1, resolves to the block's far edge, and one before it
                    // to the near edge.
                    double X(int column) => originX + columnX[Math.Clamp(column - firstPageColumn, 0, columnX.Length - 1)];
                    double Y(int row) => originY + rowY[Math.Clamp(row - firstPageRow, 0, rowY.Length - 1)];

                    // Ops are emitted as fills, then grid lines and borders, then text, so borders
                    // sit above fills and text sits above both.
                    List<OfficeDrawOp> fills = [];
                    List<OfficeDrawOp> ink = [];
                    List<OfficeDrawOp> grid = [];
                    // Gridlines are light grey 0.4-point lines on every column and row boundary of
                    // the block; hidden rows and columns put two lines at the same position.
                    if (gridLines)
                    {
                        OfficeColor faint = new(208, 208, 208);
                        for (int column = firstPageColumn; column <= lastPageColumn + 1; column++)
                        {
                            grid.Add(new OfficeLineOp(X(column), Y(firstPageRow), X(column), Y(lastPageRow + 1), 0.4, faint));
                        }

                        for (int row = firstPageRow; row <= lastPageRow + 1; row++)
                        {
                            grid.Add(new OfficeLineOp(X(firstPageColumn), Y(row), X(lastPageColumn + 1), Y(row), 0.4, faint));
                        }
                    }

                    for (int row = firstPageRow; row <= lastPageRow; row++)
                    {
                        // Hidden or zero-height rows and zero-width columns draw nothing, not even
                        // fills.
                        if (RowHeight(row) <= 0)
                        {
                            continue;
                        }

                        for (int column = firstPageColumn; column <= lastPageColumn; column++)
                        {
                            if (ColumnWidth(column) <= 0 || covered.Contains((row, column)))
                            {
                                continue;
                            }

                            cells.TryGetValue((row, column), out Cell? cell);
                            // A missing cell still draws when its column has a style, which gives
                            // fills and borders set on whole columns.
                            int style = cell?.Style ?? (columnStyles.TryGetValue(column, out int columnStyle) ? columnStyle : 0);
                            if (cell is null && style == 0)
                            {
                                continue;
                            }

                            CellFormat format = Format(style);
                            int textRow = row;
                            int textColumn = column;
                            // A merge anchor grows its rectangle to the merge's bottom-right cell,
                            // cut at the block's last row and column, so a merge that crosses a
                            // page break is drawn only up to the break.
                            if (merges.TryGetValue((row, column), out var merged))
                            {
                                textRow = Math.Min(merged.Row, lastPageRow);
                                textColumn = Math.Min(merged.Column, lastPageColumn);
                            }

                            double x1 = X(column);
                            double x2 = X(textColumn + 1);
                            double y1 = Y(row);
                            double y2 = Y(textRow + 1);
                            if (format.Fill is OfficeColor fill)
                            {
                                fills.Add(new OfficeRectOp(x1, y1, x2 - x1, y2 - y1, fill));
                            }

                            // Each cell draws its own edges around its full, possibly merged,
                            // rectangle, so neighbours with matching edges draw the shared line
                            // twice.
                            if (format.Top is BorderEdge topEdge)
                            {
                                grid.Add(new OfficeLineOp(x1, y1, x2, y1, topEdge.Width, topEdge.Color));
                            }

                            if (format.Bottom is BorderEdge bottomEdge)
                            {
                                grid.Add(new OfficeLineOp(x1, y2, x2, y2, bottomEdge.Width, bottomEdge.Color));
                            }

                            if (format.Left is BorderEdge leftEdge)
                            {
                                grid.Add(new OfficeLineOp(x1, y1, x1, y2, leftEdge.Width, leftEdge.Color));
                            }

                            if (format.Right is BorderEdge rightEdge)
                            {
                                grid.Add(new OfficeLineOp(x2, y1, x2, y2, rightEdge.Width, rightEdge.Color));
                            }

                            if (cell is null)
                            {
                                continue;
                            }

                            // Text that formats to an empty string adds no ink; its fill and
                            // borders are already queued.
                            string text = Display(cell, format);
                            if (text.Length == 0)
                            {
                                continue;
                            }

                            FontStyle cellFont = Font(format.Font);
                            OfficeRunStyle runStyle = new(cellFont.Name, cellFont.Size * scale, cellFont.Bold, cellFont.Italic,
                                cellFont.Underline, cellFont.Strike, cellFont.Color, null, OfficeVerticalPosition.Baseline);
                            // General alignment follows the cell kind: numbers go right, Boolean
                            // and error values are centred, and text goes left. centerContinuous
                            // and distributed then become center, and fill becomes left.
                            string horizontal = format.Horizontal ?? "general";
                            if (horizontal == "general")
                            {
                                horizontal = cell.Kind == CellKind.Number ? "right" :
                                    cell.Kind is CellKind.Boolean or CellKind.Error ? "center" : "left";
                            }

                            if (horizontal is "centerContinuous" or "distributed")
                            {
                                horizontal = "center";
                            }

                            if (horizontal == "fill")
                            {
                                horizontal = "left";
                            }

                            // Padding is 2 points plus 9 points per indent level, all scaled. It
                            // offsets left- and right-aligned text, while centred text is placed
                            // in the full width.
                            double padding = 2 * scale + format.Indent * 9 * scale;
                            double availableWidth = x2 - x1;
                            bool wraps = format.Wrap || horizontal == "justify";
                            // Wrapped lines get 4 scaled points less than the cell width;
                            // unwrapped text stays one line.
                            List<string> lines = wraps ? Wrap(text, runStyle, availableWidth - 4 * scale, fonts) : [text];
                            // An unwrapped number wider than the cell is replaced by as many '#'
                            // as fit, at least one. For example, 40 points of usable width and a
                            // 5.5-point '#' give 7, left aligned.
                            if (cell.Kind == CellKind.Number && !wraps && fonts.Measure(text, runStyle) > availableWidth - 2 * scale)
                            {
                                double digit = fonts.Measure("#", runStyle);
                                int count = digit > 0 ? Math.Max(1, (int)((availableWidth - 2 * scale) / digit)) : 1;
                                lines = [new string('#', count)];
                                horizontal = "left";
                            }

                            double clipLeft = x1;
                            double clipRight = x2;
                            // Unwrapped text in a cell not widened by a merge may extend its clip
                            // area into adjacent columns of the same block until the text fits,
                            // stopping at the first Occupied neighbour. Left text grows rightward
                            // and right text grows leftward. Centred text grows each side until
                            // that edge passes the centre plus or minus half the needed width.
                            // Only the clip grows; the draw position still comes from the cell's
                            // own edges.
                            if (!wraps && cell.Kind == CellKind.Text && textColumn == column)
                            {
                                double needed = fonts.Measure(lines[0], runStyle) + padding * 2;
                                double middle = (x1 + x2) / 2;
                                if (horizontal is "left" or "center")
                                {
                                    for (int next = column + 1; next <= lastPageColumn && (horizontal == "center" ? clipRight < middle + needed / 2 : clipRight - clipLeft < needed) && !Occupied(row, next); next++)
                                    {
                                        clipRight = X(next + 1);
                                    }
                                }

                                if (horizontal is "right" or "center")
                                {
                                    for (int next = column - 1; next >= firstPageColumn && (horizontal == "center" ? clipLeft > middle - needed / 2 : clipRight - clipLeft < needed) && !Occupied(row, next); next--)
                                    {
                                        clipLeft = X(next);
                                    }
                                }
                            }

                            // Metrics are per unit size and are multiplied by the run's point
                            // size. The block sits one scaled point below the top for "top", is
                            // centred for the centre-like values, and otherwise sits one scaled
                            // point above the bottom.
                            TrueTypeFont primary = fonts.Primary(runStyle);
                            OfficeFontMetrics metrics = fonts.Metrics(primary);
                            double lineHeight = metrics.LineHeight * runStyle.Size;
                            double blockHeight = lineHeight * lines.Count;
                            double cellHeight = y2 - y1;
                            double blockTop = format.Vertical switch
                            {
                                "top" => y1 + scale,
                                "center" or "distributed" or "justify" => y1 + (cellHeight - blockHeight) / 2,
                                _ => y2 - blockHeight - scale,
                            };
                            List<OfficeDrawOp> local = [];
                            for (int index = 0; index < lines.Count; index++)
                            {
                                string line = lines[index];
                                double lineWidth = fonts.Measure(line, runStyle);
                                // Each baseline sits one ascent plus line gap below the top of its
                                // line.
                                double baseline = blockTop + lineHeight * index + (metrics.Ascent + metrics.Gap) * runStyle.Size;
                                double drawX = horizontal switch
                                {
                                    "right" => x2 - padding - lineWidth,
                                    "center" => x1 + (availableWidth - lineWidth) / 2,
                                    _ => x1 + padding,
                                };
                                double pen = drawX;
                                // Segments pairs pieces of the line with fonts; each piece is
                                // drawn at the pen, which then advances by that piece's width.
                                foreach ((string run, TrueTypeFont font) in fonts.Segments(line, runStyle))
                                {
                                    local.Add(new OfficeTextOp(pen, baseline, run, font, runStyle.Size, runStyle.Color));
                                    pen += OfficeFonts.Width(run, font, runStyle.Size);
                                }

                                // Underline and strike span from the pen minus the measured line
                                // width to the final pen, 0.12 size below or 0.28 size above the
                                // baseline, and are at least 0.4 points thick.
                                if (runStyle.Underline)
                                {
                                    local.Add(new OfficeLineOp(pen - lineWidth, baseline + runStyle.Size * 0.12, pen,
                                        baseline + runStyle.Size * 0.12, Math.Max(0.4, runStyle.Size * 0.06), runStyle.Color));
                                }

                                if (runStyle.Strike)
                                {
                                    local.Add(new OfficeLineOp(pen - lineWidth, baseline - runStyle.Size * 0.28, pen,
                                        baseline - runStyle.Size * 0.28, Math.Max(0.4, runStyle.Size * 0.06), runStyle.Color));
                                }
                            }

                            if (local.Count > 0)
                            {
                                // One clip op per cell holds all its text, bounded by the cell's
                                // height and its possibly spilled width, so overlong text is cut
                                // at those edges.
                                ink.Add(new OfficeClipOp(clipLeft, y1, clipRight - clipLeft, cellHeight, local));
                            }
                        }
                    }

                    output.Ops.AddRange(fills);
                    output.Ops.AddRange(grid);
                    output.Ops.AddRange(ink);
                    pages.Add(output);
                }
            }

            return pages;
        }

        /// <summary>
        /// Non-numeric cells show Raw unchanged; numbers go to OfficeNumberFormat with the format
        /// id, the workbook's custom code for that id if any, the 1904 flag and the culture.
        /// </summary>
        private string Display(Cell cell, CellFormat format)
        {
            if (cell.Kind != CellKind.Number)
            {
                return cell.Raw;
            }

            string? code = _numberFormats.TryGetValue(format.NumberFormat, out string? custom) ? custom : null;
            return OfficeNumberFormat.Format(cell.Number, format.NumberFormat, code, _date1904, _culture);
        }

        /// <summary>
        /// Splits text at CR LF or LF into paragraphs, then greedily adds space-separated words
        /// while the measured line fits width. A word wider than width still gets its own line,
        /// unbroken, and an empty paragraph gives an empty line. Runs of spaces produce empty
        /// words, so the spacing is kept. If only two words fit, "aa bb cc" becomes "aa bb" and
        /// "cc".
        /// </summary>
        private static List<string> Wrap(string text, OfficeRunStyle style, double width, OfficeFonts fonts)
        {
            List<string> lines = [];
            foreach (string paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                StringBuilder line = new();
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && fonts.Measure(candidate, style) > width)
                    {
                        lines.Add(line.ToString());
                        line.Clear().Append(word);
                    }
                    else
                    {
                        line.Clear().Append(candidate);
                    }
                }

                lines.Add(line.ToString());
            }

            return lines;
        }
    }
}
