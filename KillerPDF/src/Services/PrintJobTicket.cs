/*
 * Fits a System.Printing PrintTicket to the app's print settings, and reads back what a driver's
 * ticket or a printer's capabilities say. Apply sets copies, orientation, colour, paper and bin
 * through the ticket's properties. It then serialises the ticket to Print Schema XML to choose
 * between the plain Duplexing property and a DocumentDuplex feature, and can also edit that XML to
 * switch off driver colour management. XML names are matched by HasKeyword, which resolves a
 * name's prefix against the keyword namespace. KeywordPrefix finds or declares a prefix for that
 * namespace before new names are written.
 */
using System.IO;
using System.Xml.Linq;

namespace KillerPDF.Services;

/// <summary>Applies the user's print rows to the printer's own ticket.</summary>
internal static class PrintJobTicket
{
    /// <summary>
    /// A null Media or Source leaves the ticket's paper size or input bin unchanged. ShortEdge only
    /// has an effect when TwoSided is set.
    /// </summary>
    public readonly record struct Settings(bool Landscape, bool TwoSided, bool Grayscale,
        System.Printing.PageMediaSize? Media, System.Printing.InputBin? Source,
        bool ShortEdge = false, bool AppManagesColor = false);

    /// <summary>
    /// The passed ticket is changed in place, but the result may be that same object or a new one
    /// built from edited XML, so callers must use the return value.
    /// </summary>
    internal static System.Printing.PrintTicket Apply(System.Printing.PrintTicket ticket,
        Settings settings, int copies, bool fromDriverDialog,
        bool documentDuplex = false)
    {
        System.Printing.PrintTicket laidOut = ApplyLayout(ticket, settings, copies, fromDriverDialog, documentDuplex);
        // The colour step runs last because it reserialises whatever ticket the layout step
        // returned.
        return settings.AppManagesColor ? WithoutDriverColorManagement(laidOut) : laidOut;
    }

    /// <summary>A copy of the ticket that asks the driver for no colour management
    /// of its own.</summary>
    internal static System.Printing.PrintTicket WithoutDriverColorManagement(System.Printing.PrintTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        using var stream = ticket.GetXmlStream();
        XDocument capabilities = XDocument.Load(stream);
        XElement root = capabilities.Root!;
        // Every existing PageColorManagement feature is removed first, so the ticket ends up with
        // exactly one, whose option is None.
        root.Elements(Framework + "Feature").Where(element => HasKeyword(element, "PageColorManagement")).Remove();
        // The prefix is resolved after the removal and may add an xmlns declaration to the root
        // before the new names use it.
        string prefix = KeywordPrefix(root);
        root.Add(new XElement(Framework + "Feature",
            new XAttribute("name", prefix + ":PageColorManagement"),
            new XElement(Framework + "Option", new XAttribute("name", prefix + ":None"))));
        using var output = new MemoryStream();
        capabilities.Save(output);
        // The stream is rewound so the PrintTicket constructor reads the XML from its start.
        output.Position = 0;
        return new System.Printing.PrintTicket(output);
    }

    /// <summary>Whether an app-validated ticket actually asks the driver for no
    /// colour management.</summary>
    internal static bool AsksForNoDriverColorManagement(System.Printing.PrintTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        using var stream = ticket.GetXmlStream();
        var root = XDocument.Load(stream).Root;
        // True only if some PageColorManagement feature in the ticket has a None option. A
        // document without a root gives false.
        return root is not null && root.Elements(Framework + "Feature")
            .Where(element => HasKeyword(element, "PageColorManagement"))
            .SelectMany(element => element.Elements(Framework + "Option"))
            .Any(element => HasKeyword(element, "None"));
    }

    /// <summary>Whether the printer's capabilities offer switching off colour
    /// management.</summary>
    internal static bool OffersNoColorManagement(Stream capabilities)
    {
        // The stream is read from its current position and left open. The test is the same one
        // that is run on the ticket XML.
        var root = XDocument.Load(capabilities).Root;
        return root is not null && root.Elements(Framework + "Feature")
            .Where(element => HasKeyword(element, "PageColorManagement"))
            .SelectMany(element => element.Elements(Framework + "Option"))
            .Any(element => HasKeyword(element, "None"));
    }

    /// <summary>Whether the printer offers no colour management and the validated
    /// ticket asks for it.</summary>
    internal static bool ConfirmsNoColorManagement(Stream capabilities,
        System.Printing.PrintTicket validated)
    {
        ArgumentNullException.ThrowIfNull(validated);
        // Because of short-circuiting, the validated ticket is only serialised when the printer
        // offers the None option.
        return OffersNoColorManagement(capabilities)
            && AsksForNoDriverColorManagement(validated);
    }

    /// <summary>
    /// Content is shrunk to fit but never enlarged: actual 900 with fit 600 gives 600, and actual
    /// 400 gives 400.
    /// </summary>
    internal static double ShrinkOversized(double actual, double fit) => Math.Min(actual, fit);

    /// <summary>Parses a two-sided setting: "long" and "short" are two-sided with that
    /// binding edge, "none" is simplex. False for anything else.</summary>
    internal static bool TryParseDuplex(string text, out bool twoSided, out bool shortEdge)
    {
        // Case and surrounding spaces are ignored. " Short " gives two-sided short edge and
        // returns true, "NONE" gives simplex and true, and "both" sets both flags false and
        // returns false.
        string trimmed = text.Trim().ToLowerInvariant();
        twoSided = trimmed is "long" or "short";
        shortEdge = trimmed == "short";
        return twoSided || trimmed == "none";
    }

    internal static List<List<int>> Sheets(IReadOnlyList<int> pages, int pagesPerSheet, bool reverse)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pagesPerSheet);
        // Chunk keeps page order and may leave a shorter last sheet. Pages 1–5 at two per sheet
        // give [1,2],[3,4],[5]. Reversing reorders only the sheets, giving [5],[3,4],[1,2]. An
        // empty page list gives no sheets.
        var sheets = pages.Chunk(pagesPerSheet).Select(sheet => sheet.ToList()).ToList();
        if (reverse)
            sheets.Reverse();
        return sheets;
    }

    /// <summary>
    /// Each null member means the ticket did not state that choice.
    /// </summary>
    internal readonly record struct DriverChoices(bool? Landscape, bool? TwoSided,
        bool? Grayscale, int? Copies, System.Printing.PageMediaSize? Media, bool? ShortEdge = null);

    /// <summary>Reads back the choices a driver's ticket carries; a value the ticket
    /// leaves unknown stays null.</summary>
    internal static DriverChoices Read(System.Printing.PrintTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        // A DocumentDuplex feature in the XML takes precedence over the Duplexing property, and an
        // Unknown property value counts as not stated.
        System.Printing.Duplexing? duplexing = ReadDocumentDuplex(ticket)
            ?? (ticket.Duplexing is { } value and not System.Printing.Duplexing.Unknown ? (System.Printing.Duplexing?)value : null);
        // Copy counts below 1 become null. ShortEdge is null for one-sided output rather than
        // false. Media is passed through as the ticket holds it.
        return new DriverChoices(
            ticket.PageOrientation is { } orientation and not System.Printing.PageOrientation.Unknown ? IsLandscape(orientation) : null,
            duplexing is { } actual ? IsTwoSided(actual) : null,
            ticket.OutputColor is { } color and not System.Printing.OutputColor.Unknown ? IsGrayscale(color) : null,
            ticket.CopyCount is >= 1 and var count ? count : null,
            ticket.PageMediaSize,
            duplexing is { } sides && IsTwoSided(sides) ? sides == System.Printing.Duplexing.TwoSidedShortEdge : null);
    }

    /// <summary>Whether the printer's capabilities offer DocumentDuplex with a
    /// long-edge option.</summary>
    internal static bool SupportsDocumentDuplex(System.IO.Stream capabilities)
    {
        var root = XDocument.Load(capabilities).Root;
        // Only a long-edge option is tested, so a feature offering only short-edge printing gives
        // false.
        return root is not null && root.Elements(Framework + "Feature")
            .Where(element => HasKeyword(element, "DocumentDuplex"))
            .SelectMany(element => element.Elements(Framework + "Option"))
            .Any(element => HasKeyword(element, "TwoSidedLongEdge"));
    }

    private static System.Printing.Duplexing? ReadDocumentDuplex(System.Printing.PrintTicket ticket)
    {
        using var stream = ticket.GetXmlStream();
        var root = XDocument.Load(stream).Root;
        // Only the first DocumentDuplex feature and its first Option are read. An unrecognised
        // option name returns null, so Read falls back to the Duplexing property.
        var feature = root?.Elements(Framework + "Feature").FirstOrDefault(element => HasKeyword(element, "DocumentDuplex"));
        var option = feature?.Element(Framework + "Option");
        if (option is null) return null;
        if (HasKeyword(option, "OneSided")) return System.Printing.Duplexing.OneSided;
        if (HasKeyword(option, "TwoSidedLongEdge")) return System.Printing.Duplexing.TwoSidedLongEdge;
        if (HasKeyword(option, "TwoSidedShortEdge")) return System.Printing.Duplexing.TwoSidedShortEdge;
        return null;
    }

    private static System.Printing.PrintTicket ApplyLayout(System.Printing.PrintTicket ticket,
        Settings settings, int copies, bool fromDriverDialog, bool documentDuplex)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        // Copies are written even when the ticket comes from the driver's dialog.
        ticket.CopyCount = copies;
        // For a driver ticket, orientation is rewritten only when its landscape-ness disagrees
        // with the settings, so a driver's ReverseLandscape survives a Landscape request.
        if (!fromDriverDialog || IsLandscape(ticket.PageOrientation) != settings.Landscape)
            ticket.PageOrientation = settings.Landscape
                ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
        System.Printing.Duplexing driverDuplex = settings.TwoSided
            ? (settings.ShortEdge ? System.Printing.Duplexing.TwoSidedShortEdge : System.Printing.Duplexing.TwoSidedLongEdge)
            : System.Printing.Duplexing.OneSided;
        // As with orientation, a driver's Monochrome stays when Grayscale is requested.
        if (!fromDriverDialog || IsGrayscale(ticket.OutputColor) != settings.Grayscale)
            ticket.OutputColor = settings.Grayscale ? System.Printing.OutputColor.Grayscale : System.Printing.OutputColor.Color;
        if (settings.Media is not null)
            ticket.PageMediaSize = settings.Media;
        if (settings.Source is { } source)
            ticket.InputBin = source;
        // The XML snapshot is taken after the property setters, so it carries those changes.
        using var stream = ticket.GetXmlStream();
        XDocument capabilities = XDocument.Load(stream);
        XElement root = capabilities.Root!;
        var existing = root.Elements(Framework + "Feature").FirstOrDefault(element => HasKeyword(element, "DocumentDuplex"));
        // When DocumentDuplex is neither requested nor already present, the plain property is used
        // and the same ticket object is returned.
        if (!documentDuplex && existing is null)
        {
            ticket.Duplexing = driverDuplex;
            return ticket;
        }
        // The job-level contiguous duplex feature is dropped whenever the DocumentDuplex path is
        // taken.
        root.Elements(Framework + "Feature").Where(element => HasKeyword(element, "JobDuplexAllDocumentsContiguously")).Remove();
        if (existing is null)
            root.Add(existing = new XElement(Framework + "Feature"));
        else if (existing.Parent is null)
            root.Add(existing);
        string prefix = KeywordPrefix(root);
        // This names a newly added feature and rewrites an existing name to the resolved prefix.
        existing.SetAttributeValue("name", prefix + ":DocumentDuplex");
        var choice = existing.Element(Framework + "Option");
        // The enum names OneSided, TwoSidedLongEdge and TwoSidedShortEdge match the keyword names.
        // When the first option does not match, every option is replaced by a single one.
        if (choice is null || !HasKeyword(choice, driverDuplex.ToString()))
        {
            existing.Elements(Framework + "Option").Remove();
            existing.Add(new XElement(Framework + "Option", new XAttribute("name", prefix + ":" + driverDuplex)));
        }
        using var output = new MemoryStream();
        capabilities.Save(output);
        output.Position = 0;
        // The new ticket is built from the edited XML, which already holds the property changes
        // made above.
        return new System.Printing.PrintTicket(output);
    }

    /// <summary>
    /// Framework holds the Print Schema structure elements such as Feature and Option, and Keywords
    /// holds the standard feature and option names.
    /// </summary>
    private static readonly XNamespace Framework = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    private static readonly XNamespace Keywords = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";

    private static string KeywordPrefix(XElement root)
    {
        // An existing prefix is reused. Otherwise psk, psk1, psk2 and so on are tried until one is
        // unbound, which is then declared on the root. If psk is already bound to another
        // namespace, psk1 is used.
        string? prefix = root.GetPrefixOfNamespace(Keywords);
        if (prefix is not null) return prefix;
        prefix = "psk";
        int suffix = 1;
        while (root.GetNamespaceOfPrefix(prefix) is not null)
            prefix = "psk" + suffix++;
        root.SetAttributeValue(XNamespace.Xmlns + prefix, Keywords.NamespaceName);
        return prefix;
    }

    private static bool HasKeyword(XElement element, string name)
    {
        // "psk:DocumentDuplex" matches only when psk maps to the keyword namespace, and an
        // unprefixed name matches only when that namespace is the default. Matching is
        // case-sensitive, and an element without a name never matches.
        string? text = (string?)element.Attribute("name");
        if (text is null) return false;
        int colon = text.IndexOf(':');
        return colon < 0
            ? text == name && element.GetDefaultNamespace() == Keywords
            : text[(colon + 1)..] == name && element.GetNamespaceOfPrefix(text[..colon]) == Keywords;
    }

    /// <summary>
    /// ReverseLandscape counts as landscape, and null counts as not landscape.
    /// </summary>
    private static bool IsLandscape(System.Printing.PageOrientation? orientation)
        => orientation is System.Printing.PageOrientation.Landscape or System.Printing.PageOrientation.ReverseLandscape;

    private static bool IsTwoSided(System.Printing.Duplexing? duplexing)
        => duplexing is System.Printing.Duplexing.TwoSidedLongEdge or System.Printing.Duplexing.TwoSidedShortEdge;

    /// <summary>
    /// Monochrome counts as grayscale, and null counts as colour.
    /// </summary>
    private static bool IsGrayscale(System.Printing.OutputColor? color)
        => color is System.Printing.OutputColor.Monochrome or System.Printing.OutputColor.Grayscale;
}
