/*
 * Lists the Tesseract language codes offered with their display names, maps UI locale names to
 * those codes, and checks whether a string has the shape of a model code.
 */
namespace KillerPDF.Services;

/// <summary>
/// Tesseract model codes, display names and locale mapping.
/// </summary>
internal static class OcrCatalog
{
    /// <summary>
    /// Accepts three lowercase ASCII letters, optionally followed by an underscore and three to
    /// five lowercase letters, within 12 characters in total: "chi_sim" passes, while "en", "ENG",
    /// "chi_s" and "abc_" fail.
    /// </summary>
    internal static bool IsModelCode(string code)
    {
        if (string.IsNullOrEmpty(code) || code.Length > 12)
            return false;

        var separator = code.IndexOf('_');
        var baseCode = separator < 0 ? code : code[..separator];
        var script = separator < 0 ? string.Empty : code[(separator + 1)..];
        if (baseCode.Length != 3 || !baseCode.All(ch => ch is >= 'a' and <= 'z'))
            return false;
        return separator < 0 ||
               (script.Length is >= 3 and <= 5 && script.All(ch => ch is >= 'a' and <= 'z'));
    }

    // Code, display name.
    internal static readonly (string Code, string Name)[] Languages =
    [
        ("eng","English"),("ben","Bengali"),("ces","Czech"),("deu","German"),("spa","Spanish"),
        ("fra","French"),("hun","Hungarian"),("ita","Italian"),("jpn","Japanese"),
        ("kaz","Kazakh"),("kor","Korean"),("nor","Norwegian"),("pol","Polish"),("por","Portuguese"),
        ("rus","Russian"),("slv","Slovenian"),("swe","Swedish"),("tur","Turkish"),("ukr","Ukrainian"),
        ("vie","Vietnamese"),("chi_sim","Chinese (Simplified)"),("chi_tra","Chinese (Traditional)"),
    ];

    // The machine's UI language → its Tesseract model.
    internal static readonly (string Locale, string Code)[] LocaleToCode =
    [
        ("en-US","eng"),("bn","ben"),("cs-CZ","ces"),("de-DE","deu"),("es","spa"),
        ("fr-FR","fra"),("hu-HU","hun"),("it-IT","ita"),("ja-JP","jpn"),("kk-KZ","kaz"),
        ("ko-KR","kor"),("nb-NO","nor"),("pl-PL","pol"),("pt-BR","por"),("ru-RU","rus"),
        ("sl-SI","slv"),("sv-SE","swe"),("tr-TR","tur"),("uk-UA","ukr"),("vi-VN","vie"),
        ("zh-CN","chi_sim"),("zh-TW","chi_tra"),
    ];
}
