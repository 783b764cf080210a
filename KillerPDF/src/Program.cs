using System.Runtime.CompilerServices;
using KillerPDF.Controls;
using KillerPDF.Features;
using KillerPDF.Services;

namespace KillerPDF;

/// <summary>
/// The program's start. The switches that need no window are handled before any WPF type loads, so
/// the command line also runs where WPF does not: every call that reaches a WPF type sits in a
/// method of its own, which the JIT compiles, and so loads the types of, only when it runs.
/// </summary>
internal static class Program
{
    internal const string AppName = "KillerPDF";

    [STAThread]
    private static int Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ReportCrash((Exception)e.ExceptionObject);
        // The motif cache builder is ThemeMotif's own hidden child; checked first, or it would
        // become a second app.
        if (args.Length > 0 && args[0] == ThemeMotif.CacheBuilderArgument && BuildMotifCache(args) is int built)
            return built;
        // The elevated copy TrustedUpdate.Start runs to swap in a verified update.
        if (args.Length > 0 && args[0] == TrustedUpdate.HelperArgument)
            return TrustedUpdate.Apply(args);
        if (CliRunner.IsCommand(args))
            return CliRunner.Run(args, Console.In, Console.Out);
        return StartApp(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int? BuildMotifCache(string[] args) => ThemeMotif.TryRunCacheBuilder(args, AppName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int StartApp(string[] args) => App.Start(args);

    /// <summary>Keeps a record of the failure; on the command line it also says so in one line.</summary>
    private static void ReportCrash(Exception exception) =>
        CommandLineCrash.TryReport(exception, CrashReporter.Capture(exception, "Unhandled exception"));
}
