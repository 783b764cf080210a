using KillerPdf.Engine.Diagnostics;
using KillerPdf.Engine.Writing;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// Runs macros: each step goes to the handler for its operation. The engine's own operations
/// (imposition, Bates numbers, resize, rename, structured export, compression, navigation
/// clean-up, removing attachments, flattening forms and layers) have handlers already; the
/// entries given add the rest and replace the built-in ones for their operations.
/// </summary>
public sealed class PdfMacroDispatcher
{
    private readonly Dictionary<PdfMacroOperation, Func<PdfMacroStep, ReadOnlyMemory<byte>, IReadOnlyDictionary<string, string>, CancellationToken, PdfMacroOperationResult>> _handlers = new()
    {
        [PdfMacroOperation.NUp] = PdfImpositionMacro.Execute,
        [PdfMacroOperation.SaddleStitchBooklet] = PdfImpositionMacro.Execute,
        [PdfMacroOperation.StepAndRepeat] = PdfImpositionMacro.Execute,
        [PdfMacroOperation.CutStack] = PdfImpositionMacro.Execute,
        [PdfMacroOperation.Poster] = PdfImpositionMacro.Execute,
        [PdfMacroOperation.ManualSequence] = PdfImpositionMacro.Execute,
        [PdfMacroOperation.DocumentNumberOverlay] = PdfPageFurnitureMacro.Execute,
        [PdfMacroOperation.ResizePage] = PdfResizeMacro.Execute,
        [PdfMacroOperation.BatesRename] = PdfRenameMacro.Execute,
        [PdfMacroOperation.ExportDocuments] = PdfStructuredExportMacro.Execute,
        [PdfMacroOperation.Compress] = (step, source, _, token) => new(PdfRewriter.ReduceSize(PdfDocument.OpenWithCompatibilityRecovery(source),
            new(step.Read("downsample", false), step.Read("dpi", 150.0), step.Read("quality", 80)), token).Bytes),
        [PdfMacroOperation.RemoveUnsafeNavigation] = (_, source, _, _) => new(PdfNavigationAudit.RemoveUnsafe(PdfDocument.OpenWithCompatibilityRecovery(source))),
        [PdfMacroOperation.RemoveUnresolvedNavigation] = (_, source, _, _) => new(PdfNavigationAudit.RemoveUnresolved(PdfDocument.OpenWithCompatibilityRecovery(source))),
        [PdfMacroOperation.RemoveAttachments] = (_, source, _, _) => new(PdfSanitizer.Apply(PdfDocument.OpenWithCompatibilityRecovery(source), removeAttachments: true)),
        [PdfMacroOperation.FlattenForms] = (_, source, _, _) => new(PdfSanitizer.Apply(PdfDocument.OpenWithCompatibilityRecovery(source), flattenForms: true)),
        [PdfMacroOperation.FlattenLayers] = (_, source, _, _) => new(PdfSanitizer.Apply(PdfDocument.OpenWithCompatibilityRecovery(source), removeLayers: true)),
    };

    public PdfMacroDispatcher(IEnumerable<PdfMacroHandler> handlers)
    {
        foreach (var entry in handlers) _handlers[entry.Operation] = entry.Handler;
    }

    /// <summary>
    /// Runs the steps of <paramref name="macro"/> in order over <paramref name="source"/>, each on
    /// the bytes the step before gave. A step that throws ends the run with a failed output that
    /// names the step; cancellation is thrown, not reported. <paramref name="values"/> is what
    /// handlers read (a data record; "fileName", the output's name so far) and takes the values
    /// they hand on.
    /// </summary>
    public PdfMacroOutput Run(PdfMacro macro, ReadOnlyMemory<byte> source, string? outputFileName,
        IDictionary<string, string>? values = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(macro);
        values ??= new Dictionary<string, string>();
        var exports = new List<PdfMacroExport>();
        var data = source;
        for (int index = 0; index < macro.Steps.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            var step = macro.Steps[index];
            try
            {
                if (!_handlers.TryGetValue(step.Operation, out var handler))
                    throw new NotSupportedException($"No handler runs the {step.Operation} step here.");
                values[PdfRenameMacro.FileName] = outputFileName ?? "";
                var result = handler(step, data, values.AsReadOnly(), token);
                data = result.Data;
                outputFileName = result.OutputFileName ?? outputFileName;
                if (result.Export is { } export) exports.Add(export);
                foreach (var (key, value) in result.Values ?? new Dictionary<string, string>()) values[key] = value;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                return new(data, outputFileName, false, step.Operation, error.Message) { FailedStepIndex = index };
            }
        }
        return new(data, outputFileName) { Exports = exports };
    }

    /// <summary>
    /// Runs <paramref name="macro"/> over each input in turn; values handed on by one file's steps
    /// reach the next file (a Bates run numbers on across files). After a cancellation the files
    /// not yet started count as unprocessed.
    /// </summary>
    public PdfMacroRunReport Run(PdfMacro macro, IReadOnlyList<(ReadOnlyMemory<byte> Data, string? OutputFileName)> inputs,
        IDictionary<string, string>? values = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        values ??= new Dictionary<string, string>();
        var results = new List<PdfMacroFileResult>();
        foreach (var (data, name) in inputs)
        {
            int index = results.Count;
            try
            {
                var output = Run(macro, data, name, values, token);
                results.Add(new(index, output.Succeeded, false, output.OutputFileName, output.Error, output.FailedOperation, [output]));
            }
            catch (OperationCanceledException)
            {
                results.Add(new(index, false, true, name, null, null, null));
                break;
            }
        }
        return new(results, inputs.Count - results.Count);
    }
}

/// <summary>The handler that runs one operation's steps: the step, the document's bytes, the run's
/// values, and cancellation.</summary>
public sealed record PdfMacroHandler(PdfMacroOperation Operation,
    Func<PdfMacroStep, ReadOnlyMemory<byte>, IReadOnlyDictionary<string, string>, CancellationToken, PdfMacroOperationResult> Handler);
