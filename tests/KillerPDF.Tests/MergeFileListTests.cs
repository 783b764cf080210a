using KillerPDF.Services;

namespace KillerPDF.Tests;

public class MergeFileListTests
{
    [Fact]
    public void MergeListTakesFolderPdfsInNameOrderOnceAndMovesWithinBounds()
    {
        var dir = Directory.CreateTempSubdirectory("kpdf-merge").FullName;
        try
        {
            var folder = Directory.CreateDirectory(Path.Combine(dir, "in")).FullName;
            foreach (var name in new[] { "b.pdf", "A.pdf", "notes.txt" })
                File.WriteAllText(Path.Combine(folder, name), "");
            var loose = Path.Combine(dir, "x.PDF");
            File.WriteAllText(loose, "");
            var list = new MergeFileList();

            // The folder gives A.pdf and b.pdf but not notes.txt. The loose x.PDF matches
            // regardless of case, and the missing file is skipped.
            Assert.Equal(3, list.Add([folder, loose, Path.Combine(dir, "missing.pdf")]));
            // Paths already listed, even when spelled through "..", add nothing.
            Assert.Equal(0, list.Add([folder, Path.Combine(folder, "..", "x.PDF")]));
            // The order starts A, b, x. The move clamps to the end, and the out-of-range removal
            // does nothing.
            list.Move(0, 99);
            list.RemoveAt(99);
            Assert.Equal(new[] { "b.pdf", "x.PDF", "A.pdf" }, list.Paths.Select(Path.GetFileName));
        }
        finally { Directory.Delete(dir, true); }
    }
}
