namespace KillerPDF.Controls;

/// <summary>The motif layouts: the chrome strip, the window-wide sleeve, and a single pane.</summary>
internal enum TrashPolkaLayout { Chrome, FullSleeve, Pane }
