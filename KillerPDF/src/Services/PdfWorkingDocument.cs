using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services
{
    /// <summary>
    /// Owns the opened file's bytes for its whole life. The parsed handle can be released and is
    /// reparsed from those bytes on demand. A strict content copy is cached and releases itself
    /// after two idle minutes.
    /// </summary>
    internal sealed class PdfWorkingDocument : IDisposable
    {
        private readonly byte[] _source;
        private readonly OpenedProtection _key;
        private PdfDocument? _parsedDocument;
        private PdfCapturedReadRevision? _readRevision;
        private readonly Lock _readSync = new();
        /// <summary>
        /// Null means nothing has been opened since the last drop. (copy, null) is a held copy.
        /// (null, failure) is a failed open that keeps being rethrown. (null, null) is an encrypted
        /// copy that was withheld.
        /// </summary>
        private (PdfDocument? Copy, ExceptionDispatchInfo? Failure)? _contentCopy;
        private readonly Lock _contentCopySync = new();
        internal bool HoldsContentCopy
        {
            get
            {
                using (_contentCopySync.EnterScope())
                    return _contentCopy is { Copy: { } };
            }
        }
        private bool _closed;
        internal static readonly TimeSpan ContentCopyIdleLimit = TimeSpan.FromMinutes(2);
        /// <summary>
        /// A ContentCopyClock timestamp. It is only read back through GetElapsedTime, so it is
        /// never compared with wall-clock time.
        /// </summary>
        private long _contentCopyUsedAt;
        private System.Threading.ITimer? _contentCopyTimer;

        /// <summary>Raised when a content copy is released, whether it went idle or the document
        /// was closed. It is raised on whatever thread released the copy.</summary>
        internal event Action? ContentCopyDropped;

        /// <summary>
        /// The clock that idle is measured against.
        /// </summary>
        internal TimeProvider ContentCopyClock { get; set; } = TimeProvider.System;

        /// <summary>
        /// The held protection is tried only when the engine could not decrypt on its own. _key
        /// stays null unless that protection unlocked the document.
        /// </summary>
        private PdfWorkingDocument(byte[] source, bool isReadOnly, OpenedProtection? protection)
        {
            var document = PdfEngineIntegration.OpenForReading(source);
            if (document.IsEncrypted && !document.IsDecrypted
                && protection?.OpenHeld(source) is { } unlocked)
            {
                document = unlocked;
                _key = protection;
            }
            if (!document.CanReadPageContent)
                throw new InvalidOperationException("This encrypted PDF requires a password.");
            _parsedDocument = document;
            _source = source;
            // SHA-256 of the exact bytes as 64 uppercase hex characters, so identical files share
            // an identity.
            ContentIdentity = Convert.ToHexString(SHA256.HashData(source));
            PageCount = PdfPageInformation.Read(document).Count;
            IsReadOnly = isReadOnly;
        }

        internal int PageCount { get; }
        internal string ContentIdentity { get; }
        internal bool IsReadOnly { get; }

        internal PdfDocument? ParsedDocument => _parsedDocument;

        /// <summary>
        /// A strict copy of exactly this revision for content transformations. An encrypted copy
        /// is not handed out, and a failed open is rethrown to every caller that asks again.
        /// </summary>
        internal PdfDocument OpenStrictForContentCopy()
        {
            // One lock covers the whole read-through-cache transaction, so a concurrent caller
            // shares the copy instead of opening a second one.
            bool idleDrop = false;
            PdfDocument? copy;
            ExceptionDispatchInfo? failure;
            using (_contentCopySync.EnterScope())
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _closed), this);
                // The idle check runs before the open below, so a stale copy is replaced here
                // rather than returned.
                if (_contentCopy is { Copy: { } } && IdleFor() >= ContentCopyIdleLimit)
                {
                    // An open copy that sat held too long goes when the caller comes back for
                    // it, even though this call then re-opens one, so that the drop is reported.
                    _contentCopy = null;
                    idleDrop = true;
                }
                if (!_contentCopy.HasValue)
                {
                    try
                    {
                        var opened = PdfDocument.Open(_source);
                        // An encrypted open is cached as "no copy, no failure", so it is not
                        // reopened on every call.
                        _contentCopy = (opened.IsEncrypted ? null : opened, null);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // Cache the failure dispatch verbatim so it is rethrown with its original stack.
                        _contentCopy = (null, ExceptionDispatchInfo.Capture(ex));
                    }
                    // Only a real copy arms the timer. A cached failure or a withheld encrypted
                    // copy is never released by the timer.
                    if (_contentCopy.Value.Copy is not null)
                    {
                        // An idle copy releases itself. One timer serves the whole document: it is
                        // created on the first open and re-armed on every later one.
                        if (_contentCopyTimer is null)
                            _contentCopyTimer = ContentCopyClock.CreateTimer(
                                _ => DropIdleContentCopy(), null, ContentCopyIdleLimit, Timeout.InfiniteTimeSpan);
                        else
                            _contentCopyTimer.Change(ContentCopyIdleLimit, Timeout.InfiniteTimeSpan);
                    }
                }
                // Every call, including one that rethrows a cached failure, restarts the idle
                // clock.
                _contentCopyUsedAt = ContentCopyClock.GetTimestamp();
                failure = _contentCopy.Value.Failure;
                copy = _contentCopy.Value.Copy;
            }
            // Raised after the lock is left, so handlers never run while holding it.
            if (idleDrop) ContentCopyDropped?.Invoke();
            failure?.Throw();
            return copy ?? throw new InvalidOperationException("This encrypted PDF requires a password.");
        }

        /// <summary>
        /// Marks the held copy as used a moment ago, which pushes back its idle release.
        /// </summary>
        internal void TouchContentCopy()
        {
            using (_contentCopySync.EnterScope())
            {
                if (_contentCopy is { Copy: { } } && !Volatile.Read(ref _closed))
                    _contentCopyUsedAt = ContentCopyClock.GetTimestamp();
            }
        }

        private TimeSpan IdleFor() => ContentCopyClock.GetElapsedTime(_contentCopyUsedAt);

        /// <summary>
        /// The release timer's callback. Drops the copy only while it really has been idle that
        /// long — a touch or a new open since the timer was armed pushes it back.
        /// </summary>
        private void DropIdleContentCopy()
        {
            bool dropped = false;
            using (_contentCopySync.EnterScope())
            {
                // A timer that fires after Close, or after an earlier drop, finds nothing to do.
                if (Volatile.Read(ref _closed) || _contentCopy is not { Copy: { } })
                    return;
                var idle = IdleFor();
                // Example: the timer is armed at 0:00 and the copy is used at 0:30. When the timer
                // fires at 2:00, idle is 1:30, so it is re-armed for the remaining 0:30.
                if (idle >= ContentCopyIdleLimit)
                {
                    _contentCopy = null;
                    dropped = true;
                }
                else
                {
                    // Used again since this was armed: wait out what is left rather than drop it.
                    _contentCopyTimer?.Change(ContentCopyIdleLimit - idle, Timeout.InfiniteTimeSpan);
                }
            }
            if (dropped) ContentCopyDropped?.Invoke();
        }

        internal PdfCapturedReadRevision CaptureReadRevision()
        {
            using var _ = _readSync.EnterScope();
            // Read under _readSync, which is the lock Close sets it under.
            ObjectDisposedException.ThrowIf(_closed, this);
            // Once the parsed handle has been released, the revision is opened again from the
            // file's bytes when a caller actually asks for it.
            if (_readRevision is { IsClosed: false } current)
                return current;
            // If the parsed handle has been released, the bytes are reopened with the protection
            // that unlocked them at open time.
            return _readRevision = new PdfCapturedReadRevision(
                _parsedDocument ?? PdfEngineIntegration.OpenForReading(_source, _key),
                ContentIdentity);
        }

        /// <summary>
        /// Releases this file's parsed handle if it is still the given one. The file bytes remain;
        /// the next read reparses them lazily.
        /// </summary>
        internal void ReleaseParsedDocument(PdfDocument document)
            => Interlocked.CompareExchange(ref _parsedDocument, null, document);

        internal static PdfWorkingDocument Open(string path, OpenedProtection protection, bool isReadOnly = false)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            FileInfo? file;
            // The write time and length are taken before the read. A length of -1 can never equal
            // the bytes read, so a failed stat skips registration.
            long lastWriteTicks = 0;
            long fileLength = -1;
            try
            {
                file = new FileInfo(path);
                lastWriteTicks = file.LastWriteTimeUtc.Ticks;
                fileLength = file.Length;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                file = null;
            }

            var data = File.ReadAllBytes(path);
            var document = new PdfWorkingDocument(data, isReadOnly, protection);
            bool registered = false;
            // Registration only happens when the file is unchanged across the read. The length
            // must match the bytes read, and after a refresh both length and write time must be
            // the same. Otherwise the session would be keyed to a revision these bytes may not be.
            if (file is not null
                && document._parsedDocument is { } parsed
                && parsed.CanReadPageContent
                && fileLength == data.LongLength)
            {
                try
                {
                    file.Refresh();
                    if (file.Exists
                        && file.Length == fileLength
                        && file.LastWriteTimeUtc.Ticks == lastWriteTicks)
                    {
                        PdfPageRenderSession.RegisterDocument(
                            file.FullName,
                            lastWriteTicks,
                            fileLength,
                            document,
                            parsed,
                            document._key);
                        registered = true;
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // No session handoff happened; the parsed handle is released below and the
                    // document is reparsed lazily when a caller renders.
                }
            }

            // A handle that no session borrowed is dropped here, so it is not held for nothing.
            // Later reads reparse lazily.
            if (!registered)
                Interlocked.Exchange(ref document._parsedDocument, null);
            return document;
        }

        internal void Save(string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            File.WriteAllBytes(path, _source);
        }

        /// <summary>Writes a copy without the encryption the document was opened with; an
        /// unencrypted document is saved as it is.</summary>
        internal void SavePlainThrowawayCopy(string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            var document = PdfEngineIntegration.OpenForReading(_source, _key);
            // An unencrypted document is written as its original bytes, unchanged.
            if (!document.IsEncrypted) { Save(path); return; }
            PdfEngineIntegration.WritePlainThrowawayCopy(document, path);
        }

        internal void Save(Stream destination)
        {
            ArgumentNullException.ThrowIfNull(destination);
            destination.Write(_source);
        }

        internal IReadOnlyList<PdfBookmarkInfo> ReadBookmarks(OpenedProtection protection)
            => PdfEngineIntegration.ReadBookmarks(_source, protection);

        /// <summary>
        /// Registers a copy of these bytes that was just written, so whoever opens that path
        /// borrows this parsed handle instead of parsing the same bytes again. Does nothing when
        /// no readable parsed handle is held or the file on disk does not have this length.
        /// </summary>
        internal void RegisterCopy(string path)
        {
            var parsed = _parsedDocument;
            if (parsed is null || !parsed.CanReadPageContent) return;
            try
            {
                var copy = new FileInfo(path);
                // A length mismatch means the file at that path is not these bytes, so nothing is
                // registered.
                if (!copy.Exists || copy.Length != _source.LongLength) return;
                PdfPageRenderSession.RegisterDocument(copy.FullName, copy.LastWriteTimeUtc.Ticks, copy.Length, this, parsed, _key);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unreadable copy: nothing is registered.
            }
        }

        internal bool IsClosed => Volatile.Read(ref _closed);

        internal void Close()
        {
            PdfCapturedReadRevision? readRevision;
            using (_readSync.EnterScope())
            {
                // Close is idempotent. A second call returns before the event is raised again.
                if (_closed) return;
                Volatile.Write(ref _closed, true);
                readRevision = _readRevision;
                _readRevision = null;
                Interlocked.Exchange(ref _parsedDocument, null);
            }
            // This lock is taken only after _readSync is released; the two are never nested here.
            using (_contentCopySync.EnterScope())
            {
                _contentCopy = null;
                _contentCopyTimer?.Dispose();
                _contentCopyTimer = null;
            }
            // Disposed outside both locks.
            readRevision?.Dispose();
            // A closed document holds no content copy, so subscribers are told it went.
            ContentCopyDropped?.Invoke();
        }

        public void Dispose() => Close();
    }
}
