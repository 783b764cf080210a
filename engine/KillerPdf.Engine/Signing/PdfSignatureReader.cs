using KillerPdf.Engine.Documents;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpInteger = PdfSharp.Pdf.PdfInteger;

namespace KillerPdf.Engine.Signing;

/// <summary>Reads a document's certification (DocMDP) settings.</summary>
public static class PdfSignatureReader
{
    /// <summary>
    /// The DocMDP permission level of a certified document: 1 no changes, 2 form filling and signing,
    /// 3 those and comments. Null when no certification signature is named in /Perms.
    /// </summary>
    public static int? ReadCertificationPermission(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Permission(CertificationSignature(document.Sharp.Internals.Catalog));
    }

    /// <summary>The signature dictionary the catalog's /Perms /DocMDP names.</summary>
    internal static SharpDictionary? CertificationSignature(SharpDictionary catalog)
        => catalog.Elements.GetDictionary("/Perms")?.Elements.GetDictionary("/DocMDP");

    internal static int? Permission(SharpDictionary? signature)
    {
        if (signature is null) return null;
        var references = signature.Elements.GetArray("/Reference");
        for (int i = 0; i < (references?.Elements.Count ?? 0); i++)
        {
            if (references!.Elements.GetDictionary(i) is { } reference && reference.Elements.GetName("/TransformMethod") == "/DocMDP")
                return reference.Elements.GetDictionary("/TransformParams")?.Elements["/P"] is SharpInteger level ? level.Value : 2;
        }
        // /P defaults to 2 when the signature leaves its transform parameters out.
        return 2;
    }
}
