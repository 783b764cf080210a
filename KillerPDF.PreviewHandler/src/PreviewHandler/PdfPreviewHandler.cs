/*
 * A COM preview handler for PDF files: the host passes the file as a stream, gives a parent window
 * and bounds, then asks for a preview, and the handler builds a PreviewPane child window from the
 * buffered bytes. Initialize copies the stream into memory, capped at 512 MiB. Pane and document
 * state is changed inside PreviewUiThread.Invoke calls. A document epoch, bumped by Initialize and
 * Unload, lets a slow Initialize drop its result once a newer load or unload has begun. DoPreview
 * replaces any earlier pane, and Unload tears it down.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace KillerPDF.PreviewHandler;

[ComVisible(true), Guid(ClassId), ClassInterface(ClassInterfaceType.None), ProgId("KillerPDF.PreviewHandler")]
public sealed class PdfPreviewHandler : IPreviewHandler, IPreviewHandlerVisuals, IInitializeWithStream, IObjectWithSite, IOleWindow
{
    public const string ClassId = "0EB8F20D-6E18-4B80-9CDF-FF663C52B5BD";
    /// <summary>
    /// HRESULT codes S_OK, S_FALSE, E_FAIL and E_NOTIMPL.
    /// </summary>
    private const int Ok = 0, False = 1, Fail = unchecked((int)0x80004005), NotImplemented = unchecked((int)0x80004001);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern nint GetFocus();
    private const long MaximumBytes = 512L * 1024 * 1024;
    private byte[]? _data;
    private string _name = "Preview.pdf";
    private nint _parent;
    private NativeRect _bounds;
    private object? _site;
    private IPreviewHandlerFrame? _frame;
    private PreviewPane? _pane;
    private nint _window;
    private uint? _background, _text;
    /// <summary>
    /// Incremented per load or unload; a queued update applies only if the epoch it captured is
    /// still current.
    /// </summary>
    private long _documentEpoch;

    public void Initialize(IStream stream, uint mode)
    {
        var epoch = Interlocked.Increment(ref _documentEpoch);
        // Clears the previous bytes at once, unless a newer call has already begun, so a failed
        // load does not leave the old document to be shown.
        PreviewUiThread.Invoke(() => { if (epoch == Volatile.Read(ref _documentEpoch)) _data = null; });
        byte[]? data = null;
        string? name = null;
        try
        {
            stream.Stat(out var stat, 0);
            if (!string.IsNullOrWhiteSpace(stat.pwcsName)) name = Path.GetFileName(stat.pwcsName);
            if (stat.cbSize > MaximumBytes) throw new InvalidDataException("The file is too large to preview.");
            // Presizes from the declared size, or uses 1 MiB when the stream reports zero.
            using var output = new MemoryStream(stat.cbSize > 0 ? (int)stat.cbSize : 1024 * 1024);
            var buffer = new byte[1024 * 1024];
            // IStream.Read reports the byte count through a native pointer, so a co-task int is
            // allocated and read back after each call.
            var read = Marshal.AllocCoTaskMem(sizeof(int));
            try
            {
                while (true)
                {
                    stream.Read(buffer, buffer.Length, read);
                    var count = Marshal.ReadInt32(read);
                    if (count <= 0) break;
                    // Rechecked per chunk because the declared size may be zero or wrong; with 511
                    // MiB buffered, a further 2 MiB chunk throws.
                    if (output.Length + count > MaximumBytes) throw new InvalidDataException("The file is too large to preview.");
                    output.Write(buffer, 0, count);
                }
            }
            finally { Marshal.FreeCoTaskMem(read); }
            data = output.ToArray();
        }
        catch (InvalidDataException) { data = null; }
        finally { Marshal.ReleaseComObject(stream); }
        // An oversize file leaves data null here, which ShowDocument turns into an empty byte
        // array.
        PreviewUiThread.Invoke(() =>
        {
            if (epoch != Volatile.Read(ref _documentEpoch)) return;
            _data = data;
            if (name is not null) _name = name;
        });
    }

    public void SetWindow(nint window, ref NativeRect rect)
    {
        // A lambda cannot capture a ref parameter, so the rectangle is copied first.
        var bounds = rect;
        PreviewUiThread.Invoke(() =>
        {
            _parent = window;
            _bounds = bounds;
            _pane?.Reparent(window, bounds);
        });
    }

    public void SetRect(ref NativeRect rect)
    {
        var bounds = rect;
        PreviewUiThread.Invoke(() =>
        {
            _bounds = bounds;
            _pane?.Resize(bounds);
        });
    }

    public void DoPreview() => PreviewUiThread.Invoke(ShowDocument);

    public void Unload()
    {
        // Bumped before queuing cleanup so an Initialize still reading discards its result.
        Interlocked.Increment(ref _documentEpoch);
        PreviewUiThread.Invoke(Cleanup);
    }

    public void SetFocus() => PreviewUiThread.Invoke(() => _pane?.FocusFirst());
    public void QueryFocus(out nint window) => window = PreviewUiThread.Invoke(GetFocus);
    /// <summary>
    /// With no frame from SetSite, returns S_FALSE, reporting the keystroke as not handled.
    /// </summary>
    public int TranslateAccelerator(ref NativeMessage message) => _frame?.TranslateAccelerator(ref message) ?? False;
    public void SetBackgroundColor(uint color) => PreviewUiThread.Invoke(() => _background = color);
    public void SetFont(nint font) { }
    public void SetTextColor(uint color) => PreviewUiThread.Invoke(() => _text = color);

    public void SetSite(object? site)
    {
        _site = site;
        _frame = site as IPreviewHandlerFrame;
    }

    public int GetSite(ref Guid interfaceId, out nint site)
    {
        site = 0;
        if (_site is null) return Fail;
        var unknown = Marshal.GetIUnknownForObject(_site);
        try { return Marshal.QueryInterface(unknown, ref interfaceId, out site); }
        finally { Marshal.Release(unknown); }
    }

    public int GetWindow(out nint window)
    {
        // Written on the UI thread through Interlocked but read from the caller's thread; zero
        // means no pane exists yet.
        window = Volatile.Read(ref _window);
        return window == 0 ? Fail : Ok;
    }

    public int ContextSensitiveHelp(bool enterMode) => NotImplemented;
    private void ShowDocument()
    {
        var old = _pane;
        _pane = null;
        // Cleared before disposing the old pane so GetWindow fails instead of returning a handle
        // being destroyed.
        Interlocked.Exchange(ref _window, 0);
        old?.Dispose();
        _pane = new PreviewPane(_parent, _bounds, _data ?? [], _name, _background, _text);
        Interlocked.Exchange(ref _window, _pane.Handle);
    }
    private void Cleanup()
    {
        // Same order as ShowDocument: detach the pane and clear the handle before disposing, and
        // drop the bytes.
        var old = _pane; _pane = null; Interlocked.Exchange(ref _window, 0); _data = null; old?.Dispose();
    }
}
