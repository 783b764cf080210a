namespace KillerPdf.Engine.Formats.Djvu;

/// <summary>
/// Something a DjVu read or conversion could not keep. <see cref="Code"/> names the kind (the app
/// turns it into <c>Str_Djvu_Reason_&lt;Code&gt;</c>); <see cref="PageIndex"/> is null for the
/// document as a whole.
/// </summary>
public sealed record DjvuDiagnostic(string Code, int? PageIndex, string Message);
