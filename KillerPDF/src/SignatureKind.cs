namespace KillerPDF;

/// <summary>
/// A full signature or initials. Signature is 0, so a saved entry without a kind reads as a
/// signature.
/// </summary>
public enum SignatureKind { Signature, Initials }
