using KillerPDF.Services;
using KillerPdf.Engine.ColorManagement;

namespace KillerPDF.Tests;

public class ProofPresetLibraryTests
{
    [Fact]
    public void SavedPresetsReadBackAndADamagedCatalogGivesWayToItsBackup()
    {
        string folder = Directory.CreateTempSubdirectory("kpdf-proof").FullName;
        try
        {
            var library = new ProofPresetLibrary(folder);
            var coated = new PdfDocumentProofSettings(true, null, "Perceptual", true);
            library.Save(PdfProofPreset.Capture("Coated", coated));
            library.Save(PdfProofPreset.Capture("Newsprint", coated with { SimulatePaper = false }));
            Assert.Equal(["Coated", "Newsprint"], library.GetPresets().Select(preset => preset.Name));
            // A second library on the same folder reads the saved catalog back equal to the
            // original settings.
            Assert.Equal(coated, new ProofPresetLibrary(folder).GetPresets()[0].ResolveProfile(null));
            // Names are unique regardless of case unless the caller replaces.
            Assert.Throws<InvalidOperationException>(() => library.Save(PdfProofPreset.Capture("COATED", coated)));

            // A catalog cut short is refused: reads and the next save start from the backup, the
            // catalog before the last save, and the damaged file is kept aside.
            string catalog = Path.Combine(folder, "proof-presets.json");
            byte[] whole = File.ReadAllBytes(catalog);
            // Halving the file leaves JSON that cannot be parsed.
            File.WriteAllBytes(catalog, whole[..(whole.Length / 2)]);
            Assert.Equal(["Coated"], library.GetPresets().Select(preset => preset.Name));
            library.Save(PdfProofPreset.Capture("Gloss", coated));
            Assert.Equal(["Coated", "Gloss"], library.GetPresets().Select(preset => preset.Name));
            // The damaged catalog is kept byte for byte next to the catalog.
            Assert.Equal(whole[..(whole.Length / 2)], File.ReadAllBytes(catalog + ".recovery"));
            // The backup is now the catalog as it was before the "Gloss" save.
            Assert.Equal(["Coated"], library.RestorePrevious().Select(preset => preset.Name));

            // Another schema version is no damage to recover from.
            File.WriteAllText(catalog, """{"schemaVersion":2,"presets":[]}""");
            // An unknown schema version throws instead of falling back to the backup.
            Assert.Throws<NotSupportedException>(() => library.GetPresets());
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void AProofKeptForADocumentComesBackForItsContentWithItsProfileOrANoticeWhereTheProfileIsGone()
    {
        string folder = Directory.CreateTempSubdirectory("kpdf-proof").FullName;
        try
        {
            // The smallest ICC profile: a 128-byte header plus a zero tag count. It holds the size
            // big-endian at offset 0 and major version 4 at byte 8. Device class "prtr", colour
            // space "CMYK" and connection space "Lab " start at 12, and the "acsp" signature sits
            // at 36.
            var icc = new byte[132];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(icc, 132);
            icc[8] = 4;
            "prtrCMYKLab "u8.CopyTo(icc.AsSpan(12));
            "acsp"u8.CopyTo(icc.AsSpan(36));
            var profiles = new ProofProfileLibrary(Path.Combine(folder, "profiles"));
            var printer = profiles.LoadProfile(profiles.Import("Press", icc).ContentSha256);
            var store = new DocumentProofStore(Path.Combine(folder, "documents"));
            // 64 characters, the length of a SHA-256 digest in hex.
            string document = Path.Combine(folder, "a.pdf"), content = new string('A', 64);
            store.Save(document, content, new PdfDocumentProofSettings(true, printer, null, false));

            // The path's letter case does not matter; the content does.
            var restored = store.Restore(document.ToUpperInvariant(), content, profiles);
            Assert.Equal((DocumentProofMatch.Matched, ProofProfileResolutionKind.Matched, null), (restored.Match, restored.ProfileKind, restored.ProfileNoticeKey));
            Assert.Equal(printer!.ContentSha256, restored.Settings.PrinterProfile!.ContentSha256);
            // Different content at the same path finds no match. The earlier proof is offered for
            // review instead.
            var changed = store.Restore(document, new string('B', 64), profiles);
            Assert.Equal(DocumentProofMatch.DifferentContent, changed.Match);
            Assert.Equal([content], changed.PreviousForReview!.Select(review => review.SourceSha256));
            Assert.Equal(printer!.ContentSha256, profiles.Resolve(changed.PreviousForReview![0].Preset).Settings.PrinterProfile?.ContentSha256);
            Assert.Equal(DocumentProofMatch.NotFound, store.Restore(Path.Combine(folder, "b.pdf"), content, profiles).Match);

            // A profile library without the printer profile keeps proofing enabled. It drops the
            // profile and reports the missing-profile notice key.
            var gone = store.Restore(document, content, new ProofProfileLibrary(Path.Combine(folder, "elsewhere")));
            Assert.Equal(("Str_CM_ProfileMissing", true, null), (gone.ProfileNoticeKey, gone.Settings.Enabled, gone.Settings.PrinterProfile));
        }
        finally { Directory.Delete(folder, true); }
    }
}
