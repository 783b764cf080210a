/*
 * Reads parts from an Office zip package held in memory and follows its relationship files to find
 * related parts. Open validates the archive, while Bytes and Xml read single parts under a size
 * cap. MainPart, Relationships and RelationshipsByType read the .rels parts and turn each internal
 * Target into a package path through Resolve.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace KillerPDF.Services;

internal static class OfficePackage
{
    private const long MaximumPartBytes = 268435456;
    private const int MaximumEntries = 20000;
    internal static ZipArchive Open(byte[] package)
    {
        ArgumentNullException.ThrowIfNull(package);
        ZipArchive archive;
        try { archive = new ZipArchive(new MemoryStream(package, false), ZipArchiveMode.Read); }
        catch (InvalidDataException exception) { throw new InvalidDataException("The file is not a valid Office package.", exception); }
        // The archive is disposed before throwing, because the caller never receives it.
        if (archive.Entries.Count > MaximumEntries) { archive.Dispose(); throw new InvalidDataException("The Office package contains too many parts."); }
        return archive;
    }
    internal static byte[] Bytes(ZipArchive archive, string path)
    {
        // Tries an exact lookup first, then a case-insensitive scan of all entries.
        var entry = archive.GetEntry(path) ?? archive.Entries.FirstOrDefault(candidate => string.Equals(candidate.FullName, path, StringComparison.OrdinalIgnoreCase));
        if (entry == null) return null;
        // Length is the size the archive declares. The loop below still counts the bytes actually
        // read, so a part that inflates past the cap stops there too.
        if (entry.Length > MaximumPartBytes) throw new InvalidDataException("The package part " + path + " is too large.");
        using var input = entry.Open(); using var result = new MemoryStream();
        var buffer = new byte[81920]; int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (result.Length + count > MaximumPartBytes) throw new InvalidDataException("The package part " + path + " is too large.");
            result.Write(buffer, 0, count);
        }
        return result.ToArray();
    }
    internal static XDocument Xml(ZipArchive archive, string path)
    {
        var bytes = Bytes(archive, path); if (bytes == null) return null;
        // DTDs are refused and no resolver is set, so no external entities are fetched while
        // loading.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(new MemoryStream(bytes, false), settings);
        return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
    }
    /// <summary>
    /// "word/document.xml" gives "word"; a name without a slash gives "".
    /// </summary>
    internal static string Folder(string part) { var slash = part.LastIndexOf('/'); return slash < 0 ? "" : part[..slash]; }
    internal static string MainPart(ZipArchive archive, string fallback)
    {
        var root = Xml(archive, "_rels/.rels")?.Root;
        // Takes the first package relationship whose Type ends in /officeDocument; its Target
        // resolves from the package root.
        var relationship = root?.Elements().FirstOrDefault(element => element.Attribute("Type")?.Value.EndsWith("/officeDocument", StringComparison.Ordinal) == true);
        var target = relationship?.Attribute("Target")?.Value;
        return target == null ? fallback : Resolve("", target);
    }
    /// <summary>
    /// "word/document.xml" maps to "word/_rels/document.xml.rels", and "a.xml" maps to
    /// "_rels/a.xml.rels".
    /// </summary>
    private static string RelationshipsPath(string part) { var folder = Folder(part); var name = part[(part.LastIndexOf('/') + 1)..]; return (folder.Length == 0 ? "" : folder + "/") + "_rels/" + name + ".rels"; }
    internal static Dictionary<string, string> Relationships(ZipArchive archive, string part)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var document = Xml(archive, RelationshipsPath(part)); if (document?.Root == null) return result;
        foreach (var element in document.Root.Elements())
        {
            // External targets are skipped, so every value is a path inside the package.
            if (element.Attribute("TargetMode")?.Value == "External") continue;
            var id = element.Attribute("Id")?.Value; var target = element.Attribute("Target")?.Value;
            // A repeated Id overwrites the earlier entry.
            if (id != null && target != null) result[id] = Resolve(Folder(part), target);
        }
        return result;
    }
    internal static Dictionary<string, string> RelationshipsByType(ZipArchive archive, string part)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var document = Xml(archive, RelationshipsPath(part)); if (document?.Root == null) return result;
        foreach (var element in document.Root.Elements())
        {
            if (element.Attribute("TargetMode")?.Value == "External") continue;
            var type = element.Attribute("Type")?.Value; var target = element.Attribute("Target")?.Value;
            if (type == null || target == null) continue;
            // The key is the last segment of Type, compared case-insensitively; TryAdd keeps the
            // first target when a type repeats.
            var kind = type[(type.LastIndexOf('/') + 1)..]; result.TryAdd(kind, Resolve(Folder(part), target));
        }
        return result;
    }
    internal static string Resolve(string folder, string target)
    {
        target = target.Replace('\\', '/'); var parts = new List<string>();
        // A leading slash makes the target relative to the package root instead of to folder.
        if (!target.StartsWith('/') && folder.Length > 0) parts.AddRange(folder.Split('/'));
        // Empty and "." segments are skipped, and each remaining segment is percent-decoded, so
        // "a%20b" becomes "a b".
        foreach (var segment in target.TrimStart('/').Split('/'))
        {
            if (segment is "" or ".") continue;
            // A ".." at the root is dropped, so a result never climbs above the package root. For
            // example, folder "word" with target "../media/image1.png" yields "media/image1.png".
            if (segment == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else parts.Add(Uri.UnescapeDataString(segment));
        }
        return string.Join('/', parts);
    }
}
