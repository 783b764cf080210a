using KillerPDF.Features;
using KillerPDF.Services;

namespace KillerPDF.Tests;

public class PagePlanTests
{
    [Fact]
    public void PositionIsZeroBasedAndOnlyForPagesOfTheDocument()
    {
        // Page numbers in are 1-based and the result is a 0-based insertion index. Before page 3
        // is index 2, after it is 3, and after the last page of 5 appends at 5.
        Assert.Equal(2, InsertPagesPlan.Position(3, before: true, pageCount: 5));
        Assert.Equal(3, InsertPagesPlan.Position(3, before: false, pageCount: 5));
        Assert.Equal(5, InsertPagesPlan.Position(5, before: false, pageCount: 5));
        // Page 0 and page 6 lie outside a 5-page document.
        Assert.Null(InsertPagesPlan.Position(0, before: true, pageCount: 5));
        Assert.Null(InsertPagesPlan.Position(6, before: true, pageCount: 5));
    }

    [Fact]
    public void SpanIsCheckedAgainstAKnownTotalOnly()
    {
        // Start and end are 1-based and inclusive. The span needs 1 <= start <= end <= total.
        Assert.Equal((2, 4), InsertPagesPlan.Span(2, 4, 4));
        Assert.Null(InsertPagesPlan.Span(2, 5, 4));
        Assert.Null(InsertPagesPlan.Span(0, 2, 4));
        Assert.Null(InsertPagesPlan.Span(3, 2, 4));
        // An unread source cannot bound the end yet.
        Assert.Equal((2, 90), InsertPagesPlan.Span(2, 90, null));
    }

    [Fact]
    public void CountsAreFilledOnceAndOnlyForKnownSources()
    {
        // Source 0 already has a known count of 7. Source 1 is still unknown.
        var counts = new InsertPagesCounts([7, null]);
        Assert.False(counts.TryFill(0, 9));
        // A negative count, an index past the list and an already filled slot are all refused.
        Assert.False(counts.TryFill(1, -1));
        Assert.False(counts.TryFill(2, 3));
        Assert.True(counts.TryFill(1, 3));
        Assert.Equal(3, counts[1]);
        Assert.False(counts.TryFill(1, 4));
        Assert.Equal(7, counts[0]);
    }

    [Fact]
    public void DeletionKeepsPagesOfTheDocumentOnceInRunsAndNeverAll()
    {
        // As the delete dialog plans what it shows: the typed list, then the plan over it.
        var plan = DeletePagesPlan.From(CliRunner.CliParsePageRange("8, 2-4, 3, 10", 10, out _)!, 10);
        Assert.Equal([1, 2, 3, 7, 9], plan.Pages);
        Assert.Equal([(1, 3), (7, 7), (9, 9)], plan.Groups);
        Assert.Equal((2, 5, DeletePagesProblem.None), (plan.PagesAfter(1), plan.Remaining, plan.Problem(true)));
        // Indexes outside the document are dropped.
        Assert.Equal([0, 2], DeletePagesPlan.From([2, -1, 0, 3, 2], 3).Pages);

        Assert.Equal(DeletePagesProblem.InvalidRange, plan.Problem(parsed: false));
        // Page index 5 does not exist in 3 pages, so nothing valid is left to delete.
        Assert.Equal(DeletePagesProblem.InvalidRange, DeletePagesPlan.From([5], 3).Problem(true));
        // Deleting every page is refused, whatever order the indexes come in.
        Assert.Equal(DeletePagesProblem.KeepOnePage, DeletePagesPlan.From([2, 1, 0], 3).Problem(true));
    }
}
