using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace KillerPDF.Services;

/// <summary>Converts converter-supplied vector paths into on-screen WPF geometry.</summary>
internal static class SignatureVectorGeometry
{
    internal static IEnumerable<Path> Shapes(IEnumerable<SignatureVector> vectors, double left, double top, double scale)
    {
        // All paths share one frozen transform. Vector point (x, y) lands at (left + scale·x, top
        // + scale·y). For example, (10, 20) with scale 2, left 100 and top 50 lands at (120, 90).
        var transform = new MatrixTransform(scale, 0, 0, scale, left, top);
        transform.Freeze();
        foreach (var vector in vectors)
        {
            var geometry = OutlineOf(vector);
            if (geometry is null)
                continue;

            var fill = BrushFor(vector.Fill);
            // A zero or negative width means no stroke, even when a stroke colour is given.
            var stroke = vector.StrokeWidth > 0 ? BrushFor(vector.Stroke) : null;
            // A vector with neither a visible fill nor a stroke produces no element.
            if (fill is null && stroke is null)
                continue;
            yield return new Path
            {
                Data = geometry,
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = vector.StrokeWidth,
                StrokeStartLineCap = Cap(vector.LineCap),
                StrokeEndLineCap = Cap(vector.LineCap),
                StrokeLineJoin = vector.LineJoin switch { 1 => PenLineJoin.Round, 2 => PenLineJoin.Bevel, _ => PenLineJoin.Miter },
                RenderTransform = transform,
                IsHitTestVisible = false,
            };
        }
    }

    private static PenLineCap Cap(int cap) => cap switch { 1 => PenLineCap.Round, 2 => PenLineCap.Square, _ => PenLineCap.Flat };

    private static Brush? BrushFor(uint? argb)
    {
        // Colours are packed ARGB, and zero alpha means no brush. For example, 0x00FF0000 gives
        // null, while 0xFFFF0000 gives opaque red.
        if (argb is not { } color || color >> 24 == 0)
            return null;
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color));
        brush.Freeze();
        return brush;
    }

    private static Geometry? OutlineOf(SignatureVector vector)
    {
        // The cache is keyed weakly by the vector instance, so an entry lives only as long as that
        // vector. Parse failures are not cached and are parsed again on every call.
        if (Cache.TryGetValue(vector, out var cached))
            return cached;
        IReadOnlyList<VectorSegment> segments;
        try { segments = SvgPathData.Parse(vector.Data); }
        catch (FormatException) { return null; }
        var geometry = new PathGeometry { FillRule = vector.EvenOdd ? FillRule.EvenOdd : FillRule.Nonzero };
        PathFigure? figure = null;
        foreach (var segment in segments)
        {
            switch (segment.Verb)
            {
                case VectorVerb.Move:
                    figure = new PathFigure { StartPoint = new(segment.X, segment.Y), IsFilled = true };
                    geometry.Figures.Add(figure);
                    break;
                case VectorVerb.Line:
                    // Line and cubic segments that come before any Move have no figure to join and
                    // are ignored.
                    figure?.Segments.Add(new LineSegment(new(segment.X, segment.Y), isStroked: true));
                    break;
                case VectorVerb.Cubic:
                    figure?.Segments.Add(new BezierSegment(new(segment.X1, segment.Y1), new(segment.X2, segment.Y2), new(segment.X, segment.Y), isStroked: true));
                    break;
                default:
                    // Every verb other than Move, Line and Cubic closes the current figure.
                    if (figure is not null) figure.IsClosed = true;
                    break;
            }
        }
        // The geometry is frozen before it is cached, so the shared instance cannot change and can
        // be used off the UI thread.
        geometry.Freeze();
        Cache.AddOrUpdate(vector, geometry);
        return geometry;
    }
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SignatureVector, Geometry> Cache = new();
}

/// <summary>Admits one asynchronous command until its side effects settle.</summary>
internal sealed class SingleFlight
{
    private bool _busy;

    public async Task<bool> RunAsync(Func<Task> action)
    {
        // A call made while another is still awaiting returns false without running its action.
        // The flag is cleared in finally, so a throwing action still frees it, and its exception
        // reaches the caller.
        if (_busy)
            return false;
        _busy = true;
        try { await action(); return true; }
        finally { _busy = false; }
    }
}

/// <summary>
/// Core of the single-instance primitives. The mutex is per user session:
/// a global one would let one session's instance silently swallow another
/// session's launch request.
/// </summary>
internal sealed class SingleInstanceChannel
{
    internal const int MaximumMessageBytes = 32 * 1024;

    private readonly string applicationName;
    private readonly string accountId;

    /// <summary>
    /// The name a live instance waits on and a second launch writes to, scoped
    /// to the account and terminal session so sessions cannot cross-talk.
    /// </summary>
    private readonly string scope;

    public SingleInstanceChannel(string applicationName, string accountId, int sessionId)
    {
        this.applicationName = applicationName;
        this.accountId = accountId;
        // The invariant culture keeps the session number's digits the same on every locale, so
        // both launches derive the same names.
        scope = accountId + "." + sessionId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Per-scope so instances in different sessions never share a pipe.
    /// </summary>
    public string PipeName => applicationName + ".OpenPipe." + scope;

    /// <summary>
    /// The "Local\\" prefix places the mutex in the session's own namespace rather than the global
    /// one.
    /// </summary>
    public string MutexName => "Local\\" + applicationName + ".SingleInstance." + scope;

    public NamedPipeServerStream CreateServer()
    {
        // Only the owning account and the local system may use the pipe.
        var accessControl = new PipeSecurity();
        // The owner is set explicitly to the account, which is the SID TrySend checks on the
        // client side.
        accessControl.SetOwner(new SecurityIdentifier(accountId));
        accessControl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(accountId),
            PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance,
            AccessControlType.Allow));
        accessControl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        // Inbound only, with at most one server instance. Both buffer sizes are 0, which leaves
        // them to the system. The handle is not inherited by child processes.
        return NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.In,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            accessControl,
            HandleInheritability.None);
    }

    /// <summary>
    /// Newline-delimited read off the signal pipe. Chunks are counted as
    /// they arrive, so a writer that streams past the cap without ever
    /// sending a newline gets dropped instead of buffered without bound,
    /// and a writer that stalls mid-message gets dropped when the
    /// deadline fires rather than holding the listener loop hostage.
    /// </summary>
    /// <remarks>Each read runs under <paramref name="deadline"/>, so a
    /// stalled writer is dropped instead of pinning the loop forever.</remarks>
    internal static string? ReadMessage(Stream stream, int maximumBytes, TimeSpan deadline)
    {
        using var cancellation = new CancellationTokenSource(deadline);
        var received = new MemoryStream();
        var chunk = new byte[1024];
        try
        {
            while (true)
            {
                // The source is created once outside the loop, so the deadline bounds the whole
                // message, not each chunk. Blocking on the token-aware async read lets
                // cancellation end a read that is waiting on a silent writer.
                var bytesRead = stream.ReadAsync(chunk, cancellation.Token)
                    .AsTask()
                    .GetAwaiter()
                    .GetResult();
                // A zero-byte read means the writer closed before sending a newline. The partial
                // message is dropped rather than returned.
                if (bytesRead == 0)
                    return null;
                // Only the first newline in a chunk ends the message, so each connection yields at
                // most one message.
                var newlineIndex = Array.IndexOf(chunk, (byte)'\n', 0, bytesRead);
                var bytesBeforeNewline = newlineIndex >= 0 ? newlineIndex : bytesRead;
                // The cap counts only bytes before the newline, so a message of exactly
                // maximumBytes is accepted. Anything after the newline in the same chunk is
                // discarded.
                if (received.Length + bytesBeforeNewline > maximumBytes)
                    return null;
                received.Write(chunk, 0, bytesBeforeNewline);
                if (newlineIndex >= 0)
                    break;
            }
            // GetBuffer exposes the backing array, which can be longer than the data, so the
            // decode below passes an explicit length.
            var buffer = received.GetBuffer();
            // Writers that end lines with CRLF, as StreamWriter.WriteLine does on Windows, leave a
            // trailing '\r' here. Trimming it gives the same path either way.
            return Encoding.UTF8.GetString(buffer, 0, (int)received.Length).TrimEnd('\r');
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Owner-SID check used by <see cref="TrySend"/>, kept separate so it
    /// can be tested with a fake owner.
    /// </summary>
    internal static bool IsOwnedBy(SecurityIdentifier? owner, SecurityIdentifier user)
        => owner is not null && user is not null && owner == user;

    /// <summary>
    /// Forwards a launch to a running instance. Returns 0 if handed off,
    /// 1 if no running instance answered.
    /// </summary>
    public int ForwardLaunch(string path, int timeoutMilliseconds = 3000)
    {
        return TrySend(path, timeoutMilliseconds) ? 0 : 1;
    }

    public bool TrySend(string path, int timeoutMilliseconds = 3000)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName,
                System.IO.Pipes.PipeAccessRights.WriteData | System.IO.Pipes.PipeAccessRights.ReadPermissions,
                PipeOptions.None, TokenImpersonationLevel.None, HandleInheritability.None);
            // Connect throws once the timeout passes with no listening server. The catch below
            // turns that into false, which ForwardLaunch reports as 1.
            client.Connect(timeoutMilliseconds);

            // Connecting by name alone does not prove the server end is ours —
            // confirm this pipe is owned by the current account before writing,
            // or a planted pipe could capture the request.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                // Sending stops unless the pipe's owner SID equals the current user's SID. A
                // missing owner also fails the check.
                if (!IsOwnedBy(client.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier, identity.User!))
                    return false;
            }

            using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            // A null path is sent as an empty line, so the receiver reads "" rather than nothing.
            writer.WriteLine(path ?? "");
            return true;
        }
        catch
        {
            // Any failure at all, including access denied or a broken pipe, counts as no running
            // instance answered.
            return false;
        }
    }

    internal static readonly TimeSpan MessageDeadline = TimeSpan.FromSeconds(2);
}

/// <summary>Chooses a substitute face from PDF name evidence when an embedded program is unusable.</summary>
internal static partial class SourceFontKind
{
    private static readonly string[] Serif = ["Times New Roman", "Georgia", "Cambria", "Cambria Math"];
    private static readonly string[] Sans = ["Arial", "Segoe UI", "Calibri", "Tahoma", "Verdana", "Segoe UI Symbol"];
    private static readonly string[] Mono = ["Consolas", "Courier New"];

    internal static string[] Families(string? pdfFontName)
    {
        var name = pdfFontName ?? "";
        var plus = name.IndexOf('+');
        // A subset tag before '+' is removed. For example, "ABCDEF+Arial" becomes "Arial".
        if (plus >= 0) name = name[(plus + 1)..];
        // Order matters: mono is tested first, so "DejaVu Sans Mono" is mono, and sans comes
        // before serif, so "Microsoft Sans Serif" is sans.
        if (MonoName().IsMatch(name)) return Mono;
        if (SansName().IsMatch(name)) return Sans;
        if (SerifName().IsMatch(name)) return Serif;
        // A null, empty or unrecognised name yields the sans faces followed by the serif faces.
        return [.. Sans, .. Serif];
    }

    [System.Text.RegularExpressions.GeneratedRegex("courier|mono|consol|typewriter|^cmtt|^lmtt|^sftt|menlo|inconsolata", System.Text.RegularExpressions.RegexOptions.IgnoreCase)] private static partial System.Text.RegularExpressions.Regex MonoName();
    [System.Text.RegularExpressions.GeneratedRegex("sans|arial|helvet|gothic|grotesk|frutiger|myriad|univers|calibri|tahoma|verdana|segoe|roboto|lato|overpass|^cmss|^lmss|^sfss", System.Text.RegularExpressions.RegexOptions.IgnoreCase)] private static partial System.Text.RegularExpressions.Regex SansName();
    [System.Text.RegularExpressions.GeneratedRegex("times|roman|serif|minion|garamond|palatino|georgia|cambria|century|bookman|^cm[rbst]|^lm[rbs]|^sf[rbs]|stix|libertine|utopia|charter|merriweather|nimbusrom|bodoni|caslon|baskerville|didot|sabon|mathtime|^tx|^pxr", System.Text.RegularExpressions.RegexOptions.IgnoreCase)] private static partial System.Text.RegularExpressions.Regex SerifName();
}

/// <summary>The fixed, human-readable reasons the source-image fallback can record.</summary>
internal static class SourceImageDiagnosis
{
    /// <summary>
    /// Any unlisted reason maps to the unreadable key. Both page-state reasons share the complex
    /// key.
    /// </summary>
    internal static string ReasonKey(string reason) => reason switch
    {
        "InlineImage" => "Str_SourceImage_Inline",
        "NestedImage" => "Str_SourceImage_Nested",
        "ImageMask" => "Str_SourceImage_Masked",
        "OptionalContent" => "Str_SourceImage_Layers",
        "PageTransparencyGroup" => "Str_SourceImage_Transparency",
        "CompatibilityRecovery" => "Str_SourceImage_Repaired",
        "ComplexPageState" or "IncompletePageState" => "Str_SourceImage_Complex",
        "NonAxisAlignedPlacement" => "Str_SourceImage_Turned",
        "ClippedImage" => "Str_SourceImage_Clipped",
        _ => "Str_SourceImage_Unreadable",
    };
}

/// <summary>Remembers which displayed frames already contain an active pending stamp.</summary>
internal static class StampedPageBitmaps
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Media.Imaging.BitmapSource, object> Stamped = new();

    internal static bool IsStamped(System.Windows.Media.ImageSource? bitmap)
        => bitmap is System.Windows.Media.Imaging.BitmapSource frame && Stamped.TryGetValue(frame, out _);

    /// <summary>Commit the same instance for which the engine actually buffered a stamp.</summary>
    internal static void Note(PdfBackgroundRenderCache.Request? request, int page, System.Windows.Media.Imaging.BitmapSource bitmap)
    {
        // A frame is recorded only when the request reports a stamp on that page. The weak table
        // still lets the bitmap be collected.
        if (request?.StampsInPage(page) == true)
            Stamped.AddOrUpdate(bitmap, page);
    }

    internal static void ShowStamps(System.Windows.Controls.Image page, IEnumerable<System.Windows.UIElement> stamps)
    {
        // When the frame already has the stamp drawn into it, the overlays are hidden so the stamp
        // is not shown twice. A null page or source leaves them visible.
        var visibility = IsStamped(page?.Source) ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        foreach (var element in stamps)
            element.Visibility = visibility;
    }
}
