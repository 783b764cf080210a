using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using static KillerPdf.Engine.Diagnostics.SharpRead;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace KillerPdf.Engine.Diagnostics;

/// <summary>
/// A document's structure tree read in document order, with each element's standard role (after
/// the role map), its alternate text and the pages its content sits on. The accessibility report,
/// the reading order and the PDF/UA check read it alike.
/// </summary>
internal sealed partial class TaggedStructure
{
    private TaggedStructure(SharpDocument document)
    {
        Pages = PageIndexes(document);
        var catalog = Catalog(document);
        Language = Text(catalog, "/Lang");
        Marked = Bool(Dict(catalog, "/MarkInfo"), "/Marked") == true;
        Suspects = Bool(Dict(catalog, "/MarkInfo"), "/Suspects") == true;
        Root = Dict(catalog, "/StructTreeRoot");
        if (Root is null) return;
        var roles = Dict(Root, "/RoleMap");
        var seen = new HashSet<SharpDictionary>(ReferenceEqualityComparer.Instance);
        if (!Root.Elements.ContainsKey("/K")) Problem = "The structure tree has no elements.";
        foreach (var kid in Items(Root.Elements["/K"])) Visit(kid, null, 0);

        void Visit(PdfItem? kid, Element? parent, int depth)
        {
            switch (Value(kid))
            {
                case PdfInteger when parent is not null:
                    parent.AddPage(parent.PageIndex);
                    break;
                case SharpDictionary content when Name(content, "/Type") is "MCR" or "OBJR":
                    parent?.AddPage(PageOf(Get(content, "/Pg"), Pages) ?? parent.PageIndex);
                    break;
                case SharpDictionary element:
                    if (depth > 256 || !seen.Add(element))
                    {
                        Problem ??= $"The structure tree refers back to an element it contains (object {ObjectNumber(kid)}).";
                        return;
                    }
                    string? role = Name(element, "/S");
                    if (role is null)
                    {
                        Problem ??= $"A structure element has no type (object {ObjectNumber(kid)}).";
                        return;
                    }
                    // A role map entry names the standard type a custom one stands for; a loop stops where it started.
                    for (int step = 0; step < 8 && Name(roles, "/" + role) is { } mapped && mapped != role; step++) role = mapped;
                    var item = new Element(element, ObjectNumber(kid), Generation(kid), role,
                        !string.IsNullOrWhiteSpace(Text(element, "/Alt")) || !string.IsNullOrWhiteSpace(Text(element, "/ActualText")),
                        PageOf(Get(element, "/Pg"), Pages) ?? parent?.PageIndex, parent);
                    Elements.Add(item);
                    foreach (var child in Items(element.Elements["/K"])) Visit(child, item, depth + 1);
                    break;
            }
        }
    }

    internal static TaggedStructure Read(SharpDocument document) => new(document);

    internal Dictionary<int, int> Pages { get; }

    internal string? Language { get; }

    /// <summary>Whether /MarkInfo declares the document tagged.</summary>
    internal bool Marked { get; }

    internal bool Suspects { get; }

    internal SharpDictionary? Root { get; }

    /// <summary>Every structure element, parents before their children.</summary>
    internal List<Element> Elements { get; } = [];

    /// <summary>The first fault met in the tree's shape, or null.</summary>
    internal string? Problem { get; private set; }

    internal IEnumerable<Element> Descendants(Element element) => Elements.Where(item => IsWithin(item, element));

    private static bool IsWithin(Element item, Element ancestor)
    {
        for (var parent = item.Parent; parent is not null; parent = parent.Parent)
            if (ReferenceEquals(parent, ancestor)) return true;
        return false;
    }

    /// <summary>Whether a language is a well-formed BCP 47 tag (language, script, region, variants,
    /// extensions, private use).</summary>
    internal static bool IsLanguageTag(string value) => LanguageTag().IsMatch(value.Trim());

    [GeneratedRegex(@"^(?:[A-Za-z]{2,3}(?:-[A-Za-z]{3}){0,3}|[A-Za-z]{4,8})(?:-[A-Za-z]{4})?(?:-(?:[A-Za-z]{2}|\d{3}))?(?:-(?:[A-Za-z\d]{5,8}|\d[A-Za-z\d]{3}))*(?:-[A-WY-Za-wy-z\d](?:-[A-Za-z\d]{2,8})+)*(?:-[Xx](?:-[A-Za-z\d]{1,8})+)?$|^[Xx](?:-[A-Za-z\d]{1,8})+$", RegexOptions.CultureInvariant)]
    private static partial Regex LanguageTag();

    /// <summary>One structure element. ContentPages lists, in order met, the pages its own marked
    /// content and annotations sit on.</summary>
    internal sealed record Element(SharpDictionary Dictionary, int? ObjectNumber, int Generation, string Role, bool HasAlternate, int? PageIndex, Element? Parent)
    {
        internal List<int> ContentPages { get; } = [];

        internal void AddPage(int? page)
        {
            if (page is int index && !ContentPages.Contains(index)) ContentPages.Add(index);
        }
    }
}
