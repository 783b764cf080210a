using KillerPDF.Services;

namespace KillerPDF.Tests;

public class InsertPagesPlanTests
{
    [Fact]
    public void PositionIsZeroBasedAndOnlyForPagesOfTheDocument()
    {
        Assert.Equal(2, InsertPagesPlan.Position(3, before: true, pageCount: 5));
        Assert.Equal(3, InsertPagesPlan.Position(3, before: false, pageCount: 5));
        Assert.Equal(5, InsertPagesPlan.Position(5, before: false, pageCount: 5));
        Assert.Null(InsertPagesPlan.Position(0, before: true, pageCount: 5));
        Assert.Null(InsertPagesPlan.Position(6, before: true, pageCount: 5));
    }

    [Fact]
    public void SpanIsCheckedAgainstAKnownTotalOnly()
    {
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
        var counts = new InsertPagesCounts([7, null]);
        Assert.False(counts.TryFill(0, 9));
        Assert.False(counts.TryFill(1, -1));
        Assert.False(counts.TryFill(2, 3));
        Assert.True(counts.TryFill(1, 3));
        Assert.Equal(3, counts[1]);
        Assert.False(counts.TryFill(1, 4));
        Assert.Equal(7, counts[0]);
    }
}
