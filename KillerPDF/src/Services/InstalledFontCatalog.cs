using System.Buffers.Binary;
using System.Text;
using KillerPdf.Engine.Fonts;

namespace KillerPDF.Services;

/// <summary>
/// The TrueType faces installed on this machine, by family name: the Windows Fonts folders (the
/// machine's and the user's own), /usr/share/fonts and ~/.fonts. Only files the PDF writer can
/// embed are listed, single faces with TrueType outlines. The folders are read once, on first
/// use, and of each file only its table directory, names and style bits.
/// </summary>
internal static class InstalledFontCatalog
{
    private sealed record Face(string Path, bool Bold, bool Italic);

    private static readonly Lazy<Dictionary<string, List<Face>>> Catalog = new(Scan);

    /// <summary>Every installed family name, in alphabetical order.</summary>
    internal static IEnumerable<string> Families => Catalog.Value.Keys.Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The file of the family's face in the asked style, or its nearest face (the slant matters
    /// more than the weight); null when the family is not installed or its file cannot be read.
    /// </summary>
    internal static byte[]? FaceBytes(string family, bool bold, bool italic)
    {
        if (string.IsNullOrWhiteSpace(family) || !Catalog.Value.TryGetValue(family.Trim(), out var faces))
            return null;
        Face face = faces.MinBy(face => (face.Italic != italic ? 2 : 0) + (face.Bold != bold ? 1 : 0))!;
        try { return File.ReadAllBytes(face.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The family's face as <see cref="FaceBytes"/> finds it, loaded, when the PDF writer may
    /// embed it; null otherwise.</summary>
    internal static TrueTypeFont? EmbeddableFace(string family, bool bold, bool italic) =>
        FaceBytes(family, bold, italic) is { } bytes && TrueTypeFont.Load(bytes) is { EmbeddingAllowed: true } face ? face : null;

    private static Dictionary<string, List<Face>> Scan()
    {
        var catalog = new Dictionary<string, List<Face>>(StringComparer.OrdinalIgnoreCase);
        string[] folders =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
            "/usr/share/fonts",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
        ];
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (string folder in folders.Where(folder => folder.Length > 0 && Directory.Exists(folder)).Distinct())
            foreach (string file in Directory.EnumerateFiles(folder, "*", options))
            {
                if (!file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (Describe(file) is not { } face)
                    continue;
                foreach (string family in face.Families)
                {
                    if (!catalog.TryGetValue(family, out var faces))
                        catalog[family] = faces = [];
                    faces.Add(new Face(file, face.Bold, face.Italic));
                }
            }
        return catalog;
    }

    /// <summary>
    /// A file's family names (name id 1, in every language it gives) and style, or null for a file
    /// that is a collection, has CFF outlines, or cannot be read.
    /// </summary>
    private static (string[] Families, bool Bold, bool Italic)? Describe(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            byte[] header = Read(stream, 0, 12);
            if (BinaryPrimitives.ReadUInt32BigEndian(header) is not (0x00010000 or 0x74727565))
                return null;
            byte[] directory = Read(stream, 12, U16(header, 4) * 16);
            byte[]? Table(string tag)
            {
                for (int entry = 0; entry + 16 <= directory.Length; entry += 16)
                    if (Encoding.ASCII.GetString(directory, entry, 4) == tag)
                        return Read(stream, BinaryPrimitives.ReadUInt32BigEndian(directory.AsSpan(entry + 8)),
                            (int)BinaryPrimitives.ReadUInt32BigEndian(directory.AsSpan(entry + 12)));
                return null;
            }
            byte[]? names = Table("name"), os2 = Table("OS/2"), head = Table("head");
            if (names is null)
                return null;
            // OS/2 fsSelection: bit 0 italic, bit 5 bold. Without it, head macStyle: bit 0 bold,
            // bit 1 italic.
            int selection = os2 is { Length: >= 64 } ? U16(os2, 62) : -1;
            int macStyle = head is { Length: >= 46 } ? U16(head, 44) : 0;
            bool bold = selection >= 0 ? (selection & 0x20) != 0 : (macStyle & 1) != 0;
            bool italic = selection >= 0 ? (selection & 1) != 0 : (macStyle & 2) != 0;
            string[] families = [.. FamilyNames(names).Distinct(StringComparer.OrdinalIgnoreCase)];
            return families.Length == 0 ? null : (families, bold, italic);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// The family names of the Windows (UTF-16) and Macintosh Roman records: a document may name a
    /// font in the English or the local spelling.
    /// </summary>
    private static IEnumerable<string> FamilyNames(byte[] table)
    {
        int count = U16(table, 2), strings = U16(table, 4);
        for (int record = 6; record + 12 <= table.Length && count-- > 0; record += 12)
        {
            int platform = U16(table, record), encoding = U16(table, record + 2);
            if (U16(table, record + 6) != 1 || !(platform == 3 || platform == 1 && encoding == 0))
                continue;
            int length = U16(table, record + 8), offset = strings + U16(table, record + 10);
            if (offset + length > table.Length)
                continue;
            string name = (platform == 3 ? Encoding.BigEndianUnicode : Encoding.Latin1).GetString(table, offset, length).Trim();
            if (name.Length > 0)
                yield return name;
        }
    }

    private static byte[] Read(FileStream stream, long offset, int length)
    {
        if (length < 0 || offset + length > stream.Length)
            throw new IOException("The font's table lies outside the file.");
        var bytes = new byte[length];
        stream.Position = offset;
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static int U16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));
}
