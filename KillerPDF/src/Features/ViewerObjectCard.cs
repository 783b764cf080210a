using System.Windows.Controls;

namespace KillerPDF.Features;

/// <summary>One control in a card: its glyph, caption and gesture, the action it runs and
/// whether it is enabled; optionally a flyout to open, a checked state and a spare id.</summary>
internal sealed record ViewerCardTile(string Glyph, string Caption, string Gesture,
    Action Act, bool Enabled)
{
    /// <summary>
    /// Flyout, Checked and SpareId are optional and left unset by the positional constructor.
    /// </summary>
    public MenuItem? Flyout { get; init; }
    public bool? Checked { get; init; }
    public string SpareId { get; init; }
}

/// <summary>One card — one page — with its index, title, meta line and rows of tiles;
/// optionally a delete action, a card key and the glyphs that stay locked.</summary>
internal sealed record ViewerObjectCard(int PageIndex, string Title, string Meta,
    IReadOnlyList<IReadOnlyList<ViewerCardTile>> Rows)
{
    public Action Delete { get; init; }
    public string CardKey { get; init; }
    /// <summary>
    /// Defaults to an empty array, so no glyph stays locked unless set.
    /// </summary>
    public string[] LockedGlyphs { get; init; } = Array.Empty<string>();
}
