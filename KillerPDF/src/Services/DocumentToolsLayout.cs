using System.Windows.Input;

namespace KillerPDF.Services;

/// <summary>
/// Grouping and column arithmetic for the Document tools panel. The panel presents a flat ordered list
/// of tool panels as headed sections read one column at a time, so the presentation must follow the same
/// order as the traversal arrays — that is an invariant, not a convention.
/// </summary>
internal static class DocumentToolsLayout
{
    internal const string ReportsKey = "Str_DocTools_GroupReports";
    internal const string EditKey = "Str_DocTools_GroupEdit";
    internal const string AutomationKey = "Str_DocTools_GroupAutomation";

    /// <summary>Sections in presentation order.</summary>
    private static readonly string[] SectionOrder = [ReportsKey, EditKey, AutomationKey];

    /// <summary>Section heading of every document tool panel.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> SectionOf =
        new(StringComparer.Ordinal)
        {
            ["Str_DocumentTools_Preflight"] = ReportsKey,
            ["Str_CM_Title"] = ReportsKey,
            ["Str_DocumentTools_PrintProduction"] = ReportsKey,
            ["Str_DocumentTools_Separations"] = ReportsKey,
            ["Str_DocumentTools_Accessibility"] = ReportsKey,
            ["Str_DocumentTools_Signatures"] = ReportsKey,
            ["Str_CertCatalog_Title"] = ReportsKey,
            ["Str_DocumentTools_Layers"] = ReportsKey,
            ["Str_DocumentTools_Portfolio"] = ReportsKey,
            ["Str_DocumentTools_Measurements"] = ReportsKey,
            ["Str_DocumentTools_NavigationAudit"] = ReportsKey,
            ["Str_DocumentTools_StructuralComparison"] = ReportsKey,

            ["Str_NativePdf_Convert"] = EditKey,
            ["Str_DocumentTools_EditLayers"] = EditKey,
            ["Str_DocumentTools_EditPortfolio"] = EditKey,
            ["Str_DocumentTools_EditPortfolioStructure"] = EditKey,
            ["Str_DocumentTools_EditAttachments"] = EditKey,
            ["Str_DocumentTools_Comments"] = EditKey,
            ["Str_DocumentTools_AutoBookmarks"] = EditKey,
            ["Str_DocumentTools_PageLabels"] = EditKey,
            ["Str_DocumentTools_InitialView"] = EditKey,
            ["Str_DocumentTools_InsertToc"] = EditKey,

            ["Str_Guided_Title"] = AutomationKey,
            ["Str_DocumentTools_Macros"] = AutomationKey,
            ["Str_DocumentTools_DataMerge"] = AutomationKey,
            ["Str_DocumentTools_FormData"] = AutomationKey,
            ["Str_DocumentTools_BookmarkData"] = AutomationKey,
            ["Str_DocumentTools_ProductionLayouts"] = AutomationKey,
        };

    /// <summary>
    /// Groups tool keys into their non-empty sections, in presentation order. Panel order inside a
    /// section is preserved, so the traversal arrays and the columns the headings cover enumerate the
    /// panels the same way.
    /// </summary>
    internal static IReadOnlyList<(string Key, IReadOnlyList<string> Tools)> Group(IEnumerable<string> tools)
    {
        // One list per section is made in advance, so sections[section] below never misses: every
        // value in SectionOf is a member of SectionOrder.
        var sections = SectionOrder.ToDictionary(key => key, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var key in tools)
        {
            if (!SectionOf.TryGetValue(key, out var section))
            {
                // A tool with no section throws rather than being dropped, so a new panel cannot
                // silently vanish from the panel. Duplicate keys are kept twice.
                throw new ArgumentException($"The Document tools panel has no section for {key}.", nameof(tools));
            }
            sections[section].Add(key);
        }

        // Empty sections are left out, so no heading appears over nothing.
        return
        [
            .. SectionOrder
                .Where(key => sections[key].Count > 0)
                .Select(key => ((string Key, IReadOnlyList<string> Tools))(key, sections[key])),
        ];
    }

    /// <summary>Narrowest column width of the panel reflow.</summary>
    internal const double MinColumnWidth = 60;

    /// <summary>Panel columns that fit the width, never fewer than one.</summary>
    internal static int Columns(double width)
        => !double.IsFinite(width) || width <= 0 ? 1 : Math.Max(1, (int)Math.Floor(width / MinColumnWidth));

    /// <summary>
    /// The same for the accessible layout, whose horizontal strip allows each column to be wider.
    /// Never more columns than tools.
    /// </summary>
    internal const double MinStripColumnWidth = 92;

    internal static int Columns(double width, bool strip, int mostTools)
    {
        if (!strip)
        {
            return Columns(width);
        }
        if (!double.IsFinite(width) || width <= 0)
        {
            return 1;
        }
        // With the strip, 400 / 92 floors to 4 columns, which mostTools then limits. A mostTools
        // of 0 or less still yields 1.
        return Math.Max(1, Math.Min((int)Math.Floor(width / MinStripColumnWidth), mostTools));
    }

    /// <summary>
    /// Layout switcher mnemonic for a key. Letters and zero count unmodified or with Shift, and with
    /// Ctrl+Shift only when that chord was just pressed.
    /// </summary>
    internal static char? ChordKey(Key key, ModifierKeys modifiers, bool chordJustPressed)
    {
        // Alt, Windows or Ctrl alone, or any combination other than exactly Ctrl+Shift, never
        // yields a mnemonic. The same applies to Ctrl+Shift while that chord is held rather than
        // just pressed.
        if (modifiers is not (ModifierKeys.None or ModifierKeys.Shift)
            && !(chordJustPressed && modifiers == (ModifierKeys.Control | ModifierKeys.Shift)))
        {
            return null;
        }
        if (key is Key.D0 or Key.NumPad0)
        {
            return '0';
        }
        // Letters come back uppercase whether or not Shift is held. The cast relies on Key.A to
        // Key.Z being contiguous.
        return key is >= Key.A and <= Key.Z ? (char)('A' + (key - Key.A)) : null;
    }
}
