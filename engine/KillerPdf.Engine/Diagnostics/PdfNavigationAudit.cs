using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Writing;
using PdfSharp.Pdf.IO;
using static KillerPdf.Engine.Diagnostics.SharpRead;
using PdfItem = PdfSharp.Pdf.PdfItem;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace KillerPdf.Engine.Diagnostics;

/// <summary>What to do about a finding: take the destination or action away, or have someone
/// choose where it should lead.</summary>
public enum PdfNavigationRepairKind
{
    RemoveDestination,
    ChooseDestination,
}

/// <summary>
/// A link, bookmark or document action that leads nowhere or does something unsafe. Code is one of
/// InvalidDestination, UnresolvedNamedDestination (no page to go to), UnsafeAction, UnsafeUri and
/// UnknownAction (run or open something outside the document); Source names the target or the action.
/// </summary>
public sealed record PdfNavigationFinding(
    string Kind,
    string Code,
    PdfNavigationRepairKind SuggestedRepair,
    int? SourcePageIndex,
    int? SourceObjectNumber,
    string? Source);

/// <summary>Finds broken and unsafe navigation and removes it.</summary>
public static class PdfNavigationAudit
{
    private static readonly string[] Unresolved = ["InvalidDestination", "UnresolvedNamedDestination"];
    private static readonly string[] Unsafe = ["UnsafeAction", "UnsafeUri", "UnknownAction"];
    private static readonly string[] SafeSchemes = ["http", "https", "mailto", "ftp", "tel"];
    private static readonly string[] UnsafeActions = ["JavaScript", "Launch", "ImportData", "RichMediaExecute", "SubmitForm", "GoToR", "GoToE"];
    private static readonly string[] OrdinaryActions = ["Named", "SetOCGState", "Hide", "ResetForm", "Thread", "Trans", "GoTo3DView", "Rendition", "Sound", "Movie"];

    /// <summary>Links, annotation and page actions, bookmarks, the open action, document actions
    /// and document JavaScript, in that order.</summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static IReadOnlyList<PdfNavigationFinding> Audit(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return [.. Scan(document.Sharp).Select(item => item.Finding)];
    }

    /// <summary>The file without its unsafe actions and URIs (the RemoveUnsafeNavigation step).</summary>
    /// <exception cref="InvalidOperationException">The document cannot be changed without its owner password.</exception>
    public static byte[] RemoveUnsafe(PdfDocument document) => Remove(document, Unsafe);

    /// <summary>The file without its destinations that lead nowhere (the RemoveUnresolvedNavigation step).</summary>
    /// <exception cref="InvalidOperationException">The document cannot be changed without its owner password.</exception>
    public static byte[] RemoveUnresolved(PdfDocument document) => Remove(document, Unresolved);

    /// <summary>The changed objects are appended to the file as an update.</summary>
    /// <exception cref="NotSupportedException">The document is encrypted.</exception>
    private static byte[] Remove(PdfDocument document, string[] codes)
    {
        ArgumentNullException.ThrowIfNull(document);
        var copy = document.OpenSharp(PdfDocumentOpenMode.Import);
        var owners = Owners(copy);
        var changed = new List<PdfSharp.Pdf.PdfObject>();
        foreach (var (finding, holder, key) in Scan(copy))
            if (codes.Contains(finding.Code) && holder.Elements.Remove(key) && owners.TryGetValue(holder, out var owner))
                changed.Add(owner);
        return PdfIncrementalUpdateBuilder.Append(document, changed);
    }

    /// <summary>Each dictionary of a parse with the indirect object it is written in: itself when
    /// indirect, otherwise the object that holds it directly.</summary>
    private static Dictionary<SharpDictionary, PdfSharp.Pdf.PdfObject> Owners(SharpDocument document)
    {
        var owners = new Dictionary<SharpDictionary, PdfSharp.Pdf.PdfObject>(ReferenceEqualityComparer.Instance);
        foreach (var item in document.Internals.GetAllObjects())
            if (item.Reference is not null) Visit(item, item, 0);
        return owners;

        void Visit(PdfItem value, PdfSharp.Pdf.PdfObject owner, int depth)
        {
            if (depth > 32) return;
            IEnumerable<PdfItem?> children = value switch
            {
                SharpDictionary dictionary when owners.TryAdd(dictionary, owner) => dictionary.Elements.Values,
                SharpArray array => array.Elements.Items,
                _ => [],
            };
            foreach (var child in children)
                if (child is not (null or PdfSharp.Pdf.Advanced.PdfReference)) Visit(child, owner, depth + 1);
        }
    }

    /// <summary>Every finding with the entry whose removal takes its destination or action away.</summary>
    private static List<(PdfNavigationFinding Finding, SharpDictionary Holder, string Key)> Scan(SharpDocument sharp)
    {
        var found = new List<(PdfNavigationFinding, SharpDictionary, string)>();
        var pages = PageIndexes(sharp);
        var catalog = Catalog(sharp);
        var names = Dict(catalog, "/Names");
        var named = NameTree(Dict(names, "/Dests"));

        foreach (var (annotation, page, _, entry) in Annotations(sharp))
        {
            if (Name(annotation, "/Subtype") == "Link")
            {
                if (annotation.Elements.ContainsKey("/Dest"))
                    Destination(Get(annotation, "/Dest"), "Link", page, ObjectNumber(entry), (annotation!, "/Dest"));
                if (Dict(annotation, "/A") is { } action)
                    Check(action, "Link", page, ObjectNumber(entry), (annotation!, "/A"));
            }
            Triggers(Dict(annotation, "/AA"), page, ObjectNumber(entry));
        }
        for (int page = 0; page < sharp.Pages.Count; page++)
            Triggers(Dict(sharp.Pages[page], "/AA"), page, ObjectNumber(sharp.Pages[page]));

        var seen = new HashSet<SharpDictionary>(ReferenceEqualityComparer.Instance);
        Outline(Dict(catalog, "/Outlines")?.Elements["/First"], 0);

        int? catalogNumber = ObjectNumber(catalog);
        switch (Get(catalog, "/OpenAction"))
        {
            case SharpDictionary action:
                Check(action, "Action", null, catalogNumber, (catalog!, "/OpenAction"));
                break;
            case { } destination:
                Destination(destination, "Action", null, catalogNumber, (catalog!, "/OpenAction"));
                break;
        }
        Triggers(Dict(catalog, "/AA"), null, catalogNumber);
        foreach (var (key, _, _, _) in NameTree(Dict(names, "/JavaScript")))
            Add("Action", "UnsafeAction", null, catalogNumber, "JavaScript: " + key, (names!, "/JavaScript"));
        return found;

        void Outline(PdfItem? item, int depth)
        {
            while (depth < 64 && Value(item) is SharpDictionary bookmark && seen.Add(bookmark))
            {
                int? number = ObjectNumber(item);
                string title = Text(bookmark, "/Title") ?? string.Empty;
                if (bookmark.Elements.ContainsKey("/Dest"))
                    Destination(Get(bookmark, "/Dest"), "Bookmark", null, number, (bookmark!, "/Dest"), title);
                if (Dict(bookmark, "/A") is { } action)
                    Check(action, "Bookmark", null, number, (bookmark!, "/A"), title);
                Outline(bookmark.Elements["/First"], depth + 1);
                item = bookmark.Elements["/Next"];
            }
        }

        void Triggers(SharpDictionary? triggers, int? page, int? number)
        {
            if (triggers is null) return;
            foreach (string trigger in triggers.Elements.Keys.ToList())
                if (Dict(triggers, trigger) is { } action)
                    Check(action, "Action", page, number, (triggers!, trigger));
        }

        // An action and the ones chained after it (/Next); one bad action takes the whole chain.
        void Check(SharpDictionary action, string kind, int? page, int? number, (SharpDictionary Holder, string Key) remove, string? label = null)
        {
            var chain = new HashSet<SharpDictionary>(ReferenceEqualityComparer.Instance);
            var pending = new Queue<SharpDictionary>([action]);
            while (pending.TryDequeue(out var current) && chain.Add(current) && chain.Count < 64)
            {
                string? type = Name(current, "/S");
                string source = label ?? type ?? "?";
                if (type == "GoTo") Destination(Get(current, "/D"), kind, page, number, remove, label);
                else if (type == "URI")
                {
                    string uri = Text(current, "/URI") ?? string.Empty;
                    if (Uri.TryCreate(uri.Trim(), UriKind.Absolute, out var parsed) && !SafeSchemes.Contains(parsed.Scheme))
                        Add(kind, "UnsafeUri", page, number, label ?? uri, remove);
                }
                else if (type is not null && UnsafeActions.Contains(type) || current.Elements.ContainsKey("/JS"))
                    {
                    string? file = Text(current, "/F") ?? Text(Dict(current, "/F"), "/F");
                    Add(kind, "UnsafeAction", page, number, label ?? (file is null ? type ?? "JavaScript" : type + ": " + file), remove);
                }
                else if (type is null || !OrdinaryActions.Contains(type))
                    Add(kind, "UnknownAction", page, number, source, remove);
                foreach (var next in Items(Get(current, "/Next")).OfType<SharpDictionary>()) pending.Enqueue(next);
            }
        }

        void Destination(PdfItem? destination, string kind, int? page, int? number, (SharpDictionary Holder, string Key) remove, string? label = null)
        {
            string? key = Text(destination) ?? Name(destination);
            if (key is not null)
            {
                var target = Value(Dict(catalog, "/Dests")?.Elements["/" + key]) ?? named.FirstOrDefault(item => item.Key == key).Value;
                if (target is null)
                {
                    Add(kind, "UnresolvedNamedDestination", page, number, label ?? key, remove);
                    return;
                }
                destination = target is SharpDictionary wrapped ? Get(wrapped, "/D") : target;
            }
            bool resolves = Value(destination) is SharpArray { Elements.Count: > 0 } array
                && (PageOf(array.Elements[0], pages) is not null || Number(array.Elements[0]) is double index && index >= 0 && index < pages.Count);
            if (!resolves) Add(kind, "InvalidDestination", page, number, label ?? key, remove);
        }

        void Add(string kind, string code, int? page, int? number, string? source, (SharpDictionary Holder, string Key) remove)
            => found.Add((new PdfNavigationFinding(kind, code,
                Unresolved.Contains(code) ? PdfNavigationRepairKind.ChooseDestination : PdfNavigationRepairKind.RemoveDestination,
                page, number, source), remove.Holder, remove.Key));
    }
}
