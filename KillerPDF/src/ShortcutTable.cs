namespace KillerPDF;

/// <summary>
/// The program's keyboard shortcuts by category, in the order the shortcuts card and the
/// customize dialog list them. Each row's Keys is its chords in the table notation of
/// <see cref="ShortcutRowText.CapKeys"/>, joined by " / ".
/// </summary>
internal static class ShortcutTable
{
    private const string ToolsCat = "Tools";

    internal static IReadOnlyList<(string Cat, string HeadingKey, IReadOnlyList<KsBinding> Bindings)> KsGroups { get; } =
    [
        Group("Navigate", "Str_KS_Cat_Navigate",
            ("Str_Kb_FirstPage", ["Base:Home"]),
            ("Str_Kb_LastPage", ["Base:End"]),
            ("Str_Kb_PrevPage", ["Base:PgUp"]),
            ("Str_Kb_NextPage", ["Base:PgDn"])),
        // Alt+1 to Alt+6 open the rail panes of a reading document; Alt+7 the document tools.
        Group("Panes", "Str_KS_Cat_Panes",
            ("Str_Rail_Pages", ["Alt:D1"]),
            ("Str_Rail_Outline", ["Alt:D2"]),
            ("Str_Rail_Comments", ["Alt:D3"]),
            ("Str_Rail_Attachments", ["Alt:D4"]),
            ("Str_Rail_Layers", ["Alt:D5"]),
            ("Str_Rail_Signatures", ["Alt:D6"]),
            ("Str_Rail_DocumentTools", ["Alt:D7"])),
        Group(ToolsCat, "Str_KS_Cat_Tools",
            ("Str_KS_ToolSearch", ["Ctrl:F"]),
            ("Str_Rail_DocumentTools", ["CtrlShift:D"]),
            ("Str_Btn_Open", ["Ctrl:O"]),
            ("Str_Btn_Save", ["Ctrl:S"]),
            ("Str_Cmd_SaveAs", ["Base:F12"]),
            ("Str_Cmd_Print", ["Ctrl:P"]),
            ("Str_Cmd_CloseTab", ["Ctrl:W"]),
            ("Str_Cmd_Undo", ["Ctrl:Z"]),
            ("Str_Cmd_Redo", ["Ctrl:Y"]),
            ("Str_Cmd_Find", ["Base:F3"])),
    ];

    internal static IReadOnlyList<KsBinding> KsAll { get; } = [.. KsGroups.SelectMany(group => group.Bindings)];

    /// <summary>A chord written "Layer:Id", such as "CtrlShift:D"; throws for any other text.</summary>
    internal static KsCap Cap(string layerAndId, string labelKey)
    {
        int colon = layerAndId.IndexOf(':');
        return new KsCap(Enum.Parse<KbLayer>(layerAndId[..colon]), layerAndId[(colon + 1)..], labelKey);
    }

    /// <summary>
    /// The label key of the document tool that Ctrl+Shift and this key (a Key name such as "D")
    /// opens, or null when the chord opens none (a miss finds the default row, whose label is null).
    /// </summary>
    internal static string? DocumentToolForDirectKey(string keyName) =>
        KsGroups.Where(group => group.Cat == ToolsCat)
            .SelectMany(group => group.Bindings)
            .FirstOrDefault(binding => binding.Caps.Any(cap => cap.Layer == KbLayer.CtrlShift && cap.Id == keyName))
            .LabelKey;

    private static (string, string, IReadOnlyList<KsBinding>) Group(string cat, string headingKey,
        params (string LabelKey, string[] Caps)[] rows) =>
        (cat, headingKey, [.. rows.Select(row =>
        {
            KsCap[] caps = [.. row.Caps.Select(chord => Cap(chord, ""))];
            return new KsBinding(string.Join(" / ", caps.Select(ShortcutRowText.CapKeys)), row.LabelKey, cat, caps);
        })]);
}
