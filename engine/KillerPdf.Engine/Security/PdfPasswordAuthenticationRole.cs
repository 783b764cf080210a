namespace KillerPdf.Engine.Security;

/// <summary>Which password unlocked an encrypted document.</summary>
public enum PdfPasswordAuthenticationRole
{
    /// <summary>Not unlocked, or not encrypted.</summary>
    None,
    User,
    Owner,
}
