using KillerPDF.Features;

namespace KillerPDF.Tests;

public class CliSecretsTests
{
    [Fact]
    public void SecretsFromStdinBecomeOptionsAndTheSwitchIsConsumed()
    {
        var options = new Dictionary<string, string> { [CliSecrets.Option] = "", ["--in"] = "a.pdf" };
        Assert.Null(CliSecrets.Read(new StringReader("""{"Password":"p","pfx-password":"q"}"""), options));
        Assert.Equal(new Dictionary<string, string> { ["--in"] = "a.pdf", ["--password"] = "p", ["--pfx-password"] = "q" }, options);
    }

    [Fact]
    public void BadSecretsInputIsRejectedWithoutAddingAnySecret()
    {
        foreach (var input in new[] { """{"password":"p","token":"x"}""", """["p"]""", "not json" })
        {
            var options = new Dictionary<string, string> { [CliSecrets.Option] = "" };
            Assert.Contains("--secrets-stdin expects", CliSecrets.Read(new StringReader(input), options));
            Assert.Empty(options);
        }
    }
}
