/*
 * Names the possible outcomes of a portable install launch.
 */
namespace KillerPDF.Shell;

internal enum PortableInstallKind
{
    Process,
    InProcess,
    RefusedSecondCopy,
    Unavailable
}
