/*
 * Saves a list of open document paths as a JSON file, so that a later process in the same
 * installation, account and session can reopen them. Stage writes the pending file, TryClaim hands
 * it to a successor once the staging process is gone, and Cancel withdraws it when given the token
 * that Stage returned. Each of the three holds an exclusive handle on a shared lock file for its
 * whole run. Records are checked against this store's identity, a 24-hour age window and
 * normalized, unique paths. A pending or claim file that fails these checks is deleted.
 */
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.ComponentModel;

namespace KillerPDF.Services;

internal sealed record UpdateRestartSnapshot(string[] Files, string ActiveFile);

/// <summary>
/// Persists a single restart handoff until the successor process claims it.
/// </summary>
internal sealed class UpdateRestartStore
{
    /// <summary>
    /// One size cap serves three places: the path-length estimate in Stage, the serialized record,
    /// and the file size accepted by ReadRecord.
    /// </summary>
    private const int MaxBytes = 1024 * 1024;

    /// <summary>
    /// Stage always writes Version 1. The process id together with its UTC start ticks identifies
    /// the source, so a later process that reuses the id is not mistaken for it.
    /// </summary>
    private sealed record RestartRecord(
        int Version,
        string InstallationIdentity,
        string AccountIdentity,
        int SessionId,
        Guid Token,
        int SourcePid,
        long SourceStartUtcTicks,
        DateTimeOffset CreatedUtc,
        string[] Files,
        string ActiveFile);

    private readonly string _directory;
    private readonly string _installation;
    private readonly string _account;
    private readonly int _session;
    private readonly string _pending;
    private readonly string _claim;
    private readonly string _lock;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<int, long, bool> _isProcessAlive;

    public UpdateRestartStore(string directory, string installationIdentity,
        string accountIdentity, int sessionId, Func<DateTimeOffset>? now = null,
        Func<int, long, bool>? isProcessAlive = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountIdentity);
        _directory = Path.GetFullPath(directory);
        _installation = installationIdentity;
        _account = accountIdentity;
        _session = sessionId;
        // The clock and the liveness check can be replaced. By default they are UTC now and
        // IsProcessAlive.
        _now = now ?? (static () => DateTimeOffset.UtcNow);
        _isProcessAlive = isProcessAlive ?? IsProcessAlive;
        // The three identity values are serialized as one JSON array before hashing, so the values
        // stay separate. The 64-character hex SHA-256 keeps the file name short and free of path
        // characters.
        string identity = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(new object[]
            { installationIdentity, accountIdentity, sessionId }))));
        _pending = Path.Combine(_directory,
            "update-restart-v1-" + identity + ".json");
        // The claim and lock names are built from the pending name, so each identity gets its own
        // set of three files.
        _claim = _pending + ".claim";
        _lock = _pending + ".lock";
    }

    public Guid Stage(IEnumerable<string> files, string? activeFile)
    {
        ArgumentNullException.ThrowIfNull(files);
        List<string> stagedFiles = [];
        // Paths are compared after GetFullPath and ignoring case; only the first spelling of a
        // duplicate is kept.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        long estimatedBytes = 0;
        foreach (string file in files)
        {
            string staged = Path.GetFullPath(file);
            if (!seen.Add(staged))
                continue;
            // This sum counts only path characters and acts as an early check; the real serialized
            // size is checked again below.
            estimatedBytes += staged.Length;
            if (estimatedBytes > MaxBytes)
                throw new InvalidDataException("The update restart record is too large.");
            stagedFiles.Add(staged);
        }
        string? active = activeFile is null ? null : Path.GetFullPath(activeFile);
        // Example: with staged [C:\a.pdf, C:\b.pdf], an activeFile of C:\B.PDF resolves to
        // C:\b.pdf, while null or an unlisted path gives C:\a.pdf. With nothing staged, the result
        // is null.
        active = stagedFiles.FirstOrDefault(path =>
            string.Equals(path, active, StringComparison.OrdinalIgnoreCase))
            ?? stagedFiles.FirstOrDefault();
        using Process source = Process.GetCurrentProcess();
        Guid token = Guid.NewGuid();
        byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new RestartRecord(1, _installation, _account, _session, token,
                source.Id, source.StartTime.ToUniversalTime().Ticks,
                _now(), stagedFiles.ToArray(), active));
        if (bytes.Length > MaxBytes)
            throw new InvalidDataException("The update restart record is too large.");
        Directory.CreateDirectory(_directory);
        using FileStream gate = AcquireLock();
        // A claim that is still valid blocks staging, while a stale claim file is deleted first.
        if (!RemoveExpiredClaim())
            throw new IOException("An update restart claim is still pending.");
        bool createdFile = false;
        // FileMode.CreateNew throws if a pending record already exists, so an unclaimed earlier
        // stage is never overwritten.
        try
        {
            using FileStream stream = new(_pending, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
            // The flag is set only after the open succeeds, so a failure cannot delete a file this
            // call did not create.
            createdFile = true;
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        catch (Exception writeError)
        {
            if (createdFile)
            {
                try
                {
                    File.Delete(_pending);
                }
                catch (Exception cleanupError)
                {
                    // When the cleanup also fails, both errors are reported together; otherwise
                    // the original write error is rethrown.
                    throw new AggregateException(writeError, cleanupError);
                }
            }

            throw;
        }
        return token;
    }

    public UpdateRestartSnapshot? TryClaim()
    {
        // A missing directory means nothing was staged, and it is not created here.
        if (!StoreDirectoryExists())
            return null;
        using FileStream gate = AcquireLock();
        if (!RemoveExpiredClaim())
            return null;
        RestartRecord? record = ReadRecord(_pending, out bool exists);
        if (!exists)
            return null;
        // A corrupt, foreign or expired record is deleted so it cannot block a later Stage through
        // CreateNew.
        if (record is null || !IsValid(record))
        {
            File.Delete(_pending);
            return null;
        }
        // While the source process still runs, the record is left in place and this call returns
        // null.
        if (_isProcessAlive(record.SourcePid, record.SourceStartUtcTicks))
            return null;

        // The record is renamed to the claim name and then deleted. If the delete fails, it is
        // moved back so the restart is not lost.
        File.Move(_pending, _claim);
        try
        {
            File.Delete(_claim);
        }
        catch (Exception deleteError)
        {
            try
            {
                File.Move(_claim, _pending);
            }
            catch (Exception restoreError)
            {
                throw new AggregateException(deleteError, restoreError);
            }

            throw;
        }
        return new UpdateRestartSnapshot(record.Files, record.ActiveFile);
    }

    public bool Cancel(Guid token)
    {
        if (!StoreDirectoryExists())
            return false;
        using FileStream gate = AcquireLock();
        RestartRecord? record = ReadRecord(_pending, out bool exists);
        // Only the token and identity fields are checked here, not age or paths. A missing or
        // unreadable record returns false.
        if (record is null || token == Guid.Empty || record.Token != token ||
            record.Version != 1 ||
            record.InstallationIdentity != _installation ||
            record.AccountIdentity != _account ||
            record.SessionId != _session)
            return false;
        File.Delete(_pending);
        return true;
    }

    private bool StoreDirectoryExists()
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(_directory);
            // When the path exists but is a file, this throws instead of returning false.
            if ((attributes & FileAttributes.Directory) == 0)
                throw new IOException("The update restart storage path is not a directory.");
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    private FileStream AcquireLock()
    {
        // 200 attempts with a 10 ms pause wait about two seconds. Only Windows sharing and lock
        // violations (32, 33) are retried, and the last attempt lets its exception escape. The
        // lock file is never deleted; the open handle itself is the lock.
        for (int attempt = 0; attempt < 200; attempt++)
        {
            try
            {
                return new FileStream(_lock, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
            {
                Thread.Sleep(10);
            }
        }
        return new FileStream(_lock, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// exists is set whenever the file opens, even if its content is oversized or bad JSON, which
    /// callers treat as corrupt rather than absent. Other I/O errors propagate.
    /// </summary>
    private RestartRecord? ReadRecord(string path, out bool exists)
    {
        exists = false;
        FileStream stream;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        using (stream)
        {
            exists = true;
            if (stream.Length > MaxBytes)
                return null;
            byte[] bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<RestartRecord>(bytes);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Returns true when no claim file exists or a stale one was removed, and false while a valid
    /// claim is held.
    /// </summary>
    private bool RemoveExpiredClaim()
    {
        RestartRecord? claim = ReadRecord(_claim, out bool exists);
        if (!exists)
            return true;
        if (IsValid(claim))
            return false;
        File.Delete(_claim);
        return true;
    }

    private bool IsValid(RestartRecord? record)
    {
        if (record is null || record.Version != 1 ||
            record.InstallationIdentity != _installation ||
            record.AccountIdentity != _account ||
            record.SessionId != _session ||
            record.Token == Guid.Empty || record.SourcePid <= 0 ||
            record.SourceStartUtcTicks <= 0 || record.Files is null)
            return false;
        // Records up to 24 hours old are accepted, as are records up to 5 minutes in the future.
        // For example, a record created at 10:00 is valid when checked at 09:57, but not at 10:01
        // the next day.
        TimeSpan age = _now() - record.CreatedUtc;
        if (age > TimeSpan.FromHours(24) || age < -TimeSpan.FromMinutes(5))
            return false;
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in record.Files)
        {
            try
            {
                // Each path must already be fully qualified and normalized, so C:\x\..\a.pdf is
                // rejected, and no two may be equal ignoring case.
                if (!Path.IsPathFullyQualified(path) || Path.GetFullPath(path) != path ||
                    !paths.Add(path))
                    return false;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                      or PathTooLongException)
            {
                return false;
            }
        }
        // An empty list requires a null ActiveFile. Otherwise ActiveFile must be one of the files,
        // so a null one is rejected.
        return record.Files.Length == 0
            ? record.ActiveFile is null
            : record.Files.Contains(record.ActiveFile,
                StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsProcessAlive(int pid, long startUtcTicks)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            // Comparing the start time stops a reused process id from counting as the source.
            return !process.HasExited &&
                process.StartTime.ToUniversalTime().Ticks == startUtcTicks;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws this when no process has the id, so the source is treated as
            // gone.
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            // When the process cannot be inspected, it is assumed alive and the claim waits.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}
