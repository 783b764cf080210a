namespace KillerPDF.Services;

/// <summary>
/// Where the program keeps the user's own data: one folder under the roaming application data,
/// with the stores' files and folders inside it.
/// </summary>
internal static class AppDataPaths
{
    internal static string UserRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KillerPDF");

    internal static string SignaturesFile => Path.Combine(UserRoot, "signatures.json");
    internal static string TextFieldPresetsFile => Path.Combine(UserRoot, "text-field-presets.json");
    internal static string MacrosDirectory => Path.Combine(UserRoot, "Macros");
    internal static string ProofPresetsDirectory => Path.Combine(UserRoot, "ProofPresets");
    internal static string ProofProfilesDirectory => Path.Combine(UserRoot, "ProofProfiles");
    internal static string DocumentProofDirectory => Path.Combine(UserRoot, "DocumentProof");
}
