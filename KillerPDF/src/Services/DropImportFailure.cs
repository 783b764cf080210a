/*
 * Names each reason a dropped import can be turned down.
 */
namespace KillerPDF.Services;

internal enum DropImportFailure
{
    EntryLimit,
    DepthLimit,
    FileLimit,
    TotalLimit,
    UnsafePath,
    Link
}
