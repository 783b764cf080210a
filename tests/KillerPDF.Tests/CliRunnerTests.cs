using System.Text.Json;
using KillerPDF.Features;

namespace KillerPDF.Tests;

public class CliRunnerTests
{
    [Fact]
    public void PdfUaSwitchExitsByTheWorstFileWritesValidJsonAndReportsACrashInOneLine()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string good = Path.Combine(folder, "a.pdf");
            File.WriteAllBytes(good, DiagnosticsTests.Square(tagged: true));
            // The switch matches regardless of case, and a bare path is not a command.
            Assert.True(CliRunner.IsCommand(["--PDFUA", good]));
            Assert.False(CliRunner.IsCommand([good]));

            var output = new StringWriter();
            Assert.Equal(0, CliRunner.Run(["--pdfua", good], new StringReader(""), output));
            Assert.Contains("0 failed, 0 incomplete, 1 passed machine checks, 0 could not be read.", output.ToString());

            // A folder stands for its PDFs; a password switch takes its value, which is not an input.
            File.WriteAllBytes(Path.Combine(folder, "b.PDF"), DiagnosticsTests.Square(tagged: false));
            output = new StringWriter();
            // The failed untagged file sets exit 3. Only two files are reported, so "secret" was
            // not taken as an input.
            Assert.Equal(3, CliRunner.Run(["--pdfua", folder, "--password", "secret", "--json"], new StringReader(""), output));
            using (var json = JsonDocument.Parse(output.ToString()))
            {
                var files = json.RootElement.GetProperty("files");
                Assert.Equal(["passedMachineChecks", "failed"], files.EnumerateArray().Select(file => file.GetProperty("verdict").GetString()));
                Assert.Contains("7.1-MarkInfo", files[1].GetProperty("failedConditions").EnumerateArray().Select(condition => condition.GetString()));
                Assert.Equal("PDF/UA-1", json.RootElement.GetProperty("standard").GetString());
            }
            File.WriteAllText(Path.Combine(folder, "c.pdf"), "not a PDF");
            // An unreadable file outranks a failed one, giving exit 1 rather than 3.
            Assert.Equal(1, CliRunner.Run(["--pdfua", folder], new StringReader(""), new StringWriter()));
            // No inputs is a usage error, as is a missing file.
            Assert.Equal(2, CliRunner.Run(["--pdfua"], new StringReader(""), new StringWriter()));

            output = new StringWriter();
            Assert.Equal(2, CliRunner.Run(["--pdfua", Path.Combine(folder, "missing.pdf")], new StringReader(""), output));
            // The report lands on the writer the last run used, with the CR LF folded to one
            // space.
            Assert.True(CommandLineCrash.TryReport(new IOException("disk\r\ngone"), "crash.txt"));
            Assert.EndsWith("KillerPDF stopped unexpectedly: disk gone Details: crash.txt" + Environment.NewLine, output.ToString());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PdfUaSwitchOpensAProtectedFileWithThePasswordSwitch()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "locked.pdf");
        // Modify mode is needed so the document can be saved with a password.
        var made = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(DiagnosticsTests.Square(tagged: true)), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        made.SecuritySettings.UserPassword = "heron";
        made.Save(path);

        var output = new StringWriter();
        // Checked: PDFsharp's save writes its own XMP packet, so the verdict itself is not the point.
        Assert.NotEqual(1, CliRunner.Run(["--pdfua", path, "--password", "heron"], new StringReader(""), output));
        Assert.Contains(" 0 could not be read.", output.ToString());
        output = new StringWriter();
        // A wrong password counts as an unreadable file.
        Assert.Equal(1, CliRunner.Run(["--pdfua", path, "--password", "egret"], new StringReader(""), output));
        Assert.Contains("Could not check the document: The password does not open this PDF.", output.ToString());
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void SecretsFromStandardInputFillThePasswordOptionsOrStopTheRun()
    {
        var inputs = new List<string>();
        // Names match regardless of case and map onto the switch of that name.
        var options = CliRunner.Options(["--pdfua", "a.pdf", "--secrets-stdin"],
            new StringReader("""{"Password":"p","owner-password":"o"}"""), inputs, out string? error);
        Assert.Null(error);
        Assert.Equal(["a.pdf"], inputs);
        Assert.Equal(new Dictionary<string, string> { ["--pdfua"] = "", ["--password"] = "p", ["--owner-password"] = "o" }, options);

        // An unknown name, no object, no JSON: the run stops and no secret is taken, not even the valid one.
        foreach (var input in new[] { """{"password":"p","token":"x"}""", """["p"]""", "not json" })
        {
            options = CliRunner.Options(["--pdfua", "a.pdf", "--secrets-stdin"], new StringReader(input), [], out error);
            Assert.StartsWith("--secrets-stdin expects", error);
            Assert.Equal(["--pdfua"], options.Keys);
        }
        var output = new StringWriter();
        // A bad secrets input exits 2, with the error written out.
        Assert.Equal(2, CliRunner.Run(["--pdfua", "a.pdf", "--secrets-stdin"], new StringReader("[1]"), output));
        Assert.StartsWith("--secrets-stdin expects", output.ToString());
    }

    [Fact]
    public void PageListsBecomeZeroBasedIndexesInTheOrderWrittenOrAnError()
    {
        // Input is one-based and comes out zero-based, with ranges expanded in the order written.
        Assert.Equal([0, 1, 2, 4], CliRunner.CliParsePageRange("1-3, 5", 5, out string? error));
        Assert.Null(error);
        // Spaces and empty items are ignored, and a repeated page is kept only where it first
        // appears.
        Assert.Equal([4, 1, 2], CliRunner.CliParsePageRange(" 5 ,2 - 3,,3", 5, out _));
        // Rejected: out of range 1 to 5, reversed or three-part ranges, non-integers, and
        // separators alone.
        foreach (string text in new[] { "0", "6", "3-2", "1-2-3", "a", "-1", "1.5", " , " })
        {
            Assert.Null(CliRunner.CliParsePageRange(text, 5, out error));
            Assert.NotNull(error);
        }
    }
}
