using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using KillerPDF.Services;

namespace KillerPDF.Tests;

public class SidebarTests
{
    [Fact]
    public void ABookmarkDraggedIntoAClosedItemIsWrittenBackLinkedAndCounted()
    {
        var document = PdfDocument.Open(CommentsAndFormsTests.Raw(
            "<< /Type /Catalog /Pages 2 0 R /Outlines 4 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] >>",
            "<< /Type /Outlines /First 5 0 R /Last 7 0 R /Count 3 >>",
            "<< /Title (A) /Parent 4 0 R /Next 6 0 R /Dest [3 0 R /Fit] >>",
            "<< /Title (B) /Parent 4 0 R /Prev 5 0 R /Next 7 0 R /First 8 0 R /Last 9 0 R /Count -2 >>",
            "<< /Title (C) /Parent 4 0 R /Prev 6 0 R >>",
            "<< /Title (B1) /Parent 6 0 R /Next 9 0 R >>",
            "<< /Title (B2) /Parent 6 0 R /Prev 8 0 R >>"));
        // A is dropped after B1, inside B, which stays closed.
        var moved = BookmarkTreeEdit.Move(PdfBookmarkReader.Read(document), (5, 0), (8, 0), BookmarkDropPlace.After);

        // Writing keeps object numbers, so the checks below can read objects 4 to 9 directly. A is
        // 5 0 and B1 is 8 0.
        var written = PdfDocument.Open(PdfBookmarkWriter.Write(document, moved));
        var tree = PdfBookmarkReader.Read(written);
        Assert.Equal(["B", "C"], tree.Select(item => item.Title));
        Assert.Equal(["B1", "A", "B2"], tree[0].Children.Select(item => item.Title));
        // A keeps its destination, page 0, through the move.
        Assert.Equal(0, tree[0].Children[1].PageIndex);
        PdfObject Entry(int number, string key) => ((PdfDictionary)written.Resolve(number))[new PdfName(System.Text.Encoding.Latin1.GetBytes(key))];
        // Two items show at the top; the closed B would show its three.
        Assert.Equal([2L, -3L], new[] { Entry(4, "Count"), Entry(6, "Count") }.Select(count => ((PdfInteger)count).Value));
        // A's parent is now B, B2's Prev is now A, and the root's Last is still C.
        Assert.Equal([6, 5, 7], new[] { Entry(5, "Parent"), Entry(9, "Prev"), Entry(4, "Last") }.Select(link => ((PdfIndirectReference)link).ObjectNumber));
    }
}
