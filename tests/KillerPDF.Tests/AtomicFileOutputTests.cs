using KillerPDF.Services;

namespace KillerPDF.Tests;

public class AtomicFileOutputTests
{
    [Fact]
    public void FailedOrCancelledWriteLeavesTheOldFileAndNoTemporary()
    {
        var dir = Directory.CreateTempSubdirectory("kpdf-atomic").FullName;
        try
        {
            var path = Path.Combine(dir, "session.json");
            AtomicFileOutput.Write(path, "old"u8.ToArray());

            // A throw inside the writer callback must surface and leave the destination as it was.
            Assert.Throws<InvalidOperationException>(() => AtomicFileOutput.Write(path, stream =>
            {
                stream.Write("half"u8);
                throw new InvalidOperationException();
            }));
            using var cancelled = new CancellationTokenSource();
            // The callback returns normally, but the token is cancelled by then, so the write is
            // abandoned.
            Assert.Throws<OperationCanceledException>(() => AtomicFileOutput.Write(path, stream =>
            {
                stream.Write("new"u8);
                cancelled.Cancel();
            }, cancelled.Token));
            // WriteNew refuses a destination that exists.
            Assert.Throws<IOException>(() => AtomicFileOutput.WriteNew(path, "new"u8.ToArray()));

            Assert.Equal("old", File.ReadAllText(path));
            // Failed writes must not leave temporary files beside the destination.
            Assert.Equal([path], Directory.GetFiles(dir));

            AtomicFileOutput.Write(path, "new"u8.ToArray());
            Assert.Equal("new", File.ReadAllText(path));
        }
        finally { Directory.Delete(dir, true); }
    }
}
