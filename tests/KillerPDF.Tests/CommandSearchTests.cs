
namespace KillerPDF.Tests;

public class CommandSearchTests
{
    [Fact]
    public void PaletteRanksPrefixAboveSubstringAndRejectsMisses()
    {
        var prefix = CommandSearch.Score("grey", ("Greyscale", 100));
        var substring = CommandSearch.Score("scale", ("Greyscale", 100));
        Assert.True(prefix > substring && substring > 0);
        Assert.Equal(CommandSearch.NoMatch, CommandSearch.Score("zzz", ("Greyscale", 100)));
        // Accents and punctuation fold away; a typo in a long token still finds the word.
        Assert.Equal("gray scale", CommandSearch.Normalize(" Gräy-Scale!"));
        Assert.True(CommandSearch.Score("prnit", ("Print document", 100)) > 0);
    }
}
