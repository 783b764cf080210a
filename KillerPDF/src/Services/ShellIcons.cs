using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace KillerPDF.Services;

/// <summary>
/// The user's actual Windows icon for a file or folder — the same art Explorer
/// draws, retrieved through the shell (<see cref="SHGetFileInfo"/>).
/// Each distinct type gets its icon once, so every menu shares one frozen
/// image per type instead of decoding a bitmap per row.
/// </summary>
internal static class ShellIcons
{
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_LARGEICON = 0x0;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    /// <summary>
    /// The leading space keeps this key apart from every extension key, which always starts with a
    /// dot.
    /// </summary>
    private const string FolderKey = " dir";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// These buffer sizes set the marshalled size passed as cbFileInfo, so they must match the
        /// native struct's layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private static readonly Dictionary<string, ImageSource> _small = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, ImageSource> _large = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lock guards every cache here: both icon maps, thumbnails with their order list, places,
    /// and the app icon.
    /// </summary>
    private static readonly object CacheGate = new();
    private static ImageSource? _killerPdfDocument;
    private static bool _killerPdfDocumentRead;

    /// <summary>
    /// The system's small file or folder icon, cached per type like Large.
    /// </summary>
    internal static ImageSource? Small(string path, bool isFolder) => Get(path, isFolder, small: true);
    /// <summary>The system's own 32-px file or folder icon.</summary>
    internal static ImageSource? Large(string path, bool isFolder) => Get(path, isFolder, small: false);

    /// <summary>
    /// The app's own PDF document icon, read once from the embedded resources;
    /// also the fallback when no system icon is available.
    /// </summary>
    internal static ImageSource? KillerPdfDocument()
    {
        lock (CacheGate)
        {
            if (_killerPdfDocumentRead) return _killerPdfDocument;
            // Set before the read, so a missing or broken resource is tried once and its null is
            // remembered.
            _killerPdfDocumentRead = true;
            try
            {
                var assembly = typeof(ShellIcons).Assembly;
                var resource = Array.Find(assembly.GetManifestResourceNames(),
                    n => n.Contains("pdf-file", StringComparison.OrdinalIgnoreCase) &&
                         n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase));
                if (resource is null) return null;
                using var stream = assembly.GetManifestResourceStream(resource);
                // Some .ico files hold one frame per size; pick the frame closest
                // to 32 px instead of assuming the first one is the pretty one.
                var decoder = new IconBitmapDecoder(stream!,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                BitmapFrame? best = null;
                foreach (var frame in decoder.Frames)
                {
                    // The frame nearest 32 px wins; at equal width, the one with more bits per
                    // pixel wins.
                    if (best is null ||
                        Math.Abs(frame.PixelWidth - 32) < Math.Abs(best.PixelWidth - 32) ||
                        frame.PixelWidth == best.PixelWidth && frame.Format.BitsPerPixel > best.Format.BitsPerPixel)
                        best = frame;
                }
                // Frozen so every row can share the one instance.
                best?.Freeze();
                _killerPdfDocument = best;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException or
                InvalidOperationException or ArgumentException)
            {
                // This icon is decorative; a broken resource should not block the rows.
                _killerPdfDocument = null;
            }
            return _killerPdfDocument;
        }
    }

    internal static ImageSource? DocumentIcon(string path)
    {
        // Only non-PDF paths ask the shell. PDFs and null or empty paths always get the app's own
        // icon.
        if (!string.IsNullOrEmpty(path) &&
            !string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            return Large(path, false) ?? KillerPdfDocument();
        return KillerPdfDocument();
    }

    /// <summary>Menu-row icons are softly lifted from the surface under them.</summary>
    internal static Image? MenuIcon(ImageSource? source, FrameworkElement themeOwner)
    {
        if (source is null) return null;
        var icon = new Image
        {
            Source = source,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = System.Windows.Media.Stretch.Uniform,
            SnapsToDevicePixels = true,
        };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        // Direction 270 with depth 2 drops the shadow straight below the icon.
        icon.Effect = new DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 4,
            ShadowDepth = 2,
            Direction = 270,
            Opacity = themeOwner.TryFindResource("IconShadowOpacity") is double opacity ? opacity : 0.50,
        };
        return icon;
    }

    /// <summary>
    /// Each entry keeps its node in ThumbnailOrder, which runs from least to most recently used.
    /// </summary>
    private static readonly Dictionary<string, (ImageSource Bitmap, LinkedListNode<string> Order)> _thumbs =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly LinkedList<string> ThumbnailOrder = new();
    private static readonly HashSet<string> ThumbExts = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".ico" };
    private const int ThumbnailLimit = 256;

    /// <summary>Image extensions drawn as actual picture previews.</summary>
    internal static bool CanThumbnail(string path) =>
        !string.IsNullOrEmpty(path) && ThumbExts.Contains(Path.GetExtension(path));

    /// <summary>The file's own picture, decoded at <paramref name="px"/> wide,
    /// as Explorer draws its image thumbnails. Decoded once per
    /// path+size and frozen, like every other row icon; a file rewritten in
    /// place is decoded again on the next pass, so previews never go stale.
    /// No decodable image gives null and the caller falls back.</summary>
    internal static ImageSource? Thumbnail(string path, int px)
    {
        try
        {
            if (!CanThumbnail(path)) return null;
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            // Size and write time are in the key, so a rewritten file misses and its old entry
            // ages out. For example, "C:\a.png|64|<ticks>|5120".
            var key = $"{path}|{px}|{info.LastWriteTimeUtc.Ticks}|{info.Length}";
            lock (CacheGate)
            {
                if (_thumbs.TryGetValue(key, out var cached))
                {
                    // Moving the node to the end marks it most recently used.
                    ThumbnailOrder.Remove(cached.Order);
                    ThumbnailOrder.AddLast(cached.Order);
                    return cached.Bitmap;
                }
            }
            // Decoding runs outside the lock, so a slow file does not hold up other callers. Two
            // callers may decode the same key at once.
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            image.DecodePixelWidth = px;
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Without IgnoreImageCache, WPF's own URI cache could hand back the old picture of a
            // rewritten file.
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            image.Freeze();

            lock (CacheGate)
            {
                // If another caller stored this key first, its image is returned. That keeps one
                // shared instance and one order node per key.
                if (_thumbs.ContainsKey(key)) return _thumbs[key].Bitmap;
                _thumbs[key] = (image, ThumbnailOrder.AddLast(key));
                // Evicts from the front until at most 256 previews remain.
                while (_thumbs.Count > ThumbnailLimit)
                {
                    var oldest = ThumbnailOrder.First;
                    if (oldest is null) break;
                    _thumbs.Remove(oldest.Value);
                    ThumbnailOrder.RemoveFirst();
                }
            }
            return image;
        }
        catch { return null; }             // unreadable file → caller falls back
    }

    /// <summary>The user's own shortcut art (Desktop, Downloads, the drives):
    /// a shortcut is a real file, so the same per-PATH icon read Explorer uses
    /// gives the real glyph — cached per path, not per type.</summary>
    internal static ImageSource? Place(string path)
    {
        lock (CacheGate)
        {
            if (_places.TryGetValue(path, out var cached)) return cached;
        }
        ImageSource? result = null;
        var info = new SHFILEINFO();
        // Without SHGFI_USEFILEATTRIBUTES the shell inspects the real item at this path, so each
        // path has its own entry.
        if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info),
                SHGFI_ICON | SHGFI_SMALLICON) != IntPtr.Zero && info.hIcon != IntPtr.Zero)
        {
            try
            {
                result = Imaging.CreateBitmapSourceFromHIcon(
                    info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                result.Freeze();
            }
            catch
            {
                result = null;
            }
            finally
            {
                // In finally, so the icon handle is released whether or not the bitmap was
                // created.
                DestroyIcon(info.hIcon);
            }
        }

        lock (CacheGate)
        {
            // Null is stored too, so a path with no icon is not asked about again.
            _places[path] = result;
        }
        return result;
    }

    private static readonly Dictionary<string, ImageSource?> _places = new(StringComparer.OrdinalIgnoreCase);

    private static ImageSource? Get(string path, bool isFolder, bool small)
    {
        // Folders share one key. Files are keyed by lowercased extension, and a name without one
        // is keyed " noext".
        var key = isFolder ? FolderKey : ExtOf(path);
        var cache = small ? _small : _large;
        lock (CacheGate)
        {
            if (cache.TryGetValue(key, out var cached)) return cached;
        }
        // Only the extension is asked about, never the live path, so the shell
        // answers from the file type alone without touching the file itself.
        var image = Load(isFolder ? "dir" : "x" + key, isFolder, small);
        image?.Freeze();
        lock (CacheGate)
        {
            cache[key] = image;            // negative results are cached too
        }
        return image;
    }

    private static string ExtOf(string path)
    {
        var ext = Path.GetExtension(path);
        return string.IsNullOrEmpty(ext) ? " noext" : ext.ToLowerInvariant();
    }

    private static BitmapSource? Load(string fakeName, bool isFolder, bool small)
    {
        var info = new SHFILEINFO();
        // SHGFI_USEFILEATTRIBUTES makes the shell use attrs and the name's type instead of looking
        // for the file.
        uint flags = SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | (small ? SHGFI_SMALLICON : SHGFI_LARGEICON);
        var attrs = isFolder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
        if (SHGetFileInfo(fakeName, attrs, ref info, (uint)Marshal.SizeOf(info), flags) == IntPtr.Zero ||
            info.hIcon == IntPtr.Zero)
            return null;
        try
        {
            return Imaging.CreateBitmapSourceFromHIcon(
                info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        catch
        {
            return null;
        }
        finally
        {
            DestroyIcon(info.hIcon);
        }
    }
}
