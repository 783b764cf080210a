using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Writing;

/// <summary>
/// Copies objects from one document into another numbering: each indirect object reached is
/// copied once, under a number <c>allocate</c> hands out, and stored with <c>store</c>. Objects are
/// copied from a queue rather than by recursion, so long chains (outlines, threads) cannot exhaust
/// the stack.
/// </summary>
internal sealed class PdfObjectCopier(Func<int, PdfObject> resolve, Func<int> allocate, Action<int, PdfObject> store)
{
    private readonly Dictionary<int, int> _numbers = [];
    private readonly Queue<(int Source, int Target, PdfObject Value)> _pending = new();

    /// <summary>
    /// When set, the pages that have a place in the copy (source number to copy number): a
    /// reference to any other page or page-tree node becomes null, so a link, outline entry or
    /// annotation does not pull a page left out back in, with its old tree.
    /// </summary>
    internal Dictionary<int, int>? Pages { get; init; }

    /// <summary>Changes an indirect object (by source number) before it is copied.</summary>
    internal Func<int, PdfObject, PdfObject>? Transform { get; init; }

    /// <summary>The source objects copied so far.</summary>
    internal IEnumerable<int> Sources => Pages is null ? _numbers.Keys : _numbers.Keys.Concat(Pages.Keys);

    internal PdfObject Copy(PdfObject value) => value switch
    {
        PdfIndirectReference reference => Reference(reference.ObjectNumber),
        PdfDictionary dictionary => new PdfDictionary(dictionary.Select(entry => KeyValuePair.Create(entry.Key, Copy(entry.Value)))),
        PdfArray array => new PdfArray(array.Select(Copy)),
        PdfStream stream => new PdfStream((PdfDictionary)Copy(stream.Dictionary), stream.EncodedData),
        _ => value,
    };

    /// <summary>Copies every object still queued, and those they reach.</summary>
    internal void Finish()
    {
        while (_pending.TryDequeue(out var item))
            store(item.Target, Copy(Transform?.Invoke(item.Source, item.Value) ?? item.Value));
    }

    private PdfObject Reference(int number)
    {
        if (Pages is { } pages && pages.TryGetValue(number, out int page)) return new PdfIndirectReference(page, 0);
        if (_numbers.TryGetValue(number, out int copied)) return new PdfIndirectReference(copied, 0);
        var value = resolve(number);
        // A reference to a missing object reads as null (ISO 32000-1 7.3.10).
        if (value is PdfNull || Pages is not null && value is PdfDictionary { } node && node.Get("Type") is PdfName type
            && type.ValueAsLatin1() is "Page" or "Pages")
            return PdfNull.Instance;
        int target = allocate();
        _numbers[number] = target;
        _pending.Enqueue((number, target, value));
        return new PdfIndirectReference(target, 0);
    }
}
