using KillerPDF.Services;

namespace KillerPDF.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void ValueSurvivesAReloadAndADamagedFileStartsEmpty()
    {
        var dir = Directory.CreateTempSubdirectory("kpdf-settings").FullName;
        try
        {
            var path = Path.Combine(dir, "KillerPDF", "settings.json");
            // The KillerPDF folder does not exist yet, so Set must create it. The second store
            // keeps the first store's value, so each Set reaches disk.
            new SettingsStore(path).Set("FilmGrain", "0");
            new SettingsStore(path).Set("CloseToTray", "1");

            var reloaded = new SettingsStore(path);
            Assert.Equal("0", reloaded.Get("FilmGrain"));
            Assert.Equal("1", reloaded.Get("CloseToTray"));
            // An unset key reads as null.
            Assert.Null(reloaded.Get("CheckForUpdatesOnStartup"));

            // A damaged file must not stop the program; the next change rewrites it whole.
            File.WriteAllText(path, "{ not json");
            var damaged = new SettingsStore(path);
            Assert.Null(damaged.Get("FilmGrain"));
            damaged.Set("Theme", "Light");
            Assert.Equal("Light", new SettingsStore(path).Get("Theme"));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}
