using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KillerPDF.Controls;

/// <summary>
/// A disk cache of baked motif layers, so pixels already rendered by an earlier launch are
/// not rasterized again.
///
/// Every version has its own folder under
/// <c>LocalApplicationData\&lt;app name&gt;\Motif\&lt;version&gt;\</c>, and a miss or any
/// failure simply falls back to baking in process.
/// </summary>
/// <remarks>
/// <para>
/// <b>The root is the application's own folder.</b> When <see cref="DialogChrome.AppName"/>
/// is empty there is no root and the cache is off.
/// </para>
/// <para>
/// <b>Integrity:</b> a layer must decode to exactly <c>width×height</c> pixels in the expected
/// format, so <see cref="TryRead"/> checks the decoded shape and answers a miss on any other,
/// bad or missing file.
/// </para>
/// </remarks>
internal static class MotifDiskCache
{
    /// <summary>
    /// _rootSet tells apart "never set" from "set to null": after Root = null the cache stays off
    /// no matter what the application name is.
    /// </summary>
    private static string? _root;
    private static bool _rootSet;
    /// <summary>
    /// The version whose siblings have already been pruned in this process, so pruning happens at
    /// most once per version.
    /// </summary>
    private static string? _prunedFor;

    // The application's data folder — %LocalAppData%\<app name>\Motif — or null when there
    // is no application name, in which case nothing is read or written.
    internal static string? Root
    {
        get
        {
            if (_rootSet)
            {
                return _root;
            }

            // Without the test seam, the root is worked out again on every read, so a later change
            // to the application name takes effect.
            var app = DialogChrome.AppName;
            return string.IsNullOrWhiteSpace(app)
                ? null
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    app,
                    "Motif");
        }

        // Test seam: point the cache at an isolated folder.
        set { _root = value; _rootSet = true; }
    }

    private static string? Folder(string version)
    {
        var root = Root;
        return root is null ? null : Path.Combine(root, version);
    }

    /// <summary>True when this install has already written a layer. Never costs a decode.</summary>
    internal static bool Exists(string version, string key, string layer)
    {
        var folder = Folder(version);
        // This name pattern must stay in step with IsCacheFile, or pruning would leave these files
        // behind.
        return folder is not null && File.Exists(Path.Combine(folder, $"{key}.{layer}.png"));
    }

    /// <summary>The stored layer for this install, or null to bake — nothing stored yet,
    /// wrong decoded shape, or any failure to read or decode it.</summary>
    internal static byte[]? TryRead(string version, string key, string layer, int width, int height, int bytesPerPixel)
    {
        try
        {
            var folder = Folder(version);
            if (folder is null)
            {
                return null;
            }

            var path = Path.Combine(folder, $"{key}.{layer}.png");
            if (!File.Exists(path))
            {
                return null;
            }

            // OnLoad decodes before the stream closes; sharing delete lets a prune remove the
            // file while it is open.
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            var frame = new PngBitmapDecoder(
                stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad).Frames[0];

            // Any bytesPerPixel other than 4 means Gray8. A stored file in any other format is
            // treated as a miss.
            var format = bytesPerPixel == 4 ? PixelFormats.Bgra32 : PixelFormats.Gray8;
            if (frame.PixelWidth != width || frame.PixelHeight != height || frame.Format != format)
            {
                return null;
            }

            // Rows are packed with no padding. For example, 200×100 at 4 bytes gives a stride of
            // 800 and a buffer of 80,000 bytes.
            var pixels = new byte[width * height * bytesPerPixel];
            frame.CopyPixels(pixels, width * bytesPerPixel, 0);
            return pixels;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Best-effort: publishes the layer after clearing any <i>other</i> version's
    /// folder. Write-to-temp-then-rename, so a racing sibling can never read a torn layer —
    /// both write the identical bytes, and whoever renames first wins.</summary>
    internal static void Write(string version, string key, string layer, byte[] pixels, int width, int height, int bytesPerPixel)
    {
        string? temp = null;
        try
        {
            var folder = Folder(version);
            if (folder is null)
            {
                return;
            }

            // The folder is created before pruning. Pruning skips the current version's folder by
            // name, so the new folder survives.
            Directory.CreateDirectory(folder);
            PruneOtherVersions(version);

            var finalPath = Path.Combine(folder, $"{key}.{layer}.png");
            // The N format gives exactly 32 hex digits. That matches IsCacheFile, so a leftover
            // temp file can be pruned later.
            temp = Path.Combine(folder, $"{key}.{layer}.{Guid.NewGuid():N}.tmp");

            var format = bytesPerPixel == 4 ? PixelFormats.Bgra32 : PixelFormats.Gray8;
            var source = BitmapSource.Create(width, height, 96, 96, format, null, pixels, width * bytesPerPixel);
            var encoder = new PngBitmapEncoder { Interlace = PngInterlaceOption.Off };
            encoder.Frames.Add(BitmapFrame.Create(source));

            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
                // Flushed to disk before the rename, so the published name never points at bytes
                // that are only partly written.
                stream.Flush(flushToDisk: true);
            }

            try
            {
                // Move does not overwrite. If the target appears first, the move throws, and the
                // filter below swallows only that case.
                File.Move(temp, finalPath);
                // Cleared so the finally block does not delete a file that has now been published.
                temp = null;
            }
            catch (IOException) when (File.Exists(finalPath))
            {
                // A sibling published the identical bytes between our check and the move.
            }
        }
        catch (Exception)
        {
            // Best-effort: the next launch simply bakes again.
        }
        finally
        {
            // The temp file is left only when the write or the move failed, or a sibling won the
            // race.
            if (temp is not null)
            {
                try { File.Delete(temp); } catch (Exception) { }
            }
        }
    }

    private static void PruneOtherVersions(string version)
    {
        // _prunedFor is set before the walk, so a prune that fails partway is not retried for this
        // version.
        if (version == _prunedFor || Root is not { } root)
        {
            return;
        }
        _prunedFor = version;

        // Only ever walk a folder named Motif.
        if (!string.Equals(Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), "Motif",
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        foreach (var other in Directory.EnumerateDirectories(root))
        {
            if (string.Equals(Path.GetFileName(other), version, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                // Cache files only: anything else in the folder stays.
                foreach (var file in Directory.EnumerateFiles(other))
                {
                    if (IsCacheFile(Path.GetFileName(file)))
                    {
                        File.Delete(file);
                    }
                }

                // The folder is removed only once it is empty, so any file that is not a cache
                // file keeps its folder.
                if (!Directory.EnumerateFileSystemEntries(other).Any())
                {
                    Directory.Delete(other);
                }
            }
            catch (Exception)
            {
                // Another process holds a file; its folder waits for the next writer.
            }
        }
    }

    // "<motif>.<layer>.png" or "<motif>.<layer>.<32 hex>.tmp"; never an arbitrary neighbour.
    private static bool IsCacheFile(string name)
    {
        if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            // The stem needs a dot after its first character: "a.b.png" matches, while "b.png" and
            // ".b.png" do not.
            return name[..^4].IndexOf('.') > 0;
        }

        if (!name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Matches "key.layer.<32 hex>.tmp" only. A shorter suffix, a non-hex suffix, or a missing
        // key part is rejected.
        var stem = name[..^4];
        var dot = stem.LastIndexOf('.');
        return dot > 0
            && stem.Length - dot - 1 == 32
            && stem[(dot + 1)..].All(Uri.IsHexDigit)
            && stem[..dot].IndexOf('.') > 0;
    }
}
