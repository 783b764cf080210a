/*
 * Registers the code-page encodings when the module loads, before any other code runs.
 */
using System.Text;

namespace KillerPDF.Services;

internal static class RuntimeEncodingBootstrap
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() =>
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
}
