using System.IO;
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Rendering;

namespace KillerPDF.Services;

/// <summary>
/// The one working CMYK profile printing opens with. The choice lives in the app-owned
/// proof-profile library — never in a document.
/// </summary>
internal static class WorkingCmykProfiles
{
    /// <summary>Test seams; production reads the library and its saved choice.</summary>
    internal static Func<PdfColorProfile?> Source { get; set; } = () => new ProofProfileLibrary().ResolveWorkingCmykProfile();
    /// <summary>
    /// Reading the stamp only touches file metadata, so Current can check freshness on every call
    /// without opening a profile.
    /// </summary>
    internal static Func<long> Stamp { get; set; } = () => new ProofProfileLibrary().GetWorkingCmykChoiceStamp();

    private static long _generation;

    /// <summary>
    /// Incremented by <see cref="Invalidate"/>, so the cached choice is resolved again on the next call.
    /// </summary>
    internal static long Generation => Interlocked.Read(ref _generation);

    /// <summary>
    /// Forces the next Current call to resolve again even when the file stamp is unchanged, for
    /// example when the same-stamp file now refers to different profile content.
    /// </summary>
    internal static void Invalidate() => Interlocked.Increment(ref _generation);

    private static Choice? _choice;

    /// <summary>
    /// The profile printing opens with, or null when none is chosen. Cached against the library's
    /// change stamp and the current generation.
    /// </summary>
    internal static PdfColorProfile? Current()
    {
        var generation = Generation;
        var stamp = Stamp();
        var cached = Volatile.Read(ref _choice);
        // The cache is used only when both the generation and the file stamp match. A stamp of -1
        // from an unreadable file is cached like any other stamp value.
        if (cached is not null && cached.Generation == generation && cached.Stamp == stamp) return cached.Profile;
        PdfColorProfile? profile;
        try { profile = Source(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The library is momentarily busy or locked, so the choice cannot be learned
            // right now. Use an answer the freshness check already vouches for; otherwise
            // fall back without writing the cache, so the very next check re-resolves.
            var previous = Volatile.Read(ref _choice);
            // A stale cached profile is still used if the file stamp is unchanged, even after an
            // Invalidate. Otherwise the result is null, and nothing is written to the cache.
            return previous is not null && previous.Stamp == stamp ? previous.Profile : null;
        }
        // A profile that exists but is unusable (wrong space, damaged beyond its signature) opens
        // nothing — the same as no choice — rather than failing every render.
        catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException) { profile = null; }
        // Null results are cached too, so a missing or unusable choice does not re-read the
        // library on every render until the stamp or generation changes.
        Volatile.Write(ref _choice, new Choice(generation, stamp, profile));
        return profile;
    }

    /// <summary>
    /// Builds the chosen profile's forward tables on a background thread.
    /// </summary>
    internal static void WarmDisplayTableInBackground() =>
        StartWarmUp(() => PdfCmykWarmUp.Prepare(Current()));

    /// <summary>
    /// Prepares the working profile on a background thread, where a failure can be neither seen by
    /// the caller (nothing awaits this) nor allowed to end the process. A failed warm-up simply
    /// leaves the first real build to do the same work it would have without this call.
    /// </summary>
    internal static Thread StartWarmUp(Action prepare)
    {
        var thread = new Thread(() =>
        {
            // Catches every exception, because an unhandled exception on this thread would end the
            // process.
            try { prepare(); }
            catch (Exception exception) { LogWarmUpFailure(exception); }
        })
        { IsBackground = true, Priority = ThreadPriority.Normal, Name = "Working CMYK warm-up" };
        thread.Start();
        return thread;
    }

    /// <summary>
    /// Routed through the crash reporter; a failure to write the report is swallowed.
    /// </summary>
    private static void LogWarmUpFailure(Exception error)
    {
        try { CrashReporter.Capture(error, "Working CMYK warm-up (non-fatal)"); }
        catch { }
    }

    /// <summary>The render options with the working CMYK profile applied, when one is chosen.</summary>
    internal static PdfRenderOptions Apply(PdfRenderOptions options)
    {
        var profile = Current();
        // Uses a `with` copy so the caller's options are left unchanged. When no profile is
        // chosen, the options are returned unchanged, not cleared.
        return profile is null ? options : options with { WorkingCmykProfile = profile };
    }

    /// <summary>
    /// The colour conversion macro, run with the working CMYK profile.
    /// </summary>
    internal static PdfMacroOperationResult ConvertColor(PdfMacroStep step, ReadOnlyMemory<byte> source,
        IReadOnlyDictionary<string, string> values, CancellationToken token)
        => PdfColorConversionMacro.Execute(step, source, values, Current(), token);

    private sealed record Choice(long Generation, long Stamp, PdfColorProfile? Profile);
}
