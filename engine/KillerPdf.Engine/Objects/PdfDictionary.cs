using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace KillerPdf.Engine.Objects;

/// <summary>
/// A dictionary object. Entries keep the order they were given in; a key given twice keeps its
/// last value, as readers of the file format do.
/// </summary>
public sealed class PdfDictionary : PdfObject, IReadOnlyDictionary<PdfName, PdfObject>
{
    private readonly Dictionary<PdfName, PdfObject> _entries = [];

    public PdfDictionary(IEnumerable<KeyValuePair<PdfName, PdfObject>> entries)
    {
        foreach (var (key, value) in entries)
            _entries[key] = value;
    }

    public PdfObject this[PdfName key] => _entries[key];

    public IEnumerable<PdfName> Keys => _entries.Keys;

    public IEnumerable<PdfObject> Values => _entries.Values;

    public int Count => _entries.Count;

    public bool ContainsKey(PdfName key) => _entries.ContainsKey(key);

    public bool TryGetValue(PdfName key, [MaybeNullWhen(false)] out PdfObject value) => _entries.TryGetValue(key, out value);

    public IEnumerator<KeyValuePair<PdfName, PdfObject>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>The value under <paramref name="key"/> (a name without its slash), or null.</summary>
    internal PdfObject? Get(string key) => _entries.GetValueOrDefault(new PdfName(System.Text.Encoding.Latin1.GetBytes(key)));

    /// <summary>A copy with <paramref name="key"/> set to <paramref name="value"/>, or left out when
    /// <paramref name="value"/> is null; the model is immutable, so editors build changed copies.</summary>
    internal PdfDictionary With(string key, PdfObject? value)
    {
        var name = new PdfName(System.Text.Encoding.Latin1.GetBytes(key));
        var entries = _entries.Where(entry => !entry.Key.Equals(name));
        return new PdfDictionary(value is null ? entries : entries.Append(new(name, value)));
    }
}
