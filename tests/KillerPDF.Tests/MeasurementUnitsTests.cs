using System.Globalization;
using KillerPDF.Services;

namespace KillerPDF.Tests;

public class MeasurementUnitsTests
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    [Fact]
    public void CalibratedScaleTurnsPagePointsIntoRealLengths()
    {
        // A quarter inch on paper is ten feet: 183 pt is 101 2/3 ft.
        var feetPerPoint = MeasurementUnits.UnitsPerPoint(0.25, "in", 10, "ft");
        Assert.Equal("0.25 in = 10 ft", MeasurementUnits.RatioText(0.25, "in", 10, "ft"));
        Assert.Equal("101' 8\"", MeasurementUnits.FormatLength(183 * feetPerPoint, MeasurementUnits.FeetAndInches, 0, Invariant));
        // 101 2/3 ft × 0.3048 is 30.988 m, which shows as 30.99 at two places.
        Assert.Equal("30.99 m", MeasurementUnits.FormatLength(183 * MeasurementUnits.ConvertScale(feetPerPoint, "ft", "m"), "m", 2, Invariant));
        Assert.Throws<ArgumentOutOfRangeException>(() => MeasurementUnits.UnitsPerPoint(double.NaN, "in", 10, "ft"));
    }

    [Fact]
    public void FeetAndInchesCarryRoundingAndDropTheSignOfZero()
    {
        // 11.96 in rounds to 12, which carries into a whole foot.
        Assert.Equal("1' 0\"", MeasurementUnits.FormatLength(11.96 / 12, MeasurementUnits.FeetAndInches, 0, Invariant));
        // A value that rounds to zero shows without a minus sign.
        Assert.Equal("0' 0\"", MeasurementUnits.FormatLength(-0.001, MeasurementUnits.FeetAndInches, 0, Invariant));
        Assert.Equal("-2' 6\"", MeasurementUnits.FormatLength(-2.5, MeasurementUnits.FeetAndInches, 0, Invariant));
    }

    [Fact]
    public void TypedLengthsReadTheLocalDecimalCommaAndMustBePositive()
    {
        var comma = (CultureInfo)Invariant.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.NumberFormat.NumberGroupSeparator = ".";
        Assert.True(MeasurementUnits.TryParseLength(" 4,5 ", comma, out var value) && value == 4.5);
        // A point is still read as the decimal mark even where the culture uses it to group
        // digits.
        Assert.True(MeasurementUnits.TryParseLength("4.5", comma, out value) && value == 4.5);
        Assert.False(MeasurementUnits.TryParseLength("-1", comma, out _));
        // 1e400 overflows a double, and it is rejected like a negative value.
        Assert.False(MeasurementUnits.TryParseLength("1e400", Invariant, out _));
    }
}
