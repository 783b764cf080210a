using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using PdfSharp.Pdf.IO;

namespace KillerPDF.Tests;

public class WatchedFolderTests
{
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(50);

    private static (string Input, string Output, string Storage) Folders()
    {
        string root = Directory.CreateTempSubdirectory("watched").FullName;
        Directory.CreateDirectory(Path.Combine(root, "in"));
        // Only the input folder exists up front; creating the output and storage folders is left
        // to the service.
        return (Path.Combine(root, "in"), Path.Combine(root, "out"), Path.Combine(root, "storage"));
    }

    private static void Drop(string folder, string name)
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(200, 300, new PdfContentStreamBuilder());
        File.WriteAllBytes(Path.Combine(folder, name), builder.Build());
    }

    private static WatchedFolderSnapshot WaitFor(WatchedFolderService service, Func<WatchedFolderSnapshot, bool> done)
    {
        // Polls every 20 ms for up to 30 s.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(20))
            if (service.Snapshot is var snapshot && done(snapshot)) return snapshot;
        throw new TimeoutException();
    }

    [Fact]
    public void DroppedFileRunsTheMacroIntoTheOutputFolderOnce()
    {
        var (input, output, storage) = Folders();
        string macro = new PdfMacro("hot", [
            new(PdfMacroOperation.ResizePages, new Dictionary<string, string> { ["width"] = "400", ["height"] = "500" }),
            new(PdfMacroOperation.RenameFile, new Dictionary<string, string> { ["pattern"] = "{name}-done" })]).ToJson(false);
        var options = new WatchedFolderOptions(input, output, "*.pdf", macro);
        using (var service = WatchedFolderService.FromSetting(System.Text.Json.JsonSerializer.Serialize(options), storage)!)
        {
            Drop(input, "scan.pdf");
            // This file doesn't match *.pdf, so it never becomes a job, as the single job below
            // confirms.
            File.WriteAllText(Path.Combine(input, "notes.txt"), "not a PDF");
            var job = Assert.Single(WaitFor(service, s => s.Jobs.Any(j => j.Status == WatchedFolderJobStatus.Completed)).Jobs);
            // The pattern {name}-done turns scan.pdf into scan-done.pdf.
            Assert.Equal((Path.Combine(output, "scan-done.pdf"), 1, ""), (job.OutputPath, job.Attempts, job.ErrorCode));
            var page = PdfReader.Open(job.OutputPath, PdfDocumentOpenMode.Import).Pages[0];
            Assert.Equal((400, 500), ((int)page.Width.Point, (int)page.Height.Point));
        }

        // After a restart the start-up look at the folder leaves the done file alone.
        using var again = new WatchedFolderService(options, storage, Settle);
        again.Start();
        // Nothing should change here, so a fixed wait takes the place of a condition.
        Thread.Sleep(300);
        Assert.Equal(1, Assert.Single(again.Snapshot.Jobs).Attempts);
    }

    [Fact]
    public void FailingStepRecordsItsOperationAndPausesTheFolder()
    {
        var (input, output, storage) = Folders();
        string macro = new PdfMacro("hot", [
            new(PdfMacroOperation.ResizePages),
            new(PdfMacroOperation.Watermark, new Dictionary<string, string> { ["bogus"] = "1" })]).ToJson(false);
        Drop(input, "a.pdf");
        using var service = new WatchedFolderService(new(input, output, "*.pdf", macro, PauseOnError: true), storage, Settle);
        service.Start();
        var snapshot = WaitFor(service, s => s.IsPaused);
        var failed = Assert.Single(snapshot.Jobs);
        Assert.Equal((WatchedFolderJobStatus.Failed, "MacroStepFailed", 1, PdfMacroOperation.Watermark),
            (failed.Status, failed.ErrorCode, failed.FailedStepIndex, failed.FailedOperation));

        // Paused, a new file waits.
        Drop(input, "b.pdf");
        Thread.Sleep(300);
        Assert.Equal(WatchedFolderJobStatus.Waiting, service.Snapshot.Jobs.Single(j => j.InputPath.EndsWith("b.pdf")).Status);
        // No job completed, so the output folder was never created.
        Assert.False(Directory.Exists(output));
    }
}
