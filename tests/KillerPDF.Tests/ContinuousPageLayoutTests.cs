using KillerPDF.Services;

namespace KillerPDF.Tests;

public class ContinuousPageLayoutTests
{
    [Fact]
    public void BookViewCentresTheCoverThenPairsPagesInRowsAsTallAsTheirTallestPage()
    {
        // With a 12-point gap, the cover's x = (2 × 600 + 12 − 600) / 2 = 306 and the third row's
        // y = 812 + 900 + 12 = 1724.
        Assert.Equal(
            new ContinuousPageSlot[]
            {
                new(0, 0, 306, 0, 800),
                new(1, 0, 0, 812, 600),
                new(1, 1, 612, 812, 900),
                new(2, 0, 0, 1724, 700),
            },
            ContinuousPageLayout.Create([800, 600, 900, 700], 600, twoPage: true, book: true));
    }
}
