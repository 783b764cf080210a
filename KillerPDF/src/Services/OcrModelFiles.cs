using TesseractOcr;

namespace KillerPDF.Services;

/// <summary>Finds the OCR engine's language data before a run.</summary>
internal static class OcrNativeBootstrap
{
    /// <summary>The folder that holds the language model files.</summary>
    /// <exception cref="InvalidOperationException">The OCR engine is not installed.</exception>
    internal static string EnsureLanguageData() =>
        TesseractCommand.DataDirectory() ?? throw new InvalidOperationException("The OCR engine is not installed.");
}

/// <summary>
/// The language models in the data folder, one "code.traineddata" file per language. One engine
/// reads every language, so a set of languages can run together when each has its file.
/// </summary>
internal static class OcrModelFiles
{
    /// <summary>The asked languages without a model file; a code that is no model code counts as
    /// missing, so it never becomes a file name or an engine argument.</summary>
    internal static IReadOnlyList<string> MissingForCommonBackend(string data, string[] languages) =>
        [.. languages.Where(code => !OcrCatalog.IsModelCode(code) || !File.Exists(Path.Combine(data, code + ".traineddata")))];

    /// <summary>The engine's language argument ("eng+deu") for the languages.</summary>
    /// <exception cref="InvalidOperationException">No language is asked, or one has no model.</exception>
    internal static string SelectProvider(string data, string[] languages)
    {
        var missing = MissingForCommonBackend(data, languages);
        if (languages.Length == 0 || missing.Count > 0)
            throw new InvalidOperationException("OCR language data is missing: " + string.Join(", ", languages.Length == 0 ? ["(none)"] : missing));
        return string.Join('+', languages);
    }
}
