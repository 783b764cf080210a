using System;
using System.Collections.Generic;

namespace KillerPDF.Controls;

// Owns the 3 x 3 presentation and empty-placeholder arithmetic. Window code supplies visible
// titles and commands; this class maps them onto glyphs and complete rows.
internal static class CommandLauncher
{
    // Label keys mapped to icon-font code points. Every other command falls back to the report
    // glyph.
    private static readonly Dictionary<string, int> Glyphs = new(StringComparer.Ordinal)
    {
        ["Str_Production_NUp"] = 0xE80A,
        ["Str_Production_Booklet"] = 0xE736,
        ["Str_Production_Repeat"] = 0xE8C8,
        ["Str_Production_CutStack"] = 0xE8C6,
        ["Str_Production_Manual"] = 0xE8CB,
        ["Str_Production_Poster"] = 0xE740,
        ["Str_Production_Bates"] = 0xE8EF,
        ["Str_Exchange_ExportForms"] = 0xE898,
        ["Str_Exchange_ImportForms"] = 0xE896,
        ["Str_FormTools_Recognize"] = 0xE721,
        ["Str_FormTools_ConvertXfa"] = 0xE8AB,
        ["Str_FormTools_Flatten"] = 0xE81E,
        // Bookmarks share the pair's glyphs; the accessible names and tooltips tell them apart.
        ["Str_Exchange_ExportBookmarks"] = 0xE898,
        ["Str_Exchange_ImportBookmarks"] = 0xE896,
        ["Str_DocumentTools_Preflight"] = ReportGlyph,
        ["Str_DocumentTools_PreflightProfile"] = 0xE8E5,
        ["Str_Repair_Language"] = 0xE774,
        ["Str_Repair_Metadata"] = 0xE946,
        ["Str_Repair_PageBox"] = 0xE7A8,
        ["Str_Repair_OutputIntent"] = 0xE790,
        ["Str_Repair_Bleed"] = 0xE740,
        ["Str_Repair_Trim"] = 0xE7A8,
        ["Str_Repair_Art"] = 0xE8B9,
        ["Str_DocInfo_Title"] = 0xE8D2,
        ["Str_DocInfo_Author"] = 0xE77B,
        ["Str_DocInfo_Subject"] = 0xE8BD,
        ["Str_DocInfo_Keywords"] = 0xE8EC,
    };

    private const int ReportGlyph = 0xE9F9;

    internal static bool HasGlyph(string labelKey) => Glyphs.ContainsKey(labelKey);

    internal static int CodePointFor(string labelKey) =>
        Glyphs.TryGetValue(labelKey, out var glyph) ? glyph : ReportGlyph;

    /// <summary>
    /// ConvertFromUtf32 returns a string because a code point above the basic plane needs two
    /// UTF-16 chars.
    /// </summary>
    internal static string GlyphFor(string labelKey) => char.ConvertFromUtf32(CodePointFor(labelKey));

    // Selected from the exact visible-command count.
    internal static int Columns(int commands)
    {
        if (commands <= 3)
        {
            return Math.Max(1, commands);
        }

        if (commands == 4)
        {
            return 2;
        }

        if (commands % 3 == 0)
        {
            return 3;
        }

        if (commands % 4 == 0)
        {
            return 4;
        }

        return commands % 4 == 1 ? 3 : 4;
    }

    /// <summary>
    /// The empty placeholders needed to finish the last row. Example: 7 commands in 4 columns need
    /// 1. A zero or negative column count needs none.
    /// </summary>
    internal static int OpenCells(int commands, int columns) =>
        columns > 0 && commands % columns != 0 ? columns - commands % columns : 0;
}
