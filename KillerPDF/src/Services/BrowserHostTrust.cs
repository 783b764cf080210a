using System;
using System.Collections.Generic;
using System.Linq;

namespace KillerPDF.Services;

/// <summary>
/// Hosts the person confirmed for downloading (Settings string <c>TrustedBrowserHosts</c>).
/// </summary>
/// <remarks>
/// Confirmation follows the host. A save that cannot write the Setting leaves the next open asking
/// again, which fails safe.
/// </remarks>
internal static class BrowserHostTrust
{
    /// <summary>
    /// Saved as one semicolon-separated list of hosts.
    /// </summary>
    internal const string Setting = "TrustedBrowserHosts";

    /// <summary>The host as the prompt and the trust list name it: lower-cased Punycode.</summary>
    internal static string DisplayHost(Uri target) => target.IdnHost.ToLowerInvariant();

    /// <summary>
    /// The match is ordinal on lower-cased Punycode. A saved "Example.COM" matches example.com, and
    /// a Unicode host matches its xn-- form.
    /// </summary>
    internal static bool IsTrusted(string? saved, Uri target) =>
        Hosts(saved).Contains(DisplayHost(target), StringComparer.Ordinal);

    /// <summary>The saved value with <paramref name="target"/> trusted, duplicates folded.</summary>
    internal static string Add(string? saved, Uri target)
    {
        var hosts = Hosts(saved);
        var added = DisplayHost(target);
        if (!hosts.Contains(added, StringComparer.Ordinal))
            hosts.Add(added);
        // Saved order is kept and a new host is appended. For example, " a.com;;A.com " plus b.com
        // gives "a.com;b.com".
        return string.Join(';', hosts);
    }

    /// <summary>
    /// A null value reads as no hosts. Entries are trimmed, blanks are dropped, and case variants
    /// fold into one.
    /// </summary>
    private static System.Collections.Generic.List<string> Hosts(string? saved) =>
        (saved ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(host => host.ToLowerInvariant())
        .Distinct(StringComparer.Ordinal)
        .ToList();
}
