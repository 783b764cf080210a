using System;
using System.IO;
using System.Text;

namespace KillerPDF.Services;

/// <summary>
/// Formats one exception and, for a file-not-found exception, the missing path:
/// the FileName property of a FileNotFoundException already names the offender,
/// so the reader does not have to guess it from the call stack alone.
/// </summary>
internal static class CrashExceptionText
{
    internal static void Append(StringBuilder sb, Exception ex)
    {
        sb.AppendLine($"Type    : {ex.GetType().FullName}");
        sb.AppendLine($"Message : {ex.Message}");
        // Only a non-empty FileName is printed, so an exception without one adds no blank line.
        if (ex is FileNotFoundException { FileName: { Length: > 0 } fileName })
            sb.AppendLine($"FileName: {fileName}");
        sb.AppendLine("Stack trace:");
        // StackTrace is null for an exception that was never thrown, so a placeholder keeps the
        // report shape fixed.
        sb.AppendLine(ex.StackTrace ?? "(no stack trace)");
    }
}
