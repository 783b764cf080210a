/*
 * Pairs a remappable original chord with its display label key and category.
 */
namespace KillerPDF;

internal readonly record struct ShortcutCommand(KsCap Original, string LabelKey, string Cat);
