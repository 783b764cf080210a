/*
 * Sorts diagnostic messages from page rendering into kinds and rejects a page whose diagnostics
 * would make its output incomplete. Classify gives each message a kind through Kind, and
 * RequireComplete later throws if any classified item blocks publication. Kind tries these checks
 * in order: exact ordinal text in the Reviewed table, then the stroke-setting message pattern,
 * then keywords that signal lost content, then a short list of exact recovery messages. Any
 * message that none of these match is treated as Degraded, so wording it does not recognise blocks
 * publication.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KillerPDF.Services;

internal sealed record PdfRenderDiagnostic(PdfRenderDiagnosticKind Kind, string Message)
{
    /// <summary>
    /// Only Degraded and OmittedContent block publication; Information and Recovery diagnostics let
    /// the page through.
    /// </summary>
    internal bool BlocksPublication => Kind is PdfRenderDiagnosticKind.Degraded or PdfRenderDiagnosticKind.OmittedContent;
}

internal static class PdfRenderCompleteness
{
    /// <summary>
    /// These exact texts are checked before the keyword scan, so they take priority over it. For
    /// example, "A cyclic page-tree reference was omitted." contains "omitted" and "Transparency
    /// blend-mode rendering is not implemented." contains "not implemented", yet both are Recovery
    /// here. Matching is ordinal, so any change in wording or case sends a message on to the later
    /// checks.
    /// </summary>
    private static readonly Dictionary<string, PdfRenderDiagnosticKind> Reviewed = new(StringComparer.Ordinal)
    {
        ["An unreadable ToUnicode map was ignored; embedded font mappings were used."] =
            PdfRenderDiagnosticKind.Information,
        ["A cyclic page-tree reference was omitted."] = PdfRenderDiagnosticKind.Recovery,
        ["An invalid line-join operation was ignored."] = PdfRenderDiagnosticKind.Recovery,
        ["An invalid text-position operation was ignored."] = PdfRenderDiagnosticKind.Recovery,
        ["An invalid graphics-state miter limit was clamped to one."] = PdfRenderDiagnosticKind.Recovery,
        ["A source ICC profile could not be used; its alternate color space was used."] =
            PdfRenderDiagnosticKind.Recovery,
        ["The document output profile could not be used for DeviceCMYK color conversion."] =
            PdfRenderDiagnosticKind.Recovery,
        ["The group ICC profile could not be used; its alternate color space was used."] =
            PdfRenderDiagnosticKind.Recovery,
        ["The default color profile could not be used for group blending."] =
            PdfRenderDiagnosticKind.Recovery,
        ["The calibrated group matrix could not be used for blending."] =
            PdfRenderDiagnosticKind.Recovery,
        ["The group rendering intent could not be used; its blend-profile conversion was used."] =
            PdfRenderDiagnosticKind.Recovery,
        ["The destination group rendering intent could not be used; its blend-profile conversion was used."] =
            PdfRenderDiagnosticKind.Recovery,
        ["Black-point compensation could not be applied to this group conversion."] =
            PdfRenderDiagnosticKind.Recovery,
        ["Black-point compensation could not be applied to this color conversion."] =
            PdfRenderDiagnosticKind.Recovery,
        ["The black-point compensation policy is invalid; the default policy was used."] =
            PdfRenderDiagnosticKind.Recovery,
        ["A transfer function array was invalid and was ignored."] = PdfRenderDiagnosticKind.Recovery,
        ["A transfer function could not be read and was ignored."] = PdfRenderDiagnosticKind.Recovery,
        ["Invalid Type 1 font lengths were recovered from the embedded program."] =
            PdfRenderDiagnosticKind.Recovery,
        ["A comb field value exceeded MaxLen; only the declared cells were rendered."] =
            PdfRenderDiagnosticKind.Recovery,
        ["Transparency blend-mode rendering is not implemented."] = PdfRenderDiagnosticKind.Recovery
    };

    /// <summary>
    /// Operator names accepted between the "/" and the suffix of the graphics-state stroke-setting
    /// message; they are compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> IgnoredStrokeSettings = new(StringComparer.Ordinal)
    {
        "LW", "LC", "LJ", "ML", "D", "SA"
    };

    /// <summary>
    /// Keeps the input order and count, with exactly one diagnostic per message, and returns a
    /// read-only wrapper over a new array.
    /// </summary>
    internal static IReadOnlyList<PdfRenderDiagnostic> Classify(IReadOnlyList<string> messages)
    {
        return messages.Select(message => new PdfRenderDiagnostic(Kind(message), message)).ToArray().AsReadOnly();
    }

    private static PdfRenderDiagnosticKind Kind(string message)
    {
        if (Reviewed.TryGetValue(message, out PdfRenderDiagnosticKind kind)) return kind;
        // The length test requires at least one character between the prefix and the suffix, so an
        // empty key never reaches the lookup. For example, "An invalid graphics-state /LW stroke
        // setting was ignored." yields the key "LW" and becomes Recovery. An unlisted key such as
        // "XY" falls through, and because "ignored" is not a keyword it ends as Degraded.
        if (message.StartsWith("An invalid graphics-state /", StringComparison.Ordinal)
            && message.EndsWith(" stroke setting was ignored.", StringComparison.Ordinal)
            && message.Length > "An invalid graphics-state /".Length + " stroke setting was ignored.".Length)
        {
            string key = message["An invalid graphics-state /".Length..^" stroke setting was ignored.".Length];
            if (IgnoredStrokeSettings.Contains(key)) return PdfRenderDiagnosticKind.Recovery;
        }
        // These substrings are case-insensitive, so "Skipped" or "TRUNCATED" also count as lost
        // content. The check runs before the exact recovery messages below, so those messages must
        // avoid these words or they would be classed as OmittedContent.
        if (message.Contains("omitted", StringComparison.OrdinalIgnoreCase)
            || message.Contains("skipped", StringComparison.OrdinalIgnoreCase)
            || message.Contains("truncated", StringComparison.OrdinalIgnoreCase)
            || message.Contains("not implemented", StringComparison.OrdinalIgnoreCase)
            || message.Contains("could not be resolved", StringComparison.OrdinalIgnoreCase)
            || message.Contains("limit reached", StringComparison.OrdinalIgnoreCase)
            || message.Contains("treated as empty", StringComparison.OrdinalIgnoreCase))
        {
            return PdfRenderDiagnosticKind.OmittedContent;
        }
        if (message == "The supplied password authenticated a legacy unnormalized Unicode password hash.")
        {
            return PdfRenderDiagnosticKind.Information;
        }
        // Exact recovery texts, plus a pattern for a recovered standard font whose resource name
        // sits between the "/" prefix and the " was recovered." suffix.
        if (message == "Font selection without a name used the only page font resource."
            || message == "A supported plain-text form-field appearance was regenerated."
            || message == "Invalid catalog or page-tree links were recovered from intact indirect page objects."
            || message == "Unclosed graphics states were restored at the end of the content stream."
            || message == "A color operator with an invalid component count was recovered."
            || (message.StartsWith("Missing standard font resource /", StringComparison.Ordinal)
                && message.EndsWith(" was recovered.", StringComparison.Ordinal)))
        {
            return PdfRenderDiagnosticKind.Recovery;
        }
        // Fallback for every message not recognised above, which makes it blocking.
        return PdfRenderDiagnosticKind.Degraded;
    }

    /// <summary>
    /// pageIndex is zero-based, and the exception reports it one-based, so index 0 reads "Page 1".
    /// All blocking messages are joined with single spaces into one exception. An empty list, or
    /// one with only non-blocking items, returns without throwing.
    /// </summary>
    internal static void RequireComplete(int pageIndex, IReadOnlyList<PdfRenderDiagnostic> diagnostics)
    {
        string[] blocking = diagnostics.Where(item => item.BlocksPublication).Select(item => item.Message).ToArray();
        if (blocking.Length != 0)
        {
            throw new InvalidOperationException(
                $"Page {pageIndex + 1} could not be completely rendered: {string.Join(" ", blocking)}");
        }
    }
}
