namespace KillerPDF.Controls;

/// <summary>Which options bar a tool shows; None for a tool without one.</summary>
public enum ToolOptionsBarKind { None, Text, Draw, Crop, Redact }
