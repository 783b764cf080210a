using System.Globalization;

namespace KillerPDF.Features;

/// <summary>
/// The program's command line: the jobs that run without a window. It touches no WPF type, so
/// <c>Program.Main</c> can run it before any is loaded.
/// </summary>
internal static class CliRunner
{
    internal const string PdfUaSwitch = "--pdfua";
    private const string JsonSwitch = "--json";

    /// <summary>The switches that take the next argument as their value; the secrets can come from
    /// standard input instead (<see cref="CliSecrets"/>).</summary>
    private static readonly string[] Valued = ["--password", "--user-password", "--owner-password", "--pfx-password"];

    /// <summary>Whether the arguments ask for a command-line job rather than the window.</summary>
    internal static bool IsCommand(IReadOnlyList<string> args) => args.Contains(PdfUaSwitch, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs the job and returns the process exit code (<see cref="PdfUaBatch.Run"/>'s; 2 for
    /// rejected secrets). A crash reports itself on <paramref name="output"/> in one line.
    /// </summary>
    internal static int Run(IReadOnlyList<string> args, TextReader input, TextWriter output)
    {
        CommandLineCrash.Console = output;
        var inputs = new List<string>();
        var options = Options(args, input, inputs, out string? error);
        if (error is not null)
        {
            output.WriteLine(error);
            return 2;
        }
        return PdfUaBatch.Run(inputs, options.ContainsKey(JsonSwitch), output, options.GetValueOrDefault("--password"));
    }

    /// <summary>
    /// The switches as <c>--name → value</c> (a bare switch maps to ""), and the other arguments
    /// into <paramref name="inputs"/>. With <c>--secrets-stdin</c> the secrets are read from
    /// <paramref name="input"/>, and <paramref name="error"/> says why they were refused.
    /// </summary>
    internal static Dictionary<string, string> Options(IReadOnlyList<string> args, TextReader input, List<string> inputs, out string? error)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Count; i++)
        {
            var name = args[i].ToLowerInvariant();
            if (!name.StartsWith("--", StringComparison.Ordinal)) inputs.Add(args[i]);
            else if (Valued.Contains(name) && i + 1 < args.Count) options[name] = args[++i];
            else options[name] = "";
        }
        error = options.ContainsKey(CliSecrets.Option) ? CliSecrets.Read(input, options) : null;
        return options;
    }

    /// <summary>
    /// A page list as people write it, "1-3, 5", as 0-based page indexes in the order written, each
    /// once. Null with <paramref name="error"/> when a part is not a page or a range within
    /// 1..<paramref name="pageCount"/>, or when no page is named.
    /// </summary>
    internal static List<int>? CliParsePageRange(string text, int pageCount, out string? error)
    {
        var pages = new List<int>();
        var seen = new HashSet<int>();
        foreach (var part in text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var bounds = part.Split('-', StringSplitOptions.TrimEntries);
            if (bounds.Length > 2
                || !int.TryParse(bounds[0], NumberStyles.None, CultureInfo.InvariantCulture, out var first)
                || !int.TryParse(bounds[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var last)
                || first > last)
            {
                error = $"\"{part}\" is not a page number or a range such as 1-3.";
                return null;
            }
            if (first < 1 || last > pageCount)
            {
                error = $"\"{part}\" is outside the pages 1-{pageCount}.";
                return null;
            }
            for (var page = first - 1; page < last; page++)
            {
                if (seen.Add(page)) pages.Add(page);
            }
        }
        error = pages.Count == 0 ? "No pages were named." : null;
        return pages.Count == 0 ? null : pages;
    }
}
