using System.Diagnostics;
using System.Printing;
using System.Security.Principal;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using KillerLauncher;
using KillerPDF.Controls;
using KillerPDF.Services;
using TorriTor.Accessibility;
using TorriTor.Controls;
using TorriTor.Theming;
using ShellMain = KillerPDF.Shell.MainWindow;

namespace KillerPDF;

/// <summary>
/// The window side of the start: one instance a user session, the launch's documents, the saved
/// session, the first window, and the process that takes over when the render thread fails.
/// </summary>
internal sealed class App : Application
{
    /// <summary>Every temporary file of this process, in one leased folder.</summary>
    private static readonly Lazy<ProcessTempFiles> TempFiles = new(() =>
    {
        var files = new ProcessTempFiles(Path.Combine(Path.GetTempPath(), Program.AppName));
        files.CleanupStale();
        return files;
    });

    private readonly DateTime _started = DateTime.UtcNow;
    private readonly bool _startedWithShift;

    private App(bool startedWithShift)
    {
        _startedWithShift = startedWithShift;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        Exit += (_, _) => { if (TempFiles.IsValueCreated) TempFiles.Value.Dispose(); };
    }

    /// <summary>The update restart handoff of this installation, account and session: the window
    /// stages its files before an update, and the next start claims them.</summary>
    internal static UpdateRestartStore UpdateRestart { get; } =
        new(AppDataPaths.UserRoot, AppContext.BaseDirectory, Account(), SessionId());

    /// <summary>A new path in this process's temporary folder; nothing is there yet.</summary>
    internal static string MakeTempFile(string tag) => TempFiles.Value.CreatePath(tag);

    /// <summary>A new folder path in this process's temporary folder for a drop's import.</summary>
    internal static string MakeImportDirectory() => TempFiles.Value.CreateImportDirectoryPath();

    internal static int Start(string[] args)
    {
        // An Explorer activation brings its documents and its Shift state instead of a command line.
        ExplorerOpenRequest? explorer = null;
        if (ExplorerOpenServer.IsServerLaunch(args) && (explorer = ExplorerOpenServer.Serve()) is null) return 0;
        string[] launch = explorer is null ? args : [.. explorer.Paths];
        bool shift = explorer?.NewWindow ?? ShiftLaunch.ShiftHeld();
        var documents = new List<string>();
        string? recovery = null, print = null, printer = null;
        bool minimized = false, restore = false;
        for (var i = 0; i < launch.Length; i++)
        {
            string argument = launch[i];
            bool valued = i + 1 < launch.Length;
            switch (argument)
            {
                case "--minimized": minimized = true; break;
                case "--restore": restore = true; break;
                case "--print" when valued: print = Path.GetFullPath(launch[++i]); break;
                case "--printer" when valued: printer = launch[++i]; break;
                // The image verb: the window's opening turns pictures into a new PDF.
                case "--images-to-pdf" when valued: documents.Add(Path.GetFullPath(launch[++i])); break;
                case RenderFailureRecovery.RecoverySwitch when valued: recovery = launch[++i]; break;
                default:
                    if (argument.StartsWith("killerpdf:", StringComparison.OrdinalIgnoreCase)) documents.Add(LinkPath(argument));
                    else if (!argument.StartsWith('-') && !argument.StartsWith('/')) documents.Add(Path.GetFullPath(argument));
                    break;
            }
        }
        // The print verbs print without a window, in a process of their own.
        if (print is not null) return Print(print, printer);

        var channel = new SingleInstanceChannel(Program.AppName, Account(), SessionId());
        using var mutex = new Mutex(true, channel.MutexName, out bool primary);
        // A second launch hands its documents to the running instance (Shift asks for a window of
        // their own) and ends; the process taking over from a failed one always starts itself.
        if (!primary && recovery is null
            && (documents.Count == 0 ? channel.TrySend("") : documents.All(path => channel.TrySend(shift ? ShiftLaunch.Mark(path) : path))))
            return 0;

        var app = new App(shift);
        AccessibleControls.Initialize();
        WheelScroll.Register();
        AccentShadow.Initialize();
        FilmGrain.Initialize();
        ThemeManager.Apply(ThemeManager.Current);
        LocaleManager.Apply(LocaleManager.Current);
        ThemeMotif.EnableForAllWindows();
        if (LegacyWindowsNotice.TryClaim(Environment.OSVersion.Version, LaunchSurface.Window))
            KillerDialog.Show(null, L("Str_LegacyWindows"), Program.AppName);

        // After an update: the document named on the relaunch and the files the old process staged.
        if (UpdateRelaunchArguments.Requested(args) && UpdateRelaunchArguments.ReopenFile(args) is { } reopen) documents.Add(reopen);
        try
        {
            // The active file goes last, so it ends in front.
            if (UpdateRestart.TryClaim() is { Files.Length: > 0 } staged) documents.AddRange([.. staged.Files, staged.ActiveFile]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A handoff that cannot be read now stays for the next start.
        }
        IReadOnlyList<RecoveredDocument> recovered = recovery is null ? [] : RenderFailureRecovery.ReadManifest(recovery);
        foreach (var (key, value) in RenderFailureRecovery.SessionSettingsWithout(ThemeManager.GetSetting, recovered))
            ThemeManager.SetSetting(key, value ?? "");

        var saved = SessionStore.Load(SessionStore.DefaultFile);
        var session = SessionStore.WithoutMissing(saved ?? SessionStore.FromLegacy(ThemeManager.GetSetting)!, File.Exists).Kept;
        var action = SessionStore.Decide(SessionStore.ParseMode(ThemeManager.GetSetting(SessionStore.ModeSetting) ?? ""),
            [Program.AppName, .. launch, .. documents], File.Exists, restore, session.FileCount);
        // Explorer copies older than a week go, unless the saved session still names them.
        ExplorerCopySweep.Sweep(ShellItems.CopyRoot, DateTime.UtcNow - ExplorerCopySweep.MaxAge, ExplorerCopySweep.InUse(
            saved is null && File.Exists(SessionStore.DefaultFile) ? null : saved?.Windows.SelectMany(w => w.Panes).SelectMany(p => p.Tabs).Select(t => t.Path) ?? []));

        var window = new ShellMain();
        if (minimized) window.WindowState = WindowState.Minimized;
        // Shown first: a document's password prompt takes the window as its owner.
        window.Show();
        documents.ForEach(window.OpenDocument);
        // The copies a failed process left open as their documents, not as files of their own.
        var reopened = recovered.Where(document => File.Exists(document.RecoveredPath) && window.Reopen(document)).ToList();
        if (action == SessionRestoreAction.Silent || action == SessionRestoreAction.Ask && KillerDialog.Show(window,
                string.Format(L("Str_Session_RestoreAsk"), session.FileCount), Program.AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            for (var i = 0; i < session.Windows.Count; i++) (i == 0 ? window : Shown(new ShellMain())).Restore(session.Windows[i]);
        }
        var notes = recovered.Select(document => RenderFailureRecovery.RestartLine(document, L("Str_Recovery_Pictures"),
            reopened.Contains(document), null)).OfType<string>().ToList();
        if (notes.Count > 0)
            KillerDialog.Show(window, L("Str_Recovery_Restarted") + "\n\n" + RenderFailureRecovery.JoinNotes(notes), Program.AppName);
        // Start with Windows passes --minimized: the window waits in the tray.
        if (minimized) window.HideToTray();
        if (primary) app.Listen(channel);
        // The watched folder the settings name runs until the program ends.
        using var watched = WatchedFolderService.FromSetting(ThemeManager.GetSetting(WatchedFolderService.Setting), Path.Combine(AppDataPaths.UserRoot, "WatchedFolder"));
        return app.Run();
    }

    /// <summary>
    /// Prints every page on the named printer, or the default one, at the resolution the
    /// document's permissions allow. 1 when it may not be printed.
    /// </summary>
    private static int Print(string path, string? printer)
    {
        var access = PdfRestrictions.Read(path, null);
        if (access.Print == PrintAllowance.Forbidden) return 1;
        using var server = new LocalPrintServer();
        using var queue = printer is null ? server.DefaultPrintQueue
            : server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]).First(queue => queue.FullName == printer);
        PrintPages(path, access.Print, OpenedProtection.Capture(path, null), queue, queue.DefaultPrintTicket, null);
        return 0;
    }

    /// <summary>
    /// Prints the pages (zero-based; null for all) of a document on a queue, rendered at the
    /// resolution its permissions allow, with the copies, sides and colour the ticket carries (as
    /// the print dialog left it), the ticket's orientation following the pages.
    /// </summary>
    internal static void PrintPages(string path, PrintAllowance allowance, OpenedProtection protection,
        PrintQueue queue, PrintTicket ticket, IEnumerable<int>? pageIndexes)
    {
        using var session = PrintPermission.OpenRenderSession(path, allowance, protection);
        using var pages = new PrintRasterDocument(1);
        foreach (int i in pageIndexes ?? Enumerable.Range(0, session.PageCount))
        {
            var page = session.RenderPage(i, keepAnnotations: true, pageContentOnly: false, requireComplete: true);
            pages.Add(BitmapSource.Create(page.Width, page.Height, 96, 96, PixelFormats.Bgra32, null, page.Pixels, page.Width * 4));
        }
        // The printer makes the copies (the raster document holds one), so a two-sided copy starts
        // on a sheet of its own.
        var chosen = PrintJobTicket.Read(ticket);
        ticket = PrintJobTicket.Apply(ticket, new PrintJobTicket.Settings(pages.Landscape, chosen.TwoSided == true,
            chosen.Grayscale == true, null, null, chosen.ShortEdge == true), chosen.Copies ?? 1, fromDriverDialog: true);
        // The page is as wide as the ticket turns the sheet, so a wide page on a landscape ticket is
        // turned once, by the printer, not a second time by the raster document to fit a tall sheet.
        double width = ticket.PageMediaSize?.Width ?? 816, height = ticket.PageMediaSize?.Height ?? 1056;
        pages.PageSize = pages.Landscape == width > height ? new Size(width, height) : new Size(height, width);
        PrintQueue.CreateXpsDocumentWriter(queue).Write(pages, ticket);
    }

    /// <summary>The document a <c>killerpdf:</c> link names: <c>killerpdf:C:\a.pdf</c> or <c>killerpdf:///C:/a.pdf</c>.</summary>
    private static string LinkPath(string link)
    {
        string path = Uri.UnescapeDataString(link["killerpdf:".Length..]);
        return Path.GetFullPath(path.StartsWith("///", StringComparison.Ordinal) ? path[3..] : path);
    }

    /// <summary>Serves later launches: each message is a document (or "" to come to the front).
    /// When the pipe cannot be made, later launches open their own window.</summary>
    private void Listen(SingleInstanceChannel channel) => new Thread(() =>
    {
        try
        {
            while (true)
            {
                using var server = channel.CreateServer();
                try
                {
                    server.WaitForConnection();
                }
                catch (IOException)
                {
                    // The caller left before it was served.
                    continue;
                }
                if (SingleInstanceChannel.ReadMessage(server, SingleInstanceChannel.MaximumMessageBytes, SingleInstanceChannel.MessageDeadline) is { } message)
                    Dispatcher.BeginInvoke(() => Receive(message));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }) { IsBackground = true, Name = "KillerPDF-OpenPipe" }.Start();

    private void Receive(string message)
    {
        bool marked = ShiftLaunch.TryUnmark(message, out string path);
        var window = marked && ShiftLaunch.OpensNewWindow(_startedWithShift, DateTime.UtcNow - _started)
            ? new ShellMain()
            : Windows.OfType<ShellMain>().FirstOrDefault(shown => shown.IsActive) ?? Windows.OfType<ShellMain>().LastOrDefault() ?? new ShellMain();
        if (!marked) path = message;
        Shown(window);
        if (path.Length > 0) window.OpenDocument(path);
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private static ShellMain Shown(ShellMain window)
    {
        window.Show();
        return window;
    }

    /// <summary>Set once the render thread failed and this process hands its documents to a new
    /// one: closing then asks about none of them.</summary>
    internal static bool Recovering { get; private set; }

    /// <summary>
    /// The render thread's failure ends this process: its documents are copied to a recovery
    /// folder, and a new process reopens them (<see cref="RenderFailureRecovery.RecoverySwitch"/>).
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (!RenderFailureRecovery.IsRenderThreadFailure(e.Exception)) return;
        CrashReporter.Capture(e.Exception, "Render thread failure");
        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.AppName);
        if (RenderFailureRecovery.CreateFolder(RenderFailureRecovery.FolderRoots(AppDataPaths.UserRoot, local, Path.GetTempPath())) is not { } folder)
            return;
        var documents = new List<RecoveredDocument>();
        foreach (var window in Windows.OfType<ShellMain>()) documents.AddRange(window.Recover(folder, documents.Count));
        string manifest = RenderFailureRecovery.WriteManifest(folder, documents);
        if (TempFiles.IsValueCreated) TempFiles.Value.RetainForRecovery(manifest);
        Process.Start(Environment.ProcessPath!, [RenderFailureRecovery.RecoverySwitch, manifest]).Dispose();
        e.Handled = true;
        Recovering = true;
        Shutdown();
    }

    private static string L(string key) => Current.TryFindResource(key) as string ?? key;

    private static string Account()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User!.Value;
    }

    private static int SessionId()
    {
        using var process = Process.GetCurrentProcess();
        return process.SessionId;
    }
}
