using System.IO;

namespace KillerPDF.Services;

/// <summary>Failure to duplicate into the transaction other code may already reference.</summary>
internal sealed class WorkingCopyUnavailableException(Exception innerException)
    : IOException(innerException.Message, innerException);

/// <summary>
/// The complete outcome represented by one immutable finished PDF.
/// </summary>
internal sealed class CompleteDocumentSource
{
    private CompleteDocumentSource(string path) => Path = path;

    internal string Path { get; }

    /// <summary>Serializes the document and registers the resulting copy with it.</summary>
    internal static CompleteDocumentSource Capture(PdfWorkingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The copy is registered only after it has been written in full. A failed save is cleaned
        // up and never registered.
        var source = Capture(document.Save);
        document.RegisterCopy(source.Path);
        return source;
    }

    /// <summary>Copies an already-finished file, so that finished output has no second source.</summary>
    internal static CompleteDocumentSource Capture(string finishedPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(finishedPath);
        // File.Copy without overwrite fails if the target path already exists.
        return Capture(path => File.Copy(finishedPath, path));
    }

    private static CompleteDocumentSource Capture(Action<string> write)
    {
        var path = App.MakeTempFile("complete");
        try
        {
            write(path);
            return new CompleteDocumentSource(path);
        }
        catch
        {
            // Cleanup failures are ignored so that the original exception propagates.
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}
