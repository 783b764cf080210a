namespace KillerPDF;

/// <summary>
/// The kind of an interrupted guided task. The tasks themselves are gone with their panel, so no
/// kind is named yet.
/// </summary>
internal enum GuidedTaskKind
{
}
