using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using KillerPdf.Engine.Documents;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpString = PdfSharp.Pdf.PdfString;

namespace KillerPdf.Engine.Signing;

/// <summary>
/// Checks a document's signature fields offline: each signature's value over its /ByteRange, its
/// signer's chain against the trust the options give, its timestamps, the PAdES level it reaches
/// and whether the file changed after it.
/// </summary>
public static class PdfSignatureInspection
{
    private const string SigningTimeOid = "1.2.840.113549.1.9.5";
    private const string SignatureTimestampOid = "1.2.840.113549.1.9.16.2.14";
    private const string SignaturePolicyOid = "1.2.840.113549.1.9.16.2.15";
    private const string SigningCertificateV2Oid = "1.2.840.113549.1.9.16.2.47";

    /// <summary>
    /// Revocation problems are set apart so they are reported as revocation, not as a broken chain.
    /// </summary>
    private const X509ChainStatusFlags RevocationFlags = X509ChainStatusFlags.Revoked
        | X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;
    /// <summary>
    /// A chain that is complete but for its anchor makes the signer untrusted rather than invalid.
    /// </summary>
    private const X509ChainStatusFlags UnanchoredFlags = X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain;

    public static PdfSignatureInspectionReport Inspect(PdfDocument document, PdfSignatureTrustOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        var catalog = document.Sharp.Internals.Catalog;
        var certification = PdfSignatureReader.CertificationSignature(catalog);
        // Read once, so every field is judged at the same moment; local time, as X509Chain takes
        // it.
        var now = DateTime.Now;
        var checkedFields = SignatureFields(catalog.Elements.GetDictionary("/AcroForm"))
            .Select(field => Check(document.Source, field.Name, field.Value, certification, options, now))
            .ToList();
        // A second pass, because the upgrade needs every other signature's end. Example: a B
        // signature ending at byte 40000 and a valid document timestamp ending at 52000 make it T.
        // A /DSS then makes it LT, as it does for a signature that was already T on its own.
        return new([.. checkedFields.Select(item =>
        {
            var profile = item.Entry.PadesProfile;
            // A document timestamp added after a B-level signature also makes it T; a /DSS on top, LT.
            if (profile == PdfPadesProfile.BaselineB && checkedFields.Any(other =>
                    other.Entry.Signature.IsDocumentTimestamp && other.Entry.Verification.IsCryptographicallyValid && other.End > item.End))
                profile = PdfPadesProfile.BaselineT;
            if (profile == PdfPadesProfile.BaselineT && catalog.Elements.ContainsKey("/DSS"))
                profile = PdfPadesProfile.BaselineLT;
            return item.Entry with { PadesProfile = profile };
        })]);
    }

    /// <summary>The terminal fields of type /Sig, with their full names and signature dictionaries (/V).</summary>
    private static List<(string Name, SharpDictionary? Value)> SignatureFields(SharpDictionary? form)
    {
        var found = new List<(string, SharpDictionary?)>();
        // Compared by reference, so a field reached twice, as through cyclic /Kids, is walked
        // once.
        var seen = new HashSet<SharpDictionary>(ReferenceEqualityComparer.Instance);
        Walk(form?.Elements.GetArray("/Fields"), string.Empty, null);
        return found;

        void Walk(SharpArray? fields, string parent, string? inheritedType)
        {
            for (int i = 0; i < (fields?.Elements.Count ?? 0); i++)
            {
                if (fields!.Elements.GetDictionary(i) is not { } field || !seen.Add(field)) continue;
                // Parent "form" and /T "sig1" give "form.sig1". A field without /T keeps its
                // parent's name.
                string name = Text(field, "/T") is { } partial ? (parent.Length == 0 ? partial : parent + "." + partial) : parent;
                // /FT is inherited from the nearest ancestor that sets it.
                string? type = field.Elements.GetName("/FT") is { Length: > 0 } own ? own : inheritedType;
                var kids = field.Elements.GetArray("/Kids");
                // Kids without a /T are the field's widgets, not fields of their own.
                if (kids is not null && Enumerable.Range(0, kids.Elements.Count).Any(k => kids.Elements.GetDictionary(k)?.Elements.ContainsKey("/T") == true))
                    Walk(kids, name, type);
                else if (type == "/Sig")
                    found.Add((name, field.Elements.GetDictionary("/V")));
            }
        }
    }

    private static (PdfSignatureInspectionEntry Entry, long End) Check(
        byte[] source, string name, SharpDictionary? value, SharpDictionary? certification, PdfSignatureTrustOptions options, DateTime now)
    {
        var signature = new PdfSignatureInfo { FieldName = name };
        var verification = new PdfSignatureVerification
        {
            RequestedRevocationMode = options.RevocationMode,
            RequestedVerificationTime = now,
            CertificateDownloadsDisabled = options.DisableCertificateDownloads,
        };
        // Unsigned fields end at 0, so they never count as a later signature.
        if (value?.Elements.GetArray("/ByteRange") is not { } rangeArray)
            return (new(signature, verification, PdfPadesProfile.None, null), 0);

        string subFilter = value.Elements.GetName("/SubFilter");
        signature = signature with
        {
            IsSigned = true,
            IsDocumentTimestamp = subFilter == "/ETSI.RFC3161" || value.Elements.GetName("/Type") == "/DocTimeStamp",
            SignerName = Text(value, "/Name"),
            Reason = Text(value, "/Reason"),
            Location = Text(value, "/Location"),
            ContactInformation = Text(value, "/ContactInfo"),
            SigningTime = PdfDate(Text(value, "/M")),
        };
        long[] range = [.. Enumerable.Range(0, rangeArray.Elements.Count).Select(i => (long)rangeArray.Elements.GetInteger(i))];
        // Example: [0 1000 9194 806] in a 10000-byte file signs bytes 0–999 and 9194–9999, and the
        // gap holds /Contents. Passing this check keeps every int cast below within the file.
        if (range is not [>= 0 and var start, >= 0 and var first, var second, >= 0 and var last] || start + first > second || second + last > source.Length)
            return (new(signature, verification with { Error = "The signature's byte range does not fit the file.", ValidationStatus = PdfSignatureValidationStatus.Invalid },
                PdfPadesProfile.None, null), 0);

        long end = second + last;
        // Only white space may follow the signed bytes; anything more is a later revision.
        bool later = source.AsSpan((int)end).IndexOfAnyExcept(" \t\r\n\f\0"u8) >= 0;
        // Whole coverage also needs the range to start at byte 0.
        signature = signature with { CoversWholeDocument = start == 0 && !later };
        int? permission = PdfSignatureReader.Permission(certification);
        // Only the certification signature is assessed. P 1 allows no changes, so any later bytes
        // break it; with 2 or 3, later changes are not examined.
        var assessment = !ReferenceEquals(value, certification) ? PdfSignedRevisionPermissionAssessment.NotCertification
            : permission is not (1 or 2 or 3) || (later && permission == 1) ? PdfSignedRevisionPermissionAssessment.InvalidCertificationPermissions
            : later ? PdfSignedRevisionPermissionAssessment.LaterChangesNotAssessed
            : PdfSignedRevisionPermissionAssessment.NoLaterChanges;
        var revision = new PdfSignedRevision(later, assessment);

        // The signed data is the two ranges joined, without the gap.
        byte[] data = [.. source.AsSpan((int)start, (int)first), .. source.AsSpan((int)second, (int)last)];
        var contents = Contents(source.AsSpan((int)(start + first), (int)(second - start - first)));
        bool baseline = false;
        if (contents is null)
            verification = verification with { Error = "The bytes the range leaves out are not the signature's hex string alone.", ValidationStatus = PdfSignatureValidationStatus.Invalid };
        else if (subFilter == "/ETSI.RFC3161")
            (verification, signature) = DocumentTimestamp(verification, signature, contents, data, options);
        else if (subFilter == "/adbe.x509.rsa_sha1")
            verification = RsaSha1(verification, value, contents, data, options, signature.SigningTime);
        else if (subFilter is "/adbe.pkcs7.detached" or "/ETSI.CAdES.detached")
            (verification, signature, baseline) = Cms(verification, signature, contents, data, options);
        else
            verification = verification with { Error = $"Signatures of the form {subFilter} cannot be checked." };

        // B needs the CAdES form plus the signing-certificate-v2 attribute. T also needs a
        // signature timestamp that verified, trusted or not.
        var profile = subFilter == "/ETSI.CAdES.detached" && baseline
            ? verification.SignatureTimestampStatus is PdfSignatureTimestampStatus.Valid or PdfSignatureTimestampStatus.Untrusted
                ? PdfPadesProfile.BaselineT : PdfPadesProfile.BaselineB
            : PdfPadesProfile.None;
        return (new(signature, verification, profile, revision), end);
    }

    /// <summary>A CMS signature, detached over the signed bytes (adbe.pkcs7.detached, ETSI.CAdES.detached).
    /// Baseline tells whether it carries the signing-certificate-v2 attribute PAdES B asks for.</summary>
    private static (PdfSignatureVerification, PdfSignatureInfo, bool Baseline) Cms(
        PdfSignatureVerification verification, PdfSignatureInfo signature, byte[] contents, byte[] data, PdfSignatureTrustOptions options)
    {
        var cms = new SignedCms(new ContentInfo(data), detached: true);
        try { cms.Decode(contents); }
        catch (CryptographicException error) { return (Invalid(verification, "The signature value cannot be read: " + error.Message), signature, false); }
        if (cms.SignerInfos.Count == 0) return (Invalid(verification, "The signature value names no signer."), signature, false);

        // Only the first signer is checked.
        var signer = cms.SignerInfos[0];
        var extra = new X509Certificate2Collection(cms.Certificates);
        extra.AddRange(options.ExtraCertificates.ToArray());
        var signed = signer.SignedAttributes.Cast<CryptographicAttributeObject>().ToList();
        signature = signature with
        {
            SigningTime = signature.SigningTime ?? signed.Where(a => a.Oid.Value == SigningTimeOid)
                .Select(a => (DateTimeOffset?)new Pkcs9SigningTime(a.Values[0].RawData).SigningTime).FirstOrDefault(),
        };
        verification = verification with
        {
            DigestAlgorithmOid = signer.DigestAlgorithm.Value,
            SignatureAlgorithmOid = signer.SignatureAlgorithm.Value,
            SignaturePolicyOids = [.. signed.Where(a => a.Oid.Value == SignaturePolicyOid).SelectMany(a => a.Values.Cast<AsnEncodedData>()).Select(PolicyOid).OfType<string>()],
        };
        bool baseline = signed.Any(a => a.Oid.Value == SigningCertificateV2Oid);
        var certificate = signer.Certificate ?? extra.Cast<X509Certificate2>().FirstOrDefault(candidate => Identifies(signer.SignerIdentifier, candidate));
        if (certificate is null)
            return (verification with { Error = "The signer's certificate is neither in the signature nor among the given certificates." }, signature, baseline);
        try
        {
            // Checks the signature value only; the chain is judged in Evaluate.
            signer.CheckSignature([certificate], verifySignatureOnly: true);
            verification = verification with { IsCryptographicallyValid = true };
        }
        catch (CryptographicException error)
        {
            // A failed check still goes on to Evaluate, which marks the signature invalid.
            verification = verification with { Error = "The signed bytes do not match the signature: " + error.Message };
        }

        // Stamped before Evaluate, which reads the trusted timestamp time this step sets. Only the
        // first such attribute is read.
        var stamp = signer.UnsignedAttributes.Cast<CryptographicAttributeObject>().FirstOrDefault(a => a.Oid.Value == SignatureTimestampOid);
        if (stamp is not null)
            (verification, _) = Timestamp(verification, stamp.Values[0].RawData, token => token.VerifySignatureForSignerInfo(signer, out var authority, extra) ? authority : null, extra, options);
        return (Evaluate(verification, certificate, extra, options, signature.SigningTime), signature, baseline);
    }

    /// <summary>An RFC 3161 token whose message imprint is the signed bytes' hash (ETSI.RFC3161).</summary>
    private static (PdfSignatureVerification, PdfSignatureInfo) DocumentTimestamp(
        PdfSignatureVerification verification, PdfSignatureInfo signature, byte[] contents, byte[] data, PdfSignatureTrustOptions options)
    {
        var extra = new X509Certificate2Collection(options.ExtraCertificates.ToArray());
        (verification, var authority) = Timestamp(verification, contents, token => token.VerifySignatureForData(data, out var signer, extra) ? signer : null, extra, options);
        // A failed document timestamp fails the whole signature. Timestamp always sets
        // TimestampError on this path.
        if (authority is null) return (Invalid(verification, verification.TimestampError!), signature);
        // Cannot fail here: a non-null authority means Timestamp decoded the same bytes.
        Rfc3161TimestampToken.TryDecode(contents, out var token, out _);
        extra.AddRange(token!.AsSignedCms().Certificates);
        verification = verification with { IsCryptographicallyValid = true };
        // With no claimed time, the certificate is checked at the trusted timestamp, else at the
        // verification time.
        return (Evaluate(verification, authority, extra, options, null), signature with { SigningTime = token.TokenInfo.Timestamp });
    }

    /// <summary>A PKCS #1 RSA signature of the signed bytes' SHA-1 hash, with the certificates in /Cert (adbe.x509.rsa_sha1).</summary>
    private static PdfSignatureVerification RsaSha1(
        PdfSignatureVerification verification, SharpDictionary value, byte[] contents, byte[] data, PdfSignatureTrustOptions options, DateTimeOffset? signingTime)
    {
        var certificates = value.Elements["/Cert"] is SharpArray array
            ? Enumerable.Range(0, array.Elements.Count).Select(i => array.Elements[i]).OfType<SharpString>().ToList()
            : value.Elements["/Cert"] is SharpString single ? [single] : [];
        try
        {
            // Each /Cert string holds certificate bytes, and Latin1 maps every char back to one
            // byte. The first certificate is the signer's.
            var extra = new X509Certificate2Collection(certificates.Select(text => X509CertificateLoader.LoadCertificate(Encoding.Latin1.GetBytes(text.Value))).ToArray());
            if (extra.Count == 0) return verification with { Error = "The signature carries no certificate in /Cert." };
            // The value is an OCTET STRING wrapping the raw RSA signature.
            byte[] signed = AsnDecoder.ReadOctetString(contents, AsnEncodingRules.BER, out _);
            // A certificate without an RSA key counts as a mismatch.
            bool valid = extra[0].GetRSAPublicKey()?.VerifyData(data, signed, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1) == true;
            verification = verification with
            {
                IsCryptographicallyValid = valid,
                DigestAlgorithmOid = "1.3.14.3.2.26",
                SignatureAlgorithmOid = "1.2.840.113549.1.1.1",
                Error = valid ? null : "The signed bytes do not match the signature.",
            };
            // Added afterwards, so extra[0] stays the signer's certificate.
            extra.AddRange(options.ExtraCertificates.ToArray());
            return Evaluate(verification, extra[0], extra, options, signingTime);
        }
        catch (Exception error) when (error is CryptographicException or AsnContentException)
        {
            return Invalid(verification, "The signature value cannot be read: " + error.Message);
        }
    }

    /// <summary>
    /// Reads a timestamp token and checks it with <paramref name="verify"/>, which returns the
    /// authority's certificate when the token matches. The token's time counts as trusted only when
    /// the authority's chain is trusted.
    /// </summary>
    private static (PdfSignatureVerification, X509Certificate2? Authority) Timestamp(
        PdfSignatureVerification verification, ReadOnlyMemory<byte> encoded, Func<Rfc3161TimestampToken, X509Certificate2?> verify,
        X509Certificate2Collection extra, PdfSignatureTrustOptions options)
    {
        if (!Rfc3161TimestampToken.TryDecode(encoded, out var token, out _))
            return (verification with { SignatureTimestampStatus = PdfSignatureTimestampStatus.Invalid, TimestampError = "The timestamp token cannot be read." }, null);
        if (verify(token) is not { } authority)
            return (verification with
            {
                SignatureTimestampStatus = PdfSignatureTimestampStatus.Invalid,
                TimestampError = "The timestamp token does not match what it stamps, or its own signature is not valid.",
            }, null);
        var candidates = new X509Certificate2Collection(extra);
        candidates.AddRange(token.AsSignedCms().Certificates);
        // The authority's chain is judged at the token's own time.
        var chain = Chain(authority, candidates, options, token.TokenInfo.Timestamp.LocalDateTime);
        bool trusted = chain.Trust == PdfCertificateTrustStatus.Trusted;
        return (verification with
        {
            SignatureTimestampStatus = trusted ? PdfSignatureTimestampStatus.Valid : PdfSignatureTimestampStatus.Untrusted,
            TimestampRevocationStatus = chain.Revocation,
            TrustedTimestampTime = trusted ? token.TokenInfo.Timestamp : null,
            TimestampAuthoritySubject = authority.Subject,
            TimestampAuthorityCertificateSha256 = authority.GetCertHashString(HashAlgorithmName.SHA256),
            TimestampError = trusted ? null : string.Join(" ", chain.Errors),
        }, authority);
    }

    /// <summary>Fills in the signer's certificate, its chain and its validity in time, and the overall verdict.</summary>
    private static PdfSignatureVerification Evaluate(
        PdfSignatureVerification verification, X509Certificate2 certificate, X509Certificate2Collection extra, PdfSignatureTrustOptions options, DateTimeOffset? signingTime)
    {
        var stamped = verification.TrustedTimestampTime;
        // The trusted timestamp is used only when the options ask for it and one verified.
        DateTime time = options.UseTrustedSignatureTimestamp && stamped is { } trustedTime ? trustedTime.LocalDateTime : verification.RequestedVerificationTime ?? DateTime.Now;
        var chain = Chain(certificate, extra, options, time);
        // The certificate must have been valid when it signed: at the trusted timestamp, else at the
        // time the signature claims, else at the time of the check.
        var (moment, status) = stamped is { } at ? (at, PdfCertificateTimeStatus.ValidAtTrustedTimestamp)
            : signingTime is { } claimed ? (claimed, PdfCertificateTimeStatus.ValidAtClaimedSigningTime)
            : (new DateTimeOffset(time), PdfCertificateTimeStatus.ValidAtVerificationTime);
        // Both bounds are inclusive.
        bool inTime = moment >= certificate.NotBefore && moment <= certificate.NotAfter;
        // Invalid outranks everything else. Valid needs a trusted chain with revocation good or
        // unchecked. Anything else, such as an untrusted root or unknown revocation, is
        // Incomplete.
        bool invalid = !verification.IsCryptographicallyValid || chain.Trust == PdfCertificateTrustStatus.Invalid
            || chain.Revocation == PdfRevocationStatus.Revoked || !inTime;
        bool valid = chain.Trust == PdfCertificateTrustStatus.Trusted && chain.Revocation is PdfRevocationStatus.Good or PdfRevocationStatus.NotChecked;
        return verification with
        {
            SignerSubject = certificate.Subject,
            SignerIssuer = certificate.Issuer,
            SignerCertificateSha256 = certificate.GetCertHashString(HashAlgorithmName.SHA256),
            CertificateNotBefore = certificate.NotBefore,
            CertificateNotAfter = certificate.NotAfter,
            EvaluatedVerificationTime = time,
            IsCertificateTimeValid = inTime,
            CertificateTimeStatus = inTime ? status : PdfCertificateTimeStatus.OutsideValidityPeriod,
            CertificateTrustStatus = chain.Trust,
            RevocationStatus = chain.Revocation,
            CertificateChainErrors = chain.Errors,
            CertificateChain = chain.Elements,
            ValidationStatus = invalid ? PdfSignatureValidationStatus.Invalid : valid ? PdfSignatureValidationStatus.Valid : PdfSignatureValidationStatus.Incomplete,
        };
    }

    private static (PdfCertificateTrustStatus Trust, PdfRevocationStatus Revocation, IReadOnlyList<string> Errors, IReadOnlyList<PdfCertificateChainElement> Elements) Chain(
        X509Certificate2 certificate, X509Certificate2Collection extra, PdfSignatureTrustOptions options, DateTime time)
    {
        using var system = Build(false);
        // The additional roots are trusted beside the system's, so only a chain the system does not
        // anchor is built again against them.
        using var custom = options.AdditionalTrustRoots.Count > 0 && (Flags(system) & UnanchoredFlags) != 0 ? Build(true) : null;
        var chain = custom ?? system;
        var flags = Flags(chain);
        // Revocation and the certificate's time are reported on their own, not as trust.
        var structural = flags & ~(RevocationFlags | X509ChainStatusFlags.NotTimeValid);
        // Example: UntrustedRoot alone gives Untrusted; NotSignatureValid gives Invalid.
        var trust = structural == X509ChainStatusFlags.NoError ? PdfCertificateTrustStatus.Trusted
            : (structural & ~UnanchoredFlags) == X509ChainStatusFlags.NoError ? PdfCertificateTrustStatus.Untrusted
            : PdfCertificateTrustStatus.Invalid;
        // Good also needs a trusted chain; an untrusted one stays Unknown even with no revocation
        // flag.
        var revocation = options.RevocationMode == X509RevocationMode.NoCheck ? PdfRevocationStatus.NotChecked
            : (flags & X509ChainStatusFlags.Revoked) != 0 ? PdfRevocationStatus.Revoked
            : trust == PdfCertificateTrustStatus.Trusted && (flags & RevocationFlags) == 0 ? PdfRevocationStatus.Good
            : PdfRevocationStatus.Unknown;
        return (trust, revocation,
            [.. chain.ChainStatus.Select(Message)],
            [.. chain.ChainElements.Select(element => new PdfCertificateChainElement(
                element.Certificate.Subject, element.Certificate.Issuer, element.Certificate.GetCertHashString(HashAlgorithmName.SHA256),
                [.. element.ChainElementStatus.Select(Message)]))]);

        X509Chain Build(bool customRoots)
        {
            var built = new X509Chain();
            var policy = built.ChainPolicy;
            policy.RevocationMode = options.RevocationMode;
            policy.DisableCertificateDownloads = options.DisableCertificateDownloads;
            policy.VerificationTime = time;
            policy.ExtraStore.AddRange(extra);
            if (customRoots)
            {
                // Only the custom store anchors this build.
                policy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                policy.CustomTrustStore.AddRange(options.AdditionalTrustRoots.ToArray());
            }
            built.Build(certificate);
            return built;
        }

        static X509ChainStatusFlags Flags(X509Chain chain) => chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (all, status) => all | status.Status);
        // Falls back to the flag's name when the platform gives no text.
        static string Message(X509ChainStatus status) => status.StatusInformation.Trim() is { Length: > 0 } text ? text : status.Status.ToString();
    }

    private static PdfSignatureVerification Invalid(PdfSignatureVerification verification, string error)
        => verification with { Error = error, ValidationStatus = PdfSignatureValidationStatus.Invalid };

    /// <summary>Whether <paramref name="candidate"/> is the certificate a signer names by issuer and serial or by key identifier.</summary>
    private static bool Identifies(SubjectIdentifier identifier, X509Certificate2 candidate) => identifier.Value switch
    {
        X509IssuerSerial serial => candidate.IssuerName.Name == serial.IssuerName && string.Equals(candidate.SerialNumber, serial.SerialNumber, StringComparison.OrdinalIgnoreCase),
        string keyIdentifier => candidate.Extensions.OfType<X509SubjectKeyIdentifierExtension>()
            .Any(extension => string.Equals(extension.SubjectKeyIdentifier, keyIdentifier, StringComparison.OrdinalIgnoreCase)),
        _ => false,
    };

    /// <summary>
    /// The signature value from the bytes its range leaves out, which must hold its hex string and
    /// nothing else; the padding after the DER value is cut off. Null when they hold anything more.
    /// </summary>
    private static byte[]? Contents(ReadOnlySpan<byte> gap)
    {
        // The gap must be exactly one hex string. White space inside is allowed, and an odd digit
        // count is padded with 0.
        if (gap is not [(byte)'<', .. var inner, (byte)'>']) return null;
        string hex = string.Concat(Encoding.Latin1.GetString(inner).Where(c => !char.IsWhiteSpace(c)));
        byte[] bytes;
        try { bytes = Convert.FromHexString(hex.Length % 2 == 0 ? hex : hex + "0"); }
        catch (FormatException) { return null; }
        try
        {
            // The placeholder is zero-padded, and the DER length cuts it: a 3000-byte CMS in an
            // 8192-byte slot yields 3000 bytes.
            AsnDecoder.ReadEncodedValue(bytes, AsnEncodingRules.BER, out _, out _, out int length);
            return bytes[..length];
        }
        catch (AsnContentException)
        {
            // Not DER: returned whole so the decoder reports the error.
            return bytes;
        }
    }

    /// <summary>The policy identifier of a signature-policy-identifier attribute; null for an implied policy.</summary>
    private static string? PolicyOid(AsnEncodedData value)
    {
        try
        {
            var reader = new AsnReader(value.RawData, AsnEncodingRules.BER);
            // Anything but a SEQUENCE, such as the implied-policy form, gives null.
            return reader.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence) ? reader.ReadSequence().ReadObjectIdentifier() : null;
        }
        catch (AsnContentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Empty strings count as absent.
    /// </summary>
    private static string? Text(SharpDictionary dictionary, string key)
        => dictionary.Elements[key] is SharpString { Value: { Length: > 0 } text } ? text : null;

    /// <summary>A PDF date, D:YYYYMMDDHHmmSS with an optional offset (Z, +HH'mm' or -HH'mm'); a missing offset counts as UTC.</summary>
    private static DateTimeOffset? PdfDate(string? text)
    {
        // Only a prefix must match, so trailing text is ignored. Missing month and day default to
        // 1, the time parts to 0 and the offset to zero.
        var match = Regex.Match(text ?? string.Empty, @"^(?:D:)?(\d{4})(\d\d)?(\d\d)?(\d\d)?(\d\d)?(\d\d)?(?:([+\-Zz])(\d\d)?'?(\d\d)?)?");
        if (!match.Success) return null;
        int Part(int group, int fallback) => match.Groups[group].Success ? int.Parse(match.Groups[group].Value) : fallback;
        var offset = new TimeSpan(Part(8, 0), Part(9, 0), 0);
        try
        {
            // A minus negates hours and minutes alike, so -05'30' gives -5:30. Out-of-range parts
            // throw and give null.
            return new DateTimeOffset(Part(1, 0), Part(2, 1), Part(3, 1), Part(4, 0), Part(5, 0), Part(6, 0), match.Groups[7].Value == "-" ? -offset : offset);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
