using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using KillerPdf.Engine;
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Rendering;
using DrawingImageFormat = System.Drawing.Imaging.ImageFormat;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingRectangle = System.Drawing.Rectangle;

namespace KillerPDF.Services;

internal readonly record struct PdfRenderedPage(
    int Width,
    int Height,
    byte[] Pixels,
    PdfRenderBackend Backend = PdfRenderBackend.Unknown,
    string? EngineFailure = null)
{
    internal IReadOnlyList<PdfRenderDiagnostic> RenderDiagnostics { get; init; } =
        Array.Empty<PdfRenderDiagnostic>();

    internal string? DisplayFallbackOperation { get; init; }

    internal void RequireComplete(int pageIndex)
        => PdfRenderCompleteness.RequireComplete(pageIndex, RenderDiagnostics);
}

internal static class PdfPrintSource
{
    internal static PdfEngineIntegration.FormEdits Snapshot(
        PdfEngineIntegration.FormEdits edits)
    {
        ArgumentNullException.ThrowIfNull(edits);

        // The caller owns mutable dictionaries; the snapshot must not retain
        // those references.
        return new PdfEngineIntegration.FormEdits(
            new Dictionary<string, string>(edits.TextValues),
            new Dictionary<string, string>(edits.ChoiceValues),
            edits.MultiChoiceValues.ToDictionary(
                item => item.Key,
                item => (IReadOnlyList<string>)Array.AsReadOnly(item.Value.ToArray())),
            new Dictionary<string, bool>(edits.CheckBoxValues),
            new Dictionary<string, string>(edits.RadioValues),
            new Dictionary<string, double>(edits.TextFontSizes),
            new Dictionary<string, FormTextStyle>(edits.TextStyles ?? new()));
    }

    internal static bool HasValues(
        PdfEngineIntegration.FormEdits edits)
    {
        return edits.TextValues.Count > 0 || edits.ChoiceValues.Count > 0
            || edits.MultiChoiceValues.Count > 0 || edits.CheckBoxValues.Count > 0
            || edits.RadioValues.Count > 0 || edits.TextFontSizes.Count > 0
            || (edits.TextStyles is { Count: > 0 });
    }

    internal static void Create(
        string sourcePath,
        string printPath,
        PdfEngineIntegration.FormEdits edits)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(printPath);
        ArgumentNullException.ThrowIfNull(edits);
        // Paths are compared after full-path resolution and ignoring case, so a relative path or a
        // different casing of the source still counts as the same file. Otherwise the form values
        // would be written into the original.
        if (string.Equals(
            Path.GetFullPath(sourcePath), Path.GetFullPath(printPath),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Printing requires a separate PDF copy.", nameof(printPath));
        }

        // Overwrite is allowed, so any existing file at printPath is replaced before the form
        // values are applied.
        File.Copy(sourcePath, printPath, true);
        PdfEngineIntegration.ApplyFormValues(printPath, edits);
    }
}

/// <summary>
/// Renders the pages of one PDF through the engine: the viewer's pages and detail tiles,
/// thumbnails, print rasters, previews. A file whose working document has already parsed it is
/// borrowed from the registry below rather than parsed again.
/// </summary>
internal sealed class PdfPageRenderSession : IDisposable
{
    /// <summary>The render budget of one page, as elsewhere in the viewer: 512 MiB.</summary>
    private const long MaximumBytes = 536870912L;

    /// <summary>Parsed documents their working documents handed over, by full path; write time and
    /// length say which revision of the file each one is.</summary>
    private static readonly ConcurrentDictionary<string, Registered> Registry = new(StringComparer.OrdinalIgnoreCase);

    private sealed record Registered(long LastWriteTicks, long Length, PdfWorkingDocument Owner, PdfDocument Parsed, OpenedProtection? Protection);

    private readonly PdfPageRenderer _renderer;
    private readonly IReadOnlyList<PdfPageInformation> _pages;
    /// <summary>The size page and plate renders fit into; without one they are drawn at
    /// <see cref="_scale"/> pixels a point.</summary>
    private readonly (int Width, int Height)? _box;
    private readonly double _scale;
    private volatile bool _disposed;

    private PdfPageRenderSession(PdfDocument document, IReadOnlyList<PdfPageInformation>? pages, (int Width, int Height)? box, double scale)
    {
        // One renderer for the session, so a copy with installed fonts is made once.
        _renderer = new PdfPageRenderer(document, InstalledPdfFontResolver.Instance);
        _pages = pages ?? PdfPageInformation.Read(document);
        (_box, _scale) = (box, scale);
    }

    /// <summary>Opens the file, or borrows its registered parse, for renders that fit a box of this size.</summary>
    internal static PdfPageRenderSession OpenEngineFirst(string path, int maximumWidth, int maximumHeight, OpenedProtection? protection = null)
        => new(Open(path, protection), null, (maximumWidth, maximumHeight), 1);

    /// <summary>Opens the file for renders at <paramref name="scale"/> pixels a point. The engine is
    /// the only backend, so a session for printing renders as any other does.</summary>
    internal static PdfPageRenderSession OpenEngineFirst(string path, double scale, OpenedProtection? protection, bool forPrint)
        => new(Open(path, protection), null, null, scale);

    /// <summary>Renders the stamped copy a preview burned.</summary>
    internal static PdfPageRenderSession OpenStamped(ViewerStampBurn stamps) => new(stamps.Document, null, null, 1);

    /// <summary>Renders a document already parsed, whose page geometry was already read.</summary>
    internal static PdfPageRenderSession OpenCapturedDocument(PdfDocument document, IReadOnlyList<PdfPageInformation> pages)
        => new(document, pages, null, 1);

    /// <summary>Hands a working document's parse of this file revision to the sessions opened on it.</summary>
    internal static void RegisterDocument(string fullPath, long lastWriteTicks, long length, PdfWorkingDocument owner,
        PdfDocument parsed, OpenedProtection? protection)
        => Registry[fullPath] = new(lastWriteTicks, length, owner, parsed, protection);

    /// <summary>Drops the file's registered parse; its working document lets it go too and
    /// reparses when next asked.</summary>
    internal static void ForgetDocument(string path)
    {
        if (Registry.TryRemove(Path.GetFullPath(path), out var registered))
            registered.Owner.ReleaseParsedDocument(registered.Parsed);
    }

    /// <summary>Drops every parse that was unlocked under <paramref name="protection"/>.</summary>
    internal static void ForgetKey(OpenedProtection protection)
    {
        foreach (var (path, registered) in Registry)
            if (ReferenceEquals(registered.Protection, protection) && Registry.TryRemove(new(path, registered)))
                registered.Owner.ReleaseParsedDocument(registered.Parsed);
    }

    private static PdfDocument Open(string path, OpenedProtection? protection)
    {
        var file = new FileInfo(path);
        // Borrowed only while the file on disk is still the revision that was parsed.
        if (Registry.TryGetValue(file.FullName, out var registered) && !registered.Owner.IsClosed
            && file.Exists && file.Length == registered.Length && file.LastWriteTimeUtc.Ticks == registered.LastWriteTicks)
            return registered.Parsed;
        var document = PdfEngineIntegration.OpenForReading(File.ReadAllBytes(file.FullName), protection);
        if (!document.CanReadPageContent)
            throw new InvalidOperationException("This encrypted PDF requires a password.");
        return document;
    }

    internal int PageCount => _pages.Count;

    /// <summary>
    /// The page at the session's size. <paramref name="pageContentOnly"/> leaves out the paper, so
    /// layers drawn this way stack; <paramref name="requireComplete"/> throws when content was left out.
    /// </summary>
    internal PdfRenderedPage RenderPage(int pageIndex, bool keepAnnotations, bool pageContentOnly, bool requireComplete = false)
    {
        var (width, height) = SessionSize(pageIndex);
        var page = Page(RenderFrame(pageIndex,
            WorkingCmykProfiles.Apply(new PdfRenderOptions(width, height, pageContentOnly, keepAnnotations, true, MaximumBytes)),
            CancellationToken.None), CancellationToken.None);
        if (requireComplete) page.RequireComplete(pageIndex);
        return page;
    }

    /// <summary>One ink separation of the page at the session's size.</summary>
    internal PdfRenderedPage RenderPlate(int pageIndex, string plateName)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var (width, height) = SessionSize(pageIndex);
        return Page(_renderer.RenderPlate(pageIndex, plateName,
            WorkingCmykProfiles.Apply(new PdfRenderOptions(width, height, false, true, true, MaximumBytes))), CancellationToken.None);
    }

    /// <summary>The page fitted into the box keeping its aspect, or, when <paramref name="exact"/>,
    /// filling the box (a print raster already shaped to the page).</summary>
    internal PdfRenderedPage RenderFittedPage(int pageIndex, int maximumWidth, int maximumHeight, bool exact = false,
        CancellationToken cancellationToken = default)
    {
        var (width, height) = exact ? (maximumWidth, maximumHeight) : FittedDimensions(pageIndex, maximumWidth, maximumHeight);
        return Page(RenderFrame(pageIndex, Options(width, height, null), cancellationToken), cancellationToken);
    }

    /// <summary>A rectangle of the fitted page, in its pixels.</summary>
    internal PdfRenderedPage RenderFittedRegion(int pageIndex, int maximumWidth, int maximumHeight,
        int left, int top, int width, int height, CancellationToken cancellationToken = default)
        => Page(Crop(RenderFittedFrame(pageIndex, maximumWidth, maximumHeight, cancellationToken), left, top, width, height),
            cancellationToken);

    internal (int Width, int Height) FittedDimensions(int pageIndex, int maximumWidth, int maximumHeight)
        => NativeFrameRendering.FittedSize(_pages[pageIndex], maximumWidth, maximumHeight);

    internal PdfRenderedFrame RenderFittedFrame(int pageIndex, int maximumWidth, int maximumHeight,
        CancellationToken cancellationToken, PdfDocumentProofSettings? proof = null)
    {
        var (width, height) = FittedDimensions(pageIndex, maximumWidth, maximumHeight);
        return RenderFrame(pageIndex, Options(width, height, proof), cancellationToken);
    }

    /// <summary>The visible part of the fitted page: the engine renders whole pages, so the fitted
    /// frame is cut down to the region.</summary>
    internal PdfRenderedFrame RenderFittedFrameRegion(int pageIndex, int maximumWidth, int maximumHeight,
        VisibleRenderRegion region, CancellationToken cancellationToken, PdfDocumentProofSettings? proof = null)
        => Crop(RenderFittedFrame(pageIndex, maximumWidth, maximumHeight, cancellationToken, proof),
            region.Left, region.Top, region.Width, region.Height);

    internal PdfRenderedFrame RenderFrame(int pageIndex, PdfRenderOptions options, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _renderer.Render(pageIndex, options, cancellationToken);
    }

    /// <summary>The document stays with whoever parsed it; the session only stops rendering.</summary>
    public void Dispose() => _disposed = true;

    private static PdfRenderOptions Options(int width, int height, PdfDocumentProofSettings? proof)
        => WorkingCmykProfiles.Apply(new PdfRenderOptions(width, height, false, true, true, MaximumBytes)) with { Proof = proof };

    private (int Width, int Height) SessionSize(int pageIndex)
    {
        if (_box is { } box) return FittedDimensions(pageIndex, box.Width, box.Height);
        var page = _pages[pageIndex];
        var (width, height) = page.Rotation is 90 or 270 ? (page.Height, page.Width) : (page.Width, page.Height);
        return (Math.Max(1, (int)Math.Round(width * _scale)), Math.Max(1, (int)Math.Round(height * _scale)));
    }

    private static PdfRenderedPage Page(PdfRenderedFrame frame, CancellationToken cancellationToken)
        => new(frame.Width, frame.Height, frame.ToSrgbBgra32(cancellationToken), PdfRenderBackend.Engine)
        {
            RenderDiagnostics = PdfRenderCompleteness.Classify(frame.Diagnostics),
        };

    /// <summary>The frame's pixels inside the rectangle, which is first clipped to the frame.</summary>
    private static PdfRenderedFrame Crop(PdfRenderedFrame frame, int left, int top, int width, int height)
    {
        int right = Math.Min(frame.Width, left + width), bottom = Math.Min(frame.Height, top + height);
        (left, top) = (Math.Max(0, left), Math.Max(0, top));
        if (right <= left || bottom <= top)
            throw new ArgumentOutOfRangeException(nameof(width), "The region lies outside the rendered page.");
        var pixels = new byte[(long)(right - left) * (bottom - top) * 4];
        var source = frame.Pixels.Span;
        for (int row = top; row < bottom; row++)
            source.Slice((row * frame.Width + left) * 4, (right - left) * 4).CopyTo(pixels.AsSpan((row - top) * (right - left) * 4));
        return new PdfRenderedFrame(right - left, bottom - top, pixels, frame.Diagnostics);
    }
}
