using System.IO.Compression;
using System.Text;

namespace KillerPDF.Services;

/// <summary>
/// The powershell.exe command line that runs a helper script exactly as written.
/// </summary>
internal static class ImmutablePowerShell
{
    /// <summary>
    /// The script travels gzip-compressed in Base64, whose alphabet has no quotes or spaces, so no
    /// command-line splitting or PowerShell parsing of the argument can alter it. The update scripts
    /// carry the whole guard and are too long for -EncodedCommand within Windows' 32,767-character
    /// command line. PSModulePath is cut down to PowerShell's own modules for the helper, and the
    /// user's value is kept in KillerOriginalPSModulePath for the app it relaunches (the guard's
    /// Launch puts it back), the same bootstrap the guard's deferred launch uses.
    /// </summary>
    internal static string Arguments(string script)
    {
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(Encoding.UTF8.GetBytes(script));
        return "-NoLogo -NoProfile -NonInteractive -Command \"" +
            "$env:KillerOriginalPSModulePath=$env:PSModulePath;$env:PSModulePath=[IO.Path]::Combine($PSHOME,'Modules');" +
            "$stream=[IO.MemoryStream]::new([Convert]::FromBase64String('" + Convert.ToBase64String(buffer.ToArray()) + "'));" +
            "$reader=[IO.StreamReader]::new([IO.Compression.GZipStream]::new($stream,[IO.Compression.CompressionMode]::Decompress));" +
            "try{&([scriptblock]::Create($reader.ReadToEnd()))}finally{$reader.Dispose();$stream.Dispose()}\"";
    }
}
