namespace KillerPdf.Engine.Writing;

/// <summary>
/// One reference a rewritten copy repaired: object <see cref="ObjectNumber"/> of the source named
/// object <see cref="MissingObjectNumber"/>, which the file does not hold, and the copy holds null
/// there instead (as readers take a reference to a missing object).
/// </summary>
public sealed record PdfReferenceRepair(int ObjectNumber, int MissingObjectNumber);
