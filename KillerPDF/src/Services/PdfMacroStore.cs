/*
 * Keeps each macro in its own JSON file in a single directory. The filename comes from the macro
 * name, so saving under the same name replaces the old file. Loading reads the name from the JSON
 * content, not from the filename.
 */
using KillerPdf.Engine.Documents;
using System.IO;
using System.Text;

namespace KillerPDF.Services;

/// <summary>
/// Persists macros as JSON files in the macros directory.
/// </summary>
internal sealed class PdfMacroStore
{
    private readonly string _directory;

    internal PdfMacroStore() : this(AppDataPaths.MacrosDirectory) { }

    internal PdfMacroStore(string directory) => _directory = directory;

    internal IReadOnlyList<PdfMacro> LoadAll()
    {
        if (!Directory.Exists(_directory))
        {
            // A missing directory means no macros have been saved yet; it is not an error.
            return [];
        }

        List<PdfMacro> macros = [];
        foreach (string file in Directory.EnumerateFiles(_directory, "*.json"))
        {
            try
            {
                // Files that fail to parse with these exception types are skipped. Any other
                // exception, such as a read failure, still propagates.
                macros.Add(PdfMacro.FromJson(File.ReadAllText(file)));
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException
                or ArgumentException or NotSupportedException)
            {
                // A malformed file shouldn't hide its siblings.
            }
        }

        List<PdfMacro> ordered = [];
        ordered.AddRange(macros.OrderBy(macro => macro.Name, StringComparer.OrdinalIgnoreCase));
        return ordered.AsReadOnly();
    }

    internal void Save(PdfMacro macro)
    {
        ArgumentNullException.ThrowIfNull(macro);
        Directory.CreateDirectory(_directory);
        string path = Path.Combine(_directory, FileName(macro.Name));
        // Writing to a side file and then moving it over the target means a failed write never
        // leaves a half-written macro under the real name.
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, macro.ToJson(true));
        File.Move(temporary, path, overwrite: true);
    }

    internal void Remove(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        string path = Path.Combine(_directory, FileName(name));
        // Removing a name that has no file does nothing.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Hex encoding makes any name filesystem-safe and keeps names that differ only in case apart;
    /// "ab" becomes "6162.json".
    /// </summary>
    private static string FileName(string name) =>
        Convert.ToHexString(Encoding.UTF8.GetBytes(name)) + ".json";
}
