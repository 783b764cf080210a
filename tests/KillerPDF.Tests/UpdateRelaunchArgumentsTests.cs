using KillerLauncher;

namespace KillerPDF.Tests;

public class UpdateRelaunchArgumentsTests
{
    [Fact]
    public void RelaunchCarriesTheOpenDocumentThroughArgumentSplitting()
    {
        // Spaces, quotes and a non-ASCII letter must survive splitting the encoded arguments on
        // spaces.
        const string document = "/home/u/My \"Docs\"/Ä b.pdf";
        var args = UpdateRelaunchArguments.Encode(document).Split(' ');
        Assert.True(UpdateRelaunchArguments.Requested(args));
        Assert.Equal(document, UpdateRelaunchArguments.ReopenFile(args));

        Assert.Null(UpdateRelaunchArguments.ReopenFile([UpdateRelaunchArguments.Encode(null)]));
        // A reopen value that isn't base64 gives null.
        Assert.Null(UpdateRelaunchArguments.ReopenFile(["/relaunch", "/reopen:not base64!"]));
    }
}
