namespace System.Windows;

/// <summary>
/// Test build only: LocalizedReports looks a string up in the running WPF application when its
/// caller gives no lookup; here, as in a process without one, there is none.
/// </summary>
internal sealed class Application
{
    internal static Application? Current => null;

    internal object? TryFindResource(object key) => null;
}
