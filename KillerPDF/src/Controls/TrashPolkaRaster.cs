/*
 * Builds seeded pattern layers drawn by TrashPolkaInk, caches them in memory and on disk, and
 * tints them with an accent colour into bitmaps. Get starts a build on demand for each key. Builds
 * run one at a time on a single background STA thread fed by a queue, and on completion the
 * caller's ready callback is posted to the dispatcher that called Get. Build renders the pattern
 * twice, in black and in white, and from the difference recovers premultiplied ink plus a
 * per-pixel coverage mask where the accent shows. TintAsync fills a locked WriteableBitmap on the
 * thread pool, and callers finish with ToDrawing, which unlocks and freezes it, or with Discard,
 * which only unlocks it.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace KillerPDF.Controls;

internal static class TrashPolkaRaster
{
    /// <summary>
    /// Runs holds pairs of (start index in row-major pixel order, length) for each run of non-zero
    /// ink pixels. InkValues holds those pixels as packed BGRA, in the same order. Coverage has one
    /// byte per pixel giving the accent's weight.
    /// </summary>
    internal sealed class Layers(int[] runs, uint[] inkValues, byte[] coverage, int width, int height, double dpi)
    {
        internal int[] Runs { get; } = runs;
        internal uint[] InkValues { get; } = inkValues;
        internal byte[] Coverage { get; } = coverage;
        internal int Width { get; } = width;
        internal int Height { get; } = height;
        internal double Dpi { get; } = dpi;
    }

    /// <summary>
    /// Counted inside Build on the builder thread: a hit when both layers were read from disk, a
    /// miss when the pattern was rendered.
    /// </summary>
    internal static int CacheHits;
    internal static int CacheMisses;
    /// <summary>
    /// Keeps one task per key, including finished ones, so a later Get for the same key returns the
    /// layers immediately.
    /// </summary>
    private static readonly Dictionary<LayerKey, Task<Layers>> Builds = new();
    /// <summary>
    /// Consumed by the single builder thread, so on-demand builds and prewarm batches run one after
    /// another in the order they were queued.
    /// </summary>
    private static readonly BlockingCollection<Action> Queue = new();
    private static Thread? _builder;
    internal static int PrewarmBuilt;
    /// <summary>
    /// As a record struct, keys are equal only when seed, size, scale and DPI all match, so two
    /// seeds at the same geometry are separate builds.
    /// </summary>
    internal readonly record struct LayerKey(
        int Seed,
        Size Size,
        double Scale,
        double Dpi);

    /// <summary>
    /// Memoizes IsCached per key so the disk is probed once, until ReleaseAll clears it.
    /// </summary>
    private static readonly Dictionary<LayerKey, bool> OnDisk = new();
    internal const string CacheVersion = "trashpolka-1";

    /// <summary>
    /// Also true when no build has been started.
    /// </summary>
    internal static bool BuildsSettled =>
        Builds.Values.All(b =>
            b.IsCompleted);

    internal static int BuildCount => Builds.Count;

    internal static Layers? Get(
        LayerKey key,
        Action ready)
    {
        // Only the first Get for a key starts a build and registers the callback; later calls
        // reuse the same task. The method returns null until the build finishes. A failed build
        // also completes successfully, with a null result, so Get keeps returning null for it and
        // does not retry.
        if (!Builds.TryGetValue(
                key,
                out Task<Layers>? build))
        {
            Builds[key] = build =
                Start(
                    key.Seed,
                    key.Size,
                    key.Scale,
                    key.Dpi);

            // The dispatcher is captured on the calling thread so that ready runs back on that
            // thread rather than on the builder thread.
            Dispatcher dispatcher =
                Dispatcher.CurrentDispatcher;

            build.ContinueWith(
                _ =>
                    dispatcher.BeginInvoke(
                        ready),
                TaskScheduler.Default);
        }

        return build.IsCompleted
            && build.Status
                == TaskStatus.RanToCompletion
            ? build.Result
            : null;
    }

    internal static void Trim(
        HashSet<LayerKey> inUse)
    {
        // An empty in-use set leaves the cache untouched instead of dropping every build.
        if (inUse.Count == 0)
        {
            return;
        }

        foreach (LayerKey key in
                 Builds.Keys.ToList())
        {
            // The match ignores the seed: a finished build survives if any in-use key shares its
            // size, DPI and scale. Builds that are still pending are never removed.
            if (!Builds[key].IsCompleted
                || inUse.Any(used =>
                    used.Size == key.Size
                    && used.Dpi == key.Dpi
                    && used.Scale == key.Scale))
            {
                continue;
            }

            Builds.Remove(key);
        }
    }

    internal static void ReleaseAll()
    {
        // Work already queued is not cancelled; it still runs, but its task is no longer reachable
        // through Get.
        Builds.Clear();
        OnDisk.Clear();
    }

    private static Task<Layers> Start(
        int seed,
        Size size,
        double scale,
        double dpi)
    {
        TaskCompletionSource<Layers> done =
            new();

        Queue.Add(
            () =>
            {
                // Any exception from Build completes the task with a null result instead of
                // faulting it. The disk write runs only after the result is published, so it does
                // not hold back the ready continuation.
                Action? save = null;

                try
                {
                    done.SetResult(
                        Build(
                            seed,
                            size,
                            scale,
                            dpi,
                            out save));
                }
                catch
                {
                    done.SetResult(null!);
                }

                save?.Invoke();
                save = null;

                // A collection is forced after each build so the large pixel buffers and the
                // render target can be reclaimed before the next queued item.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            });

        EnsureBuilder();

        return done.Task;
    }

    private static void EnsureBuilder()
    {
        // Created on first use and kept for the life of the process; as a background thread it
        // does not keep the application alive.
        if (_builder == null)
        {
            _builder =
                new Thread(() =>
                    {
                        foreach (Action work
                                 in Queue.GetConsumingEnumerable())
                        {
                            work();
                        }
                    })
                {
                    IsBackground = true
                };
            // STA is required because Build creates WPF rendering objects such as DrawingVisual
            // and RenderTargetBitmap on this thread.
            _builder.SetApartmentState(
                ApartmentState.STA);
            _builder.Start();
        }
    }

    internal static Task Prewarm(
        IReadOnlyList<LayerKey> keys)
    {
        TaskCompletionSource<bool> done =
            new();

        // Keys that already have an in-memory build are dropped when the batch is queued. The
        // others are checked against the disk inside the work item, and only missing ones are
        // rendered. The layers are discarded, not added to Builds; they are only written to disk.
        List<LayerKey> wanted =
            keys.Where(k =>
                    !Builds.ContainsKey(k))
                .ToList();

        EnsureBuilder();

        Queue.Add(() =>
        {
            System.Threading.ThreadPriority previous =
                System.Threading.Thread
                    .CurrentThread.Priority;

            // The priority is lowered for the batch and restored in finally, so builds queued
            // after it run at the earlier priority.
            System.Threading.Thread
                    .CurrentThread.Priority =
                System.Threading.ThreadPriority
                    .BelowNormal;

            try
            {
                foreach (LayerKey key in wanted)
                {
                    if (!IsCached(key))
                    {
                        // A failing key is skipped and the batch continues with the next one.
                        try
                        {
                            Action? save;
                            _ = Build(key.Seed, key.Size, key.Scale, key.Dpi, out save, probeCache: false);
                            save?.Invoke();
                            PrewarmBuilt++;
                        }
                        catch (Exception)
                        {
                        }

                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
            }
            finally
            {
                System.Threading.Thread.CurrentThread.Priority =
                    previous;

                // The returned task always completes with true, whether or not any individual
                // build failed.
                done.SetResult(true);
            }
        });

        return done.Task;
    }

    internal static bool LoadingFromDisk(
        LayerKey key)
    {
        // This returns false once layers are in memory. Otherwise it reports the first disk probe
        // for the key; that answer is memoized, so files written later go unnoticed until
        // ReleaseAll.
        if (Builds.TryGetValue(key, out Task<Layers>? build)
            && build.IsCompleted)
        {
            return false;
        }

        if (!OnDisk.TryGetValue(key, out bool cached))
        {
            OnDisk[key] = cached = IsCached(key);
        }

        return cached;
    }

    internal static bool IsCached(LayerKey key)
    {
        (int w, int h) = PixelSize(key.Size, key.Scale, key.Dpi);
        string name =
            CacheKey(
                key.Seed,
                w,
                h,
                key.Scale,
                key.Dpi);

        return MotifDiskCache.Exists(
                CacheVersion,
                name,
                "ink")
            && MotifDiskCache.Exists(
                CacheVersion,
                name,
                "coverage");
    }

    /// <summary>
    /// The pixel size is the ceiling of size × scale × dpi, where dpi is a factor relative to 96.
    /// For example, 100.2 × 50 at scale 1 and dpi 1.5 gives 151 × 75.
    /// </summary>
    private static (int Width, int Height) PixelSize(
        Size size,
        double scale,
        double dpi) =>
        ((int)Math.Ceiling(
            size.Width * scale * dpi),
         (int)Math.Ceiling(
            size.Height * scale * dpi));

    internal static Tinting TintAsync(
        Layers layers,
        Color accent)
    {
        // A bitmap DPI of 96 × Dpi makes its pixel grid map back to the original size in
        // device-independent units.
        WriteableBitmap bitmap =
            new(
                layers.Width,
                layers.Height,
                96 * layers.Dpi,
                96 * layers.Dpi,
                PixelFormats.Pbgra32,
                null);

        // The bitmap is locked before its back buffer pointer is handed to the worker, so the
        // pointer stays valid while Tint writes. It stays locked until ToDrawing or Discard.
        bitmap.Lock();

        nint buffer = bitmap.BackBuffer;
        int stride = bitmap.BackBufferStride;

        Task work =
            Task.Run(() =>
                Tint(
                    layers,
                    accent,
                    buffer,
                    stride));

        return new Tinting(bitmap, work);
    }

    internal static Drawing ToDrawing(
        Size size,
        Tinting tinting)
    {
        WriteableBitmap bitmap =
            tinting.Bitmap;

        // Marking the whole bitmap dirty publishes the tinted pixels on Unlock. Freezing it makes
        // the bitmap immutable and usable from other threads.
        bitmap.AddDirtyRect(
            new Int32Rect(
                0,
                0,
                bitmap.PixelWidth,
                bitmap.PixelHeight));

        bitmap.Unlock();
        bitmap.Freeze();

        ImageDrawing drawing =
            new(
                bitmap,
                new Rect(
                    0,
                    0,
                    size.Width,
                    size.Height));

        drawing.Freeze();

        return drawing;
    }

    internal static void Discard(
        Tinting tinting) =>
        tinting.Bitmap.Unlock();

    /// <summary>
    /// Invariant formatting keeps file names independent of culture. Scale and DPI are rounded to
    /// four decimals, so seed 7, 200 × 100, scale 1 and dpi 1.25 gives "s7_200x100_x1_d1.25".
    /// </summary>
    private static string CacheKey(
        int seed,
        int w,
        int h,
        double scale,
        double dpi) =>
        FormattableString.Invariant(
            $"s{seed}_{w}x{h}_x{scale:0.####}_d{dpi:0.####}");

    private static Layers Build(
        int seed,
        Size size,
        double scale,
        double dpi,
        out Action? save,
        bool probeCache = true)
    {
        (int w, int h) = PixelSize(size, scale, dpi);
        save = null;

        string key =
            CacheKey(seed, w, h, scale, dpi);

        // Prewarm passes probeCache false because it has just found the key absent on disk.
        if (probeCache)
        {
            byte[]? cachedInk =
                MotifDiskCache.TryRead(
                    CacheVersion,
                    key,
                    "ink",
                    w,
                    h,
                    4);

            // Both layers must read back at the expected width, height and bytes per pixel, or the
            // pattern is rendered afresh.
            if (cachedInk != null
                && MotifDiskCache.TryRead(
                        CacheVersion,
                        key,
                        "coverage",
                        w,
                        h,
                        1)
                    is { } cachedCoverage)
            {
                CacheHits++;
                return Pack(
                    cachedInk,
                    cachedCoverage,
                    w,
                    h,
                    dpi);
            }
        }

        // The target is created at 96 DPI and the zoom is applied in Render instead, so the
        // rendered pixel count matches PixelSize.
        RenderTargetBitmap target =
            new(
                w,
                h,
                96,
                96,
                PixelFormats.Pbgra32);

        // The two passes use the same seed and differ only in accent colour, so only pixels where
        // the accent shows differ between them.
        Render(
            target,
            Colors.Black,
            seed,
            size,
            scale * dpi);

        byte[] ink = new byte[w * h * 4];
        target.CopyPixels(
            ink,
            w * 4,
            0);

        // The target is reset to transparent so the white pass does not draw over the black one.
        target.Clear();

        Render(
            target,
            Colors.White,
            seed,
            size,
            scale * dpi);

        byte[] coverage = new byte[w * h];
        // The white pass is read back one row at a time into this buffer.
        byte[] white = new byte[w * 4];

        for (int y = 0; y < h; y++)
        {
            target.CopyPixels(
                new Int32Rect(
                    0,
                    y,
                    w,
                    1),
                white,
                w * 4,
                0);

            for (int x = 0, i = y * w * 4;
                 x < w * 4;
                 x += 4, i += 4)
            {
                // Black adds nothing to green while white adds coverage × 255, so the green
                // difference gives the coverage. For example, green 40 in the black pass and 140
                // in the white pass gives min 100.
                int min =
                    white[x + 1]
                    - ink[i + 1];

                if (min < 0)
                {
                    min = 0;
                }

                // Premultiplied white over ink composites as
                // min + ink*(1-min) per channel, including
                // alpha; the tint pass mixes the accent back
                // in at the recovered coverage.
                if (min >= 255)
                {
                    // A fully covered pixel has its ink zeroed, so Pack leaves it out of the runs
                    // and Tint paints pure accent there.
                    coverage[i / 4] = 255;
                    ink[i] = ink[i + 1] =
                        ink[i + 2] =
                            ink[i + 3] = 0;
                    continue;
                }

                coverage[i / 4] = (byte)min;

                // inv divides out the (1 − coverage) attenuation. With min 100, inv = 255/155; a
                // black-pass alpha of 180 gives round(80 × 1.645) = 132.
                double inv =
                    255.0 / (255 - min);

                int a =
                    Math.Min(
                        255,
                        (int)Math.Round(
                            (ink[i + 3] - min)
                            * inv));

                if (a < 0)
                {
                    a = 0;
                }

                // Colour channels need no subtraction because black adds nothing to them. Capping
                // each one at a keeps it no greater than alpha, as premultiplied Pbgra32 requires.
                for (int k = 0; k < 3; k++)
                {
                    ink[i + k] =
                        (byte)Math.Min(
                            a,
                            (int)Math.Round(
                                ink[i + k]
                                * inv));
                }

                ink[i + 3] = (byte)a;
            }
        }

        target = null!;
        white = null!;

        CacheMisses++;

        // With no disk root there is nothing to save; otherwise the closure writes both layers
        // when the caller invokes it.
        save =
            MotifDiskCache.Root == null
                ? null
                : () =>
                  {
                      MotifDiskCache.Write(
                          CacheVersion,
                          key,
                          "ink",
                          ink,
                          w,
                          h,
                          4);
                      MotifDiskCache.Write(
                          CacheVersion,
                          key,
                          "coverage",
                          coverage,
                          w,
                          h,
                          1);
                  };

        return Pack(
            ink,
            coverage,
            w,
            h,
            dpi);
    }

    /// <summary>
    /// BlockCopy reinterprets each four-byte pixel as one uint. A first pass counts the runs (n)
    /// and the non-zero pixels (m) to size the arrays exactly, and a second pass fills them. For
    /// example, a row [0, A, B, 0, C] gives runs (1, 2) and (4, 1) with values A, B, C. Runs never
    /// span rows, because each row starts with no open run.
    /// </summary>
    private static Layers Pack(
        byte[] ink,
        byte[] coverage,
        int w,
        int h,
        double dpi)
    {
        uint[] px =
            new uint[w * h];

        Buffer.BlockCopy(
            ink,
            0,
            px,
            0,
            w * h * 4);

        int n = 0;
        int m = 0;

        for (int y = 0; y < h; y++)
        {
            bool inside = false;

            for (int x = 0; x < w; x++)
            {
                bool on = px[y * w + x] != 0;

                if (on)
                {
                    m++;
                }

                if (on && !inside)
                {
                    n++;
                }

                inside = on;
            }
        }

        int[] runs = new int[n * 2];
        uint[] vals = new uint[m];
        int ri = 0;
        int vi = 0;

        for (int y = 0; y < h; y++)
        {
            int start = -1;

            // Looping to x == w closes a run that reaches the row's right edge.
            for (int x = 0; x <= w; x++)
            {
                if (x < w
                    && px[y * w + x] != 0)
                {
                    if (start < 0)
                    {
                        start = y * w + x;
                    }

                    vals[vi++] =
                        px[y * w + x];

                    continue;
                }

                if (start >= 0)
                {
                    runs[ri++] = start;

                    runs[ri++] =
                        (y * w + x) - start;

                    start = -1;
                }
            }
        }

        return new Layers(
            runs,
            vals,
            coverage,
            w,
            h,
            dpi);
    }

    private static void Render(
        RenderTargetBitmap target,
        Color accent,
        int seed,
        Size size,
        double zoom)
    {
        DrawingVisual visual =
            new();

        using (DrawingContext dc =
                   visual.RenderOpen())
        {
            // The zoom is scale × dpi, so a pattern laid out in device-independent units fills the
            // pixel target.
            dc.PushTransform(
                new ScaleTransform(
                    zoom,
                    zoom));

            dc.DrawDrawing(
                TrashPolkaInk.DrawFrozen(
                    accent,
                    size,
                    seed));

            dc.Pop();
        }

        target.Render(visual);
    }

    /// <summary>
    /// The runs are ordered by start index, so one pair of cursors (ri, vi) advances across all
    /// rows. Each row is rebuilt from transparent, filled from its runs, mixed with the accent and
    /// copied out.
    /// </summary>
    private static void Tint(
        Layers layers,
        Color accent,
        nint buffer,
        int stride)
    {
        int w = layers.Width;

        byte[] row =
            new byte[w * 4];

        uint[] ink =
            new uint[w];

        int[] runs =
            layers.Runs;

        uint[] vals =
            layers.InkValues;

        int ri = 0;
        int vi = 0;

        for (int y = 0;
             y < layers.Height;
             y++)
        {
            Array.Clear(
                ink,
                0,
                w);

            int rowStart = y * w;
            int rowEnd = rowStart + w;

            // This consumes every run that starts before the end of the current row.
            while (ri < runs.Length
                   && runs[ri] < rowEnd)
            {
                int x =
                    runs[ri] - rowStart;

                int len =
                    runs[ri + 1];

                Array.Copy(
                    vals,
                    vi,
                    ink,
                    x,
                    len);

                vi += len;
                ri += 2;
            }

            Buffer.BlockCopy(
                ink,
                0,
                row,
                0,
                w * 4);

            for (int x = 0, i = 0, c = rowStart;
                 x < w;
                 x++, i += 4, c++)
            {
                int cov =
                    layers.Coverage[c];

                // Where coverage is zero, the ink is left exactly as it was.
                if (cov == 0)
                {
                    continue;
                }

                // Each channel becomes (accent × cov + ink × (255 − cov)) / 255, and alpha mixes
                // toward 255. For example, cov 128, ink blue 0 and accent blue 200 give 100.
                int inv =
                    255 - cov;

                row[i] =
                    (byte)((accent.B * cov
                            + row[i] * inv)
                           / 255);

                row[i + 1] =
                    (byte)((accent.G * cov
                            + row[i + 1] * inv)
                           / 255);

                row[i + 2] =
                    (byte)((accent.R * cov
                            + row[i + 2] * inv)
                           / 255);

                row[i + 3] =
                    (byte)((255 * cov
                            + row[i + 3] * inv)
                           / 255);
            }

            // Each row is written at y × stride, because the back buffer's stride can exceed w ×
            // 4.
            Marshal.Copy(
                row,
                0,
                buffer + y * stride,
                w * 4);
        }
    }

    /// <summary>
    /// Pairs the locked bitmap with the task that is still writing into its back buffer.
    /// </summary>
    internal sealed class Tinting(
        WriteableBitmap bitmap,
        Task work)
    {
        internal WriteableBitmap Bitmap { get; } =
            bitmap;
        internal Task Work { get; } =
            work;
    }
}
