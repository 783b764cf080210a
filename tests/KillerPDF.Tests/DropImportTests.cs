using System.IO.Compression;
using KillerPDF.Services;

namespace KillerPDF.Tests;

public class DropImportTests
{
    private static string Zip(string dir, params string[] entries)
    {
        // A GUID name keeps several archives in one folder from colliding.
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in entries)
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                writer.Write("content of " + name);
        return path;
    }

    [Fact]
    public void DropOfFolderZipAndFileYieldsImportableFilesAndDisposesSnapshots()
    {
        var dir = Directory.CreateTempSubdirectory("kpdf-drop").FullName;
        try
        {
            var folder = Directory.CreateDirectory(Path.Combine(dir, "folder", "sub")).Parent!.FullName;
            foreach (var name in new[] { "sub/b.pdf", "a.png", "skip.txt" })
                File.WriteAllText(Path.Combine(folder, name), "");
            var zip = Zip(dir, "doc.pdf", "readme.txt");
            var loose = Path.Combine(dir, "loose.pdf");
            File.WriteAllText(loose, "");
            var store = Path.Combine(dir, "store");

            // A folder, an archive and a loose file are dropped together. The .txt files in both
            // the folder and the archive are left out.
            var batch = DropImport.Prepare([folder, zip, loose], store);
            Assert.True(batch.IncludedContainer);
            Assert.Equal(new[] { "a.png", "b.pdf", "doc.pdf", "loose.pdf" }, batch.Files.Select(f => f.Name));
            // doc.pdf comes out of the archive, so it is a snapshot written under the store.
            var snapshot = batch.Files[2];
            Assert.True(snapshot.TemporarySnapshot && snapshot.Path.StartsWith(store));
            Assert.Equal("content of doc.pdf", File.ReadAllText(snapshot.Path));
            // Disposing the batch deletes the whole store.
            batch.Dispose();
            Assert.False(Directory.Exists(store));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void UnsafeOrOversizedDropIsRefusedWithItsReasonAndLeavesNoStore()
    {
        var dir = Directory.CreateTempSubdirectory("kpdf-drop").FullName;
        try
        {
            var deep = Directory.CreateDirectory(Path.Combine(dir, "deep", "sub")).Parent!.FullName;
            // The entry path climbs out of its folder; three entries exceed a limit of two; and
            // the subfolder exceeds a depth of 0.
            var cases = new (string Path, DropImportLimits? Limits, DropImportFailure Reason)[]
            {
                (Zip(dir, "a.pdf", "z/../evil.pdf"), null, DropImportFailure.UnsafePath),
                (Zip(dir, "1.pdf", "2.pdf", "3.pdf"), new DropImportLimits(Entries: 2), DropImportFailure.EntryLimit),
                (deep, new DropImportLimits(Depth: 0), DropImportFailure.DepthLimit),
            };
            foreach (var (path, limits, reason) in cases)
            {
                var store = Path.Combine(dir, "store");
                var error = Assert.Throws<DropImportException>(() => DropImport.Prepare([path], store, limits));
                Assert.Equal(reason, error.Reason);
                // A refused drop leaves no store behind.
                Assert.False(Directory.Exists(store));
            }
        }
        finally { Directory.Delete(dir, true); }
    }
}
