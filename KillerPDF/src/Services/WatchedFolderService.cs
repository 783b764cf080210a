using System.Text.Json;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

public sealed record WatchedFolderJob(
    Guid Id,
    string InputPath,
    string OutputPath,
    WatchedFolderJobStatus Status,
    int Attempts,
    string ErrorCode)
{
    /// <summary>
    /// Null unless a job failed at a specific macro step; set with FailedOperation through an init
    /// accessor.
    /// </summary>
    public int? FailedStepIndex { get; init; }
    public PdfMacroOperation? FailedOperation { get; init; }
}

/// <summary>
/// Immutable view of the watch setup, including every job and its error code.
/// </summary>
public sealed record WatchedFolderSnapshot(
    WatchedFolderOptions Options,
    bool IsPaused,
    IReadOnlyList<WatchedFolderJob> Jobs,
    string ErrorCode);

/// <summary>
/// Runs the watched folder's macro over each file that arrives in its input folder, one file at a
/// time, and writes what the macro makes to the output folder under the macro's names. A file
/// counts as arrived once its size and time stay the same between two looks and nothing else holds
/// it open, so a copy still under way is never read. The jobs are kept in the storage folder: a
/// file done before a restart is not done again, one that failed is tried again.
/// </summary>
internal sealed class WatchedFolderService : IDisposable
{
    /// <summary>The setting that holds the options as JSON; without it no folder is watched.</summary>
    internal const string Setting = "WatchedFolder";

    private readonly WatchedFolderOptions _options;
    private readonly string _storageDirectory;
    private readonly string _jobsFile;
    private readonly TimeSpan _settle;
    private readonly Lock _gate = new();
    private readonly List<WatchedFolderJob> _jobs;
    private readonly Dictionary<Guid, (long Length, DateTime Written)> _seen = [];
    private readonly CancellationTokenSource _stop = new();
    private FileSystemWatcher? _watcher;
    private Task? _worker;
    private bool _paused;
    private string _errorCode = "";

    internal WatchedFolderService(WatchedFolderOptions options, string storageDirectory, TimeSpan? settle = null)
    {
        _options = options;
        _storageDirectory = storageDirectory;
        _jobsFile = Path.Combine(storageDirectory, "jobs.json");
        _settle = settle ?? TimeSpan.FromSeconds(2);
        // Jobs of files that are gone are forgotten; one cut short by the last exit runs again.
        _jobs = Load().Where(job => File.Exists(job.InputPath))
            .Select(job => job.Status == WatchedFolderJobStatus.Processing ? job with { Status = WatchedFolderJobStatus.Waiting } : job).ToList();
    }

    internal WatchedFolderSnapshot Snapshot
    {
        get { lock (_gate) return new(_options, _paused, [.. _jobs], _errorCode); }
    }

    /// <summary>
    /// The service the setting describes, started; null when there is no setting or it holds no
    /// options. A macro that cannot run leaves the service idle with the reason in its snapshot.
    /// </summary>
    internal static WatchedFolderService? FromSetting(string? json, string storageDirectory)
    {
        WatchedFolderOptions? options = null;
        try { options = json is null ? null : JsonSerializer.Deserialize<WatchedFolderOptions>(json, JsonSerializerOptions.Strict); }
        catch (JsonException) { }
        if (options is null) return null;
        var service = new WatchedFolderService(options, storageDirectory);
        service.Start();
        return service;
    }

    internal void Start()
    {
        PdfMacro? macro = null;
        try
        {
            macro = PdfMacro.FromJson(_options.MacroJson);
            _errorCode = !Directory.Exists(_options.InputFolder) ? "InputFolderMissing"
                : WatchedFolderHost.InspectReadiness(macro) is not null ? "OcrLanguageDataMissing" : "";
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or NotSupportedException)
        {
            _errorCode = "InvalidMacro";
        }
        catch (InvalidOperationException)
        {
            _errorCode = "OcrEngineMissing";
        }
        if (macro is null || _errorCode != "") return;
        _watcher = new(_options.InputFolder, _options.FilePattern)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        _watcher.Created += (_, e) => Arrive(e.FullPath, changed: true);
        _watcher.Changed += (_, e) => Arrive(e.FullPath, changed: true);
        _watcher.Renamed += (_, e) => Arrive(e.FullPath, changed: true);
        // Events lost to an overflow are made up by looking at the whole folder again.
        _watcher.Error += (_, _) => Scan();
        _watcher.EnableRaisingEvents = true;
        Scan();
        _worker = Task.Run(() => Work(macro, WatchedFolderHost.CreateDispatcher(_storageDirectory), _stop.Token));
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _stop.Cancel();
        try { _worker?.Wait(); } catch (AggregateException) { }
        _stop.Dispose();
    }

    private void Scan()
    {
        try
        {
            foreach (var path in Directory.EnumerateFiles(_options.InputFolder, _options.FilePattern)) Arrive(path, changed: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be read now is looked at again when the watcher next reports.
        }
    }

    /// <summary>
    /// Queues a file: a new one, a failed one again, and a done one again only when it changed
    /// after it was done.
    /// </summary>
    private void Arrive(string path, bool changed)
    {
        lock (_gate)
        {
            int index = _jobs.FindLastIndex(job => string.Equals(job.InputPath, path, StringComparison.OrdinalIgnoreCase));
            var last = index < 0 ? null : _jobs[index];
            if (last?.Status == WatchedFolderJobStatus.Failed)
                _jobs[index] = last with { Status = WatchedFolderJobStatus.Waiting };
            else if (last is null || last.Status == WatchedFolderJobStatus.Completed && changed)
                _jobs.Add(new(Guid.NewGuid(), path, "", WatchedFolderJobStatus.Waiting, 0, ""));
        }
    }

    private async Task Work(PdfMacro macro, PdfMacroDispatcher dispatcher, CancellationToken token)
    {
        try
        {
            while (true)
            {
                await Task.Delay(_settle, token);
                WatchedFolderJob[] waiting;
                lock (_gate) waiting = [.. _jobs.Where(job => job.Status == WatchedFolderJobStatus.Waiting)];
                foreach (var job in waiting)
                {
                    lock (_gate) if (_paused) break;
                    if (Read(job) is { } bytes) Run(job, bytes, macro, dispatcher, token);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The file's bytes once it has settled; null while it is still being written.</summary>
    private byte[]? Read(WatchedFolderJob job)
    {
        try
        {
            var file = new FileInfo(job.InputPath);
            if (!file.Exists)
            {
                lock (_gate) _jobs.Remove(job);
                return null;
            }
            var state = (file.Length, file.LastWriteTimeUtc);
            if (!_seen.TryGetValue(job.Id, out var seen) || seen != state)
            {
                _seen[job.Id] = state;
                return null;
            }
            // No sharing: a writer that still holds the file open makes this fail until it is done.
            using var stream = new FileStream(job.InputPath, FileMode.Open, FileAccess.Read, FileShare.None);
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Run(WatchedFolderJob job, byte[] bytes, PdfMacro macro, PdfMacroDispatcher dispatcher, CancellationToken token)
    {
        var started = job with { Status = WatchedFolderJobStatus.Processing, Attempts = job.Attempts + 1, ErrorCode = "", FailedStepIndex = null, FailedOperation = null };
        Replace(job, started);
        WatchedFolderJob done;
        try
        {
            var output = dispatcher.Run(macro, bytes, Path.GetFileName(job.InputPath), token: token);
            if (output.Succeeded)
            {
                var files = PdfMacroExportFiles.Expand(output);
                Directory.CreateDirectory(_options.OutputFolder);
                foreach (var file in files)
                    AtomicFileOutput.Write(Path.Combine(_options.OutputFolder, Path.GetFileName(file.OutputFileName!)), file.Data.ToArray(), token);
                done = started with { Status = WatchedFolderJobStatus.Completed, OutputPath = Path.Combine(_options.OutputFolder, Path.GetFileName(files[0].OutputFileName!)) };
            }
            else
            {
                done = started with { Status = WatchedFolderJobStatus.Failed, ErrorCode = "MacroStepFailed", FailedStepIndex = output.FailedStepIndex, FailedOperation = output.FailedOperation };
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped part way: the file waits for the next start.
            Replace(started, job);
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            done = started with { Status = WatchedFolderJobStatus.Failed, ErrorCode = "OutputWriteFailed" };
        }
        Replace(started, done);
        lock (_gate) _paused |= done.Status == WatchedFolderJobStatus.Failed && _options.PauseOnError;
    }

    private void Replace(WatchedFolderJob job, WatchedFolderJob next)
    {
        lock (_gate)
        {
            _jobs[_jobs.IndexOf(job)] = next;
            try
            {
                Directory.CreateDirectory(_storageDirectory);
                AtomicFileOutput.Write(_jobsFile, JsonSerializer.SerializeToUtf8Bytes(_jobs));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The list on disk only spares work after a restart; the jobs go on without it.
            }
        }
    }

    private List<WatchedFolderJob> Load()
    {
        try { return JsonSerializer.Deserialize<List<WatchedFolderJob>>(File.ReadAllBytes(_jobsFile)) ?? []; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }
}
