namespace KillerPdf.Engine.ColorManagement;

/// <summary>
/// How a document is soft-proofed: on or off, the printer profile it simulates (null while that
/// profile is missing), the rendering intent by name (null for the default) and whether the paper
/// colour is simulated too.
/// </summary>
public sealed record PdfDocumentProofSettings(bool Enabled, PdfColorProfile? PrinterProfile, string? RenderingIntent, bool SimulatePaper);
