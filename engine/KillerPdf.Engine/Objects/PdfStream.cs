namespace KillerPdf.Engine.Objects;

/// <summary>A stream object: its dictionary and its data as stored, still filtered (but decrypted).</summary>
public sealed class PdfStream(PdfDictionary dictionary, ReadOnlyMemory<byte> encodedData) : PdfObject
{
    public PdfDictionary Dictionary { get; } = dictionary;

    public ReadOnlyMemory<byte> EncodedData { get; } = encodedData;
}
