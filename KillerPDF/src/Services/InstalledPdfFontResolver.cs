using KillerPdf.Engine.Rendering;

namespace KillerPDF.Services;

/// <summary>
/// Gives the page renderer the installed face for a font a PDF names without embedding it. PDF
/// font names drop the spaces of the family and often carry a PostScript suffix (ArialMT,
/// TimesNewRomanPSMT), so a name that is no installed family as it stands is matched against the
/// installed families with their spaces taken out.
/// </summary>
internal sealed class InstalledPdfFontResolver : IPdfFontResolver
{
    internal static InstalledPdfFontResolver Instance { get; } = new();

    private InstalledPdfFontResolver()
    {
    }

    public byte[]? Resolve(string family, bool bold, bool italic)
    {
        if (InstalledFontCatalog.FaceBytes(family, bold, italic) is { } bytes)
            return bytes;
        string bare = family.EndsWith("PSMT", StringComparison.Ordinal) ? family[..^4]
            : family.EndsWith("MT", StringComparison.Ordinal) || family.EndsWith("PS", StringComparison.Ordinal) ? family[..^2]
            : family;
        string? installed = InstalledFontCatalog.Families.FirstOrDefault(name => string.Equals(name.Replace(" ", ""), bare, StringComparison.OrdinalIgnoreCase));
        return installed is null ? null : InstalledFontCatalog.FaceBytes(installed, bold, italic);
    }
}
