using KillerPdf.Engine.Rendering;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpName = PdfSharp.Pdf.PdfName;
using SharpObject = PdfSharp.Pdf.PdfItem;

namespace KillerPdf.Engine.Documents;

/// <summary>One ink plate: a process ink or a spot colourant, and the pages that print with it.</summary>
public sealed record PdfSeparationPlate(string Name, bool IsProcess, IReadOnlyList<int> PageIndexes);

/// <summary>The plates one page prints with, process inks first.</summary>
public sealed record PdfSeparationPage(int PageIndex, IReadOnlyList<string> PlateNames);

/// <summary>
/// Which ink plates a document prints with, page by page: the process inks its colour operators
/// paint with (device grey, RGB and CMYK, read as naive CMYK) and the colourants of the Separation
/// and DeviceN colour spaces it paints in. Painting counts, not merely choosing a colour.
/// </summary>
public sealed record PdfSeparationPreview(IReadOnlyList<PdfSeparationPlate> Plates, IReadOnlyList<PdfSeparationPage> Pages)
{
    internal static readonly string[] ProcessPlates = ["Cyan", "Magenta", "Yellow", "Black"];

    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static PdfSeparationPreview Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pages = new List<PdfSeparationPage>();
        foreach (PdfSharp.Pdf.PdfPage page in document.Sharp.Pages)
        {
            var inks = new InkScan();
            try
            {
                inks.Run(ContentReader.ReadContent(page), page.Elements.GetDictionary("/Resources"), 0);
            }
            catch (ContentReaderException)
            {
                // A page whose content cannot be read lists the inks found before the damage.
            }
            pages.Add(new(pages.Count, [.. ProcessPlates.Where(inks.Used.Contains), .. inks.Used.Where(name => !ProcessPlates.Contains(name))]));
        }
        var names = ProcessPlates.Where(name => pages.Any(page => page.PlateNames.Contains(name)))
            .Concat(pages.SelectMany(page => page.PlateNames).Where(name => !ProcessPlates.Contains(name)).Distinct());
        return new([.. names.Select(name => new PdfSeparationPlate(name, ProcessPlates.Contains(name),
            [.. pages.Where(page => page.PlateNames.Contains(name)).Select(page => page.PageIndex)]))], pages);
    }

    /// <summary>Follows the colour state through a content stream and the forms it draws.</summary>
    private sealed class InkScan
    {
        internal readonly List<string> Used = [];
        private readonly HashSet<SharpObject> _forms = new(ReferenceEqualityComparer.Instance);
        // The initial colour is black in DeviceGray for filling and stroking alike.
        private (string[] Fill, string[] Stroke, Space FillSpace, Space StrokeSpace) _state = (["Black"], ["Black"], Space.Gray, Space.Gray);

        internal void Run(CSequence content, SharpDictionary? resources, int depth)
        {
            var saved = new Stack<(string[], string[], Space, Space)>();
            foreach (var item in content)
            {
                if (item is not COperator op) continue;
                double[] values = [.. op.Operands.OfType<CNumber>().Select(number => number is CInteger whole ? whole.Value : ((CReal)number).Value)];
                string? name = op.Operands.OfType<CName>().LastOrDefault()?.Name;
                switch (op.Name)
                {
                    case "q": saved.Push(_state); break;
                    case "Q": if (saved.Count > 0) _state = saved.Pop(); break;
                    case "g": _state.FillSpace = Space.Gray; _state.Fill = Space.Gray.Inks(values); break;
                    case "G": _state.StrokeSpace = Space.Gray; _state.Stroke = Space.Gray.Inks(values); break;
                    case "rg": _state.FillSpace = Space.Rgb; _state.Fill = Space.Rgb.Inks(values); break;
                    case "RG": _state.StrokeSpace = Space.Rgb; _state.Stroke = Space.Rgb.Inks(values); break;
                    case "k": _state.FillSpace = Space.Cmyk; _state.Fill = Space.Cmyk.Inks(values); break;
                    case "K": _state.StrokeSpace = Space.Cmyk; _state.Stroke = Space.Cmyk.Inks(values); break;
                    // Choosing a space sets its initial colour: full tint for colourants, black otherwise.
                    case "cs": _state.FillSpace = Space.Named(name, resources); _state.Fill = _state.FillSpace.Initial(); break;
                    case "CS": _state.StrokeSpace = Space.Named(name, resources); _state.Stroke = _state.StrokeSpace.Initial(); break;
                    case "sc" or "scn": if (name is null) _state.Fill = _state.FillSpace.Inks(values); break;
                    case "SC" or "SCN": if (name is null) _state.Stroke = _state.StrokeSpace.Inks(values); break;
                    case "f" or "F" or "f*" or "Tj" or "TJ" or "'" or "\"": Use(_state.Fill); break;
                    case "S" or "s": Use(_state.Stroke); break;
                    case "B" or "B*" or "b" or "b*": Use(_state.Fill); Use(_state.Stroke); break;
                    case "sh": Use(Space.Of(Resource(resources, "/Shading", name) is SharpDictionary shading ? shading.Elements["/ColorSpace"] : null, resources).All()); break;
                    case "Do": Draw(Resource(resources, "/XObject", name) as SharpDictionary, resources, depth); break;
                }
            }
        }

        private void Draw(SharpDictionary? xobject, SharpDictionary? resources, int depth)
        {
            if (xobject is null) return;
            if (xobject.Elements.GetName("/Subtype") == "/Image")
            {
                Use(xobject.Elements.GetBoolean("/ImageMask") ? _state.Fill : Space.Of(xobject.Elements["/ColorSpace"], resources).All());
                return;
            }
            // A form draws with the colour state it is called in and leaves it as it was; forms
            // that draw themselves again are followed once.
            if (xobject.Elements.GetName("/Subtype") != "/Form" || xobject.Stream is null || depth >= 16 || !_forms.Add(xobject)) return;
            var state = _state;
            try
            {
                Run(ContentReader.ReadContent(xobject.Stream.UnfilteredValue), xobject.Elements.GetDictionary("/Resources") ?? resources, depth + 1);
            }
            finally
            {
                _state = state;
                _forms.Remove(xobject);
            }
        }

        private void Use(string[] inks)
        {
            foreach (var ink in inks)
                if (!Used.Contains(ink)) Used.Add(ink);
        }

        private static SharpObject? Resource(SharpDictionary? resources, string category, string? name)
            => name is null ? null : RenderCopies.Value(resources?.Elements.GetDictionary(category)?.Elements[name]);
    }

    /// <summary>A colour space as far as inks go: its family and, for colourant spaces, the colourant names.</summary>
    private sealed record Space(string Family, string[] Colorants)
    {
        internal static readonly Space Gray = new("Gray", []), Rgb = new("Rgb", []), Cmyk = new("Cmyk", []), Other = new("Other", []);

        /// <summary>A space named by cs/CS: a device family or a /ColorSpace resource.</summary>
        internal static Space Named(string? name, SharpDictionary? resources) => name switch
        {
            "/DeviceGray" => Gray,
            "/DeviceRGB" => Rgb,
            "/DeviceCMYK" => Cmyk,
            null => Other,
            _ => Of(RenderCopies.Value(resources?.Elements.GetDictionary("/ColorSpace")?.Elements[name]) ?? new SharpName(name), resources)
        };

        internal static Space Of(SharpObject? item, SharpDictionary? resources)
        {
            item = RenderCopies.Value(item);
            if (item is SharpName name) return name.Value is "/DeviceGray" or "/DeviceRGB" or "/DeviceCMYK" or "/G" or "/RGB" or "/CMYK"
                ? Named(name.Value switch { "/G" => "/DeviceGray", "/RGB" => "/DeviceRGB", "/CMYK" => "/DeviceCMYK", var other => other }, null)
                : Other;
            if (item is not SharpArray { Elements.Count: > 0 } array || array.Elements[0] is not SharpName family) return Other;
            return family.Value switch
            {
                "/CalGray" => Gray,
                "/CalRGB" => Rgb,
                "/ICCBased" => (RenderCopies.Value(array.Elements.Count > 1 ? array.Elements[1] : null) as SharpDictionary)?.Elements.GetInteger("/N") switch { 1 => Gray, 3 => Rgb, 4 => Cmyk, _ => Other },
                "/Separation" when array.Elements.Count > 1 => new("Named", [RenderCopies.ColorantName(array.Elements[1])]),
                "/DeviceN" when array.Elements.Count > 1 => new("Named", [.. (RenderCopies.Value(array.Elements[1]) as SharpArray)?.Elements.Select(RenderCopies.ColorantName) ?? []]),
                // Indexed colours print with the inks of their base space.
                "/Indexed" or "/I" when array.Elements.Count > 1 => new("Indexed", Of(array.Elements[1], resources).All()),
                _ => Other
            };
        }

        /// <summary>The inks a colour of this space puts down.</summary>
        internal string[] Inks(double[] values) => Family switch
        {
            "Gray" when values.Length >= 1 => values[0] < 1 ? ["Black"] : [],
            "Rgb" when values.Length >= 3 => Process(Math.Max(values[0], Math.Max(values[1], values[2])) is var most && most <= 0
                ? [0, 0, 0, 1]
                : [(most - values[0]) / most, (most - values[1]) / most, (most - values[2]) / most, 1 - most]),
            "Cmyk" when values.Length >= 4 => Process(values),
            "Named" => [.. Colorants.Where((name, index) => index >= values.Length || values[index] > 0).Where(Plate)],
            _ => All()
        };

        internal string[] Initial() => Family == "Named" ? Inks([]) : Family == "Indexed" ? All() : Inks([0, 0, 0, 1]);

        /// <summary>Every ink a colour of this space could put down, for images, shadings and indexed colours.</summary>
        internal string[] All() => Family switch
        {
            "Gray" => ["Black"],
            "Rgb" or "Cmyk" => ProcessPlates,
            "Named" or "Indexed" => [.. Colorants.Where(Plate)],
            _ => []
        };

        private static string[] Process(double[] values) => [.. ProcessPlates.Where((_, index) => values[index] > 0)];

        // /All and /None are no plates of their own.
        private static bool Plate(string name) => name is not ("All" or "None" or "");
    }
}
