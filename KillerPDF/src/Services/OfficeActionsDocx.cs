/*
 * Enums for paragraph and cell alignment, field kinds, line rules, tab kinds and vertical text
 * position.
 */
namespace KillerPDF.Services;

internal enum OfficeAlignment
{
    Left,
    Center,
    Right,
    Justify
}

internal enum OfficeCellAlignment
{
    Top,
    Center,
    Bottom
}

internal enum OfficeFieldKind
{
    Page,
    NumPages
}

/// <summary>
/// Multiple comes first, so it is the default zero value.
/// </summary>
internal enum OfficeLineRule
{
    Multiple,
    Exact,
    AtLeast
}

internal enum OfficeTabKind
{
    Left,
    Center,
    Right,
    Decimal
}

internal enum OfficeVerticalPosition
{
    Baseline,
    Superscript,
    Subscript
}
