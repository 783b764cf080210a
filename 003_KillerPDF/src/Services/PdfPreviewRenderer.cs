using System.Buffers;
using System.Diagnostics.Tracing;
using KillerPdf.Engine;

namespace KillerPDF.Services;

/// <summary>
/// Outcomes of looking up a proof profile.
/// </summary>
public enum ProofProfileResolutionKind { Matched, Missing, Changed, NotSelected, Invalid, Unreadable }
/// <summary>
/// Severity classes for diagnostics reported during rendering.
/// </summary>
internal enum PdfRenderDiagnosticKind { Information, Recovery, Degraded, OmittedContent }
