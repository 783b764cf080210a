using System;
using System.IO;
using KillerPdf.Engine.Authoring;

namespace KillerPDF.Services;

/// <summary>
/// The text-field style presets on disk, as one JSON document under the user's data
/// directory. A missing file reads as an empty collection.
/// </summary>
internal sealed class TextFieldPresetStore
{
    private readonly string _directory;
    private readonly string _file;

    /// <summary>The user's own store.</summary>
    internal TextFieldPresetStore() : this(AppDataPaths.UserRoot, AppDataPaths.TextFieldPresetsFile) { }

    /// <summary>A store over an explicit directory and file.</summary>
    internal TextFieldPresetStore(string directory, string file)
    {
        _directory = directory;
        _file = file;
    }

    /// <summary>The saved presets; empty when there is no file.</summary>
    internal PdfTextFieldPresetCollection Load()
    {
        if (!File.Exists(_file)) return new PdfTextFieldPresetCollection(Array.Empty<PdfTextFieldPreset>());
        return PdfTextFieldPresetCollection.FromJson(File.ReadAllText(_file));
    }

    /// <summary>
    /// Writes <paramref name="presets"/>, replacing the file. Write-then-move so a kill
    /// mid-write leaves the previous presets readable instead of half a document.
    /// </summary>
    internal void Save(PdfTextFieldPresetCollection presets)
    {
        ArgumentNullException.ThrowIfNull(presets);
        // Created on first save, and does nothing when the directory already exists.
        Directory.CreateDirectory(_directory);
        // The temporary file sits beside the target, so the move stays in one directory and
        // replaces the file in a single step.
        string pending = _file + ".tmp";
        File.WriteAllText(pending, presets.ToJson(true));
        // The earlier file is replaced only after the new text is fully written. A stale .tmp is
        // overwritten by the next save.
        File.Move(pending, _file, overwrite: true);
    }
}
