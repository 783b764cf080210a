using System.Globalization;
using System.Text.RegularExpressions;

namespace KillerPdf.Engine.Documents;

/// <summary>Puts every page on a new page of the size the step names, scaled to fit and centred.</summary>
public static class PdfResizeMacro
{
    /// <summary>Settings: "width" and "height" in points (default A4).</summary>
    public static PdfMacroOperationResult Execute(PdfMacroStep step, ReadOnlyMemory<byte> source,
        IReadOnlyDictionary<string, string> values, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(step);
        var preset = new PdfImpositionPreset("Resize", 1, 1, step.Read("width", 595.276), step.Read("height", 841.89), 0, 0, false, false);
        using var sheets = new SheetComposer(source, preset);
        sheets.Place(Enumerable.Range(0, sheets.PageCount).Select(page => new Slot(page)), token);
        return new(sheets.Save());
    }
}

/// <summary>
/// Names the output file from a pattern: "{number}" is a running number (setting "start", default 1,
/// zero-padded to "digits"; it runs on across the files of a batch), "{name}" the current name
/// without its extension, and any other "{key}" a value of the run, such as a data field.
/// </summary>
public static partial class PdfRenameMacro
{
    /// <summary>The run's value holding the output's name so far.</summary>
    internal const string FileName = "fileName";

    private const string NextNumber = "renameNext";

    /// <exception cref="ArgumentException">The pattern gives no usable file name or names an unknown value.</exception>
    public static PdfMacroOperationResult Execute(PdfMacroStep step, ReadOnlyMemory<byte> source,
        IReadOnlyDictionary<string, string> values, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(step);
        token.ThrowIfCancellationRequested();
        long number = values.TryGetValue(NextNumber, out var next) ? long.Parse(next, CultureInfo.InvariantCulture) : step.Read("start", 1L);
        string current = values.GetValueOrDefault(FileName) ?? "";
        string name = Placeholder().Replace(step.Setting("pattern") ?? "{name}", match => match.Groups[1].Value switch
        {
            "number" => number.ToString("D" + step.Read("digits", 0), CultureInfo.InvariantCulture),
            "name" => Path.GetFileNameWithoutExtension(current),
            var key => values.TryGetValue(key, out var value) ? value : throw new ArgumentException($"The rename pattern names {{{key}}}, which the run does not have."),
        }).Trim();
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
            throw new ArgumentException($"\"{name}\" is not a usable file name.");
        string extension = Path.GetExtension(current);
        return new(source)
        {
            OutputFileName = name + (extension.Length > 0 ? extension : ".pdf"),
            Values = new Dictionary<string, string> { [NextNumber] = (number + 1).ToString(CultureInfo.InvariantCulture) },
        };
    }

    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex Placeholder();
}
