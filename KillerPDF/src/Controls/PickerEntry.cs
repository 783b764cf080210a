namespace KillerPDF.Controls;

/// <summary>One file or folder of a picker listing; folders have size 0.</summary>
public sealed record PickerEntry(string Name, string Path, bool IsFolder, long Size, DateTime Modified);
