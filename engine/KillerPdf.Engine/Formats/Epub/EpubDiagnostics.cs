namespace KillerPdf.Engine.Formats.Epub;

/// <summary>Why a chapter, or something in one, was left out.</summary>
public enum EpubOmissionReason
{
    /// <summary>The chapter's document is not a file in the book (missing, or remote).</summary>
    XmlNotLocalized,
    /// <summary>The chapter's XHTML does not parse.</summary>
    MalformedXml,
    /// <summary>Laying the chapter out failed.</summary>
    LayoutFailed,
    /// <summary>An image the chapter shows is not in the book.</summary>
    ImageMissing,
    /// <summary>An image is in a format that is not written here (only JPEG is).</summary>
    ImageUnsupported,
}

/// <summary>A chapter refused, or content left out of one: <see cref="Href"/> is the chapter as
/// the manifest names it, <see cref="ItemHref"/> the item inside it, when there is one.</summary>
public sealed record EpubChapterDiagnostic(int SpineIndex, string Href, EpubOmissionReason Reason, string? ItemHref, string Message);

/// <summary>How many style declarations a chapter carries that the plain text flow does not apply.</summary>
public sealed record EpubIgnoredDeclarations(int SpineIndex, int Count);
