using KillerPDF.Services;

namespace KillerPDF.Tests;

public class RecentFilesTests
{
    [Fact]
    public void OpenedFileGoesFirstOnceAndTheListKeepsItsCap()
    {
        // Paths are normalised and compared without case, so "x/../a.pdf" replaces "/docs/A.pdf"
        // at the front. The cap of 2 then drops c.pdf.
        var list = RecentFilesList.With(["/docs/b.pdf", "/docs/A.pdf", "/docs/c.pdf"], "/docs/x/../a.pdf", 2);
        Assert.Equal(new[] { "/docs/a.pdf", "/docs/b.pdf" }, list);
    }

    [Fact]
    public void ReopenClosedTabTakesTheLatestStillExistingFileOnce()
    {
        var dir = Directory.CreateTempSubdirectory("kpdf-closed").FullName;
        try
        {
            var one = Path.Combine(dir, "one.pdf");
            var two = Path.Combine(dir, "two.pdf");
            File.WriteAllText(one, "");
            File.WriteAllText(two, "");
            // ClosedTabs is static and shared, so it is cleared before remembering anything.
            ClosedTabs.Clear();
            ClosedTabs.Remember(one);
            ClosedTabs.Remember(two);
            ClosedTabs.Remember(one);
            // The blank path is ignored. "one" remembered twice is offered once, and the deleted
            // "two" is skipped.
            ClosedTabs.Remember(" ");
            File.Delete(two);

            Assert.True(ClosedTabs.CanReopen);
            Assert.Equal(one, ClosedTabs.Take());
            Assert.False(ClosedTabs.CanReopen);
            Assert.Null(ClosedTabs.Take());
        }
        finally { Directory.Delete(dir, true); }
    }
}
