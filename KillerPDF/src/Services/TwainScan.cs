/*
 * Scans pages over TWAIN through NTwain and writes each transferred image to a numbered file in a
 * chosen folder. Open opens a session tied to a WPF window's message loop, and Sources lists the
 * devices. ScanAsync attaches handlers to the session, opens and enables one source, and returns a
 * task that completes when the source is disabled or fails to start. The handlers collect page
 * paths, errors and a cancel flag into locals, and Complete detaches them, closes the source and
 * seals the result. SavePage writes grayscale frames as PNG and all others as JPEG.
 */
using System.IO;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NTwain;
using NTwain.Data;

namespace KillerPDF.Services;

/// <summary>
/// Result of a complete scanner session. Pages already produced by the device
/// remain importable even when scanning is canceled or later reports an error.
/// The collection is immutable so event handlers cannot mutate sealed state.
/// </summary>
internal sealed record TwainScanResult(
    IReadOnlyList<string> Pages,
    IReadOnlyList<Exception> Errors,
    bool Canceled)
{
    /// <summary>True only when the source finished without error or cancellation.</summary>
    internal bool Completed => Errors.Count == 0 && !Canceled;
}

/// <summary>Scanner status failure that maps to a localized message key.</summary>
internal sealed partial class ScannerStatusException : InvalidOperationException
{
    /// <summary>
    /// Selects the localized key; any status other than NotClosed or NotStarted maps to the
    /// device-error key.
    /// </summary>
    private readonly ScannerStatus _status;
    internal string Code { get; }

    /// <summary>The code is the device's own return code, kept as the message.</summary>
    internal ScannerStatusException(ScannerStatus status, string code) : base(code)
    {
        _status = status;
        Code = code;
    }

    internal string Key => _status switch
    {
        ScannerStatus.NotClosed => "Str_Scan_NotClosed",
        ScannerStatus.NotStarted => "Str_Scan_NotStarted",
        _ => "Str_Scan_DeviceError"
    };
}

/// <summary>
/// Thin wrapper around NTwain: installation detection, scanner enumeration,
/// a single acquisition, and decoding of scanned pages into PNG/JPEG
/// files the existing import pipeline can consume like any other input.
/// </summary>
internal sealed class TwainScan : IDisposable
{
    private readonly ITwainSession _session;
    private readonly nint _window;

    internal static bool ManagerInstalled => PlatformInfo.Current.IsSupported;

    /// <summary>
    /// Because the session arrives through its interface, a session that is not a TwainSession gets
    /// no cancel handler in ScanAsync.
    /// </summary>
    internal TwainScan(ITwainSession session, nint window)
    {
        _session = session;
        _window = window;
    }

    internal static TwainScan Open(nint window)
    {
        var session = new TwainSession(TWIdentity.CreateFromAssembly(
            DataGroups.Image, typeof(TwainScan).Assembly));
        // The message hook ties TWAIN callbacks to the given window's message loop.
        var status = session.Open(new WpfMessageLoopHook(window));
        if (status != ReturnCode.Success)
            throw new InvalidOperationException($"The TWAIN manager did not open ({status}).");
        return new TwainScan(session, window);
    }

    /// <summary>
    /// Copies the session's sources into a new list on each read.
    /// </summary>
    internal IReadOnlyList<DataSource> Sources =>
        [.. _session.GetSources()];

    /// <summary>
    /// Acquires via the TWAIN native-transfer protocol and completes when the
    /// source is disabled. Failures retain pages that the device already
    /// transferred. A close request from the source is reported as a user cancellation.
    /// </summary>
    internal Task<TwainScanResult> ScanAsync(IDataSource source, bool showSettings,
                                             string folder)
    {
        // The folder is created before the device can start delivering pages.
        Directory.CreateDirectory(folder);
        var pages = new List<string>();
        var done = new TaskCompletionSource<TwainScanResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var errors = new List<Exception>();
        var canceled = false;

        // The page number is pages.Count + 1, so a failed page uses no number: after scan-001 and
        // scan-002, a failed third page means the next success becomes scan-003. Exceptions
        // outside the listed types escape the handler instead of being recorded.
        void OnTransfer(object? _, DataTransferredEventArgs e)
        {
            try
            {
                using var image = e.GetNativeImageStream() ??
                    throw new InvalidOperationException("The scanner returned no readable image.");
                pages.Add(SavePage(image, folder, pages.Count + 1));
            }
            catch (Exception failure) when (failure is IOException or
                NotSupportedException or InvalidOperationException or ArgumentException or
                FileFormatException or UnauthorizedAccessException)
            {
                errors.Add(failure);
            }
        }

        // When no exception is supplied, the return code is wrapped as a reported status.
        void OnError(object? _, TransferErrorEventArgs e) =>
            errors.Add(e.Exception ?? new ScannerStatusException(
                ScannerStatus.Reported, e.ReturnCode.ToString()));

        void OnCanceled(object? _, TransferCanceledEventArgs __) => canceled = true;

        void OnDisabled(object? _, EventArgs __)
        {
            // The |= keeps a cancel flag already set by OnCanceled; a close request from the
            // source also counts as a cancel.
            canceled |= _session.DisableReason == Message.CloseDSReq;
            Complete();
        }

        var nativeSession = _session as TwainSession;

        void Complete()
        {
            // Complete can be reached from OnDisabled and from the start-failure paths, so any
            // call after the first returns here.
            if (done.Task.IsCompleted)
                return;
            // Handlers are detached before the source is closed.
            _session.DataTransferred -= OnTransfer;
            _session.TransferError -= OnError;
            _session.SourceDisabled -= OnDisabled;
            if (nativeSession != null)
                nativeSession.TransferCanceled -= OnCanceled;
            try
            {
                var close = source.Close();
                if (close != ReturnCode.Success)
                    errors.Add(new ScannerStatusException(ScannerStatus.NotClosed, close.ToString()));
            }
            catch (Exception failure) { errors.Add(failure); }
            // Copying into read-only arrays keeps any later change to the lists out of the
            // returned result.
            done.TrySetResult(new TwainScanResult(
                Array.AsReadOnly(pages.ToArray()), Array.AsReadOnly(errors.ToArray()), canceled));
        }

        // Handlers are attached before the source opens, so no early event is missed.
        _session.DataTransferred += OnTransfer;
        _session.TransferError += OnError;
        _session.SourceDisabled += OnDisabled;
        if (nativeSession != null)
            nativeSession.TransferCanceled += OnCanceled;

        try
        {
            var status = source.Open();
            if (status == ReturnCode.Success)
                status = source.Enable(showSettings ? SourceEnableMode.ShowUI : SourceEnableMode.NoUI,
                                       false, _window);
            // A failure of Open skips Enable. Either failure is recorded with its return code, and
            // Complete still tries to close the source.
            if (status != ReturnCode.Success)
            {
                errors.Add(new ScannerStatusException(ScannerStatus.NotStarted, status.ToString()));
                Complete();
            }
        }
        catch (Exception failure)
        {
            errors.Add(failure);
            Complete();
        }
        // When enabling succeeds, the task stays pending until SourceDisabled fires.
        return done.Task;
    }

    private static string SavePage(Stream image, string folder, int number)
    {
        // OnLoad decodes the whole image before the caller disposes the stream.
        var decoder = BitmapDecoder.Create(image, BitmapCreateOptions.PreservePixelFormat,
                                           BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        // Indexed frames count as grayscale only when every palette entry has R, G and B equal.
        var grayscale = frame.Format == PixelFormats.BlackWhite ||
                        frame.Format == PixelFormats.Gray2 ||
                        frame.Format == PixelFormats.Gray4 ||
                        frame.Format == PixelFormats.Gray8 ||
                        frame.Format == PixelFormats.Gray16 ||
                        ((frame.Format == PixelFormats.Indexed1 || frame.Format == PixelFormats.Indexed8) &&
                         IsGrayPalette(frame.Palette));
        // Grayscale pages stay lossless as PNG; all others become JPEG at quality 90.
        BitmapEncoder encoder = grayscale
            ? new PngBitmapEncoder()
            : new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(frame);
        // For example, page 7 in grayscale becomes scan-007.png.
        var path = Path.Combine(folder, $"scan-{number:000}{(grayscale ? ".png" : ".jpg")}");
        AtomicFileOutput.Write(path, encoder.Save);
        return path;
    }

    /// <summary>
    /// A null palette counts as not gray.
    /// </summary>
    private static bool IsGrayPalette(BitmapPalette? palette) =>
        palette != null && palette.Colors.All(color => color.R == color.G && color.G == color.B);

    public void Dispose()
    {
        // Only InvalidOperationException and TwainStateException are ignored here; any other close
        // error propagates out of Dispose.
        try { _session.Close(); }
        catch (Exception closeError) when (
            closeError is InvalidOperationException or TwainStateException)
        { }
    }
}
