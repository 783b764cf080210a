using System.Collections.Generic;
using System.Linq;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>
/// Enforces the /MaxLen a PDF text field carries.
/// </summary>
static class FormTextLimit
{
    /// <summary>
    /// The length a string counts against the limit: its number of Unicode scalar values, so a surrogate pair
    /// counts as one character.
    /// </summary>
    internal static int Count(string text) => text.EnumerateRunes().Count();

    /// <summary>
    /// Whether an edited value may stand. A value that is already over the ceiling (a saved form that predates the
    /// limit) may only be shortened.
    /// </summary>
    internal static bool Accepts(string next, string previous, int maximum) =>
        maximum <= 0 || Count(next) <= maximum || Count(next) < Count(previous);

    /// <summary>Whether a value sits past the ceiling. Always false for a field that imposes none.</summary>
    internal static bool IsOver(string text, int maximum) => maximum > 0 && Count(text) > maximum;

    /// <summary>
    /// The tightest ceiling each field name carries across the whole document. Widgets that share a field name
    /// store a single value, so an edit has to honour the smallest of their limits; fields without a limit are
    /// left out.
    /// </summary>
    internal static IReadOnlyDictionary<string, int> SmallestByName(PdfDocument document)
    {
        var widgets = new PdfFormWidgetReader(document);
        var pageCount = PdfPageInformation.Read(document).Count;
        // Ordinal comparison keeps names that differ only in case as separate fields.
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        // Example: widgets named "zip" with limits 9 and then 5 leave 5, whatever page order they
        // appear in.
        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
            foreach (var widget in widgets.Read(pageIndex))
                if (widget.MaximumLength > 0 &&
                    (!result.TryGetValue(widget.FieldName, out var smallest) || widget.MaximumLength < smallest))
                    result[widget.FieldName] = widget.MaximumLength;
        // A widget with a limit of 0 or less never adds an entry or lowers one.
        return result;
    }
}
