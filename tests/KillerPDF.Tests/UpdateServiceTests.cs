using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using KillerPDF.Services;

namespace KillerPDF.Tests;

public class UpdateServiceTests
{
    /// <summary>The tests' settings file lives in a temporary folder, never in the user's own.</summary>
    [ModuleInitializer]
    internal static void IsolateSettings() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("kpdf-config").FullName);

    [Fact]
    public async Task CheckReportsOnlyANewerTagFromTheReleasesFeed()
    {
        // A free port on this machine for the feed; the releases address is the setting.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/releases/");
        listener.Start();
        // The server reads feed on every request, so reassigning it changes the next answer.
        string feed = "";
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(context.Request.Url!.AbsolutePath == "/releases/latest" ? feed : "");
                // Only /releases/latest answers; any other path, or an empty feed, is a 404.
                context.Response.StatusCode = body.Length == 0 ? 404 : 200;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        Assert.Null(await UpdateService.CheckAsync("1.0.0.0"));   // no setting: nothing is asked
        SettingsStore.Default.Set(UpdateService.ReleasesSetting, $"http://127.0.0.1:{port}/releases/");

        feed = """{"tag_name":"v1.2.0","html_url":"x"}""";
        Assert.Equal("v1.2.0", await UpdateService.CheckAsync("1.0.0.0"));
        Assert.Null(await UpdateService.CheckAsync("1.2.0.0"));
        feed = """{"tag_name":"v0.9.0"}""";
        Assert.Null(await UpdateService.CheckAsync("1.0.0.0"));
        // A tag that isn't a version and a body that isn't JSON both give null.
        feed = """{"tag_name":"latest"}""";
        Assert.Null(await UpdateService.CheckAsync("1.0.0.0"));
        feed = "<html>not a feed</html>";
        Assert.Null(await UpdateService.CheckAsync("1.0.0.0"));
        Assert.Equal($"http://127.0.0.1:{port}/releases/tag/v1.0.0", UpdateService.ReleaseUrl("1.0.0"));
    }

    [Fact]
    public async Task DownloadRefusesAPlainHttpAddressBeforeAskingIt()
    {
        // The download's redirect handler over one that counts what reaches it; nothing leaves the machine.
        var inner = new CountingHandler();
        // The approval callback always says yes, so only the plain address can cause the refusal.
        using var client = new HttpClient(new BrowserRedirects(inner, _ => Task.FromResult(true)));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("http://127.0.0.1:9/releases/download/v2.0.0/KillerPDF.exe"));
        Assert.Equal(0, inner.Sent);
    }

    private sealed class CountingHandler : HttpMessageHandler
    {
        internal int Sent;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Sent++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        }
    }

    [Fact]
    public void HelperCommandLineCarriesTheScriptUnchanged()
    {
        // Quotes, a backtick, $(...), a newline and non-ASCII text would each mean something to a
        // shell or to PowerShell if passed raw.
        const string script = "$a='it''s \"quoted\"';\nWrite-Output \"Ä $a\" # `n $(1+1)";
        var arguments = ImmutablePowerShell.Arguments(script);
        Assert.StartsWith("-NoLogo -NoProfile -NonInteractive -Command \"", arguments);
        // One quoted argument: nothing inside may end it early.
        Assert.Equal(2, arguments.Count(c => c == '"'));

        const string marker = "FromBase64String('";
        int start = arguments.IndexOf(marker, StringComparison.Ordinal) + marker.Length;
        // The payload ends at the next single quote, which base64 never contains, and it unzips
        // back to the script character for character.
        var payload = Convert.FromBase64String(arguments[start..arguments.IndexOf('\'', start)]);
        using var reader = new StreamReader(new GZipStream(new MemoryStream(payload), CompressionMode.Decompress));
        Assert.Equal(script, reader.ReadToEnd());
    }
}
