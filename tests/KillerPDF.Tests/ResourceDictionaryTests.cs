using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace KillerPDF.Tests;

/// <summary>
/// The resource keys the program's code names must be in the dictionaries it loads: a missing
/// string shows its raw key, and a missing style or value makes FindResource throw.
/// </summary>
public class ResourceDictionaryTests
{
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly string App = Path.Combine(RepoRoot(), "KillerPDF");

    [Fact]
    public void EveryStringKeyTheCodeNamesHasAnEnglishText()
    {
        var english = Keys(Path.Combine(App, "Strings", "en-US.xaml"));
        // A key must end in a letter or digit, so prefixes such as "Str_Theme_" that code joins
        // with an enum name are not taken as keys. The joined keys are added below.
        var named = Sources().SelectMany(text => Regex.Matches(text, "\"(Str_[A-Za-z0-9_]*[A-Za-z0-9])\"").Select(m => m.Groups[1].Value)).ToHashSet();
        // Keys composed from enum member names: (file, enum, prefix).
        (string Source, string Enum, string Prefix)[] composed =
        [
            ("KillerPDF/src/Services/ShellServices.cs", "Theme", "Str_Theme_"),
            ("KillerPDF/src/Services/Accent.cs", "Accent", "Str_Color_"),
            ("engine/KillerPdf.Engine/Diagnostics/PdfDiagnosticSeverity.cs", "PdfDiagnosticSeverity", "Str_Rep_Severity_"),
            ("engine/KillerPdf.Engine/Diagnostics/PdfDiagnosticSeverity.cs", "PdfDiagnosticCode", "Str_Rep_Pre_Structural_"),
            ("engine/KillerPdf.Engine/Diagnostics/PdfAccessibilityReport.cs", "PdfAccessibilityFindingCode", "Str_Rep_A11y_"),
            ("engine/KillerPdf.Engine/Diagnostics/PdfStructuralComparison.cs", "PdfStructuralChangeKind", "Str_Rep_Change_"),
            .. new[] { "PdfSignatureValidationStatus", "PdfCertificateTrustStatus", "PdfRevocationStatus", "PdfSignatureTimestampStatus", "PdfCertificateTimeStatus" }
                .Select(status => ("engine/KillerPdf.Engine/Signing/PdfSignatureInspectionReport.cs", status, "Str_Rep_Status_")),
        ];
        // An enum member cannot start with a digit, so the member SE98 stands for the key suffix
        // 98SE.
        foreach (var (file, type, prefix) in composed)
            named.UnionWith(Members(File.ReadAllText(Path.Combine(RepoRoot(), file)), type)
                .Select(member => prefix + (member == "SE98" ? "98SE" : member)));

        // A floor on the count catches a pattern that quietly stops matching and would otherwise
        // pass with an empty set.
        Assert.True(named.Count > 700);
        Assert.Empty(named.Where(key => !english.Contains(key)).Order());
    }

    [Fact]
    public void EveryThemeHasEveryResourceKeyTheCodeLooksUp()
    {
        // Only literal keys in FindResource, SetResourceReference or an indexer are found; keys
        // built at run time go unchecked. String keys are left to the test above.
        var looked = Sources().SelectMany(text => Regex.Matches(text,
                "(?:FindResource\\(|SetResourceReference\\([^,()]+,|Resources\\[)\\s*\"([A-Za-z]\\w*)\"\\s*[)\\]]")
            .Select(m => m.Groups[1].Value))
            .Where(key => !key.StartsWith("Str_", StringComparison.Ordinal)).ToHashSet();
        string shell = File.ReadAllText(Path.Combine(App, "src", "Services", "ShellServices.cs"));

        // Guards the pattern itself: this known lookup must be found.
        Assert.Contains("ThemeRadio", looked);
        // Each Theme member names a file under Themes.
        foreach (string theme in Members(shell, "Theme"))
        {
            var keys = Keys(Path.Combine(App, "Themes", theme + ".xaml"));
            Assert.Empty(looked.Where(key => !keys.Contains(key)).Select(key => theme + ": " + key).Order());
        }
    }

    /// <summary>The x:Key of every entry, following merged dictionaries by their Source.</summary>
    private static HashSet<string> Keys(string file)
    {
        XElement root = XDocument.Load(file).Root!;
        // Only direct children of the root are read.
        var keys = root.Elements().Select(e => (string?)e.Attribute(Xaml + "Key")).OfType<string>().ToHashSet();
        foreach (XElement merged in root.Descendants().Where(e => e.Name.LocalName == "ResourceDictionary" && e.Attribute("Source") is not null))
            keys.UnionWith(Keys(Path.Combine(Path.GetDirectoryName(file)!, (string)merged.Attribute("Source")!)));
        return keys;
    }

    private static IEnumerable<string> Sources() =>
        Directory.EnumerateFiles(Path.Combine(App, "src"), "*.cs", SearchOption.AllDirectories)
            .Select(File.ReadAllText);

    /// <summary>The member names of an enum declared in the source, its comments left out.</summary>
    private static IEnumerable<string> Members(string source, string enumName) =>
        Regex.Replace(Regex.Match(source, "enum " + enumName + "\\s*\\{([^}]*)\\}").Groups[1].Value, "//.*", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    internal static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "KillerPDF.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
