namespace KillerPDF.Services;

/// <summary>
/// Allow-list for document-authored hyperlinks handed to the shell.
///
/// A PDF link's URI is attacker-controlled data: it can name a UNC share,
/// a local file, a shortcut, or a custom scheme. Only http, https and mailto
/// are handed on.
/// </summary>
internal static class ExternalLink
{
    static readonly HashSet<string> AllowedSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "http", "https", "mailto",
    };

    internal static bool IsAllowed(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && AllowedSchemes.Contains(uri.Scheme);

    internal static string? LaunchTarget(string raw)
    {
        if (!Uri.TryCreate(Normalize(raw), UriKind.Absolute, out var uri)) return null;
        // AbsoluteUri hands on the parsed, escaped form rather than the raw text.
        return AllowedSchemes.Contains(uri.Scheme) ? uri.AbsoluteUri : null;
    }

    /// <summary>
    /// Adds https to a schemeless value whose first path segment is a dotted
    /// host. Values that contain a space or a backslash, carry "://", or have
    /// a colon before the first slash pass through unchanged.
    /// </summary>
    internal static string Normalize(string raw)
    {
        raw = raw.Trim();
        if (raw.Length == 0) return raw;
        // Values with a backslash or space look like file paths or plain text, so no scheme is
        // added and they fail the allow-list.
        if (raw.Contains('\\') || raw.Contains(' ')) return raw;
        if (raw.Contains("://")) return raw;
        int colon = raw.IndexOf(':');
        int slash = raw.IndexOf('/');
        // A colon before any slash marks a scheme such as "mailto:" or "file:", which is left for
        // the allow-list to judge.
        if (colon >= 0 && (slash < 0 || colon < slash)) return raw;
        string host = slash >= 0 ? raw[..slash] : raw;
        if (!host.Contains('.')) return raw;
        return "https://" + raw;
    }
}
