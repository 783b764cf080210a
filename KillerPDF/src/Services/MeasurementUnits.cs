using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace KillerPDF.Services;

/// Unit vocabulary shared by the measurement tools and their settings: ids, factors, and the bit of
/// formatting/parsing that would otherwise be re-derived in each place.
internal static class MeasurementUnits
{
    /// Every unit, in the order pickers list them. Factors are what a unit is worth in inches.
    internal static readonly MeasureUnit[] All =
    [
        new("in", "in", 1, false),
        new("ft", "ft", 12, false),
        new(FeetAndInches, "ft-in", 12, false),
        new("yd", "yd", 36, false),
        new("mi", "mi", 63_360, false),
        new("mm", "mm", 1 / 25.4, true),
        new("cm", "cm", 0.39370078740157477, true),
        new("m", "m", 1_000 / 25.4, true),
        new("km", "km", 39370.07874015748, true),
        new("pt", "pt", 1.0 / 72, false),
    ];

    /// Compound display unit (feet as whole feet plus leftover inches); never a valid file format.
    internal const string FeetAndInches = "ft-in";

    /// Units a person would type a distance or a point position in.
    internal static IEnumerable<MeasureUnit> Offered => All.Where(unit => unit.Id != "pt");

    /// <summary>
    /// Ids compare ordinally and case-sensitively, so "IN" or "Ft" is not found.
    /// </summary>
    internal static bool TryFind(string id, out MeasureUnit unit)
    {
        unit = All.FirstOrDefault(candidate => candidate.Id == id);
        return unit is not null;
    }

    /// <summary>
    /// Unknown or null ids fall back to inches, the first entry, instead of throwing.
    /// </summary>
    internal static MeasureUnit Find(string id) => TryFind(id, out var unit) ? unit : All[0];

    /// The setting's fallback for a region: metric regions get millimeters, everywhere else inches.
    internal static string DefaultUnitId(bool metric) => metric ? "mm" : "in";

    /// Whether this machine's region uses metric. A region that can't be read counts as not.
    internal static bool RegionIsMetric()
    {
        try
        {
            // A culture-neutral current culture makes RegionInfo throw ArgumentException, which is
            // caught below.
            return RegionInfo.CurrentRegion.IsMetric;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// Sensible precision for results reported in a unit (miles and kilometers want more decimals).
    internal static int DefaultPrecision(string id) => id switch
    {
        "mm" => 1,
        FeetAndInches => 0,
        "mi" or "km" => 3,
        _ => 2,
    };

    /// Page units that show as one actual-size unit on screen (300 pt is about 4.167 in).
    internal static double ActualSizeUnitsPerPoint(string id) => (1d / 72) / Find(id).Inches;

    /// How many real units one page point spans, given a ratio of a paper length to a real length.
    /// Lengths must be positive and finite.
    internal static double UnitsPerPoint(double paperLength, string paperUnit, double realLength, string realUnit)
    {
        // The negated comparisons also reject NaN, which would otherwise slip past the <= 0 tests.
        if (paperLength <= 0 || realLength <= 0 || !double.IsFinite(paperLength) || !double.IsFinite(realLength))
            throw new ArgumentOutOfRangeException(nameof(paperLength), "Scale lengths must be positive.");
        // Paper length goes to points through inches times 72; e.g. 0.25 in = 10 ft gives 10 / 18
        // ≈ 0.556 ft per point.
        return realLength / (paperLength * Find(paperUnit).Inches * 72);
    }

    /// A unitsPerPoint figure re-expressed in another unit: 1 pt = unitsPerPoint paper units scales to
    /// unitsPerPoint units-per-point * fromUnit.Inches / toUnit.Inches of the target (in -> mm: *25.4).
    internal static double ConvertScale(double unitsPerPoint, string fromUnit, string toUnit) =>
        unitsPerPoint * Find(fromUnit).Inches / Find(toUnit).Inches;

    /// True when the unit is a known one that can be re-expressed in another unit.
    internal static bool CanConvert(string unit) => TryFind(unit, out _);

    /// "0.3 in = 1 ft", reading each side in its own unit.
    internal static string RatioText(double paperLength, string paperUnit, double realLength, string realUnit) =>
        $"{paperLength.ToString("0.######", CultureInfo.InvariantCulture)} {RatioSymbol(paperUnit)}"
        + $" = {realLength.ToString("0.######", CultureInfo.InvariantCulture)} {RatioSymbol(realUnit)}";

    /// The "1 … = 1 …" ratio that loads a unit's true size.
    internal static string ActualSizeText(string unit) => RatioText(1, unit, 1, unit);

    /// <summary>
    /// The ratio shows ft-in as plain feet, since a scale side is a single number, not a
    /// feet-plus-inches pair.
    /// </summary>
    private static string RatioSymbol(string unit) =>
        unit == FeetAndInches ? Find("ft").Symbol : Symbol(unit);

    /// <summary>
    /// An unknown id is shown as typed rather than replaced by the inch symbol.
    /// </summary>
    internal static string Symbol(string unit) => TryFind(unit, out var found) ? found.Symbol : unit;

    /// "12' 3\"" for ft-in, otherwise e.g. "19.25 in" or "4.82 m".
    internal static string FormatLength(double value, string unit, int precision, CultureInfo culture)
    {
        // Precision is clamped so a corrupt setting can't ask the "N" format for an unbounded
        // number of decimals.
        precision = Math.Clamp(precision, 0, 6);
        if (unit == FeetAndInches)
            return FeetAndInchesText(value, precision, culture);
        return $"{Clean(value.ToString("N" + precision, culture))} {Symbol(unit)}";
    }

    /// Same rules as lengths, with a superscript square.
    internal static string FormatArea(double value, string unit, int precision, CultureInfo culture)
    {
        precision = Math.Clamp(precision, 0, 6);
        // Area in ft-in is reported in square feet, since a feet-plus-inches split has no meaning
        // for area.
        var symbol = unit == FeetAndInches ? Find("ft").Symbol : Symbol(unit);
        return $"{Clean(value.ToString("N" + precision, culture))} {symbol}²";
    }

    internal static string FormatAngle(double degrees, CultureInfo culture) =>
        Clean(degrees.ToString("N1", culture)) + "°";

    /// Rounds the total inches first, then splits, so a value just under a foot reads 1' 0"
    /// rather than 0' 12".
    private static string FeetAndInchesText(double feet, int precision, CultureInfo culture)
    {
        // The sign is dropped here and restored below; rounding works on the magnitude so
        // negatives split the same way.
        var totalInches = Math.Round(Math.Abs(feet) * 12d, precision, MidpointRounding.AwayFromZero);
        var wholeFeet = Math.Floor(totalInches / 12d);
        // Re-rounding strips floating error from the subtraction, e.g. 144.0000001 - 144 read as
        // 0.0000001.
        var inches = Math.Round(totalInches - wholeFeet * 12d, precision, MidpointRounding.AwayFromZero);
        // Rounding can still land on 12 at low precision; carry it so 11.96 in at precision 0
        // reads 1' 0".
        if (inches >= 12)
        {
            wholeFeet++;
            inches -= 12;
        }
        // A negative value that rounds to zero shows no sign, so -0.001 ft reads 0' 0" rather than
        // -0' 0".
        var sign = feet < 0 && totalInches > 0 ? "-" : "";
        return $"{sign}{wholeFeet.ToString("N0", culture)}' " +
               Clean(inches.ToString("N" + precision, culture)) + "\"";
    }

    /// Numbers group with a narrow no-break space (the framework's number format); swap it for a
    /// regular no-break one so text labels, automation, and screenshots compare clean.
    private static string Clean(string text) => text.Replace('\u202F', '\u00A0');

    /// Parses "4.5", "4,5", "1e2". Stays strictly positive and finite.
    internal static bool TryParseLength(string text, CultureInfo culture, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var trimmed = text.Trim();
        // The local culture is tried first, so "4,5" in a comma-decimal culture is 4.5; invariant
        // then catches "4.5" typed there. Thousands separators come last, or "4.5" would read 45.
        if (double.TryParse(trimmed, NumberStyles.Float, culture, out value) ||
            double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
            double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands, culture, out value))
            return double.IsFinite(value) && value > 0;
        return false;
    }
}
