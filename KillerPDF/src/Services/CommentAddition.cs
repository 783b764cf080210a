/*
 * Pending comment edits sharing the CommentEdit base: a text change, a removal, or an addition on
 * a page with a reply target and optional position.
 */
namespace KillerPDF.Services;

/// <summary>A pending change to a document's comments.</summary>
internal abstract record CommentEdit;
internal sealed record CommentTextEdit(KillerPdf.Engine.Documents.PdfCommentInfo Comment, string Contents) : CommentEdit;
internal sealed record CommentRemoval(KillerPdf.Engine.Documents.PdfCommentInfo Comment) : CommentEdit;
internal sealed record CommentAddition(
    int PageIndex,
    string Contents,
    string Name,
    string ReplyTo,
    double? X = null,
    double? Y = null) : CommentEdit;
