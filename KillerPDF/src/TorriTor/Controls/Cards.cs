using System;

namespace TorriTor.Controls;

/// <summary>A command rendered as one slot of a card's pip row.</summary>
/// <param name="Glyph">Icon-font glyph.</param>
/// <param name="Caption">Text shown under the pip.</param>
/// <param name="Tip">Tooltip text.</param>
/// <param name="Gesture">Keys appended to the tooltip, e.g. "Ctrl+Z".</param>
/// <param name="Run">Executed on click, when Enabled.</param>
public sealed record CardAction(string Glyph, string Caption, string Tip, string Gesture, Action Run, bool Enabled = true);

/// <summary>A mutually exclusive option inside an app-menu dropdown.</summary>
public sealed record CardChoice(string Text, string Tip, string Gesture, bool On, Action Run, bool Enabled = true);

/// <summary>A tool available to the favorites bar.</summary>
/// <param name="Glyph">Icon-font glyph.</param>
/// <param name="Caption">Name shown under the icon.</param>
/// <param name="Keys">Chord activated on click, e.g. "Ctrl+T" or "Alt+H, N".</param>
/// <param name="Run">Action run on click.</param>
/// <param name="Mirror">Flip into a right-to-left bar's frame.</param>
/// <param name="Enabled">Whether the tool is active in the open document.</param>
public sealed record CardTile(string Glyph, string Caption, string Keys, Action Run,
                              bool Mirror = false, bool Enabled = true)
{
    /// <summary>What the tile displays under its icon.</summary>
    public string? Shown { get; init; }

    /// <summary>Extra words the caption doesn't contain.</summary>
    public string? Hint { get; init; }

    /// <summary>What the tile offers on drop.</summary>
    public System.Collections.Generic.IList<object>? Flyout { get; init; }

    /// <summary>The same things <see cref="Flyout"/> described, as tiles.</summary>
    public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<CardTile>>? FlyoutTiles { get; init; }

    /// <summary>Toggle state of the tile; null when it is not a toggle.</summary>
    public bool? Checked { get; init; }

    /// <summary>Whether activating the tile leaves the dropped card open.</summary>
    public bool KeepsOpen { get; init; }

    /// <summary>Explicit identity; when unset, <see cref="Key"/> is derived from the glyph.</summary>
    public string? Id { get; init; }

    /// <summary>The tile's identity: <see cref="Id"/>, else the glyph with a mark for mirrored tiles.</summary>
    internal string Key => Id ?? Glyph + (Mirror ? "~" : "");
}

/// <summary>
/// Reordering cards shared by the favorites bar and the app menu. The host supplies the tiles and
/// where the order is stored.
/// </summary>
public sealed class CardEdit
{
    /// <summary>
    /// Key starts empty, which suits a host with a single card; set it in an initializer when
    /// several hosts share tile identities.
    /// </summary>
    public CardEdit(Func<string> load, Action<string> save) { Load = load; Save = save; this.Key = ""; }

    /// <summary>The saved state, encoded by the caller however it likes.</summary>
    public Func<string> Load { get; }
    /// <summary>
    /// Receives the encoded state for Load to hand back later; the encoding is the caller's choice,
    /// so Load and Save must agree on it.
    /// </summary>
    public Action<string> Save { get; }

    /// <summary>Part of each tile's identity (<see cref="CardTile.Key"/>). Empty for a host with one.</summary>
    public string Key { get; init; }
    /// <summary>
    /// Defaults to no tile locked. A locked tile is one the user cannot move or hide, and its
    /// tooltip reads LockedTip.
    /// </summary>
    public Func<CardTile, bool> Locked { get; init; } = _ => false;
    /// <summary>Whether a tile belongs out of the bar until raised.</summary>
    public Func<CardTile, bool> DefaultHidden { get; init; } = _ => false;
    /// <summary>
    /// The labels from here down are the defaults shown while editing; a host can override each one
    /// in an initializer, for example to localize it.
    /// </summary>
    public string EditTip { get; init; } = "Customize this card";
    public string DoneTip { get; init; } = "Done";
    public string ResetTip { get; init; } = "Reset to default";
    public string ResetLabel { get; init; } = "Reset";
    public string HiddenLabel { get; init; } = "Hidden";
    public string HiddenHint { get; init; } = "Drag a tile here to hide it";
    /// <summary>
    /// Shown on locked tiles; the default says the tile cannot be hidden.
    /// </summary>
    public string LockedTip { get; init; } = "Always shown";
    /// <summary>Format for a moved tile: the caption, then position and count.</summary>
    public string MovedText { get; init; } = "{0}, position {1} of {2}";
}
