namespace KillerPDF;

/// <summary>
/// The modifier layer of a key chord. The names are stored in the shortcut remap text
/// ("CtrlShift:D"), so they must not change.
/// </summary>
internal enum KbLayer { Base, Ctrl, CtrlShift, Shift, Alt, AltShift, CtrlAltShift }
