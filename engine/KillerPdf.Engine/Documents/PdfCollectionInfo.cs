using static KillerPdf.Engine.Diagnostics.SharpRead;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Documents;

public enum PdfCollectionView
{
    Details,
    Tile,
    Hidden,
    Unknown,
}

/// <summary>A portfolio's collection dictionary: how it opens, its columns (schema fields), sort keys and folders.</summary>
public sealed record PdfCollectionInfo(
    PdfCollectionView View,
    string? RawViewName,
    string? InitialDocument,
    IReadOnlyList<PdfCollectionField> Fields,
    IReadOnlyList<PdfCollectionSort> Sort,
    IReadOnlyList<PdfCollectionFolder> Folders)
{
    /// <summary>Null when the document is no portfolio (its catalog has no /Collection).</summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static PdfCollectionInfo? Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (Dict(Catalog(document.Sharp), "/Collection") is not { } collection) return null;
        string? view = Name(collection, "/View");
        var schema = Dict(collection, "/Schema");
        // Every schema entry except /Type that holds a dictionary becomes a field. The display
        // name falls back to the key, visibility defaults to true, editability defaults to false,
        // and /O is truncated to an int.
        var fields = schema is null ? [] : schema.Elements.Keys.Where(key => key != "/Type")
            .Select(key => (Key: key.TrimStart('/'), Field: Dict(schema, key)))
            .Where(item => item.Field is not null)
            .Select(item => new PdfCollectionField(item.Key, Text(item.Field, "/N") ?? item.Key, Name(item.Field, "/Subtype"),
                Bool(item.Field, "/V") ?? true, Bool(item.Field, "/E") ?? false, Number(item.Field, "/O") is double order ? (int)order : null))
            .ToList();

        var sort = Dict(collection, "/Sort");
        var keys = Items(Get(sort, "/S")).Select(key => Name(key)).OfType<string>().ToList();
        // An /A entry that is not a boolean counts as ascending.
        var ascending = Items(Get(sort, "/A")).Select(value => value is PdfSharp.Pdf.PdfBoolean flag ? flag.Value : true).ToList();

        var folders = new List<PdfCollectionFolder>();
        // Folders are compared by reference, so a /Next or /Child chain that loops back stops
        // instead of repeating.
        var seen = new HashSet<SharpDictionary>(ReferenceEqualityComparer.Instance);
        Folder(collection.Elements["/Folders"], 0);

        // A missing /View means Details. An unrecognised one gives Unknown, with the name kept in
        // RawViewName.
        return new(view switch { null or "D" => PdfCollectionView.Details, "T" => PdfCollectionView.Tile, "H" => PdfCollectionView.Hidden, _ => PdfCollectionView.Unknown },
            view, Text(collection, "/D"), fields,
            [.. keys.Select((key, index) => new PdfCollectionSort(key, index < ascending.Count ? ascending[index] : ascending.LastOrDefault(true)))],
            folders);

        // A folder, then its children (/Child) one level deeper, then its next sibling (/Next).
        void Folder(PdfSharp.Pdf.PdfItem? item, int depth)
        {
            // Depth 32 bounds the recursion, so folders nested deeper than that are not listed.
            while (depth < 32 && Value(item) is SharpDictionary folder && seen.Add(folder))
            {
                // A folder without /ID gets 0, and one with no object number gets object number 0.
                folders.Add(new(depth, Text(folder, "/Name") ?? string.Empty, (int)(Number(folder, "/ID") ?? 0), ObjectNumber(item) ?? 0, Text(folder, "/Desc")));
                Folder(folder.Elements["/Child"], depth + 1);
                item = folder.Elements["/Next"];
            }
        }
    }
}

public sealed record PdfCollectionField(string Key, string DisplayName, string? Subtype, bool IsVisible, bool IsEditable, int? Order);

public sealed record PdfCollectionSort(string Key, bool Ascending);

public sealed record PdfCollectionFolder(int Depth, string Name, int Id, int ObjectNumber, string? Description);
