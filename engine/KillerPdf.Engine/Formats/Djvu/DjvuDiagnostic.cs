namespace KillerPdf.Engine.Formats.Djvu;

/// <summary>Something a DjVu document (or another native format's text) could not give as it is:
/// <paramref name="Code"/> names the kind (the app shows it through Str_Djvu_Reason_&lt;Code&gt;),
/// <paramref name="PageIndex"/> the page when it concerns one.</summary>
public sealed record DjvuDiagnostic(string Code, int? PageIndex, string Message);
