using System.Text.Json;
using System.Text.Json.Serialization;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// What one macro step does. Macros are stored with these names, not numbers. Two generations of
/// names are in use: the editor's (declared first, so they are the ones written) and the older
/// watched-folder ones, kept as aliases so that files with either spelling read.
/// </summary>
public enum PdfMacroOperation
{
    OcrIfNeeded,
    Compress,
    ColorMode,
    ResizePage,
    ApplyWatermark,
    ApplyHeaderFooter,
    DataMerge,
    NavigationAudit,
    RemoveUnsafeNavigation,
    RemoveUnresolvedNavigation,
    AttachmentAudit,
    RemoveAttachments,
    FlattenLayers,
    AutoBookmarks,
    InsertToc,
    Redact,
    FlattenForms,
    EditLayers,
    EditPortfolio,
    Preflight,
    PageLabels,
    BatesRename,
    ExportDocuments,
    EditAttachments,
    Save,
    NUp,
    SaddleStitchBooklet,
    StepAndRepeat,
    CutStack,
    ManualSequence,
    Poster,
    Crop,
    PageNumbers,
    Placeholders,
    DocumentBackground,
    DocumentNumberOverlay,
    DocumentPageDecorations,
    Ocr = OcrIfNeeded,
    ConvertColor = ColorMode,
    ResizePages = ResizePage,
    Watermark = ApplyWatermark,
    HeaderFooter = ApplyHeaderFooter,
    CreatePortfolio = EditPortfolio,
    RenameFile = BatesRename,
    ExportStructuredData = ExportDocuments,
}

/// <summary>One step of a macro; <paramref name="Settings"/> holds its options as invariant-culture text.</summary>
public sealed record PdfMacroStep(PdfMacroOperation Operation, IReadOnlyDictionary<string, string>? Settings = null)
{
    internal string? Setting(string key) => Settings?.GetValueOrDefault(key);

    internal T Read<T>(string key, T fallback) where T : IParsable<T>
        => Setting(key) is { } text ? T.Parse(text, System.Globalization.CultureInfo.InvariantCulture) : fallback;
}

/// <summary>A named list of steps run in order over one file.</summary>
public sealed record PdfMacro(string Name, IReadOnlyList<PdfMacroStep> Steps)
{
    /// <exception cref="JsonException">The text is no macro, names an unknown operation or lacks the name or steps.</exception>
    public static PdfMacro FromJson(string json)
        => JsonSerializer.Deserialize<PdfMacro>(json, MacroJson.Options) ?? throw new JsonException("The JSON holds no macro.");

    public string ToJson(bool indented) => JsonSerializer.Serialize(this, indented ? MacroJson.Indented : MacroJson.Options);
}

/// <summary>What a step handler gives back: the document after the step, and what else it made.</summary>
public sealed record PdfMacroOperationResult(ReadOnlyMemory<byte> Data)
{
    /// <summary>A new name for the output file; null keeps the current one.</summary>
    public string? OutputFileName { get; init; }

    /// <summary>A file written beside the PDF (a structured export).</summary>
    public PdfMacroExport? Export { get; init; }

    /// <summary>Values the later steps and files of the same run read (a Bates run's next number).</summary>
    public IReadOnlyDictionary<string, string>? Values { get; init; }
}

/// <summary>A file a step writes beside the PDF.</summary>
public sealed record PdfMacroExport(PdfStructuredExportFormat Format, ReadOnlyMemory<byte> Data);

/// <summary>One file a macro run produced, or the failure that stopped it.</summary>
public sealed record PdfMacroOutput(
    ReadOnlyMemory<byte> Data,
    string? OutputFileName,
    bool Succeeded = true,
    PdfMacroOperation? FailedOperation = null,
    string? Error = null,
    int? RecordIndex = null)
{
    public IReadOnlyList<PdfMacroExport> Exports { get; init; } = [];

    /// <summary>The index of the step that failed, with <see cref="FailedOperation"/>.</summary>
    public int? FailedStepIndex { get; init; }
}

/// <summary>The outcome of a macro over several input files.</summary>
public sealed record PdfMacroRunReport(IReadOnlyList<PdfMacroFileResult> Results, int UnprocessedCount)
{
    public int SucceededCount => Results.Count(result => result.Succeeded);

    public int FailedCount => Results.Count(result => !result.Succeeded && !result.WasCanceled);

    public int CanceledCount => Results.Count(result => result.WasCanceled);
}

/// <summary>What became of one input file; <paramref name="Outputs"/> are the files it gave.</summary>
public sealed record PdfMacroFileResult(
    int InputIndex,
    bool Succeeded,
    bool WasCanceled,
    string? OutputFileName,
    string? Error,
    PdfMacroOperation? FailedOperation,
    IReadOnlyList<PdfMacroOutput>? Outputs);

/// <summary>The one JSON form of macros, steps and presets: camel-case names, enums as names.</summary>
internal static class MacroJson
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    internal static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };
}
