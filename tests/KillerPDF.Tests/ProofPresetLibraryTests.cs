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
            Assert.Equal(coated, new ProofPresetLibrary(folder).GetPresets()[0].ResolveProfile(null));
            // Names are unique regardless of case unless the caller replaces.
            Assert.Throws<InvalidOperationException>(() => library.Save(PdfProofPreset.Capture("COATED", coated)));

            // A catalog cut short is refused: reads and the next save start from the backup, the
            // catalog before the last save, and the damaged file is kept aside.
            string catalog = Path.Combine(folder, "proof-presets.json");
            byte[] whole = File.ReadAllBytes(catalog);
            File.WriteAllBytes(catalog, whole[..(whole.Length / 2)]);
            Assert.Equal(["Coated"], library.GetPresets().Select(preset => preset.Name));
            library.Save(PdfProofPreset.Capture("Gloss", coated));
            Assert.Equal(["Coated", "Gloss"], library.GetPresets().Select(preset => preset.Name));
            Assert.Equal(whole[..(whole.Length / 2)], File.ReadAllBytes(catalog + ".recovery"));
            Assert.Equal(["Coated"], library.RestorePrevious().Select(preset => preset.Name));

            // Another schema version is no damage to recover from.
            File.WriteAllText(catalog, """{"schemaVersion":2,"presets":[]}""");
            Assert.Throws<NotSupportedException>(() => library.GetPresets());
        }
        finally { Directory.Delete(folder, true); }
    }
}
