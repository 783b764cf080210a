// Stand-in for the OCR engine. The program's OCR engine is outside code that is not served here;
// this small replacement runs the `tesseract` command (Debian package tesseract-ocr) on a grey
// page image and reads its TSV output into words with their boxes and confidences. It holds only
// what the program calls.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace TesseractOcr;

/// <summary>One recognised word: its box in image pixels (top-left origin), the engine's
/// confidence from 0 to 100 (below 0 when it gives none), and the running numbers of its
/// paragraph and line on the page.</summary>
internal sealed record OcrWord(string Text, int Left, int Top, int Width, int Height, double Confidence, int Paragraph, int Line);

internal static class TesseractCommand
{
    /// <summary>The language data folder the command reads, as it reports it (TESSDATA_PREFIX or
    /// its built-in folder); null when the command is not installed.</summary>
    internal static string? DataDirectory()
    {
        try
        {
            string output = Run(["--list-langs"], null, CancellationToken.None);
            int start = output.IndexOf('"'), end = start < 0 ? -1 : output.IndexOf('"', start + 1);
            return end > start ? output[(start + 1)..end] : null;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Recognises the words of a Gray8 image (rows top first, no padding).</summary>
    /// <param name="languages">Model codes joined with '+', such as "eng+deu".</param>
    internal static IReadOnlyList<OcrWord> Recognize(byte[] gray, int width, int height, int dpi, string dataDirectory, string languages, CancellationToken token)
    {
        // A binary PGM goes in on standard input and the TSV table comes back on standard output.
        byte[] image = [.. Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n"), .. gray];
        string output = Run(["stdin", "stdout", "--tessdata-dir", dataDirectory, "-l", languages,
            "--dpi", dpi.ToString(CultureInfo.InvariantCulture), "tsv"], image, token);
        var words = new List<OcrWord>();
        (int, int, int) paragraph = default, line = default;
        int paragraphs = 0, lines = 0;
        foreach (var row in output.Split('\n').Skip(1))
        {
            // level page block paragraph line word left top width height confidence text
            var cells = row.TrimEnd('\r').Split('\t');
            if (cells.Length < 12 || cells[0] != "5" || string.IsNullOrWhiteSpace(cells[11])) continue;
            int[] n = [.. cells[..10].Select(cell => int.Parse(cell, CultureInfo.InvariantCulture))];
            if ((n[2], n[3], 0) != paragraph) { paragraph = (n[2], n[3], 0); paragraphs++; }
            if ((n[2], n[3], n[4]) != line) { line = (n[2], n[3], n[4]); lines++; }
            words.Add(new OcrWord(cells[11].Trim(), n[6], n[7], n[8], n[9],
                double.Parse(cells[10], CultureInfo.InvariantCulture), paragraphs - 1, lines - 1));
        }
        return words;
    }

    private static string Run(string[] arguments, byte[]? input, CancellationToken token)
    {
        var start = new ProcessStartInfo("tesseract")
        {
            RedirectStandardInput = input is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // One thread per run: the program runs pages one after another and other work shares the machine.
        start.Environment["OMP_THREAD_LIMIT"] = "1";
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The OCR engine did not start.");
        using var cancel = token.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } });
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        if (input is not null)
        {
            try
            {
                process.StandardInput.BaseStream.Write(input);
                process.StandardInput.Close();
            }
            catch (IOException) when (token.IsCancellationRequested) { }
        }
        process.WaitForExit();
        token.ThrowIfCancellationRequested();
        return process.ExitCode == 0 ? output.Result : throw new InvalidOperationException("The OCR engine failed: " + error.Result.Trim());
    }
}
