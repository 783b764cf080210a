using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;

namespace KillerPDF;

/// <summary>
/// One stroke/shape of a vector signature: path data plus its fill, stroke and pen settings.
/// </summary>
public class SignatureVector
{
    public string Data { get; set; } = "";
    public uint? Fill { get; set; }
    public uint? Stroke { get; set; }
    public double StrokeWidth { get; set; } = 1;
    public bool EvenOdd { get; set; }
    public int LineCap { get; set; }
    public int LineJoin { get; set; }
}

/// <summary>
/// A plain X/Y pair used for the strokes stored in SavedSignature.
/// </summary>
public class SerializablePoint
{
    public double X { get; set; }
    public double Y { get; set; }
}

public class SavedSignature
{
    /// <summary>
    /// A fresh 32-hex-digit GUID with no hyphens per instance; when deserializing, a stored Id
    /// replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Signature";
    public SignatureKind Kind { get; set; }
    public double StrokeWidth { get; set; } = 2.5;
    public List<List<SerializablePoint>> Strokes { get; set; } = new();
    public double CanvasWidth { get; set; } = 400;
    public double CanvasHeight { get; set; } = 150;
    public string? ImageData { get; set; }
    public List<SignatureVector>? Vectors { get; set; }
    public string? SourceImageData { get; set; }
    /// <summary>
    /// Null means no ink colour was chosen, so it is never mixed up with a colour value of 0.
    /// </summary>
    public uint? InkColor { get; set; }
    // Extraction settings, kept so the signature can be re-extracted later.
    public double Feather { get; set; }
    /// <summary>
    /// Nullable, unlike Feather and Weight, so an unset threshold is told apart from 0.
    /// </summary>
    public double? Threshold { get; set; }
    public double Weight { get; set; }
}
