namespace KillerPDF.ViewModels;

/// <summary>How the viewer lays out pages.</summary>
internal enum ViewMode { Continuous, Single, TwoPage, Grid, BookMode }

/// <summary>How the viewer sizes pages: at their actual size or to fit the width or the whole page.</summary>
internal enum FitMode { ActualSize, FitWidth, FitPage }
