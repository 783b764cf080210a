using System.Globalization;
using System.Text.Json;

namespace KillerPdf.Engine.Documents;

/// <summary>Which page box of the source pages is placed on the sheet (the order is the dialog's list order).</summary>
public enum PdfImpositionSourceBox
{
    Crop,
    Bleed,
    Trim,
    Art,
}

/// <summary>The sheet edge a duplex sheet is turned over on.</summary>
public enum PdfImpositionBindingEdge
{
    LongEdge,
    ShortEdge,
}

/// <summary>
/// A sheet layout: a grid of <paramref name="Columns"/> by <paramref name="Rows"/> cells on a sheet
/// of the given size in points, inside the margin and with the gutter between cells, and the
/// printer's marks to add.
/// </summary>
public sealed record PdfImpositionPreset(
    string Name,
    int Columns,
    int Rows,
    double SheetWidth,
    double SheetHeight,
    double Margin,
    double Gutter,
    bool Duplex,
    bool RotateToFit,
    bool IncludeCropMarks = false,
    bool IncludeRegistrationMarks = false,
    double CreepPerSheet = 0,
    bool IncludeFoldMarks = false,
    bool IncludeColorBars = false,
    bool IncludePageInformation = false,
    PdfImpositionSourceBox SourceBox = PdfImpositionSourceBox.Crop,
    PdfImpositionBindingEdge BindingEdge = PdfImpositionBindingEdge.LongEdge)
{
    /// <exception cref="JsonException">The text is no preset.</exception>
    public static PdfImpositionPreset FromJson(string json)
        => JsonSerializer.Deserialize<PdfImpositionPreset>(json, MacroJson.Options) ?? throw new JsonException("The JSON holds no layout preset.");

    public string ToJson(bool indented) => JsonSerializer.Serialize(this, indented ? MacroJson.Indented : MacroJson.Options);
}

/// <summary>
/// Production layouts as macro steps: the preset and the layout's own numbers go into the step's
/// settings, and <see cref="Execute"/> lays the document's pages out on new sheets.
/// </summary>
public static class PdfImpositionMacro
{
    public static PdfMacroStep NUpStep(PdfImpositionPreset preset) => Step(PdfMacroOperation.NUp, preset);

    /// <param name="signaturePages">Pages per folded signature, a multiple of 4; 0 folds all pages as one.</param>
    public static PdfMacroStep BookletStep(PdfImpositionPreset preset, int signaturePages)
        => Step(PdfMacroOperation.SaddleStitchBooklet, preset, ("signaturePages", Text(signaturePages)));

    /// <param name="sourcePage">0-based.</param>
    public static PdfMacroStep StepAndRepeatStep(PdfImpositionPreset preset, int sourcePage, int copyCount)
        => Step(PdfMacroOperation.StepAndRepeat, preset, ("sourcePage", Text(sourcePage)), ("copyCount", Text(copyCount)));

    public static PdfMacroStep CutStackStep(PdfImpositionPreset preset) => Step(PdfMacroOperation.CutStack, preset);

    /// <param name="sourcePage">0-based.</param>
    /// <param name="overlap">Points each tile shares with its neighbours.</param>
    public static PdfMacroStep PosterStep(PdfImpositionPreset preset, int sourcePage, double overlap)
        => Step(PdfMacroOperation.Poster, preset, ("sourcePage", Text(sourcePage)), ("overlap", Text(overlap)));

    /// <param name="pageSequence">0-based pages in sheet order; null leaves a cell blank.</param>
    public static PdfMacroStep ManualSequenceStep(PdfImpositionPreset preset, int?[] pageSequence)
        => Step(PdfMacroOperation.ManualSequence, preset, ("pageSequence", JsonSerializer.Serialize(pageSequence)));

    /// <summary>Lays out the pages of <paramref name="source"/> as the step's operation says.</summary>
    /// <exception cref="ArgumentException">The preset or the step's numbers do not make a layout.</exception>
    public static PdfMacroOperationResult Execute(PdfMacroStep step, ReadOnlyMemory<byte> source,
        IReadOnlyDictionary<string, string> values, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(step);
        var preset = PdfImpositionPreset.FromJson(step.Setting("preset") ?? throw new ArgumentException("The layout step has no preset."));
        using var sheets = new SheetComposer(source, preset);
        int cells = preset.Columns * preset.Rows, pages = sheets.PageCount;
        switch (step.Operation)
        {
            case PdfMacroOperation.SaddleStitchBooklet:
                sheets.Place(Booklet(pages, step.Read("signaturePages", 0), preset.CreepPerSheet), token);
                break;
            case PdfMacroOperation.StepAndRepeat:
                int copies = step.Read("copyCount", 1);
                if (copies < 1) throw new ArgumentOutOfRangeException(nameof(step), "The copy count must be at least 1.");
                sheets.Place(Enumerable.Repeat(new Slot(SourcePage(step, pages)), copies), token);
                break;
            case PdfMacroOperation.CutStack:
                // Cell k of sheet s holds page k·S + s: cut the stack into piles and put them one
                // on the other, and the pages run in order.
                int stack = Math.Max(1, (pages + cells - 1) / cells);
                sheets.Place(Enumerable.Range(0, stack * cells).Select(slot => slot % cells * stack + slot / cells)
                    .Select(page => new Slot(page < pages ? page : null)), token);
                break;
            case PdfMacroOperation.Poster:
                sheets.Poster(SourcePage(step, pages), step.Read("overlap", 0.0), token);
                break;
            case PdfMacroOperation.ManualSequence:
                var sequence = JsonSerializer.Deserialize<int?[]>(step.Setting("pageSequence") ?? "[]") ?? [];
                if (sequence.Length == 0 || sequence.Any(page => page < 0 || page >= pages))
                    throw new ArgumentOutOfRangeException(nameof(step), "The sequence names no page or a page the document lacks.");
                sheets.Place(sequence.Select(page => new Slot(page)), token);
                break;
            default:
                sheets.Place(Enumerable.Range(0, pages).Select(page => new Slot(page)), token);
                break;
        }
        return new(sheets.Save());
    }

    /// <summary>
    /// Saddle-stitch order, one side of a sheet per two slots. Each signature (all pages, padded
    /// to a multiple of 4, when <paramref name="signaturePages"/> is 0) is nested sheets: sheet i
    /// carries pages n−1−2i and 2i on its front, 2i+1 and n−2−2i on its back, and moves them
    /// toward the spine by i × creep so the inner sheets do not stick out once folded.
    /// </summary>
    private static IEnumerable<Slot> Booklet(int pages, int signaturePages, double creep)
    {
        int padded = (pages + 3) / 4 * 4, size = signaturePages <= 0 ? padded : signaturePages;
        if (size % 4 != 0) throw new ArgumentOutOfRangeException(nameof(signaturePages), "A signature holds a multiple of 4 pages.");
        for (int first = 0; first < padded; first += size)
        {
            int n = Math.Min(size, padded - first);
            for (int sheet = 0; sheet < n / 4; sheet++)
            {
                double shift = sheet * creep;
                foreach (var (page, toward) in new[] { (n - 1 - 2 * sheet, 1), (2 * sheet, -1), (2 * sheet + 1, 1), (n - 2 - 2 * sheet, -1) })
                    yield return new(first + page < pages ? first + page : null, toward * shift);
            }
        }
    }

    private static int SourcePage(PdfMacroStep step, int pages)
    {
        int page = step.Read("sourcePage", 0);
        return page >= 0 && page < pages ? page : throw new ArgumentOutOfRangeException(nameof(step), "The document has no such source page.");
    }

    private static PdfMacroStep Step(PdfMacroOperation operation, PdfImpositionPreset preset, params (string Key, string Value)[] settings)
    {
        ArgumentNullException.ThrowIfNull(preset);
        var all = new Dictionary<string, string> { ["preset"] = preset.ToJson(false) };
        foreach (var (key, value) in settings) all[key] = value;
        return new(operation, all);
    }

    private static string Text<T>(T value) where T : IFormattable => value.ToString(null, CultureInfo.InvariantCulture);
}

/// <summary>One cell's content: a 0-based source page or a blank, moved sideways by creep.</summary>
internal readonly record struct Slot(int? Page, double Shift = 0);
