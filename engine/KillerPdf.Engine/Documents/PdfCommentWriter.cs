using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Documents;

/// <summary>Writes the changes made to a document's comments.</summary>
public static class PdfCommentWriter
{
    /// <summary>
    /// Applies text edits, new notes and removals, in that order, and returns the whole saved file.
    /// Edited and removed comments are named by what <see cref="PdfCommentReader.Read"/> returned for
    /// this document. A new note is a Text annotation with its /NM, by <paramref name="author"/>, at
    /// X, Y (its top-left corner in user space; the page's top-left corner when not given); one that
    /// replies answers, through /IRT, the comment on its page whose /NM is ReplyTo, which may be a
    /// note added before it in the same list. A removed comment takes its popup with it.
    /// </summary>
    /// <exception cref="InvalidOperationException">A comment is no longer where it was read, a reply's
    /// comment is not on its page, or the document is locked or open only for reading.</exception>
    public static byte[] Apply(
        PdfDocument document,
        IEnumerable<(PdfCommentInfo Comment, string Contents)> edits,
        IEnumerable<(int PageIndex, string Contents, string Name, string? ReplyTo, double? X, double? Y)> additions,
        IEnumerable<PdfCommentInfo> removals,
        string? author = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var sharp = document.OpenSharp(PdfDocumentOpenMode.Modify);
        // Everything is found before anything moves: notes are appended, so earlier indexes hold.
        var edited = edits.Select(edit => (Find(sharp, edit.Comment).Annotation, edit.Contents)).ToList();
        var removed = removals.Select(comment => Find(sharp, comment)).ToList();
        foreach (var (annotation, contents) in edited)
        {
            annotation.Elements["/Contents"] = FormWriter.TextString(contents);
            annotation.Elements.SetDateTime("/M", DateTime.Now);
        }
        foreach (var (pageIndex, contents, name, replyTo, x, y) in additions)
        {
            var page = sharp.Pages[pageIndex];
            var annotations = FormWriter.Annotations(page);
            var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
            var (left, top) = (x ?? box.X1 + 24, y ?? box.Y2 - 24);
            var note = new SharpDictionary(sharp);
            note.Elements.SetName("/Type", "/Annot");
            note.Elements.SetName("/Subtype", "/Text");
            note.Elements["/Rect"] = new PdfSharp.Pdf.PdfArray(sharp, new PdfReal(left), new PdfReal(top - 20), new PdfReal(left + 20), new PdfReal(top));
            note.Elements["/Contents"] = FormWriter.TextString(contents);
            note.Elements["/NM"] = FormWriter.TextString(name);
            if (author is not null) note.Elements["/T"] = FormWriter.TextString(author);
            note.Elements.SetDateTime("/M", DateTime.Now);
            // Print, and keep the icon's size and direction when zoomed or turned.
            note.Elements.SetInteger("/F", 28);
            note.Elements.SetName("/Name", "/Comment");
            if (replyTo is not null)
            {
                var parent = annotations.Elements.Where(item => FormWriter.Resolve(item) is SharpDictionary answered
                        && answered.Elements.GetValue("/NM") is PdfString nm && nm.Value == replyTo)
                    .LastOrDefault() as PdfReference
                    ?? throw new InvalidOperationException($"The comment a reply answers is not on page {pageIndex + 1}.");
                note.Elements["/IRT"] = parent;
            }
            sharp.Internals.AddObject(note);
            note.Elements["/P"] = page.Reference;
            annotations.Elements.Add(note.Reference!);
        }
        foreach (var (annotations, item, annotation) in removed)
        {
            annotations.Elements.Remove(item);
            if (annotation.Elements.GetReference("/Popup") is { } popup) annotations.Elements.Remove(popup);
        }
        return FormWriter.Save(sharp);
    }

    private static (PdfSharp.Pdf.PdfArray Annotations, PdfItem Item, SharpDictionary Annotation) Find(PdfSharp.Pdf.PdfDocument sharp, PdfCommentInfo comment)
    {
        var annotations = sharp.Pages[comment.PageIndex].Elements.GetArray("/Annots");
        var item = annotations is not null && comment.AnnotationIndex < annotations.Elements.Count ? annotations.Elements[comment.AnnotationIndex] : null;
        return FormWriter.Resolve(item) is SharpDictionary annotation && (item as PdfReference)?.ObjectNumber == comment.ObjectNumber
            ? (annotations!, item!, annotation)
            : throw new InvalidOperationException($"A comment on page {comment.PageIndex + 1} is no longer where it was read.");
    }
}
