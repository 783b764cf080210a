namespace KillerPDF.Services;

/// <summary>The answer to a print request: whether a password was wrong, and whether printing may go ahead.</summary>
internal sealed record PrintAnswer(bool WrongPassword, bool MayPrint);
