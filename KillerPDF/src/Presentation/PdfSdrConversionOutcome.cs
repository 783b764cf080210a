/*
 * Reports how a conversion attempt ended: converted, stale or unavailable.
 */
using System.Collections.Concurrent;

namespace KillerPDF.Presentation;

public enum PdfSdrConversionOutcome { Converted, Stale, Unavailable }
