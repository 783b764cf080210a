using System.Diagnostics;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Windows;

namespace KillerPDF.Services;

internal static partial class UpdateService
{
    /// <summary>
    /// Downloads the release's KillerPDF.exe under the releases address and verifies it (product,
    /// newer version, publisher signature, the installed copy's publisher, the certificate chain)
    /// before recording its hash and signer for the swap. Returns the downloaded file's path.
    /// </summary>
    /// <exception cref="UpdateVerificationException">A check refused the file; it is deleted.</exception>
    internal static async Task<string> DownloadAsync(string tag)
    {
        var version = ReleaseIdentity.NormalizeVersion(tag);
        // Beside the guard's relaunch reports; per user, and on a local drive as TrustedUpdate.Apply requires.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "KillerPDF", "Updates");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "KillerPDF-" + version + "-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            var guard = PublicAddressGuard.CreateHandler();
            // BrowserRedirects sees each hop only when the handler does not follow it first.
            guard.AllowAutoRedirect = false;
            using (var client = new HttpClient(new BrowserRedirects(guard, ConfirmHost)))
            using (var response = await client.GetAsync(ReleasesUrl + "/download/" + tag + "/KillerPDF.exe",
                       HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await response.Content.CopyToAsync(file);
            }
            // Marked as the download it is, so Windows treats the file as it treats any other.
            MarkOfTheWeb.TryApply(path);
            // Hashing and the chain's revocation lookup stay off the UI thread.
            await Task.Run(() =>
            {
                try
                {
                    string sha;
                    using (var file = File.OpenRead(path)) sha = Convert.ToHexString(SHA256.HashData(file));
                    UpdateImagePublication.RememberVerified(path, sha, ReleaseIdentity.Verify(path, version, false));
                }
                catch (Exception failure) when (failure is SecurityException or CryptographicException or InvalidDataException)
                {
                    throw new UpdateVerificationException(failure);
                }
            });
            return path;
        }
        catch
        {
            DiscardDownload(path);
            throw;
        }
    }

    /// <summary>Deletes a staged download or its note; a file that will not go is left.</summary>
    internal static void DiscardDownload(string path)
    {
        try { File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Starts replacing the running program with a verified download. The all-users copy under
    /// Program Files goes through the elevated TrustedUpdate; any other copy is replaced by a
    /// helper at the user's own rights that waits for this process to exit, publishes the image
    /// and starts it again with <see cref="RelaunchArgument"/>.
    /// </summary>
    internal static void StartSwap(string downloadedExe, string version, Platform? platform)
    {
        platform ??= new Platform();
        using var own = Process.GetCurrentProcess();
        var target = own.MainModule!.FileName;
        if (string.Equals(target, Path.Combine(TrustedUpdate.MachineDirectory, "KillerPDF.exe"), StringComparison.OrdinalIgnoreCase))
        {
            TrustedUpdate.Start(downloadedExe, version, platform);
            return;
        }
        // No hive: nothing in the program registers a per-user or portable copy, so the helper
        // writes no registry entry for it.
        var script = TrustedUpdate.Wait(own.Id, own.StartTime.ToUniversalTime().Ticks) + "\n" +
            UpdateImagePublication.Script(downloadedExe, target, false, ReleasesUrl, "KillerPDF", version,
                null, RelaunchArgument, showReport: true);
        var start = new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe"),
            ImmutablePowerShell.Arguments(script))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System)
        };
        using var helper = platform.Start(start) ?? throw new IOException("The update helper did not start.");
    }

    /// <summary>
    /// A download that moves to another host goes on only when the person agrees; asked on the
    /// program's thread, over its main window.
    /// </summary>
    private static Task<bool> ConfirmHost(Uri next) =>
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var ask = new ConfirmDialog(string.Format(L("Str_About_RedirectHeading"), next.IdnHost),
                L("Str_About_RedirectDetail"), L("Str_Btn_Yes"), L("Str_Btn_No"))
            { Owner = Application.Current.MainWindow };
            ask.ShowDialog();
            return ask.Confirmed;
        }).Task;

    private static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;
}

/// <summary>A downloaded update failed one of its checks and was deleted.</summary>
internal sealed class UpdateVerificationException(Exception failure) : Exception(failure.Message, failure);
