namespace KillerPDF.Services;

/// <summary>One unit of measurement as persisted and shown: its identifier, display symbol,
/// length in inches, and whether it is metric.</summary>
internal sealed record MeasureUnit(string Id, string Symbol, double Inches, bool Metric);
