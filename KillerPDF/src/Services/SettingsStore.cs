using System.Text.Json;

namespace KillerPDF.Services;

/// <summary>
/// The program's settings: string values by key, kept in one JSON file. The file is read on the
/// first lookup and written whole after every change (<see cref="AtomicFileOutput"/>, so a reader
/// never sees half of one).
/// </summary>
internal sealed class SettingsStore(string path)
{
    private readonly Lock _gate = new();
    private Dictionary<string, string>? _values;

    internal static SettingsStore Default { get; } = new(Path.Combine(AppDataPaths.UserRoot, "settings.json"));

    /// <summary>Null when the key was never set.</summary>
    internal string? Get(string key)
    {
        lock (_gate) return Values.TryGetValue(key, out string? value) ? value : null;
    }

    internal void Set(string key, string value)
    {
        lock (_gate)
        {
            // An unchanged value leaves the file alone.
            if (Values.TryGetValue(key, out string? old) && old == value) return;
            Values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            AtomicFileOutput.Write(path, JsonSerializer.SerializeToUtf8Bytes(Values));
        }
    }

    private Dictionary<string, string> Values => _values ??= Load();

    private Dictionary<string, string> Load()
    {
        // A missing or damaged file starts from no settings rather than stopping the program.
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path))
                ?? new(StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(StringComparer.Ordinal);
        }
    }
}
