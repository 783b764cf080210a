namespace KillerPDF;

/// <summary>
/// _customByOriginal is the source of truth, keyed by "Layer:Id" with the label ignored.
/// _originalByCustom is its inverse and must be rebuilt after every change.
/// </summary>
internal sealed class ShortcutRemap
{
  private readonly Dictionary<string, KsCap> _customByOriginal = new(StringComparer.Ordinal);
  private readonly Dictionary<string, KsCap> _originalByCustom = new(StringComparer.Ordinal);
  internal static IReadOnlyList<ShortcutCommand> Commands { get; } = BuildCommands();

  internal static string Name(KsCap cap) => cap.Layer + ":" + cap.Id;

  private static string Name(KbLayer layer, string id) => layer + ":" + id;

  /// <summary>
  /// The key names a command can be moved to: A-Z, D0-D9, Del, Ins and F1-F12.
  /// </summary>
  internal static bool IsAssignable(string id)
  {
    // && binds tighter than ||: a single letter, D plus one digit, Del or Ins.
    if (id.Length == 1 && id[0] is >= 'A' and <= 'Z' ||
        id.Length == 2 && id[0] == 'D' && char.IsDigit(id[1]) ||
        id == "Del" || id == "Ins")
      return true;
    return id.Length is 2 or 3 && id[0] == 'F' &&
      int.TryParse(id[1..], out int n) && n is >= 1 and <= 12;
  }

  /// <summary>
  /// Whether the command bound to this chord may be moved to another key.
  /// F2, %ctrl%+%shift%+K, plain F1 and F12, and %alt%+C and %alt%+W stay fixed.
  /// </summary>
  internal static bool IsRemappable(KsCap cap)
  {
    bool accept = IsAssignable(cap.Id) && cap.Id != "F2" &&
      (cap.Layer != KbLayer.CtrlShift || cap.Id != "K");
    if (accept && cap.Layer == KbLayer.Base && cap.Id is "F1" or "F12")
      accept = false;
    if (accept && cap.Layer == KbLayer.Alt && cap.Id is "C" or "W")
      accept = false;
    return accept;
  }

  internal KsCap Effective(KsCap original) =>
    _customByOriginal.TryGetValue(Name(original), out var custom) ? custom : original;

  internal bool IsCustomized(KsCap original) => _customByOriginal.ContainsKey(Name(original));
  internal int Count => _customByOriginal.Count;

  /// <summary>Maps a chord to the command it now performs.</summary>
  internal (KbLayer Layer, string Id)? Translate(KbLayer layer, string id)
  {
    string chord = Name(layer, id);
    if (_originalByCustom.TryGetValue(chord, out var original))
      return (original.Layer, original.Id);
    if (_customByOriginal.ContainsKey(chord))
      return null; // The command has been moved off this chord.
    return (layer, id);
  }

  /// <summary>
  /// Returns the label of the command already holding the chord, or null otherwise, including when
  /// the gates refuse.
  /// </summary>
  internal string? Assign(KsCap original, KsCap custom)
  {
    if (!IsRemappable(original) || !IsAssignable(custom.Id)) return null;
    string chord = Name(custom);
    // Each chord resolves to one command, so a duplicate would silently
    // steal another binding. Reject it instead.
    foreach (var binding in ShortcutTable.KsAll)
    foreach (var cap in binding.Caps)
    {
      // Compares against effective chords, so chords freed by a move are available and chords
      // taken by a move are not. Fixed bindings still block.
      if (Name(cap) != Name(original) && Name(Effective(cap)) == chord)
        return string.IsNullOrEmpty(cap.LabelKey) ? binding.LabelKey : cap.LabelKey;
    }
    // Assigning a command its own chord removes the override rather than storing an identity
    // entry.
    if (Name(custom) == Name(original)) Reset(original);
    else _customByOriginal[Name(original)] = custom with { LabelKey = "" };
    Reindex();
    return null;
  }

  internal void Reset(KsCap original)
  {
    // Another command now holds this chord, so the original cannot be restored.
    if (_originalByCustom.ContainsKey(Name(original))) return;
    _customByOriginal.Remove(Name(original));
    Reindex();
  }

  internal void ResetAll()
  {
    _customByOriginal.Clear();
    _originalByCustom.Clear();
  }

  /// <summary>
  /// Ordinal key order makes the same overrides always serialize to the same text, as in
  /// "Ctrl:P=Alt:P;...".
  /// </summary>
  internal string Serialize() =>
    string.Join(";", _customByOriginal
      .OrderBy(pair => pair.Key, StringComparer.Ordinal)
      .Select(pair => pair.Key + "=" + Name(pair.Value)));

  internal static ShortcutRemap Parse(string? text)
  {
    var remap = new ShortcutRemap();
    if (string.IsNullOrWhiteSpace(text)) return remap;
    // An entry blocked by a chord that a later entry frees is retried; one that still clashes is dropped.
    var pending = new List<(KsCap Original, KsCap Custom)>();
    foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      var pair = part.Split('=');
      if (pair.Length != 2 || ParseCap(pair[0]) is not {} original ||
          ParseCap(pair[1]) is not {} custom)
        continue;
      // Skip originals that are not remappable commands.
      if (!Commands.Any(command => Name(command.Original) == Name(original)))
        continue;
      pending.Add((original, custom));
    }
    for (bool progress = true; progress && pending.Count > 0;)
    {
      progress = false;
      for (int i = 0; i < pending.Count; i++)
      {
        var (original, custom) = pending[i];
        // Assign enforces the same gates as the editor will. A value that fails
        // them is discarded, not half-applied.
        remap.Assign(original, custom);
        if (Name(remap.Effective(original)) != Name(custom)) continue;
        pending.RemoveAt(i--);
        progress = true;
      }
    }
    return remap;
  }

  internal static KsCap? ParseCap(string text)
  {
    int colon = text.IndexOf(':');
    // IsDefined rejects numeric strings such as "99", which Enum.TryParse accepts.
    if (colon <= 0 ||
        !Enum.TryParse(text[..colon], out KbLayer layer) ||
        !Enum.IsDefined(layer))
      return null;
    string id = text[(colon + 1)..];
    return IsAssignable(id) ? new KsCap(layer, id, "") : null;
  }

  private void Reindex()
  {
    _originalByCustom.Clear();
    foreach (var (key, custom) in _customByOriginal)
      if (ParseCap(key) is { } original)
        _originalByCustom[Name(custom)] = original;
  }

  /// <summary>
  /// One entry per chord; when several bindings list the same chord, the first wins.
  /// </summary>
  private static IReadOnlyList<ShortcutCommand> BuildCommands()
  {
    var commands = new List<ShortcutCommand>();
    commands.AddRange(ShortcutTable.KsAll
      .SelectMany(binding => binding.Caps.Select(cap =>
        new ShortcutCommand(cap, cap.LabelKey.Length > 0 ? cap.LabelKey : binding.LabelKey, binding.Cat)))
      .Where(command => IsRemappable(command.Original))
      .GroupBy(command => Name(command.Original))
      .Select(group => group.First()));
    return [.. commands];
  }
}
