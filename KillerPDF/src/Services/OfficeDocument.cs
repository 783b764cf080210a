using System.Collections.Generic;

namespace KillerPDF.Services;

// Shared inline vocabulary for the OpenXML converters. Runs keep their
// character formatting.
internal abstract record OfficeInline;
internal sealed record OfficeText(string Text, OfficeRunStyle Style) : OfficeInline;
/// <summary>
/// Tabs carry run formatting like text. Absolute defaults to null.
/// </summary>
internal sealed record OfficeTab(OfficeRunStyle Style, OfficeTabKind? Absolute = null)
    : OfficeInline;
