using System;

namespace KillerPDF.Presentation;

/// <summary>Immutable result of one precise display conversion attempt.</summary>
public sealed record PdfSdrDisplayConversion(PdfSdrConversionOutcome Outcome, long DisplayGeneration, string MonitorIdentity, string ProfileContentSha256, ReadOnlyMemory<byte> BgraPixels, string FailureOperation);
