using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace KillerPDF.Services;

/// <summary>
/// Savable signatures (Epic-4), kept as JSON in the user's app-data folder. A damaged library loads as
/// empty and is preserved as a copy rather than overwritten.
/// </summary>
internal sealed class SignatureStore
{
    private readonly string _dir;
    private readonly string _file;
    private List<SavedSignature> _items = [];

    private static string DefaultDir => AppDataPaths.UserRoot;

    public SignatureStore() : this(DefaultDir, AppDataPaths.SignaturesFile) { }

    // A corrupt library (truncated, non-UTF-8, hand-edited or holding an entry that can't be drawn) loads as
    // an empty one so the app still opens; the damaged file is copied aside first.
    public void Load()
    {
        // State is reset first, so a reload never reports an old preserved copy or keeps stale
        // items.
        PreservedDamagedFile = null;
        _items = [];
        if (!File.Exists(_file)) return;
        try
        {
            var items = JsonSerializer.Deserialize<List<SavedSignature>>(File.ReadAllText(_file))
                ?? throw new JsonException("The signature library must be an array.");
            // One undrawable entry rejects the whole file, so it is preserved as damage instead of
            // being silently dropped on the next save.
            if (items.Any(item => !HasUsablePreview(item)))
                throw new JsonException("The signature library contains an invalid entry.");
            _items = items;
        }
        catch (Exception x) when (x is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            try
            {
                // A timestamp in seconds with overwrite disabled means an earlier preserved copy
                // is never clobbered. A second failure within the same second falls into the catch
                // below.
                var copy = _file + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                File.Copy(_file, copy, overwrite: false);
                PreservedDamagedFile = copy;
            }
            catch (Exception y) when (y is IOException or UnauthorizedAccessException)
            {
                // The damaged file could not be copied aside, so it must never be overwritten.
                PreservedDamagedFile = _file;
            }
        }
    }

    // Pulled out for unit testing - Persist() otherwise writes to the fixed app-data directory a unit test must never touch.
    internal SignatureStore(string dir, string file)
    { _dir = dir; _file = file; }

    public IReadOnlyList<SavedSignature> Signatures => _items;
    public string? PreservedDamagedFile { get; private set; }

    // The library list draws each entry into a 288 x 50 preview at 90%; an entry that can't be drawn there counts as damage.
    private static bool HasUsablePreview(SavedSignature item)
    {
        if (item is null || !Enum.IsDefined(item.Kind) ||
            !double.IsFinite(item.CanvasWidth) || item.CanvasWidth <= 0 ||
            !double.IsFinite(item.CanvasHeight) || item.CanvasHeight <= 0 ||
            !double.IsFinite(item.StrokeWidth) || item.StrokeWidth <= 0 ||
            item.Strokes is null ||
            item.Strokes.Any(stroke => stroke is null ||
                stroke.Any(point => point is null || !double.IsFinite(point.X) || !double.IsFinite(point.Y))))
            return false;

        // The 288 x 50 box mirrors the preview size. A canvas of 576 x 50 gives min(0.5, 1) * 0.9
        // = 0.45.
        var previewScale = Math.Min(288 / item.CanvasWidth, 50 / item.CanvasHeight) * 0.9;
        // Huge canvases can underflow the scale to 0, and a huge stroke width times the scale can
        // overflow; either one makes the entry undrawable.
        if (!double.IsFinite(previewScale) || previewScale <= 0 || !double.IsFinite(item.StrokeWidth * previewScale))
            return false;
        var offsetX = (288 - item.CanvasWidth * previewScale) / 2;
        var offsetY = (50 - item.CanvasHeight * previewScale) / 2;
        bool Fits(double x, double y) =>
            double.IsFinite(x) && double.IsFinite(y) &&
            double.IsFinite(x * previewScale + offsetX) && double.IsFinite(y * previewScale + offsetY);
        if (!double.IsFinite(offsetX) || !double.IsFinite(offsetY) ||
            item.Strokes.Any(stroke => stroke.Any(point => !Fits(point.X, point.Y))))
            return false;

        // An entry with image data is judged only by whether the image decodes to a non-empty
        // first frame; vectors and strokes are not checked then.
        if (item.ImageData is not null)
        {
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(item.ImageData));
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                return decoder.Frames.Count > 0 && decoder.Frames[0].PixelWidth > 0 && decoder.Frames[0].PixelHeight > 0;
            }
            catch (Exception x) when (x is FormatException or ArgumentException or IOException or NotSupportedException or InvalidOperationException)
            {
                return false;
            }
        }

        if (item.Vectors is { } vectors)
        {
            // An empty vector list is rejected rather than falling back to strokes.
            if (vectors.Count == 0)
                return false;
            var foundPaintedSegment = false;
            foreach (var vector in vectors)
            {
                if (vector is null || string.IsNullOrWhiteSpace(vector.Data) ||
                    !double.IsFinite(vector.StrokeWidth) || vector.StrokeWidth < 0 ||
                    !double.IsFinite(vector.StrokeWidth * previewScale))
                    return false;
                try
                {
                    var parsed = SvgPathData.Parse(vector.Data);
                    if (parsed.Any(segment => !Fits(segment.X, segment.Y) || !Fits(segment.X1, segment.Y1) || !Fits(segment.X2, segment.Y2)))
                        return false;
                    // Only a non-zero alpha counts as painted, and a stroke also needs a positive
                    // width.
                    var painted = (vector.Fill is { } fillArgb && fillArgb >> 24 != 0) ||
                                  (vector.Stroke is { } strokeArgb && strokeArgb >> 24 != 0 && vector.StrokeWidth > 0);
                    foundPaintedSegment |= painted &&
                        parsed.Any(segment => segment.Verb is VectorVerb.Line or VectorVerb.Cubic);
                }
                catch (FormatException)
                {
                    return false;
                }
            }
            // At least one painted vector must contain a line or curve, or the preview would be
            // blank.
            return foundPaintedSegment;
        }

        // A plain ink entry needs a stroke of at least two points to draw a segment.
        return item.Strokes.Any(stroke => stroke.Count >= 2);
    }

    public bool Persist()
    {
        try
        {
            // An unpreserved damaged file on disk blocks every save until a successful Load resets
            // the state.
            if (PreservedDamagedFile == _file) return false;   // never overwrite an unpreserved damaged file

            // Directory.CreateDirectory is idempotent - fine to call unconditionally here.
            System.IO.Directory.CreateDirectory(_dir);
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(_items, JsonOptions);

            // Keep backup of previous valid content before overwriting. Skip if we already preserved the damaged
            // original (no valid content to back up).
            if (System.IO.File.Exists(_file) && PreservedDamagedFile is null)
                System.IO.File.Copy(_file, _file + ".bak", overwrite: true);

            // Written through AtomicFileOutput so that a failed write does not leave a
            // half-written library in place.
            AtomicFileOutput.Write(_file, bytes);
            return true;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The caller reports a failed save.
            return false;
        }
    }
    public void Add(SavedSignature sig) => _items.Add(sig);
    public void Remove(SavedSignature sig) => _items.Remove(sig);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
