using System.ComponentModel;
using System.Security;
using System.Security.Principal;

namespace TorriTor.Deployment;

/// <summary>
/// The installer side of an update: whether it runs elevated, the machine-wide lock that keeps two
/// installs of one product apart, and the Windows Installer exit code a failure maps to.
/// </summary>
internal static class InstallerExitCodes
{
    private const int InstallFailure = 1603, UserExit = 1602, AnotherInstallRunning = 1618, AccessDenied = 5;

    internal static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Takes the install lock the publication script also takes (<c>Global\EvriFen-Install-{product}</c>),
    /// waiting five seconds as it does; an abandoned lock counts as taken.
    /// </summary>
    internal static IDisposable Acquire(string product)
    {
        var mutex = new Mutex(false, @"Global\EvriFen-Install-" + product);
        bool owned;
        try { owned = mutex.WaitOne(5000); }
        catch (AbandonedMutexException) { owned = true; }
        if (owned) return new Held(mutex);
        mutex.Dispose();
        throw new InstallRunningException();
    }

    internal static int FromException(Exception failure) => failure switch
    {
        InstallRunningException => AnotherInstallRunning,
        OperationCanceledException => UserExit,
        UnauthorizedAccessException or SecurityException => AccessDenied,
        Win32Exception win32 when win32.NativeErrorCode != 0 => win32.NativeErrorCode,
        _ => InstallFailure,
    };

    private sealed class Held(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }

    private sealed class InstallRunningException() : Exception("Another install or update of this product is running.");
}
