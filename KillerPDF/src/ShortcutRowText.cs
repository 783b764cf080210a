namespace KillerPDF;

internal static class ShortcutRowText
{
  private const string DocumentToolsChord = "%ctrl%+%shift%+D";

  /// <summary>
  /// Produces the table notation: D0-D9 show as bare digits, and Equals and Minus as the zoom
  /// tokens.
  /// </summary>
  internal static string CapKeys(KsCap cap)
  {
    string prefix = cap.Layer switch
    {
      KbLayer.Ctrl => "%ctrl%+",
      KbLayer.CtrlShift => "%ctrl%+%shift%+",
      KbLayer.Shift => "%shift%+",
      KbLayer.Alt => "%alt%+",
      KbLayer.AltShift => "%alt%+%shift%+",
      KbLayer.CtrlAltShift => "%ctrl%+%alt%+%shift%+",
      _ => "",
    };
    string key = cap.Id switch
    {
      "Del" => "%del%",
      "Enter" => "%enter%",
      "Esc" => "%esc%",
      "Menu" => "%menu%",
      "Home" => "%home%",
      "End" => "%end%",
      "PgUp" => "%pgup%",
      "PgDn" => "%pgdn%",
      "Tab" => "%tab%",
      "Equals" => "%zin%",
      "Minus" => "%zout%",
      "Slash" => "?",
      "Left" => "\u2190",
      "Up" => "\u2191",
      "Right" => "\u2192",
      "Down" => "\u2193",
      _ when cap.Id.Length == 2 && cap.Id[0] == 'D' && char.IsDigit(cap.Id[1]) => cap.Id[1..],
      _ => cap.Id,
    };
    return prefix + key;
  }

  /// <summary>
  /// A row shows its bindings in the table's own notation: "%ctrl%+P", "F4",
  /// "%ctrl%+%shift%+D, X". Translate those tokens in place, leaving the punctuation
  /// between them alone. A row whose customized caps are not written exactly as
  /// <see cref="CapKeys"/> produces is rebuilt from its caps' current keys.
  /// </summary>
  internal static string RowKeys(string keys, KsCap[] caps, ShortcutRemap remap)
  {
    var documentPicker = ShortcutTable.Cap("CtrlShift:D", "");
    // A row led by the document tools chord keeps its tail and swaps only that lead.
    if (keys.StartsWith(DocumentToolsChord + ", ", StringComparison.Ordinal) &&
        remap.IsCustomized(documentPicker))
      return CapKeys(remap.Effective(documentPicker)) + keys[DocumentToolsChord.Length..];
    // Rows with no customized cap are returned verbatim.
    if (!caps.Any(remap.IsCustomized))
      return keys;
    string[] parts = keys.Split(" / ");
    // When the row is exactly one CapKeys per cap joined by " / ", it is rebuilt wholesale.
    if (parts.Length == caps.Length &&
        parts.Zip(caps).All(pair => pair.First == CapKeys(pair.Second)))
      return string.Join(" / ", caps.Select(cap => CapKeys(remap.Effective(cap))));
    // Replace every token that names a customized cap by the cap it is now bound to,
    // right to left so the recorded offsets stay valid.
    var edits = new List<(int Start, int Length, string Text)>();
    foreach (var cap in caps.Where(remap.IsCustomized))
    {
      int start = IndexOfKey(keys, CapKeys(cap));
      // If a customized cap's text is not in the row, splicing is abandoned and the row is
      // rebuilt.
      if (start < 0)
        return string.Join(" / ", caps.Select(c => CapKeys(remap.Effective(c))));
      edits.Add((start, CapKeys(cap).Length, CapKeys(remap.Effective(cap))));
    }
    var row = keys;
    foreach (var (start, length, text) in edits.OrderByDescending(edit => edit.Start))
      row = row[..start] + text + row[(start + length)..];
    return row;
  }

  private static int IndexOfKey(string keys, string key)
  {
    for (int i = keys.IndexOf(key, StringComparison.Ordinal); i >= 0;
         i = keys.IndexOf(key, i + 1, StringComparison.Ordinal))
    {
      // The whole chord must be here, not a longer binding that
      // merely ends with it: "%ctrl%+O" inside "%ctrl%+%shift%+O".
      bool boundedBefore = i == 0 || !(char.IsLetterOrDigit(keys[i - 1]) ||
        keys[i - 1] is '%' or '+');
      int end = i + key.Length;
      // Rejects a match followed by more of a key name, such as "F1" inside "F12".
      bool boundedAfter = end == keys.Length || !(char.IsLetterOrDigit(keys[end]) ||
        keys[end] is '%' or '-');
      if (boundedBefore && boundedAfter) return i;
    }
    return -1;
  }
}
