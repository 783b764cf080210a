/*
 * Suggests where to save an OCR result and what to call it. The name is the source file's name
 * without its extension, followed by "-searchable.pdf". If the path is blank, malformed or
 * contains rejected characters, the name falls back to "document" and the folder stays empty.
 */
using System;
using System.IO;

namespace KillerPDF.Services;

public sealed record OcrPdfOutputSuggestion(string FileName, string InitialDirectory)
{
    public static OcrPdfOutputSuggestion Create(string? originalFile, string? workingFile)
    {
        string source = originalFile ?? workingFile ?? string.Empty;
        string baseName = "document";
        string directory = string.Empty;
        // Any path error thrown while the path is parsed is caught below, and the defaults are
        // kept.
        try
        {
            if (!string.IsNullOrWhiteSpace(source)
                && source.IndexOfAny(Path.GetInvalidPathChars()) < 0
                && source.IndexOfAny(['"', '<', '>', '*', '?']) < 0)
            {
                string? name = Path.GetFileNameWithoutExtension(source);
                if (!string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                {
                    // The folder comes only from a fully qualified original path. A working file
                    // or a relative original still supplies the name, but the folder stays empty.
                    if (originalFile is not null && Path.IsPathFullyQualified(originalFile))
                        directory = Path.GetDirectoryName(Path.GetFullPath(originalFile)) ?? string.Empty;
                    baseName = name;
                }
            }
        }
        catch (ArgumentException) { }
        catch (NotSupportedException) { }
        catch (PathTooLongException) { }
        return new OcrPdfOutputSuggestion(baseName + "-searchable.pdf", directory);
    }
}
