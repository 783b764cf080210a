/*
 * Holds the settings records for a watched-folder job and a host that checks and runs PDF macro
 * steps. InspectReadiness looks for OCR steps whose language data is missing before any work
 * starts. CreateDispatcher maps each macro operation to a handler and sends OCR to Recognize.
 * Recognize writes the bytes into a temporary work folder under the storage directory, runs OCR
 * there, and reads the result back.
 */
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

public sealed record WatchedFolderOptions(
    string InputFolder,
    string OutputFolder,
    string FilePattern,
    string MacroJson,
    bool PauseOnError = false);

public sealed record WatchedFolderStepIssue(int StepIndex, PdfMacroOperation Operation);

public sealed record WatchedFolderReadinessIssue(
    int StepIndex,
    IReadOnlyList<string> MissingOcrLanguages);

internal static class WatchedFolderHost
{
    /// <summary>
    /// Returns the first OCR step with missing model files, and stops checking at that step. It
    /// returns null when every language is present or when there are no OCR steps.
    /// </summary>
    internal static WatchedFolderReadinessIssue? InspectReadiness(PdfMacro macro)
    {
        for (var index = 0; index < macro.Steps.Count; index++)
        {
            var step = macro.Steps[index];
            if (step.Operation != PdfMacroOperation.Ocr)
                continue;
            // The language defaults to "eng", and "+" joins several languages, so "eng+deu" checks
            // two.
            var language = step.Settings?.GetValueOrDefault("language") ?? "eng";
            var missing = OcrModelFiles.MissingForCommonBackend(
                OcrNativeBootstrap.EnsureLanguageData(),
                language.Split('+'));
            if (missing.Count > 0)
                return new(index, missing);
        }

        return null;
    }

    internal static PdfMacroDispatcher CreateDispatcher(string storageDirectory) =>
        new([
            new(PdfMacroOperation.CreatePortfolio, (_, bytes, _, token) =>
            {
                token.ThrowIfCancellationRequested();
                return new(bytes);
            }),
            new(PdfMacroOperation.ResizePages, PdfResizeMacro.Execute),
            new(PdfMacroOperation.ConvertColor, WorkingCmykProfiles.ConvertColor),
            new(PdfMacroOperation.RenameFile, PdfRenameMacro.Execute),
            new(PdfMacroOperation.Watermark, PdfEngineBurn.ExecuteWatermarkMacro),
            new(PdfMacroOperation.Ocr, (step, bytes, _, token) => Recognize(
                step, bytes, storageDirectory, token)),
        ]);

    private static PdfMacroOperationResult Recognize(
        PdfMacroStep step,
        ReadOnlyMemory<byte> source,
        string storageDirectory,
        CancellationToken token)
    {
        var language = step.Settings?.GetValueOrDefault("language") ?? "eng";
        var formAware = step.Settings?.GetValueOrDefault("formAware");
        // A formAware value that is missing or cannot be parsed leaves the flag false.
        _ = bool.TryParse(formAware, out var parsedFormAware);
        var data = OcrNativeBootstrap.EnsureLanguageData();
        OcrModelFiles.SelectProvider(data, language.Split('+'));
        token.ThrowIfCancellationRequested();
        // A GUID-named subfolder keeps concurrent runs from sharing input.pdf or output.pdf.
        var directory = Path.Combine(storageDirectory, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var input = Path.Combine(directory, "input.pdf");
        var output = Path.Combine(directory, "output.pdf");
        try
        {
            File.WriteAllBytes(input, source.ToArray());
            KillerPDF.Features.OcrController.BuildSearchablePdf(
                input,
                output,
                (_, _) => { },
                language,
                parsedFormAware,
                token);
            token.ThrowIfCancellationRequested();
            return new(File.ReadAllBytes(output));
        }
        finally
        {
            // Errors while deleting locked or protected files are swallowed, so cleanup never
            // replaces the step's result or its exception.
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
