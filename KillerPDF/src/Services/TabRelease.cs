using System;
using KillerPdf.Engine;
using KillerPdf.Engine.Security;

namespace KillerPDF.Services;

/// <summary>
/// Frees one tab's PDF handles: closes its working document and forgets the render key
/// held for its protection.
/// </summary>
internal static class TabRelease
{
    internal static void Release(PdfWorkingDocument document, OpenedProtection protection)
    {
        // A failed close is swallowed, except out of memory, so the render key below is still
        // forgotten.
        try { document?.Close(); } catch (Exception ex) when (ex is not OutOfMemoryException) { /* best effort */ }
        if (protection is not null) PdfPageRenderSession.ForgetKey(protection);
    }
}
