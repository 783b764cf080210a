using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Signing;
using Sharp = PdfSharp.Pdf;

namespace KillerPDF.Tests;

public class SignatureInspectionTests
{
    private static X509Certificate2 Certificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=KillerPDF Test Signer", key, HashAlgorithmName.SHA256);
        // Marked as a CA so the self-signed certificate can act as its own trust root.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // Valid from a day ago so a small clock difference cannot make it not yet valid.
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
    }

    /// <summary>A one-page PDF with a signature field, signed as PDF writers do: a placeholder
    /// /Contents, the /ByteRange around it filled in, then the CMS value spliced into the gap.</summary>
    private static byte[] Signed(X509Certificate2 certificate, int? certificationLevel = null)
    {
        var document = new Sharp.PdfDocument();
        document.AddPage();
        var signature = new Sharp.PdfDictionary(document);
        signature.Elements["/Type"] = new Sharp.PdfName("/Sig");
        signature.Elements["/SubFilter"] = new Sharp.PdfName("/adbe.pkcs7.detached");
        // The ten-digit fields keep the placeholder 36 characters long, so the real values are
        // written over it without moving any offset.
        signature.Elements["/ByteRange"] = new Sharp.PdfLiteral("[0 0000000000 0000000000 0000000000]");
        // 8192 hex digits leave room for a CMS value of up to 4096 bytes.
        signature.Elements["/Contents"] = new Sharp.PdfLiteral("<" + new string('0', 8192) + ">");
        document.Internals.AddObject(signature);
        var field = new Sharp.PdfDictionary(document);
        field.Elements["/FT"] = new Sharp.PdfName("/Sig");
        field.Elements["/T"] = new Sharp.PdfString("Approval");
        field.Elements["/V"] = signature.Reference;
        document.Internals.AddObject(field);
        var form = new Sharp.PdfDictionary(document);
        form.Elements["/Fields"] = new Sharp.PdfArray(document, field.Reference!);
        document.Internals.Catalog.Elements["/AcroForm"] = form;
        if (certificationLevel is int level)
        {
            // DocMDP /P is the certification level; 1 permits no changes after signing.
            signature.Elements["/Reference"] = new Sharp.PdfLiteral($"[<< /TransformMethod /DocMDP /TransformParams << /P {level} /V /1.2 >> >>]");
            var permissions = new Sharp.PdfDictionary(document);
            permissions.Elements["/DocMDP"] = signature.Reference;
            document.Internals.Catalog.Elements["/Perms"] = permissions;
        }
        var output = new MemoryStream();
        document.Save(output, false);
        byte[] file = output.ToArray();

        string text = Encoding.Latin1.GetString(file);
        // The gap spans the '<', the 8192 digits and the '>', which is 8194 bytes.
        int open = text.IndexOf("<" + new string('0', 8192), StringComparison.Ordinal), close = open + 8194;
        Encoding.Latin1.GetBytes($"[0 {open} {close} {file.Length - close}]".PadRight(36)).CopyTo(file, text.IndexOf("[0 0000000000", StringComparison.Ordinal));
        // The signed content is the whole file minus the hex string, as the byte range states.
        var cms = new SignedCms(new ContentInfo([.. file[..open], .. file[close..]]), detached: true);
        // Only the signer's own certificate goes into the CMS, so the roots passed to inspection
        // decide trust.
        cms.ComputeSignature(new CmsSigner(certificate) { IncludeOption = X509IncludeOption.EndCertOnly });
        // Written just after '<'; the unused zeros after it stay as padding.
        Encoding.Latin1.GetBytes(Convert.ToHexString(cms.Encode())).CopyTo(file, open + 1);
        return file;
    }

    /// <summary>An incremental update after the signature: one new object, an xref section and a trailer with /Prev.</summary>
    private static byte[] Appended(byte[] file)
    {
        string text = Encoding.Latin1.GetString(file);
        // The new object takes the number equal to /Size, the first one free.
        int size = int.Parse(Regex.Match(text, @"/Size (\d+)").Groups[1].Value);
        string update = $"{size} 0 obj\n(later)\nendobj\n";
        // The xref entry points at the old end of file, where the object now starts. Here
        // update.Length is only the object's length, so startxref lands on the xref keyword that
        // follows it.
        update += $"xref\n{size} 1\n{file.Length:D10} 00000 n \ntrailer\n<< /Size {size + 1} /Root {Regex.Match(text, @"/Root (\d+ \d+ R)").Groups[1].Value}"
            + $" /Prev {Regex.Match(text, @"startxref\s+(\d+)").Groups[1].Value} >>\nstartxref\n{file.Length + update.Length}\n%%EOF\n";
        return [.. file, .. Encoding.Latin1.GetBytes(update)];
    }

    /// <summary>The only entry, with the trust the program's certificate catalog gives: its roots, offline revocation.</summary>
    private static PdfSignatureInspectionEntry Inspect(byte[] file, params X509Certificate2[] roots)
        => Assert.Single(PdfSignatureInspection.Inspect(PdfDocument.Open(file), new PdfSignatureTrustOptions
        {
            ExtraCertificates = [.. roots],
            AdditionalTrustRoots = [.. roots],
            RevocationMode = X509RevocationMode.Offline,
            UseTrustedSignatureTimestamp = true,
            DisableCertificateDownloads = true,
        }).Entries);

    [Fact]
    public void SignedFileVerifiesIsTrustedOnlyUnderItsRootAndFailsOnceChanged()
    {
        using var certificate = Certificate();
        byte[] file = Signed(certificate);

        var untrusted = Inspect(file);
        Assert.Equal("Approval", untrusted.Signature.FieldName);
        Assert.True(untrusted.Verification.IsCryptographicallyValid && untrusted.Signature.CoversWholeDocument);
        Assert.Equal(PdfCertificateTrustStatus.Untrusted, untrusted.Verification.CertificateTrustStatus);
        // Valid bytes under an untrusted certificate report as incomplete, not invalid.
        Assert.Equal(["Str_Panel_SigIncomplete"], SignatureStatus.Keys(untrusted));

        var trusted = Inspect(file, certificate);
        Assert.Equal(PdfCertificateTrustStatus.Trusted, trusted.Verification.CertificateTrustStatus);
        Assert.Equal(["Str_Panel_SigValid"], SignatureStatus.Keys(trusted));
        Assert.Null(PdfSignatureReader.ReadCertificationPermission(PdfDocument.Open(file)));

        // Flipping the low bit of a digit gives another digit, so the file still parses but a
        // signed byte differs.
        file[Encoding.Latin1.GetString(file).IndexOf("/MediaBox [0 0 ", StringComparison.Ordinal) + 15] ^= 1;
        var changed = Inspect(file, certificate);
        Assert.False(changed.Verification.IsCryptographicallyValid);
        Assert.Equal(["Str_Panel_SigInvalid"], SignatureStatus.Keys(changed));
    }

    [Fact]
    public void CertificationLevelReadsBackAndAnUpdateAfterNoChangesCertificationBreaksIt()
    {
        using var certificate = Certificate();
        byte[] file = Signed(certificate, certificationLevel: 1);
        Assert.Equal(1, PdfSignatureReader.ReadCertificationPermission(PdfDocument.Open(file)));
        Assert.Equal(PdfSignedRevisionPermissionAssessment.NoLaterChanges, Inspect(file, certificate).Revision!.PermissionAssessment);

        // The update adds bytes after the signed range. The signature still checks but no longer
        // covers the file, and level 1 allows no later change.
        var updated = Inspect(Appended(file), certificate);
        Assert.True(updated.Verification.IsCryptographicallyValid);
        Assert.True(updated.Revision!.HasLaterChanges);
        Assert.False(updated.Signature.CoversWholeDocument);
        Assert.Equal(["Str_Panel_SigCertBroken"], SignatureStatus.Keys(updated));
    }
}
