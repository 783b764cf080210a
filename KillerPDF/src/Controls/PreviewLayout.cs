namespace KillerPDF.Controls;

/// <summary>How preview pages pair into spreads: one page, two pages, or a book with the cover alone.</summary>
internal enum PreviewLayout { Single, TwoPage, Book }
