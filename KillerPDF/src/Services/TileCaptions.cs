using System;
using System.Collections.Generic;

namespace KillerPDF.Services;

/// <summary>
/// Maps the labels that get a shorter caption on the narrow grid tiles to the key of that caption.
/// </summary>
internal static class TileCaptions
{
    /// <summary>
    /// Ordinal comparison makes the label keys case-sensitive and independent of culture.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> ShortKeys = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Str_Ctx_OpenContainingFolder"] = "Str_Ctx_OpenContainingFolderShort",
        ["Str_Ocr_SearchablePdf"] = "Str_Ocr_SearchablePdfShort",
        ["Str_Ctx_OcrPage"] = "Str_Ctx_OcrPageShort",
        ["Str_Repair_Language"] = "Str_Repair_LanguageShort",
        ["Str_Repair_PageBox"] = "Str_Repair_PageBoxShort",
    };
}
