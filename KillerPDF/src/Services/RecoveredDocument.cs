/*
 * Immutable record describing one recovered document: its recovered file, suggested name and
 * optional recovery details.
 */
namespace KillerPDF.Services;

sealed record RecoveredDocument(
    string? OriginalPath,
    string RecoveredPath,
    string SuggestedName,
    FileRevision? LoadedRevision = null,
    string? RecoveryError = null,
    string? StatePath = null,
    bool Protected = false,
    int SkippedPictures = 0);
