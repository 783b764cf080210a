using static KillerPdf.Engine.Diagnostics.SharpRead;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Documents;

public enum PdfOptionalContentBaseState
{
    On,
    Off,
    Unchanged,
}

/// <summary>A document's layers (optional content groups) and its layer configurations, the default one first.</summary>
public sealed record PdfOptionalContentInfo(IReadOnlyList<PdfOptionalContentGroup> Groups, IReadOnlyList<PdfOptionalContentConfiguration> Configurations)
{
    /// <summary>Empty lists when the document has no layers.</summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static PdfOptionalContentInfo Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var properties = Dict(Catalog(document.Sharp), "/OCProperties");
        // Only groups with an object number are kept, since every list below names groups by it. A
        // group listed twice counts once, in its first place.
        var groups = Entries(Get(properties, "/OCGs"))
            .Where(item => ObjectNumber(item) is not null && Value(item) is SharpDictionary)
            .DistinctBy(item => ObjectNumber(item))
            .ToList();
        var all = groups.Select(item => ObjectNumber(item)!.Value).ToList();
        var defaultConfiguration = Dict(properties, "/D");
        // Built even without /OCProperties, where it shows nothing. Alternate configurations with
        // the Unchanged base state start from its visible set.
        var initial = Configuration(defaultConfiguration, true, all, all);
        var configurations = new List<PdfOptionalContentConfiguration>();
        // With no /OCProperties the configuration list stays empty.
        if (properties is not null) configurations.Add(initial);
        foreach (var item in Items(Get(properties, "/Configs")))
            if (item is SharpDictionary configuration)
                configurations.Add(Configuration(configuration, false, all, initial.VisibleGroupObjectNumbers));

        // A group's initial visibility and lock come from the default configuration alone.
        return new([.. groups.Select(item =>
        {
            var group = (SharpDictionary)Value(item)!;
            int number = ObjectNumber(item)!.Value;
            var usage = Dict(group, "/Usage");
            return new PdfOptionalContentGroup(Text(group, "/Name") ?? string.Empty, number, Generation(item),
                initial.VisibleGroupObjectNumbers.Contains(number), initial.LockedGroupObjectNumbers.Contains(number),
                State(Name(Dict(usage, "/Print"), "/PrintState")), State(Name(Dict(usage, "/Export"), "/ExportState")));
        })], configurations);
    }

    /// <summary>
    /// A missing usage entry, or any name other than ON or OFF, gives null: no stated preference.
    /// </summary>
    private static bool? State(string? name) => name switch { "ON" => true, "OFF" => false, _ => null };

    /// <summary>Which groups a configuration shows: all but /OFF from the On base state, only /ON from
    /// Off, and for Unchanged the default configuration's choice with /ON and /OFF applied.</summary>
    private static PdfOptionalContentConfiguration Configuration(SharpDictionary? configuration, bool isDefault, List<int> all, IReadOnlyList<int> current)
    {
        // The default configuration has nothing to inherit from, so Unchanged there counts as On,
        // like an unknown name.
        var baseState = Name(configuration, "/BaseState") switch
        {
            "OFF" => PdfOptionalContentBaseState.Off,
            "Unchanged" when !isDefault => PdfOptionalContentBaseState.Unchanged,
            _ => PdfOptionalContentBaseState.On,
        };
        var on = Numbers(Get(configuration, "/ON"));
        var off = Numbers(Get(configuration, "/OFF"));
        // Example: groups 10, 11 and 12 with /ON [12] and /OFF [10]. On shows 11 and 12, Off shows
        // 12, and Unchanged over a default showing 10 and 11 shows 11 and 12. Results keep the
        // /OCGs order.
        var visible = baseState switch
        {
            PdfOptionalContentBaseState.On => all.Where(number => !off.Contains(number)),
            PdfOptionalContentBaseState.Off => all.Where(on.Contains),
            _ => all.Where(number => (current.Contains(number) || on.Contains(number)) && !off.Contains(number)),
        };
        var order = new List<int>();
        // Entries that are known groups are kept in order, duplicates included. Every other entry
        // is searched as a nested list.
        Flatten(Get(configuration, "/Order"), 0);
        return new(isDefault, Text(configuration, "/Name"), baseState, Text(configuration, "/Creator"),
            [.. visible], [.. Numbers(Get(configuration, "/Locked")).Where(all.Contains)], order);

        void Flatten(PdfSharp.Pdf.PdfItem? item, int depth)
        {
            // Bounds the descent, so an /Order that contains itself cannot recurse without end.
            if (depth > 32) return;
            foreach (var entry in Entries(item))
                if (ObjectNumber(entry) is int number && all.Contains(number)) order.Add(number);
                else Flatten(entry, depth + 1);
        }
    }

    private static HashSet<int> Numbers(PdfSharp.Pdf.PdfItem? array)
        => [.. Entries(array).Select(ObjectNumber).OfType<int>()];
}

public sealed record PdfOptionalContentGroup(
    string Name,
    int ObjectNumber,
    int Generation,
    bool IsInitiallyVisible,
    bool IsLocked,
    bool? IsVisibleWhenPrinting,
    bool? IsVisibleWhenExporting);

public sealed record PdfOptionalContentConfiguration(
    bool IsDefault,
    string? Name,
    PdfOptionalContentBaseState BaseState,
    string? Creator,
    IReadOnlyList<int> VisibleGroupObjectNumbers,
    IReadOnlyList<int> LockedGroupObjectNumbers,
    IReadOnlyList<int> DisplayOrderGroupObjectNumbers);
