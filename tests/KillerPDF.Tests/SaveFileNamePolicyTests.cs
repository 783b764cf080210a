using KillerPDF.Services;

namespace KillerPDF.Tests;

public class SaveFileNamePolicyTests
{
    [Fact]
    public void ChosenNameGetsTheExtensionOnlyWhereThePolicySays()
    {
        // An extension without a dot gets one, and an existing one matching in any case is kept. A
        // different extension gains .pdf only when the last flag is set.
        Assert.Equal("a.pdf", SaveFileNamePolicy.ApplyExtension("a", "pdf", true, false));
        Assert.Equal("a.PDF", SaveFileNamePolicy.ApplyExtension("a.PDF", ".pdf", true, false));
        Assert.Equal("a.txt", SaveFileNamePolicy.ApplyExtension("a.txt", ".pdf", true, false));
        Assert.Equal("a.txt.pdf", SaveFileNamePolicy.ApplyExtension("a.txt", ".pdf", true, true));
    }
}
