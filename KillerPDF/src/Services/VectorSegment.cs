namespace KillerPDF.Services;

/// <summary>
/// One drawing instruction, after coordinate transformation. Absolute
/// commands only: by the time a segment exists, its coordinates are
/// absolute.
///
/// <para>
/// Pure: nothing here touches WPF.
/// </para>
/// </summary>
internal readonly record struct VectorSegment(
	VectorVerb Verb,
	double X1,
	double Y1,
	double X2,
	double Y2,
	double X,
	double Y)
{
	/// <summary>A move to an absolute point.</summary>
	internal static VectorSegment MoveTo(double x, double y)
		=> new(VectorVerb.Move, 0, 0, 0, 0, x, y);

	/// <summary>
	/// Only the end point is used, and the control fields stay zero.
	/// </summary>
	internal static VectorSegment LineTo(double x, double y)
		=> new(VectorVerb.Line, 0, 0, 0, 0, x, y);

	/// <summary>
	/// X1,Y1 and X2,Y2 are the two control points and X,Y the end point, in that order.
	/// </summary>
	internal static VectorSegment CubicTo(double x1, double y1, double x2, double y2, double x, double y)
		=> new(VectorVerb.Cubic, x1, y1, x2, y2, x, y);

	/// <summary>Only the verb matters. The rest are zero.</summary>
	internal static readonly VectorSegment ClosePath = new(VectorVerb.Close, 0, 0, 0, 0, 0, 0);
}
