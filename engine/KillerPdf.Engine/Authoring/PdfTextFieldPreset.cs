using System.Text.Json;
using System.Text.Json.Serialization;

namespace KillerPdf.Engine.Authoring;

/// <summary>A DeviceRGB colour; each component from 0 to 1.</summary>
public sealed record PdfRgbColor(double Red, double Green, double Blue);

/// <summary>The border styles of a form field's /BS /S: S, D, B, I and U.</summary>
public enum PdfFormFieldBorderStyle
{
    Solid,
    Dashed,
    Beveled,
    Inset,
    Underline,
}

/// <summary>How a preset's text field looks: text ink, border and fill. A null colour means none
/// (no border drawn, transparent background).</summary>
public sealed record PdfTextFieldAppearanceStyle(
    PdfRgbColor TextColor,
    PdfFormFieldBorderStyle BorderStyle,
    double BorderWidth,
    PdfRgbColor? BorderColor,
    PdfRgbColor? FillColor);

/// <summary>A named text-field style: size in points, font size (0 auto-sizes) and appearance.</summary>
public sealed record PdfTextFieldPreset(
    string Name,
    double Width,
    double Height,
    double FontSize,
    PdfTextFieldAppearanceStyle AppearanceStyle);

/// <summary>
/// An ordered list of text-field presets that never changes: each edit returns a new collection,
/// so a dialog can drop its edits by keeping the collection it started from. Names are matched
/// without regard to case, as the presets dialog compares them.
/// </summary>
public sealed class PdfTextFieldPresetCollection
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public PdfTextFieldPresetCollection(IEnumerable<PdfTextFieldPreset> presets) => Presets = [.. presets];

    public IReadOnlyList<PdfTextFieldPreset> Presets { get; }

    public PdfTextFieldPresetCollection Add(PdfTextFieldPreset preset) => new([.. Presets, preset]);

    /// <summary>Puts <paramref name="preset"/> in the place of the preset called
    /// <paramref name="name"/>.</summary>
    public PdfTextFieldPresetCollection Replace(string name, PdfTextFieldPreset preset) =>
        new(Presets.Select(item => Named(item, name) ? preset : item));

    public PdfTextFieldPresetCollection Remove(string name) => new(Presets.Where(item => !Named(item, name)));

    public PdfTextFieldPresetCollection Rename(string name, string newName) =>
        new(Presets.Select(item => Named(item, name) ? item with { Name = newName } : item));

    /// <summary>Moves the preset at <paramref name="from"/> so it ends up at <paramref name="to"/>.</summary>
    public PdfTextFieldPresetCollection Move(int from, int to)
    {
        var list = Presets.ToList();
        var moved = list[from];
        list.RemoveAt(from);
        list.Insert(to, moved);
        return new(list);
    }

    /// <summary>Reads what <see cref="ToJson"/> wrote; throws <see cref="JsonException"/> for
    /// text that is not such a document.</summary>
    public static PdfTextFieldPresetCollection FromJson(string json) =>
        new(JsonSerializer.Deserialize<Stored>(json, Json)?.Presets ?? throw new JsonException("The presets document is empty."));

    public string ToJson(bool indented) =>
        JsonSerializer.Serialize(new Stored(Presets), new JsonSerializerOptions(Json) { WriteIndented = indented });

    private static bool Named(PdfTextFieldPreset preset, string name) =>
        string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>The file's shape: one object holding the list.</summary>
    private sealed record Stored(IReadOnlyList<PdfTextFieldPreset> Presets);
}
