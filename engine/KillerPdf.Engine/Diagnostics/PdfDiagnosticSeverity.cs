namespace KillerPdf.Engine.Diagnostics;

/// <summary>How much a finding weighs: an Error fails the check it belongs to, a Warning or an
/// Information does not.</summary>
public enum PdfDiagnosticSeverity
{
    Information,
    Warning,
    Error,
}

/// <summary>
/// Faults in the file's own layout, found in its bytes. A preflight reports them as
/// "Structural.&lt;name&gt;" with the byte offset where the fault lies as its one argument.
/// </summary>
public enum PdfDiagnosticCode
{
    /// <summary>No "%PDF-" header in the first 1024 bytes.</summary>
    HeaderMissing,

    /// <summary>No "%%EOF" marker in the last 1024 bytes.</summary>
    EndOfFileMissing,

    /// <summary>The last startxref names no cross-reference section.</summary>
    CrossReferenceOffsetInvalid,

    /// <summary>A cross-reference table entry names an offset where its object does not start.</summary>
    ObjectOffsetInvalid,
}
