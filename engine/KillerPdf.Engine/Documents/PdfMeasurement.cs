using System.Globalization;
using System.Text;
using System.Text.Json;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// A drawing scale: <paramref name="Label"/> is the ratio as the operator sees it ("1 cm = 2 m"),
/// <paramref name="UnitsPerPoint"/> how many <paramref name="UnitSymbol"/> one PDF point stands
/// for, and <paramref name="Precision"/> the decimal places measurements are shown with.
/// </summary>
public sealed record PdfMeasurementProfile(string Label, double UnitsPerPoint, string UnitSymbol, int Precision);

/// <summary>One measurement of a document: its page (0-based), its kind, its label (the value as
/// shown) and the scale it was taken at, "-" when none.</summary>
public sealed record PdfMeasurementResult(int PageIndex, string Kind, string? Label, string Profile);

/// <summary>Measurements written out for a spreadsheet or another program; pages count from 1.</summary>
public static class PdfMeasurementReport
{
    /// <summary>A header row, then a row a measurement: page, kind, label, scale (empty for none).</summary>
    public static string ToCsv(IReadOnlyList<PdfMeasurementResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        var csv = new StringBuilder("page,kind,label,scale\r\n");
        foreach (var result in results)
            csv.Append((result.PageIndex + 1).ToString(CultureInfo.InvariantCulture)).Append(',').Append(PdfStructuredExportMacro.Csv(result.Kind)).Append(',')
                .Append(PdfStructuredExportMacro.Csv(result.Label ?? "")).Append(',')
                .Append(PdfStructuredExportMacro.Csv(result.Profile == "-" ? "" : result.Profile)).Append("\r\n");
        return csv.ToString();
    }

    /// <summary>An indented array of objects: page, kind, label, scale (null for none).</summary>
    public static string ToJson(IReadOnlyList<PdfMeasurementResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        return JsonSerializer.Serialize(results.Select(result => new
        {
            page = result.PageIndex + 1,
            kind = result.Kind,
            label = result.Label,
            scale = result.Profile == "-" ? null : result.Profile,
        }), new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
