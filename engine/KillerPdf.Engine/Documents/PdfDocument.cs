using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Security;
using PdfSharp.Pdf.IO;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// A PDF file opened for reading. An encrypted file opens without a password too: it then reports
/// itself locked until <see cref="Authenticate"/> finds the password that opens it.
/// </summary>
public sealed class PdfDocument
{
    private readonly Lock _sync = new();
    private SharpDocument? _sharp;
    private SharpDocument? _objects;
    private Dictionary<int, PdfSharp.Pdf.PdfObject>? _index;
    private PdfCrossReferences? _crossReferences;
    private readonly PdfDictionary? _certificateEncryption;

    private PdfDocument(byte[] source)
    {
        Source = source;
        // A file encrypted for recipients opens with a certificate from the user's store, or stays locked.
        if (CertificateEncryption.Open(source) is { } opened)
        {
            _certificateEncryption = opened.Dictionary;
            if (opened.Unlocked is null)
            {
                IsEncrypted = true;
                return;
            }
            Source = opened.Unlocked;
        }
        _sharp = Parse(null, flatten: true);
        IsEncrypted = _sharp is null || CrossReferences.TryGetTrailerValue(EncryptName, out _);
        if (_sharp is not null && IsEncrypted)
            PasswordAuthenticationRole = RoleOf(null);
    }

    /// <summary>Opens <paramref name="source"/> as it is; a damaged file throws.</summary>
    /// <exception cref="InvalidDataException">The bytes are no PDF that can be read.</exception>
    public static PdfDocument Open(byte[] source) => Load(source, null, false);

    /// <summary>
    /// Opens <paramref name="source"/>, rebuilding its cross-reference table when the file's own
    /// is damaged. A password, when given, is authenticated right away and throws when wrong.
    /// </summary>
    public static PdfDocument OpenWithCompatibilityRecovery(byte[] source, string? password = null) => Load(source, password, true);

    /// <inheritdoc cref="OpenWithCompatibilityRecovery(byte[], string?)"/>
    public static PdfDocument OpenWithCompatibilityRecovery(ReadOnlyMemory<byte> source, string? password = null)
        => Load(source.ToArray(), password, true);

    /// <summary>Reads the whole stream first; the document keeps no hold on it.</summary>
    /// <inheritdoc cref="OpenWithCompatibilityRecovery(byte[], string?)"/>
    public static PdfDocument OpenWithCompatibilityRecovery(Stream source, string? password = null)
    {
        var copy = new MemoryStream();
        source.CopyTo(copy);
        return Load(copy.ToArray(), password, true);
    }

    private static PdfDocument Load(byte[] source, string? password, bool recover)
    {
        ArgumentNullException.ThrowIfNull(source);
        PdfDocument document;
        try
        {
            document = new PdfDocument(source);
        }
        catch (InvalidDataException) when (recover && CrossReferenceRepair.Rebuild(source) is { } repaired)
        {
            document = new PdfDocument(repaired);
        }
        if (password is not null) document.Authenticate(password);
        return document;
    }

    /// <summary>Whether the file is encrypted, whether or not it has been unlocked.</summary>
    public bool IsEncrypted { get; }

    /// <summary>Whether the content reads in the clear: the file is not encrypted, or it has been
    /// unlocked on its own (an empty user password) or by <see cref="Authenticate"/>. The --pdfua
    /// check reads a false value as "needs a password".</summary>
    public bool IsDecrypted => _sharp is not null;

    public bool CanReadPageContent => _sharp is not null;

    /// <summary>Which of the file's passwords unlocked it; None while locked or when not encrypted.</summary>
    public PdfPasswordAuthenticationRole PasswordAuthenticationRole { get; private set; }

    /// <summary>Unlocks the file with <paramref name="password"/>; the empty string stands for no password.</summary>
    /// <exception cref="UnauthorizedAccessException">The password opens neither as user nor as owner.</exception>
    public void Authenticate(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        if (!IsEncrypted) return;
        // No password opens a file encrypted for recipients: a certificate did when it was opened, or none can.
        if (_certificateEncryption is not null)
        {
            if (_sharp is null) throw new UnauthorizedAccessException("No certificate in the current user's store opens this PDF.");
            return;
        }
        var parsed = Parse(password, flatten: true) ?? throw new UnauthorizedAccessException("The password does not open this PDF.");
        var role = RoleOf(password);
        using (_sync.EnterScope())
        {
            (_sharp, _objects, _index, Password, PasswordAuthenticationRole) = (parsed, null, null, password, role);
        }
    }

    /// <summary>The rights the encryption dictionary's /P grants a user; null when not encrypted, still
    /// locked or unreadable.</summary>
    public PdfDocumentPermissions? DeclaredPermissions
        => EncryptionDictionary() is { } encryption && encryption.Get("P") is PdfInteger flags
            ? PdfDocumentPermissions.FromFlags((int)flags.Value, encryption.Get("R") is PdfInteger revision ? (int)revision.Value : 2)
            : null;

    /// <summary>What it takes to encrypt a rewritten copy the same way; null when not encrypted or still locked.</summary>
    public PdfEncryptionSnapshot? CaptureEncryption()
        => EncryptionDictionary() is { } encryption && (_certificateEncryption ?? encryption) is var original
            ? new PdfEncryptionSnapshot(original, CrossReferences.Trailer.Get("ID") as PdfArray, Password, PasswordAuthenticationRole)
            : null;

    public PdfCrossReferences CrossReferences => _crossReferences ??= new PdfCrossReferences(Source);

    /// <summary>The object with this number, whatever its generation; PdfNull when there is none.</summary>
    public PdfObject Resolve(int objectNumber) => Lookup(objectNumber, null);

    /// <summary>The object a reference names; PdfNull when there is none.</summary>
    public PdfObject Resolve(PdfIndirectReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        return Lookup(reference.ObjectNumber, reference.Generation);
    }

    private PdfObject Lookup(int number, int? generation)
    {
        using var _ = _sync.EnterScope();
        return Index().TryGetValue(number, out var found) && (generation is null || found.Reference!.GenerationNumber == generation)
            ? SharpObjects.Convert(found)
            : PdfNull.Instance;
    }

    /// <summary>The generation the file gives object <paramref name="objectNumber"/>; 0 for one it lacks.</summary>
    internal int GenerationOf(int objectNumber)
        => Index().TryGetValue(objectNumber, out var found) ? found.Reference!.GenerationNumber : 0;

    /// <summary>The first number an incremental update may give a new object: past the trailer's
    /// /Size and past every object the file holds.</summary>
    internal int NextObjectNumber()
        => Math.Max(CrossReferences.Trailer.Get("Size") is PdfInteger size ? (int)size.Value : 1, Index().Keys.DefaultIfEmpty(0).Max() + 1);

    private Dictionary<int, PdfSharp.Pdf.PdfObject> Index()
    {
        using var _ = _sync.EnterScope();
        if (_index is null)
        {
            // Resolve reads from a parse of its own that no other part touches: PDFsharp rewrites
            // what its members read (it flattens the page tree, turns box arrays into rectangles),
            // and the model must show the file as it is.
            _objects ??= Parse(Password) ?? throw Locked();
            _index = [];
            foreach (var item in _objects.Internals.GetAllObjects())
                if (item.Reference is { } reference)
                    _index[reference.ObjectNumber] = item;
        }
        return _index;
    }

    /// <summary>The bytes the document was parsed from: the file as given, or with a rebuilt
    /// cross-reference section appended when recovery repaired it.</summary>
    internal byte[] Source { get; }

    /// <summary>The password that unlocked the file (PDFium needs it too); null when none was needed.</summary>
    internal string? Password { get; private set; }

    /// <summary>
    /// The PDFsharp parse for reading, opened in Import mode (so its pages can be imported) and
    /// shared by every reader of this document. Reading its Pages flattens the in-memory page tree,
    /// which is done once at open. Throws InvalidOperationException while the file is locked.
    /// </summary>
    internal SharpDocument Sharp => _sharp ?? throw Locked();

    /// <summary>
    /// A fresh PDFsharp parse of <see cref="Source"/> with <see cref="Password"/>, for a caller that
    /// changes it: Import to take pages from it, Modify to edit and save it. Modify needs the owner
    /// password (or none) and throws InvalidOperationException otherwise.
    /// </summary>
    internal SharpDocument OpenSharp(PdfDocumentOpenMode mode)
    {
        if (!CanReadPageContent) throw Locked();
        return Parse(Password, mode) ?? throw new InvalidOperationException("The owner password is needed to change this PDF.");
    }

    /// <summary>The page dictionaries' object numbers in page order, from <see cref="Sharp"/>.</summary>
    internal IReadOnlyList<int> PageObjectNumbers()
        => [.. Sharp.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(page => page.Reference?.ObjectNumber ?? 0)];

    private PdfDictionary? EncryptionDictionary()
    {
        if (!CanReadPageContent || !CrossReferences.TryGetTrailerValue(EncryptName, out var value)) return null;
        return (value is PdfIndirectReference reference ? Resolve(reference) : value) as PdfDictionary;
    }

    /// <summary>
    /// PDFsharp opens with the user password only for reading, so a Modify open that needs no
    /// further password tells the owner.
    /// </summary>
    private PdfPasswordAuthenticationRole RoleOf(string? password)
    {
        try
        {
            return Parse(password, PdfDocumentOpenMode.Modify) is null ? PdfPasswordAuthenticationRole.User : PdfPasswordAuthenticationRole.Owner;
        }
        catch (InvalidDataException)
        {
            return PdfPasswordAuthenticationRole.User;
        }
    }

    /// <summary>
    /// Parses <see cref="Source"/>; null when the password (or its absence) does not unlock it.
    /// <paramref name="flatten"/> reads the pages once, so a file whose page tree cannot be read
    /// fails here and later readers of <see cref="Sharp"/> find the tree already settled.
    /// </summary>
    /// <exception cref="InvalidDataException">PDFsharp cannot read the file.</exception>
    private SharpDocument? Parse(string? password, PdfDocumentOpenMode mode = PdfDocumentOpenMode.Import, bool flatten = false)
    {
        try
        {
            var document = PdfReader.Open(new MemoryStream(Source, false), password, mode, args => args.Abort = true);
            if (flatten && document is not null) _ = document.Pages.Count;
            return document;
        }
        catch (Exception error) when (error is not (OutOfMemoryException or InvalidDataException))
        {
            throw new InvalidDataException("The PDF could not be read: " + error.Message, error);
        }
    }

    private static InvalidOperationException Locked() => new("This encrypted PDF requires a password.");

    private static readonly PdfName EncryptName = new("Encrypt"u8);
}
