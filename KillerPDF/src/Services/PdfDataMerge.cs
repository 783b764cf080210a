/*
 * Holds the inputs of a PDF data merge (profile, records, output names, matched field count),
 * output paths for the macro form, and the error raised when no data column matches.
 */
using System.IO.Compression;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

internal sealed record PdfDataMergePlan(
    PdfDataMergeProfile Profile,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Records,
    IReadOnlyList<string> OutputFileNames,
    int MatchedFieldCount);

internal sealed record PdfDataMergeMacroPlan(PdfDataMergePlan Merge, IReadOnlyList<string> OutputPaths);

internal sealed class DataMergeNoColumnsException : InvalidOperationException
{
    public DataMergeNoColumnsException()
        : base("No merge-data columns match the PDF form field names or mapping names.")
    {
    }
}
