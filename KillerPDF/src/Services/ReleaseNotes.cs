/*
 * Pulls one version's notes out of a Keep a Changelog markdown text. FromChangelog finds the
 * version heading whose number matches and collects lines until the next release heading or the
 * footer link definitions. Parse turns that text into a lead-in summary and headed bullet
 * sections, with link and emphasis markup removed. Versions are compared through Normalize, so
 * v1.2, 1.2.0 and 1.2.0-beta are equal.
 */
namespace KillerPDF.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Release notes for one version, read from the embedded Keep a Changelog file.
/// </summary>
sealed class ReleaseNotes
{
    public const string ResourceName = "CHANGELOG.md";

    /// <summary>
    /// Entries give the canonical casing used in resource keys.
    /// </summary>
    readonly static string[] Known = ["Security", "Fixed", "Changed", "Added", "Removed", "Deprecated"];

    /// <summary>
    /// The capture must start with a digit, so an "## [Unreleased]" heading never matches. Both "##
    /// [1.2.0] - …" and "## v1.2.0" do match.
    /// </summary>
    private static readonly Regex VersionHeading =
        new(@"^##\s*\[?v?(?<v>[0-9][0-9A-Za-z.+-]*)\]?", RegexOptions.Compiled);

    /// <summary>
    /// Keeps the link text and drops the target: "[docs](x)" becomes "docs".
    /// </summary>
    private static readonly Regex Link =
        new(@"\[([^\]]+)\]\([^)]*\)", RegexOptions.Compiled);

    /// <summary>
    /// Removes ** and __ bold markers and backticks. Single * or _ italics are left in place.
    /// </summary>
    private static readonly Regex Emphasis =
        new(@"(\*\*|__|`)", RegexOptions.Compiled);

    private ReleaseNotes(string version, string summary, IReadOnlyList<Section> sections)
    {
        Version = version;
        Summary = summary;
        Sections = sections;
    }

    public string Version { get; }
    public string Summary { get; }
    public IReadOnlyList<Section> Sections { get; }

    public static ReleaseNotes? LoadEmbedded(Assembly assembly, string version)
    {
        try
        {
            // Any exception while reading or decoding gives null, the same result as a missing
            // resource.
            using var stream = assembly.GetManifestResourceStream(ResourceName);
            if (stream is null)
                return null;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return FromChangelog(reader.ReadToEnd(), version);
        }
        catch
        {
            return null;
        }
    }

    public static ReleaseNotes? FromChangelog(string markdown, string version)
    {
        // A version that cannot be normalized can never match, so the method returns early.
        string wanted = Normalize(version);
        if (wanted.Length == 0)
            return null;

        var body = new StringBuilder();
        bool collecting = false;
        // Carriage returns are removed so that CRLF text splits into clean lines.
        foreach (string line in markdown.Replace("\r", string.Empty).Split('\n'))
        {
            Match match = VersionHeading.Match(line);
            if (match.Success)
            {
                // Once the wanted section has started, the next version heading ends it.
                if (collecting)
                    break;
                // A heading for any other version keeps collecting false.
                collecting = Normalize(match.Groups["v"].Value) == wanted;
                continue;
            }

            // Only the next release section or Keep a Changelog's explicit
            // footer links end the wanted section. Ordinary prose containing a
            // Markdown link is release content, not a footer.
            if ((collecting && line.StartsWith("## ", StringComparison.Ordinal))
                || (collecting && line.StartsWith("[", StringComparison.Ordinal) && line.Contains("]:")))
                break;

            // Version headings themselves are never appended; only the lines after the matching
            // one are.
            if (collecting)
                body.Append(line).Append('\n');
        }

        // collecting stays true after a break, so false here means the version was never found.
        if (!collecting)
            return null;
        var notes = Parse(wanted, body.ToString());
        // A matching heading with no usable content is treated as if the version were absent.
        return notes.Summary.Length == 0 && notes.Sections.Count == 0 ? null : notes;
    }

    public static ReleaseNotes Parse(string version, string body)
    {
        var intro = new StringBuilder();
        var sections = new List<Section>();
        string? heading = null;
        List<string>? items = null;

        foreach (string raw in body.Split('\n'))
        {
            // The untrimmed raw line is kept so the continuation test can check its indentation.
            string line = raw.Trim();
            if (line.Length == 0)
                continue;

            // A heading of any level starts a new section. The previous heading is kept only if it
            // gathered bullets, so a heading with no items is dropped.
            if (line.StartsWith("#", StringComparison.Ordinal))
            {
                if (items is not null && items.Count > 0)
                    sections.Add(new Section(heading ?? string.Empty, items));
                heading = Clean(line.TrimStart('#'));
                // Setting items to a list, even an empty one, stops later unindented prose from
                // joining the summary.
                items = [];
                continue;
            }

            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                // Bullets before any heading form a section with an empty heading.
                items ??= [];
                items.Add(Clean(line[2..]));
                continue;
            }

            // A wrapped bullet may legitimately span source lines.
            if (items is { Count: > 0 } && (raw.StartsWith(" ", StringComparison.Ordinal) || raw.StartsWith("\t", StringComparison.Ordinal)))
            {
                // Example: "- Fixed crash" followed by "  when saving" becomes "Fixed crash when
                // saving".
                items[^1] = items[^1] + " " + Clean(line);
                continue;
            }

            // Prose between the version and its first heading is a lead-in only.
            if (items == null)
            {
                // Unindented prose after the first heading or bullet matches no branch and is
                // discarded.
                if (intro.Length > 0)
                    intro.Append(' ');
                intro.Append(Clean(line));
            }
        }

        // Flushes the last section, which no later heading closes.
        if (items is not null && items.Count > 0)
            sections.Add(new Section(heading ?? string.Empty, items));
        return new ReleaseNotes(version, intro.ToString(), sections);
    }

    /// <summary>The resource key of the localized heading for a recognized Keep a Changelog category.</summary>
    public static string? HeadingKey(string heading)
    {
        // Matching ignores case and surrounding spaces, and the key uses the canonical casing: "
        // fixed" gives Str_WhatsNew_Fixed.
        int i = Array.FindIndex(Known, h => string.Equals(h, heading.Trim(), StringComparison.OrdinalIgnoreCase));
        return i < 0 ? null : "Str_WhatsNew_" + Known[i];
    }

    public static string Normalize(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return string.Empty;
        string text = version.Trim().TrimStart('v', 'V');
        int cut = text.IndexOfAny(['+', '-', ' ']);
        if (cut >= 0)
            text = text[..cut];
        if (!System.Version.TryParse(text.Contains('.') ? text : text + ".0", out var parsed))
            return string.Empty;
        return parsed.Major + "." + parsed.Minor + "." + Math.Max(parsed.Build, 0);
    }

    public static bool IsNewer(string current, string seen)
    {
        // An unparseable current version is never newer. An unparseable or empty seen version
        // always counts as older.
        if (!System.Version.TryParse(Normalize(current), out var c))
            return false;
        return !System.Version.TryParse(Normalize(seen), out var s) || c > s;
    }

    /// <summary>
    /// Links are reduced before emphasis is stripped, then the result is trimmed.
    /// </summary>
    static string Clean(string text)
    {
        text = Link.Replace(text, "$1");
        text = Emphasis.Replace(text, string.Empty);
        return text.Trim();
    }

    public sealed class Section
    {
        public Section(string heading, IReadOnlyList<string> items)
        {
            Heading = heading;
            Items = items;
        }

        public string Heading { get; }
        public IReadOnlyList<string> Items { get; }
    }
}
