using System.Windows;

namespace KillerPDF.Services;

/// <summary>
/// The replace tool's edit seed: the clicked word's text, its bounds, and its start in
/// the source text (-1 when unknown).
/// </summary>
internal readonly record struct ReplaceWord(string Text, Rect Bounds, int SourceStart = -1);
