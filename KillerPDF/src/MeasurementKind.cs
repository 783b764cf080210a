namespace KillerPDF;

/// <summary>
/// What a measurement reports. Distance comes first, so a new measurement is a distance.
/// </summary>
public enum MeasurementKind { Distance, Perimeter, Area, Angle }
