using System.Reflection;

namespace KillerPDF;

/// <summary>
/// The running build's version and release date, read from the program's assembly attributes.
/// </summary>
internal static class AppInfo
{
    private static readonly Assembly Program = typeof(AppInfo).Assembly;

    /// <summary>The four-part assembly version the update checks compare against.</summary>
    internal static string AssemblyVersion { get; } = Program.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// The product version as shown, without the "+commit" suffix the SDK may append.
    /// </summary>
    internal static string Version { get; } =
        Program.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? AssemblyVersion;

    /// <summary>The build's "ReleaseDate" metadata (KillerPDF.csproj); empty when it has none.</summary>
    internal static string ReleaseDate { get; } =
        Program.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "ReleaseDate")?.Value ?? "";
}
