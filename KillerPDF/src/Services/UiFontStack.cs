/*
 * Builds comma-separated font family strings for UI text and picks an East Asian fallback face
 * from a culture name. Every builder ends in Fallbacks, which puts the culture's CJK face between
 * Segoe UI and the shared tail. The Scaled variants add a composite face in front, named with a
 * suffix from CompositeTag. All culture matching goes through IsLanguage, and a null culture name
 * is treated as empty.
 */
using System;

namespace KillerPDF.Services;

internal static class UiFontStack
{
    internal const double CjkScale = 0.9;

    private const string CjkRanges =
        "1100-11FF, 2E80-9FFF, A960-A97F, AC00-D7FF, F900-FAFF, " +
        "FE30-FE4F, FF00-FFEF, 20000-3FFFF";

    internal static string Fallbacks(string cultureName)
    {
        // CjkFace returns its face with a trailing ", " or an empty string, so no stray comma is
        // left. For example, "ja-JP" gives "Segoe UI, Yu Gothic UI, Microsoft JhengHei UI, Nirmala
        // UI".
        return $"Segoe UI, {CjkFace(cultureName ?? "")}Microsoft JhengHei UI, Nirmala UI";
    }

    internal static string For(string cultureName)
    {
        return $"./Fonts/#Killer Sans UI, {Fallbacks(cultureName)}";
    }

    internal static string Title(string cultureName)
    {
        return $"./Fonts/#Killer Sans, {Fallbacks(cultureName)}";
    }
    internal static string Heading(string cultureName)
    {
        return $"./Fonts/#Lacquer, {For(cultureName)}";
    }

    internal static string WithFallbacks(string face, string cultureName)
    {
        // A face that already contains a comma is taken to be a complete list and is returned
        // unchanged.
        return face.IndexOf(',') >= 0 ? face : $"{face}, {Fallbacks(cultureName)}";
    }

    internal static bool IsCjk(string cultureName)
    {
        string name = cultureName ?? "";
        return IsLanguage(name, "zh") || IsLanguage(name, "ja")
            || IsLanguage(name, "ko");
    }

    internal static string ScaledFor(string cultureName)
    {
        // For example, "ko-KR" gives "./Fonts/#Killer Sans UI KR, ./Fonts/#Killer Sans UI, Segoe
        // UI, Malgun Gothic, …".
        return $"./Fonts/#Killer Sans UI {CompositeTag(cultureName ?? "")}, {For(cultureName)}";
    }

    internal static string ScaledTitle(string cultureName)
    {
        return $"./Fonts/#Killer Sans {CompositeTag(cultureName ?? "")}, {Title(cultureName)}";
    }

    internal static string ScaledHeading(string cultureName)
    {
        return $"./Fonts/#Lacquer, {ScaledFor(cultureName)}";
    }

    private static string CompositeTag(string name)
    {
        if (IsLanguage(name, "ja"))
        {
            return "JP";
        }
        if (IsLanguage(name, "ko"))
        {
            return "KR";
        }
        // "zh-CN" gets a YaHei face and so "SC". Traditional Chinese cultures and non-CJK names
        // such as "en" get an empty face and so "CJK".
        return CjkFace(name).Length > 0 ? "SC" : "CJK";
    }

    internal static double ToolbarCaptionUnderGap(string cultureName)
    {
        string name = cultureName ?? "";
        if (IsLanguage(name, "ko"))
        {
            return 6;
        }
        // Korean gets 6, Chinese and Japanese get 5, and every other culture gets 2.
        return IsCjk(name) ? 5 : 2;
    }

    private static string CjkFace(string name)
    {
        if (IsLanguage(name, "ja"))
        {
            return "Yu Gothic UI, ";
        }
        if (IsLanguage(name, "ko"))
        {
            return "Malgun Gothic, ";
        }
        if (!IsLanguage(name, "zh"))
        {
            return "";
        }
        bool hantPreferred = name.IndexOf("-Hant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.EndsWith("-TW", StringComparison.OrdinalIgnoreCase) ||
                             name.EndsWith("-HK", StringComparison.OrdinalIgnoreCase) ||
                             name.EndsWith("-MO", StringComparison.OrdinalIgnoreCase);
        bool hansPreferred = name.IndexOf("-Hans", StringComparison.OrdinalIgnoreCase) >= 0;
        // "-Hans" wins when both scripts appear, so "zh-Hans-HK" still gets YaHei. "zh-TW" gets
        // nothing here, which leaves JhengHei as the first CJK face.
        return !hansPreferred && hantPreferred ? "" : "Microsoft YaHei UI, ";
    }

    private static bool IsLanguage(string name, string language)
    {
        // The hyphen check makes "zh-CN" match "zh" while "zhx" does not.
        return name.Equals(language, StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase);
    }
}
