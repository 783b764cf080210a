// Stand-in for NTwain, the TWAIN scanner library: no package feed this project uses serves it,
// and a scanner is a device. It holds the types and members Services/TwainScan.cs uses and one
// virtual source, which scans a made page: a white A4 sheet at 150 dpi with a line of text, given
// as a grey PNG, after which the source disables itself as a sheet feeder does at the end of its
// stack.
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NTwain.Data;

namespace NTwain;

public sealed class PlatformInfo
{
    public static PlatformInfo Current { get; } = new();

    /// <summary>The virtual source needs no TWAIN manager, so scanning is always available.</summary>
    public bool IsSupported => true;
}

public sealed class WpfMessageLoopHook
{
    public WpfMessageLoopHook(nint window)
    {
    }
}

public enum SourceEnableMode
{
    NoUI,
    ShowUI,
}

/// <summary>A call the session's state does not allow.</summary>
public sealed class TwainStateException(string message) : Exception(message);

public sealed class DataTransferredEventArgs(byte[] image) : EventArgs
{
    public Stream? GetNativeImageStream() => new MemoryStream(image, writable: false);
}

public sealed class TransferErrorEventArgs(Exception? exception, ReturnCode returnCode) : EventArgs
{
    public Exception? Exception { get; } = exception;

    public ReturnCode ReturnCode { get; } = returnCode;
}

public sealed class TransferCanceledEventArgs : EventArgs;

public interface ITwainSession
{
    Message DisableReason { get; }

    IEnumerable<DataSource> GetSources();

    ReturnCode Close();

    event EventHandler<DataTransferredEventArgs>? DataTransferred;

    event EventHandler<TransferErrorEventArgs>? TransferError;

    event EventHandler? SourceDisabled;
}

public interface IDataSource
{
    ReturnCode Open();

    ReturnCode Enable(SourceEnableMode mode, bool modal, nint windowHandle);

    ReturnCode Close();
}

public sealed class TwainSession : ITwainSession
{
    private bool _open;

    public TwainSession(TWIdentity application) => ArgumentNullException.ThrowIfNull(application);

    public Message DisableReason { get; private set; }

    public event EventHandler<DataTransferredEventArgs>? DataTransferred;

    public event EventHandler<TransferErrorEventArgs>? TransferError;

    public event EventHandler? SourceDisabled;

    /// <summary>The virtual source never cancels a transfer.</summary>
    public event EventHandler<TransferCanceledEventArgs>? TransferCanceled { add { } remove { } }

    public ReturnCode Open(WpfMessageLoopHook messageLoopHook)
    {
        ArgumentNullException.ThrowIfNull(messageLoopHook);
        _open = true;
        return ReturnCode.Success;
    }

    public IEnumerable<DataSource> GetSources() =>
        _open ? [new DataSource(this, "Virtual Scanner")] : throw new TwainStateException("The TWAIN session is not open.");

    public ReturnCode Close()
    {
        if (!_open) throw new TwainStateException("The TWAIN session is not open.");
        _open = false;
        return ReturnCode.Success;
    }

    /// <summary>Hands the page to the application, then disables the source.</summary>
    internal void Deliver(byte[] page)
    {
        DataTransferred?.Invoke(this, new DataTransferredEventArgs(page));
        DisableReason = Message.Null;
        SourceDisabled?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>The virtual source.</summary>
public sealed class DataSource : IDataSource
{
    private readonly TwainSession _session;
    private bool _open;

    internal DataSource(TwainSession session, string name) => (_session, Name) = (session, name);

    public string Name { get; }

    public ReturnCode Open()
    {
        _open = true;
        return ReturnCode.Success;
    }

    /// <summary>Scans the made page at once; the virtual source has no settings of its own to show.</summary>
    public ReturnCode Enable(SourceEnableMode mode, bool modal, nint windowHandle)
    {
        if (!_open) return ReturnCode.Failure;
        _session.Deliver(MadePage());
        return ReturnCode.Success;
    }

    public ReturnCode Close()
    {
        _open = false;
        return ReturnCode.Success;
    }

    private static byte[] MadePage()
    {
        // A4 in device-independent units (1/96 inch), drawn at 150 dpi.
        const double width = 210 / 25.4 * 96, height = 297 / 25.4 * 96;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawText(new FormattedText("Scanned by the virtual scanner", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 24, Brushes.Black, 1), new Point(96, 96));
        }
        var bitmap = new RenderTargetBitmap((int)Math.Round(width * 150 / 96), (int)Math.Round(height * 150 / 96), 150, 150, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0)));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
