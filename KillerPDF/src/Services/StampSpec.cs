using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>
/// A watermark and page numbers to burn into a document. The settings are public fields, not
/// properties: ViewerStampBurn compares two specs field by field, and a watermark macro step sets
/// them by name. Ranges are page lists such as "1-3, 8"; empty means every page.
/// </summary>
internal sealed class StampSpec
{
    public bool WmEnabled;
    /// <summary>The watermark is the picture at WmImagePath rather than WmText.</summary>
    public bool WmIsImage;
    public string WmText = "";
    public string WmImagePath = "";
    public string WmRange = "";
    public double WmFontSize = 60;
    /// <summary>Degrees counter-clockwise, as the page is shown.</summary>
    public double WmAngle = 45;
    public double WmOpacity = 0.3;
    /// <summary>A picture watermark's width as a share of the shown page width.</summary>
    public double WmImageScale = 0.5;
    public byte WmColorR = 128;
    public byte WmColorG = 128;
    public byte WmColorB = 128;

    public bool NumbersEnabled;
    /// <summary>{n} is the page's number, {total} the last page's.</summary>
    public string NumFormat = "{n}";
    public string NumRange = "";
    public int NumStart = 1;
    public double NumFontSize = 10;
    /// <summary>Points between the number and the page edges it is set against.</summary>
    public double NumMargin = 24;
    public PdfPageFurnitureEdge NumEdge = PdfPageFurnitureEdge.Bottom;
    public PdfPageFurnitureAlignment NumAlignment = PdfPageFurnitureAlignment.Center;

    /// <summary>The family both stamps are set in; an installed fallback stands in when it is missing.</summary>
    public string FontName = "Arial";

    /// <summary>Every field is a value or an immutable string, so a member-wise copy is independent.</summary>
    public StampSpec Clone() => (StampSpec)MemberwiseClone();
}
