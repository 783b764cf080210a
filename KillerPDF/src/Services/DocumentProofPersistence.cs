using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using KillerPdf.Engine.ColorManagement;

namespace KillerPDF.Services;

public sealed record DocumentProofReview(
    string SourceSha256,
    PdfProofPreset Preset);

public sealed record DocumentProofRestore(
    DocumentProofMatch Match,
    PdfDocumentProofSettings Settings,
    ProofProfileResolutionKind ProfileKind,
    IReadOnlyList<DocumentProofReview>? PreviousForReview = null)
{
    public string? ProfileNoticeKey => Match == DocumentProofMatch.Matched && Settings.Enabled
        ? ProfileKind switch
        {
            ProofProfileResolutionKind.Missing => "Str_CM_ProfileMissing",
            ProofProfileResolutionKind.Changed => "Str_CM_ProfileChanged",
            ProofProfileResolutionKind.Invalid => "Str_CM_ProfileInvalid",
            ProofProfileResolutionKind.Unreadable => "Str_CM_ProfileUnreadable",
            _ => null
        }
        : null;
}

/// <summary>Reads and writes per-content proof presets without a document-path identity.</summary>
public sealed class DocumentProofStore
{
    private readonly ProofPresetLibrary _library;

    public DocumentProofStore(string directory) { _library = new(directory); }
    public DocumentProofStore() : this(AppDataPaths.DocumentProofDirectory) { }

    public void Save(string documentPath, string sourceSha256,
        PdfDocumentProofSettings settings)
    {
        // A settings object may borrow a live managed profile. Capture its exact
        // versioned record first; restoring that record can borrow the same stable profile.
        var preset = PdfProofPreset.Capture(Key(documentPath, sourceSha256), settings);
        // Reading first checks every stored name before the library is rewritten, and throws on a
        // malformed one.
        ReadRecords();
        _library.Update(records =>
        {
            records.RemoveAll(item => item.Name == preset.Name);
            records.Add(preset);
            // Only the newest 128 entries are kept; the oldest are removed first because new ones
            // are appended at the end.
            if (records.Count > 128) records.RemoveRange(0, records.Count - 128);
        });
    }

    public DocumentProofRestore Restore(string documentPath, string sourceSha256,
        ProofProfileLibrary profiles)
    {
        var key = Key(documentPath, sourceSha256);
        var records = ReadRecords();
        // Save removes any equal name before adding, so each key appears at most once.
        var preset = records.SingleOrDefault(item => item.Name == key);
        if (preset == null)
        {
            // Known proof settings persist under a 128-hex identity. Because the digest
            // boundary cannot be unambiguously reversed from one store entry, the stem
            // prefix (the 64-hex document identity of THIS exact path) is the bounded
            // secondary discovery key: entries written under this path belong to it. Each
            // keeps its printer profile's digest, so taking it proofs as it did.
            var reviews = records
                .Where(item => item.Name.StartsWith(key[..64], StringComparison.Ordinal))
                .Select(item => new DocumentProofReview(item.Name[64..], item))
                .ToList().AsReadOnly();
            if (reviews.Count != 0)
                return new DocumentProofRestore(DocumentProofMatch.DifferentContent,
                    new PdfDocumentProofSettings(false, null, null, false),
                    ProofProfileResolutionKind.NotSelected, reviews);
            return new DocumentProofRestore(DocumentProofMatch.NotFound,
                new PdfDocumentProofSettings(false, null, null, false),
                ProofProfileResolutionKind.NotSelected);
        }
        // A matching entry can still point at a profile that is missing or has changed; that state
        // is carried back in the resolution kind.
        var resolution = profiles.Resolve(preset);
        return new DocumentProofRestore(DocumentProofMatch.Matched, resolution.Settings,
            resolution.Kind);
    }

    private IReadOnlyList<PdfProofPreset> ReadRecords()
    {
        var records = _library.GetPresets();
        // Every name must be exactly 128 upper-case hex characters, the form Key produces.
        if (records.Any(item => item.Name.Length != 128 ||
            item.Name.Any(character => !char.IsAsciiHexDigit(character) || char.IsAsciiLetterLower(character))))
            throw new FormatException("The document proof store has an invalid content identity.");
        return records;
    }

    private static string Key(string documentPath, string sourceSha256)
    {
        if (sourceSha256 is not { Length: 64 } || sourceSha256.Any(
                character => !char.IsAsciiHexDigit(character)))
            throw new ArgumentException(
                "A source-content identity must be a SHA256 digest.", nameof(sourceSha256));
        if (string.IsNullOrWhiteSpace(documentPath) || !Path.IsPathFullyQualified(documentPath))
            throw new ArgumentException(
                "A document preference path must be fully qualified.", nameof(documentPath));
        // The path is upper-cased so paths that differ only in letter case share one key, which
        // fits Windows file names.
        var normalizedPath = Path.GetFullPath(documentPath).ToUpperInvariant();
        // The key is the upper-case SHA-256 hex of the path followed by the upper-cased content
        // digest; both parts are 64 characters, 128 in all.
        return Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(normalizedPath))) +
            sourceSha256.ToUpperInvariant();
    }
}
