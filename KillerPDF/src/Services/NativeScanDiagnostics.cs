namespace KillerPDF.Services;

/// <summary>
/// One heading of the native scanner's diagnostics and the lines under it.
/// </summary>
internal sealed record NativeDiagnosticRow(string Heading, IReadOnlyList<string> Lines)
{
    /// <summary>The rows as the report carries them, the displayed lines unless set apart.</summary>
    internal IReadOnlyList<string> ReportLines { get; init; } = Lines;
}

/// <summary>The fixed wording the notice and diagnostics share.</summary>
internal sealed record NativeNoticeWording(string Notice, string Title, string Intro, string None);
