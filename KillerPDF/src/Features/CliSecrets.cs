/*
 * Reads secret values from a JSON object on a text reader and merges them into a command-line
 * option dictionary, returning null on success or a message on invalid input.
 */
using System.IO;
using System.Text.Json;

namespace KillerPDF.Features;

internal static class CliSecrets
{
    internal const string Option = "--secrets-stdin";
    private static readonly string[] Names =
        { "password", "user-password", "owner-password", "pfx-password" };

    // Consumes the option from the caller's copy of the argument list.
    internal static string? Read(TextReader input, IDictionary<string, string> options)
    {
        // Removed before parsing, so the option is gone even when the input is rejected.
        options.Remove(Option);
        var invalidInput = "--secrets-stdin expects one JSON object on standard input with string values for " + string.Join(", ", Names) + ".";
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(input.ReadToEnd());
        }
        catch (JsonException)
        {
            return invalidInput;
        }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return invalidInput;
            }
            var parsed = new List<KeyValuePair<string, string>>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Names match in any case and are lowered, so PFX-Password becomes --pfx-password;
                // one non-string value rejects the whole object.
                if (!Names.Contains(property.Name, StringComparer.OrdinalIgnoreCase) ||
                    property.Value.ValueKind != JsonValueKind.String)
                {
                    return invalidInput;
                }
                parsed.Add(new KeyValuePair<string, string>(
                    "--" + property.Name.ToLowerInvariant(), property.Value.GetString()!));
            }
            // Merging only after validation means a rejected object changes nothing else in
            // options; a repeated name keeps its last value.
            foreach (var pair in parsed)
            {
                options[pair.Key] = pair.Value;
            }
        }
        return null;
    }
}
