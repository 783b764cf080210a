using System.Text.Json;
using KillerPDF.Features;

namespace KillerPDF.Tests;

public class CliRunnerTests
{
    [Fact]
    public void PdfUaSwitchChecksTheInputsAndReportsACrashInOneLine()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string good = Path.Combine(folder, "good.pdf"), bad = Path.Combine(folder, "bad.pdf");
            File.WriteAllBytes(good, DiagnosticsTests.Square(tagged: true));
            File.WriteAllBytes(bad, DiagnosticsTests.Square(tagged: false));
            Assert.True(CliRunner.IsCommand(["--PDFUA", good]));
            Assert.False(CliRunner.IsCommand([good]));

            var output = new StringWriter();
            Assert.Equal(0, CliRunner.Run(["--pdfua", good], new StringReader(""), output));
            Assert.Contains("1 passed machine checks", output.ToString());

            // A password switch takes its value, which is not an input.
            output = new StringWriter();
            Assert.Equal(3, CliRunner.Run(["--pdfua", good, "--password", "secret", bad, "--json"], new StringReader(""), output));
            using (var json = JsonDocument.Parse(output.ToString()))
                Assert.Equal(2, json.RootElement.GetProperty("summary").GetProperty("files").GetInt32());

            output = new StringWriter();
            CliRunner.Run(["--pdfua", Path.Combine(folder, "missing.pdf")], new StringReader(""), output);
            Assert.True(CommandLineCrash.TryReport(new IOException("disk\r\ngone"), "crash.txt"));
            Assert.EndsWith("KillerPDF stopped unexpectedly: disk gone Details: crash.txt" + Environment.NewLine, output.ToString());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SecretsFromStandardInputFillThePasswordOptionsOrStopTheRun()
    {
        var inputs = new List<string>();
        var options = CliRunner.Options(["--pdfua", "a.pdf", "--secrets-stdin"],
            new StringReader("""{"password":"p","owner-password":"o"}"""), inputs, out string? error);
        Assert.Null(error);
        Assert.Equal(["a.pdf"], inputs);
        Assert.Equal(("p", "o"), (options["--password"], options["--owner-password"]));

        var output = new StringWriter();
        Assert.Equal(2, CliRunner.Run(["--pdfua", "a.pdf", "--secrets-stdin"], new StringReader("[1]"), output));
        Assert.StartsWith("--secrets-stdin expects", output.ToString());
    }

    [Fact]
    public void PageListsBecomeZeroBasedIndexesInTheOrderWrittenOrAnError()
    {
        Assert.Equal([0, 1, 2, 4], CliRunner.CliParsePageRange("1-3, 5", 5, out string? error));
        Assert.Null(error);
        Assert.Equal([4, 1, 2], CliRunner.CliParsePageRange(" 5 ,2 - 3,,3", 5, out _));
        foreach (string text in new[] { "0", "6", "3-2", "1-2-3", "a", "-1", "1.5", " , " })
        {
            Assert.Null(CliRunner.CliParsePageRange(text, 5, out error));
            Assert.NotNull(error);
        }
    }
}
