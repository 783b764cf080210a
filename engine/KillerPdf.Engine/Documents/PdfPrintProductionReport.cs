using System.Text;
using KillerPdf.Engine.Diagnostics;
using KillerPdf.Engine.Objects;
using static KillerPdf.Engine.Diagnostics.SharpRead;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Documents;

/// <summary>What a printer needs to know of a document: each page's boxes, the colorants the pages
/// use and the declared output intents.</summary>
public sealed record PdfPrintProductionReport(
    IReadOnlyList<PdfPrintProductionPage> Pages,
    IReadOnlyList<PdfPrintProductionColorant> Colorants,
    IReadOnlyList<PdfPrintProductionOutputIntent> OutputIntents)
{
    private static readonly string[] ProcessOrder = ["Cyan", "Magenta", "Yellow", "Black"];

    /// <summary>A page whose content cannot be read adds no colorants.</summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static PdfPrintProductionReport Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pages = Boxes(document).Select(page =>
        {
            // A missing CropBox is the MediaBox; the other boxes default to the CropBox.
            var crop = page.Explicit.GetValueOrDefault("CropBox", page.MediaBox);
            return new PdfPrintProductionPage(page.PageIndex, page.MediaBox, crop,
                page.Explicit.GetValueOrDefault("BleedBox", crop), page.Explicit.GetValueOrDefault("TrimBox", crop), page.Explicit.GetValueOrDefault("ArtBox", crop),
                page.Explicit.ContainsKey("CropBox"), page.Explicit.ContainsKey("BleedBox"), page.Explicit.ContainsKey("TrimBox"), page.Explicit.ContainsKey("ArtBox"));
        }).ToList();

        var process = new SortedDictionary<string, List<int>>(Comparer<string>.Create((a, b) => System.Array.IndexOf(ProcessOrder, a).CompareTo(System.Array.IndexOf(ProcessOrder, b))));
        var spots = new SortedDictionary<string, List<int>>(StringComparer.Ordinal);
        var sharp = document.Sharp;
        for (int page = 0; page < sharp.Pages.Count; page++)
        {
            PageFacts facts;
            try
            {
                facts = ContentWalk.Read(sharp.Pages[page]);
            }
            catch (Exception error) when (error is FormatException or InvalidDataException)
            {
                continue;
            }
            foreach (string name in facts.ProcessColorants) process.TryAdd(name, []);
            foreach (string name in facts.ProcessColorants) process[name].Add(page);
            foreach (string name in facts.SpotColorants) spots.TryAdd(name, []);
            foreach (string name in facts.SpotColorants) spots[name].Add(page);
        }

        return new(pages,
            [.. process.Select(item => new PdfPrintProductionColorant(item.Key, true, item.Value)),
             .. spots.Select(item => new PdfPrintProductionColorant(item.Key, false, item.Value))],
            [.. ReadOutputIntents(sharp).Select(intent => intent.Info).OfType<PdfPrintProductionOutputIntent>()]);
    }

    /// <summary>Each entry of the catalog's /OutputIntents: the intent read, or why it cannot be.</summary>
    internal static List<(PdfPrintProductionOutputIntent? Info, string? Problem, int? ObjectNumber)> ReadOutputIntents(PdfSharp.Pdf.PdfDocument sharp)
    {
        var intents = new List<(PdfPrintProductionOutputIntent?, string?, int?)>();
        foreach (var entry in Entries(Get(Catalog(sharp), "/OutputIntents")))
        {
            if (Value(entry) is not SharpDictionary intent)
            {
                intents.Add((null, "An output intent is not a dictionary.", ObjectNumber(entry)));
                continue;
            }
            var profile = Dict(intent, "/DestOutputProfile");
            byte[] data = Data(profile) ?? [];
            int components = (int)(Number(profile, "/N") ?? 0);
            string space = data.Length >= 20 ? Encoding.ASCII.GetString(data, 16, 4).Trim() : string.Empty;
            string? problem = profile is not null && (data.Length < 128 || !data.AsSpan(36, 4).SequenceEqual("acsp"u8))
                ? "The output intent's profile is not a readable ICC profile." : null;
            intents.Add((new PdfPrintProductionOutputIntent(Name(intent, "/S") ?? string.Empty,
                Text(intent, "/OutputConditionIdentifier") ?? string.Empty,
                new PdfOutputIntentProfile(space, components, data)), problem, ObjectNumber(entry)));
        }
        return intents;
    }

    /// <summary>
    /// Each page's MediaBox (inherited through the page tree when not its own; US Letter when none)
    /// and the other boxes the page itself or, for the CropBox, an ancestor gives, read from the file
    /// as written. Problems lists boxes that are not four numbers or have no area.
    /// </summary>
    internal static List<(int PageIndex, int ObjectNumber, PdfPageBoxBounds MediaBox, Dictionary<string, PdfPageBoxBounds> Explicit, List<string> Problems)> Boxes(PdfDocument document)
    {
        var pages = new List<(int, int, PdfPageBoxBounds, Dictionary<string, PdfPageBoxBounds>, List<string>)>();
        var numbers = document.PageObjectNumbers();
        for (int index = 0; index < numbers.Count; index++)
        {
            var problems = new List<string>();
            var found = new Dictionary<string, PdfPageBoxBounds>();
            foreach (string key in new[] { "MediaBox", "CropBox", "BleedBox", "TrimBox", "ArtBox" })
            {
                // Only the MediaBox and the CropBox inherit.
                PdfObject? value = null;
                var node = document.Resolve(numbers[index]) as Objects.PdfDictionary;
                for (int depth = 0; node is not null && depth < 32; depth++)
                {
                    if ((value = Deref(node.Get(key))) is not null || key is not ("MediaBox" or "CropBox")) break;
                    node = Deref(node.Get("Parent")) as Objects.PdfDictionary;
                }
                if (value is null) continue;
                if (Bounds(value) is { } box) found[key] = box;
                else problems.Add($"The {key} of page {index + 1} is not a rectangle with an area.");
            }
            var media = found.Remove("MediaBox", out var given) ? given : new PdfPageBoxBounds(0, 0, 612, 792);
            pages.Add((index, numbers[index], media, found, problems));
        }
        return pages;

        PdfObject? Deref(PdfObject? value) => value is PdfIndirectReference reference ? document.Resolve(reference) : value;

        PdfPageBoxBounds? Bounds(PdfObject value)
        {
            if (value is not Objects.PdfArray { Count: 4 } array) return null;
            double[] n = [.. array.Select(item => Deref(item) switch { PdfInteger i => i.Value, PdfReal r => r.Value, _ => double.NaN })];
            if (n.Any(number => !double.IsFinite(number)) || n[0] == n[2] || n[1] == n[3]) return null;
            return new(Math.Min(n[0], n[2]), Math.Min(n[1], n[3]), Math.Max(n[0], n[2]), Math.Max(n[1], n[3]));
        }
    }
}

/// <summary>A page's boxes as they apply, and which of them the file gives rather than defaults.</summary>
public sealed record PdfPrintProductionPage(
    int PageIndex,
    PdfPageBoxBounds MediaBox,
    PdfPageBoxBounds CropBox,
    PdfPageBoxBounds BleedBox,
    PdfPageBoxBounds TrimBox,
    PdfPageBoxBounds ArtBox,
    bool HasExplicitCropBox,
    bool HasExplicitBleedBox,
    bool HasExplicitTrimBox,
    bool HasExplicitArtBox);

/// <summary>A process (Cyan, Magenta, Yellow, Black) or spot colorant and the pages that use it.</summary>
public sealed record PdfPrintProductionColorant(string Name, bool IsProcess, IReadOnlyList<int> PageIndexes);

public sealed record PdfPrintProductionOutputIntent(string Subtype, string OutputConditionIdentifier, PdfOutputIntentProfile Profile);

/// <summary>An output intent's ICC profile: the colour space its header names (empty when there is
/// no profile), its component count (/N) and its decoded data.</summary>
public sealed record PdfOutputIntentProfile(string ColorSpace, int ComponentCount, ReadOnlyMemory<byte> Data);
