using System;

namespace KillerPDF.Services;

/// <summary>
/// A 2D affine transform, as the matrix SVG uses for <c>transform=</c>:
///
/// <code>
/// x' = A*x + C*y + E
/// y' = B*x + D*y + F
/// </code>
///
/// <para>
/// Composition convention. <see cref="After"/> is this transform times the
/// inner transform, so a point maps <c>this(inner(p))</c>.
/// </para>
///
/// <para>
/// Pure and struct-valued: no WPF.
/// </para>
/// </summary>
internal readonly record struct VectorTransform(
	double A,
	double B,
	double C,
	double D,
	double E,
	double F)
{
	/// <summary>The identity, for when no transform is in play.</summary>
	internal static readonly VectorTransform Identity = new(1, 0, 0, 1, 0, 0);

	/// <summary>A pure translation.</summary>
	internal static VectorTransform Translate(double x, double y) => new(1, 0, 0, 1, x, y);

	/// <summary>A scale along each axis.</summary>
	internal static VectorTransform Scale(double x, double y) => new(x, 0, 0, y, 0, 0);

	/// <summary>
	/// This transform times the inner transform: <c>this * inner</c>, i.e.
	/// the inner transform applies to the point first. Callers that want
	/// <c>inner * this</c> swap the arguments themselves.
	/// </summary>
	internal VectorTransform After(VectorTransform inner) => new(
		A * inner.A + C * inner.B,
		B * inner.A + D * inner.B,
		A * inner.C + C * inner.D,
		B * inner.C + D * inner.D,
		A * inner.E + C * inner.F + E,
		B * inner.E + D * inner.F + F);

	/// <summary>Map one point through the affine.</summary>
	internal (double X, double Y) Apply(double x, double y)
		=> (A * x + C * y + E, B * x + D * y + F);

	/// <summary>
	/// How much this transform stretches a length, taken as the square root
	/// of the absolute determinant <c>A*D - B*C</c>, i.e. of how much the
	/// unit square's area stretches.
	/// </summary>
	internal double LengthScale => Math.Sqrt(Math.Abs(A * D - B * C));
}
