using System.Globalization;

namespace KillerPDF.Services;

/// <summary>
/// Keeps the exact zoom <see cref="double"/> after the legacy 7-value viewport fields. Older readers
/// ignore the trailing field and obtain their previous rounded value.
/// </summary>
internal static class DocumentViewportState
{
    /// <summary>
    /// Round-trip "R" formatting in the invariant culture keeps the full double, with "." as the
    /// separator. Null, zero, negative or non-finite zooms write nothing, so the output stays the
    /// legacy 7 fields.
    /// </summary>
    internal static string AppendTrueZoom(string legacyFields, double? trueZoom)
        => trueZoom is { } value && double.IsFinite(value) && value > 0
            ? legacyFields + "|" + value.ToString("R", CultureInfo.InvariantCulture)
            : legacyFields;

    /// <summary>
    /// New readers prefer the exact field and otherwise fall back to the legacy rounded value when the
    /// viewport was continuous.
    /// </summary>
    internal static double? ReadTrueZoom(IReadOnlyList<string> fields, double legacyZoom, bool legacyContinuous)
    {
        // The exact zoom is the 8th field, index 7. Fields that are missing, unparsable,
        // non-finite or not positive fall through to the legacy rule.
        if (fields.Count >= 8
            && double.TryParse(fields[7], NumberStyles.Float, CultureInfo.InvariantCulture, out var exact)
            && double.IsFinite(exact)
            && exact > 0)
        {
            return exact;
        }
        // A non-continuous legacy viewport yields null, so its rounded zoom is never adopted as
        // exact.
        return legacyContinuous && double.IsFinite(legacyZoom) && legacyZoom > 0 ? legacyZoom : null;
    }
}
