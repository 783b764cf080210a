using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace KillerPDF.Services;

/// <summary>
/// The self-update: the release check, and (UpdateService.Install.cs) the verified download and
/// the swap. The releases address is the setting <see cref="ReleasesSetting"/>, for example
/// "https://github.com/owner/KillerPDF/releases"; without it there is nothing to check.
/// </summary>
internal static partial class UpdateService
{
    internal const string ReleasesSetting = "UpdateReleasesUrl";

    /// <summary>Starts processes; the update paths take it so a caller can stand in for it.</summary>
    internal class Platform
    {
        internal virtual Process? Start(ProcessStartInfo start) => Process.Start(start);
    }

    private static readonly HttpClient Feed = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The page a release can be downloaded from by hand; empty when none is set.</summary>
    internal static string ReleasesUrl => SettingsStore.Default.Get(ReleasesSetting)?.TrimEnd('/') ?? "";

    /// <summary>The notes page of one version, "v" + version being its tag.</summary>
    internal static string ReleaseUrl(string version) => ReleasesUrl + "/tag/v" + version;

    /// <summary>What the update scripts pass to the program they start again.</summary>
    internal static string RelaunchArgument => KillerLauncher.UpdateRelaunchArguments.Relaunch;

    /// <summary>
    /// The latest release's tag ("v1.2.3") when it is newer than <paramref name="currentVersion"/>,
    /// else null. "latest" under the releases address, asked for as JSON, answers with its
    /// "tag_name". It never throws: its callers are async void, and no answer means no update. The
    /// check only reads a tag; the download, which brings code, goes through the public-address
    /// guard.
    /// </summary>
    internal static async Task<string?> CheckAsync(string currentVersion)
    {
        try
        {
            if (ReleasesUrl.Length == 0) return null;
            using var request = new HttpRequestMessage(HttpMethod.Get, ReleasesUrl + "/latest");
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await Feed.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var feed = JsonDocument.Parse(await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
            var tag = feed.RootElement.GetProperty("tag_name").GetString() ?? "";
            // The same version rule as the download's verification, so a reported tag can pass it.
            return Version.Parse(ReleaseIdentity.NormalizeVersion(tag)) >
                   Version.Parse(ReleaseIdentity.NormalizeVersion(currentVersion)) ? tag : null;
        }
        catch
        {
            return null;
        }
    }
}
