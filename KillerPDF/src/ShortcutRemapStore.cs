namespace KillerPDF;

/// <summary>
/// Loads and saves the parsed <see cref="ShortcutRemap"/> through the given
/// read and write callbacks, which carry its serialized text.
/// </summary>
internal sealed class ShortcutRemapStore
{
  private readonly Func<string?> _read;
  private readonly Action<string> _write;
  private ShortcutRemap? _current;

  public ShortcutRemapStore(Func<string?> read, Action<string> write)
  {
    _read = read; _write = write;
  }

  /// <summary>The current overrides, parsed once and cached.</summary>
  internal ShortcutRemap Current => _current ??= ShortcutRemap.Parse(_read());

  internal event Action? Changed;

  internal void Save(ShortcutRemap remap)
  {
    // The cache is replaced before writing, so Changed handlers see the new remap through Current.
    _current = remap;
    _write(remap.Serialize());
    Changed?.Invoke();
  }
}
