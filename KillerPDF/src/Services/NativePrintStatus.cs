/*
 * Enums for output kind, print allowance, print notices, access roles and encryption state.
 */
using KillerPdf.Engine.Security;

namespace KillerPDF.Services;

internal enum PdfOutput { Printable, Data }

internal enum PrintAllowance { Allowed, LowQualityOnly, Forbidden }

internal enum PrintNotice { None, WrongPassword, Refused, RefusedCertificate, RefusedQuietly }

/// <summary>
/// Refused appears both as an access role and as a print notice.
/// </summary>
internal enum PdfAccessRole { Unencrypted, Owner, User, Recipient, Refused }

internal enum PdfEncryptionState { Plain, Encrypted, Unreadable }
