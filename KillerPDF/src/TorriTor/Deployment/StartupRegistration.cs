using Microsoft.Win32;

namespace TorriTor.Deployment;

/// <summary>Starting the program with Windows: a value under the user's Run key holding the quoted executable and its arguments.</summary>
internal static class StartupRegistration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    internal static void Set(string appName, bool enabled, string arguments)
    {
        if (!OperatingSystem.IsWindows()) return;
        using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) run.SetValue(appName, $"\"{Environment.ProcessPath}\" {arguments}".TrimEnd());
        else run.DeleteValue(appName, throwOnMissingValue: false);
    }

    internal static bool IsEnabled(string appName)
    {
        if (!OperatingSystem.IsWindows()) return false;
        using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey);
        return run?.GetValue(appName) is string command && command.Length > 0;
    }
}
