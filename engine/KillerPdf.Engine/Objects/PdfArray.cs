using System.Collections;

namespace KillerPdf.Engine.Objects;

/// <summary>
/// Copies the items at construction, so later changes to the source sequence do not show through.
/// </summary>
public sealed class PdfArray(IEnumerable<PdfObject> items) : PdfObject, IReadOnlyList<PdfObject>
{
    private readonly PdfObject[] _items = [.. items];

    public PdfObject this[int index] => _items[index];

    public int Count => _items.Length;

    public IEnumerator<PdfObject> GetEnumerator() => ((IEnumerable<PdfObject>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
