using System.Text.Json;

namespace KillerPdf.Engine.ColorManagement;

/// <summary>
/// Proof settings kept under a name. The printer profile is kept by its digest only, so a preset
/// outlives the profile object it was captured from and is matched to a profile again when it is
/// used (<see cref="ResolveProfile"/>).
/// </summary>
public sealed class PdfProofPreset
{
    private readonly bool _enabled;
    private readonly string? _renderingIntent;
    private readonly bool _simulatePaper;

    private PdfProofPreset(string name, bool enabled, string? printerProfileSha256, string? renderingIntent, bool simulatePaper)
    {
        // The profile library's rule for names: 1 to 128 characters without controls.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name.Any(char.IsControl))
            throw new ArgumentException("A proof preset name must contain 1 to 128 characters without controls.", nameof(name));
        if (printerProfileSha256 is not null && (printerProfileSha256.Length != 64 || !printerProfileSha256.All(char.IsAsciiHexDigit)))
            throw new ArgumentException("A printer profile digest must be a SHA-256 digest.", nameof(printerProfileSha256));
        Name = name;
        _enabled = enabled;
        PrinterProfileSha256 = printerProfileSha256?.ToUpperInvariant();
        _renderingIntent = renderingIntent;
        _simulatePaper = simulatePaper;
    }

    public string Name { get; }

    /// <summary>The digest (<see cref="PdfColorProfile.ContentSha256"/>) of the printer profile; null when none was chosen.</summary>
    public string? PrinterProfileSha256 { get; }

    public static PdfProofPreset Capture(string name, PdfDocumentProofSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new(name, settings.Enabled, settings.PrinterProfile?.ContentSha256, settings.RenderingIntent, settings.SimulatePaper);
    }

    /// <summary>The preset's settings with <paramref name="printerProfile"/>, the profile found for
    /// its digest; null when that profile is missing, which keeps the rest of the settings.</summary>
    public PdfDocumentProofSettings ResolveProfile(PdfColorProfile? printerProfile)
        => new(_enabled, printerProfile, _renderingIntent, _simulatePaper);

    /// <summary>One JSON object, which <see cref="FromJson"/> reads back.</summary>
    public string ToJson(bool indented)
    {
        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = indented }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WriteString("name", Name);
            writer.WriteBoolean("enabled", _enabled);
            writer.WriteString("printerProfileSha256", PrinterProfileSha256);
            writer.WriteString("renderingIntent", _renderingIntent);
            writer.WriteBoolean("simulatePaper", _simulatePaper);
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(output.ToArray());
    }

    /// <exception cref="FormatException">The text is no preset this version wrote.</exception>
    public static PdfProofPreset FromJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            // Exactly the properties ToJson writes, each once; anything else means damage.
            string[] names = ["version", "name", "enabled", "printerProfileSha256", "renderingIntent", "simulatePaper"];
            var properties = root.EnumerateObject().Select(property => property.Name).ToList();
            if (properties.Count != names.Length || !names.All(properties.Contains) || root.GetProperty("version").GetInt32() != 1)
                throw new FormatException();
            return new(root.GetProperty("name").GetString()!, root.GetProperty("enabled").GetBoolean(),
                root.GetProperty("printerProfileSha256").GetString(), root.GetProperty("renderingIntent").GetString(),
                root.GetProperty("simulatePaper").GetBoolean());
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException or FormatException)
        {
            throw new FormatException("The proof preset is damaged or was written by another version.", error);
        }
    }
}
