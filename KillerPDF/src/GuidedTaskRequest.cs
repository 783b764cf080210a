namespace KillerPDF;

/// <summary>Records enough of an interrupted task to explain it and rebuild it later.</summary>
internal sealed record GuidedTaskRequest(
    GuidedTaskKind Kind,
    string Output,
    bool Flatten,
    bool Ocr,
    bool Search);
