using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace KillerPDF;

public class SignatureAnnotation : PlacedAnnotation
{
    /// <summary>When this signature was placed into an existing PDF signature field,
    /// the objnum of that field widget. Null for a free-form signature placed anywhere.</summary>
    public int? FieldObjectNumber { get; set; }

    /// <summary>Copies the field identity along with the history identity.</summary>
    internal override void CopyHistoryIdentityFrom(PageAnnotation source)
    {
        // The base call must stay so the HistoryId is copied too.
        base.CopyHistoryIdentityFrom(source);
        // Only a signature source carries a field number; from any other type the current value is
        // kept.
        if (source is SignatureAnnotation s) FieldObjectNumber = s.FieldObjectNumber;
    }

    /// <summary>The signature annotation tied to a given signature-field widget (by objnum), or null.</summary>
    internal static SignatureAnnotation? ForField(IEnumerable<PageAnnotation>? page, int objNum) =>
        page?.OfType<SignatureAnnotation>().FirstOrDefault(s => s.FieldObjectNumber == objNum);
    public List<List<Point>> Strokes { get; set; } = new();
    public double StrokeWidth { get; set; } = 2.5;
    public string? ImageData { get; set; }
    /// <summary>
    /// Null means no vector form, which is not the same as an empty list.
    /// </summary>
    public List<SignatureVector>? Vectors { get; set; }
}
