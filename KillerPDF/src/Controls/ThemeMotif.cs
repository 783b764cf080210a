/*
 * Replaces the background of marked Border, Panel and Control hosts with a composed motif brush,
 * and puts the theme brush back when the motif can't or shouldn't show. Attached properties mark a
 * host; once loaded, it subscribes to theme, repaint, background and high-contrast changes, and
 * Paint builds the brush from raster layers tinted off the UI thread, or from a vector drawing
 * when no raster is available. Tint jobs land either through a dispatcher continuation or through
 * FinishComposes, and each landing raises Retuned so every live host repaints. EnableForAllWindows
 * marks hosts automatically by matching their backgrounds against theme resources. A hidden child
 * process started with CacheBuilderArgument fills the disk cache for the three seeds Paint uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using KillerPDF.Services;
using TorriTor.Accessibility;
using Color = System.Windows.Media.Color;

namespace KillerPDF.Controls;

/// <summary>
/// Trash Polka motif drawn onto a host's background.
///
/// The host's own brush is replaced by the composed ink and restored when the
/// host unloads, when the theme turns the motif off, or when high contrast is on.
/// </summary>
internal static class ThemeMotif
{
    /// <summary>
    /// Set once the theme-change release handler is installed, so HookRelease subscribes it a
    /// single time however many hosts get a part.
    /// </summary>
    private static bool _releaseHooked;

    /// Times the cached motif pieces have been released.
    internal static int Releases;

    /// How long, in total, the UI thread waits for composes already under way
    /// before it lands whatever has finished.
    internal const int ComposeWaitMs = 1000;

    /// <summary>
    /// True while a sweep is queued at idle; further QueueSweep calls fold into that one until it
    /// runs and clears the flag.
    /// </summary>
    private static bool _sweepQueued;

    /// <summary>
    /// Guards EnableForAllWindows so the class handlers are registered only once.
    /// </summary>
    private static bool _allWindows;

    /// <summary>
    /// Stays true after a prewarm is scheduled, so at most one builder run is queued. It is reset
    /// only when the window content isn't loaded by the time the delayed run starts.
    /// </summary>
    private static bool _prewarmQueued;

    /// The one argument shape recognised as a cache-builder child invocation.
    internal const string CacheBuilderArgument = "--build-motif-cache";

    /// <summary>
    /// The background task that runs the cache-builder child; null until a prewarm actually starts.
    /// </summary>
    internal static Task PrewarmTask;

    /// <summary>
    /// Largest screen area seen so far, in DIPs; it starts from the primary screen and only grows
    /// as windows span more monitors.
    /// </summary>
    private static Size _inkScreen;
    /// <summary>
    /// Scratch state for the EnumDisplayMonitors callback: the window rectangle to test against,
    /// the union of the monitors it touches, and whether any did.
    /// </summary>
    private static NativeRect _covering;
    private static NativeRect _covered;
    private static bool _anyCovered;
    /// <summary>
    /// Diagnostic counters: landed tint composes, and paints served from raster or vector pieces.
    /// </summary>
    internal static int ComposeCalls, RasterPaints, VectorPaints;
    /// <summary>
    /// Milliseconds spent waiting in FinishComposes and turning finished tint work into drawings.
    /// </summary>
    internal static double ComposeMs, LandMs;

    // ---- monitors -----------------------------------------------------------

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip,
        MonitorEnumProc proc, nint data);

    /// <summary>
    /// Window bounds in screen pixels, used to find which monitors the window overlaps.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);

    /// <summary>
    /// Signature of the EnumDisplayMonitors callback; rc is the monitor's rectangle in screen
    /// pixels.
    /// </summary>
    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref NativeRect rc, nint data);

    /// <summary>
    /// Matches the Win32 RECT layout so GetWindowRect and EnumDisplayMonitors can fill it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    // ---- attached properties ---------------------------------------------

    /// <summary>
    /// The part of the motif the host draws.
    /// </summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.RegisterAttached(
            "Part", typeof(MotifPart), typeof(ThemeMotif),
            new PropertyMetadata(MotifPart.None, OnPartChanged));

    /// <summary>
    /// The theme brush the motif replaces (e.g. <c>BackgroundBrush</c>,
    /// <c>TitleBarBrush</c>, <c>ContentPaneBrush</c>).
    /// </summary>
    public static readonly DependencyProperty BaseBrushProperty =
        DependencyProperty.RegisterAttached(
            "BaseBrush", typeof(string), typeof(ThemeMotif),
            new PropertyMetadata("BackgroundBrush", OnBaseBrushChanged));

    /// <summary>
    /// Paint stamp. Null means the host isn't painted, Unstamped means painted but due for a full
    /// repaint, and a PaintKey records the inputs of the last paint so identical repaints are
    /// skipped.
    /// </summary>
    private static readonly DependencyProperty PaintedProperty =
        DependencyProperty.RegisterAttached(
            "Painted", typeof(object), typeof(ThemeMotif),
            new PropertyMetadata(null));

    /// <summary>
    /// Sentinel that is non-null, so Restore still treats the host as painted, yet never equals a
    /// PaintKey, so the next Paint can't take the unchanged-inputs shortcut.
    /// </summary>
    private static readonly object Unstamped = new();

    /// <summary>
    /// Inherits down the tree; a Window-part host under it is painted as Split, with its own seed.
    /// </summary>
    public static readonly DependencyProperty SecondPaneProperty =
        DependencyProperty.RegisterAttached(
            "SecondPane", typeof(bool), typeof(ThemeMotif),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Whether the host had a local Background before its first paint. Restore clears the
    /// background when false and rebinds it to the BaseBrush resource when true.
    /// </summary>
    private static readonly DependencyProperty HadLocalBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "HadLocalBackground", typeof(bool), typeof(ThemeMotif),
            new PropertyMetadata(true));

    /// <summary>
    /// Optional resource key read in place of BaseBrush for the colour under the motif.
    /// </summary>
    public static readonly DependencyProperty MotifBrushProperty =
        DependencyProperty.RegisterAttached(
            "MotifBrush", typeof(string), typeof(ThemeMotif),
            new PropertyMetadata(null));

    /// <summary>
    /// These four flags pick the motif opacity in Paint and, like BaseBrush, force a repaint of an
    /// already painted host when they change.
    /// </summary>
    public static readonly DependencyProperty ScreenProperty =
        DependencyProperty.RegisterAttached(
            "Screen", typeof(bool), typeof(ThemeMotif),
            new PropertyMetadata(false, OnBaseBrushChanged));

    public static readonly DependencyProperty CellProperty =
        DependencyProperty.RegisterAttached(
            "Cell", typeof(bool), typeof(ThemeMotif),
            new PropertyMetadata(false, OnBaseBrushChanged));

    public static readonly DependencyProperty PageProperty =
        DependencyProperty.RegisterAttached(
            "Page", typeof(bool), typeof(ThemeMotif),
            new PropertyMetadata(false, OnBaseBrushChanged));

    public static readonly DependencyProperty PreviewProperty =
        DependencyProperty.RegisterAttached(
            "Preview", typeof(bool), typeof(ThemeMotif),
            new PropertyMetadata(false, OnBaseBrushChanged));

    /// <summary>
    /// Vector fallback drawings per part, with the accent and ink size they were drawn for; an
    /// entry is redrawn only when the ink size differs.
    /// </summary>
    private static readonly Dictionary<MotifPart, (Color Accent, Size Size, Drawing Piece)> Pieces = new();

    /// <summary>
    /// Tinted raster drawings keyed weakly by layer set, so an entry goes away with its layers;
    /// ReleaseAll swaps in a fresh table.
    /// </summary>
    private static ConditionalWeakTable<TrashPolkaRaster.Layers, TintedPiece> RasterPieces = new();

    /// <summary>
    /// Tint jobs started but not yet landed, in start order.
    /// </summary>
    private static readonly List<ComposeJob> Jobs = new();

    /// <summary>
    /// Hosts currently attached; the idle sweep reads their layer keys to decide which raster
    /// layers are still in use.
    /// </summary>
    private static readonly HashSet<FrameworkElement> Live = new();

    /// <summary>
    /// Layer key the host last requested, compared in Paint to detect when a sweep is needed.
    /// </summary>
    private static readonly DependencyProperty LayersKeyProperty =
        DependencyProperty.RegisterAttached(
            "LayersKey", typeof(object), typeof(ThemeMotif),
            new PropertyMetadata(null));

    /// <summary>
    /// Hosts that have a high-contrast value-changed handler, keyed weakly so the guard doesn't
    /// keep them alive.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, object> WatchedContrast = new();

    /// <summary>
    /// Hosts that have a Background value-changed handler, mapped to the watched property so the
    /// same one is unwatched later.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, object> Watched = new();

    /// <summary>
    /// The brush this class last put on the host, compared by reference to tell its own background
    /// writes from outside ones.
    /// </summary>
    private static readonly DependencyProperty PaintedBrushProperty =
        DependencyProperty.RegisterAttached(
            "PaintedBrush", typeof(Brush), typeof(ThemeMotif),
            new PropertyMetadata(null));

    /// <summary>
    /// One repaint delegate per host, so the same instance can be removed from and re-added to
    /// events.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, Action> Handlers = new();

    /// <summary>
    /// Theme resource keys that identify surfaces for automatic marking, with the part each gets.
    /// The first key whose resource is the host's exact brush instance wins, so a brush shared by
    /// both Chrome keys maps to BackgroundBrush.
    /// </summary>
    private static readonly (string Key, MotifPart Part)[] SurfaceParts =
    {
        ("BackgroundBrush", MotifPart.Chrome),
        ("TitleBarBrush", MotifPart.Chrome),
        ("BgCanvas", MotifPart.Window),
        ("ContentPaneBrush", MotifPart.Window),
        ("MenuBackgroundBrush", MotifPart.Popup),
        ("AnnotationBarBrush", MotifPart.Popup),
        ("ComboPopupBrush", MotifPart.Popup),
    };

    /// <summary>
    /// Seeds built by the cache builder; they are the same three Paint picks for Window, Split and
    /// every other part.
    /// </summary>
    private static readonly int[] PrewarmSeeds = { 160, 161, 162 };

    /// <summary>
    /// Kept in a static field so the one delegate handed to native code stays reachable and is
    /// reused across calls.
    /// </summary>
    private static readonly MonitorEnumProc CollectMonitor = CollectMonitorRect;

    private static void OnBaseBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a host that has a part and has been painted needs work here; any other host picks
        // up the new value on its next paint.
        if (d is not FrameworkElement element
            || GetPart(element) == MotifPart.None
            || element.GetValue(PaintedProperty) is null) return;

        // Invalidates the stamp instead of clearing it, so Paint redraws even if its other inputs
        // are unchanged, while Restore still knows there is a brush to undo.
        element.SetValue(PaintedProperty, Unstamped);
        // An unloaded host is repainted by OnLoaded instead.
        if (element.IsLoaded) Paint(element);
    }

    public static bool GetSecondPane(DependencyObject element) =>
        (bool)element.GetValue(SecondPaneProperty);

    public static void SetSecondPane(DependencyObject element, bool value) =>
        element.SetValue(SecondPaneProperty, value);

    public static MotifPart GetPart(DependencyObject element) => (MotifPart)element.GetValue(PartProperty);

    public static void SetPart(DependencyObject element, MotifPart value) => element.SetValue(PartProperty, value);

    public static string GetBaseBrush(DependencyObject element) => (string)element.GetValue(BaseBrushProperty);

    public static void SetBaseBrush(DependencyObject element, string value) => element.SetValue(BaseBrushProperty, value);

    public static string GetMotifBrush(DependencyObject element) => (string)element.GetValue(MotifBrushProperty);

    public static void SetMotifBrush(DependencyObject element, string value) => element.SetValue(MotifBrushProperty, value);

    public static bool GetScreen(DependencyObject element) => (bool)element.GetValue(ScreenProperty);

    public static void SetScreen(DependencyObject element, bool value) => element.SetValue(ScreenProperty, value);

    public static bool GetCell(DependencyObject element) => (bool)element.GetValue(CellProperty);

    public static void SetCell(DependencyObject element, bool value) => element.SetValue(CellProperty, value);

    public static bool GetPage(DependencyObject element) => (bool)element.GetValue(PageProperty);

    public static void SetPage(DependencyObject element, bool value) => element.SetValue(PageProperty, value);

    public static bool GetPreview(DependencyObject element) => (bool)element.GetValue(PreviewProperty);

    public static void SetPreview(DependencyObject element, bool value) => element.SetValue(PreviewProperty, value);

    // ---- release and compose ---------------------------------------------

    private static void HookRelease()
    {
        if (_releaseHooked) return;
        _releaseHooked = true;
        // The handler runs at idle, after the new theme's resources are in place. If that theme
        // sets the ThemeMotif resource to true the caches are kept; otherwise every cached piece
        // is dropped.
        ThemeManager.ThemeChanged += () =>
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                if (Application.Current?.TryFindResource("ThemeMotif") is true) return;
                ReleaseAll();
            }));
    }

    internal static void ReleaseAll()
    {
        // Drops the vector pieces, the tinted raster pieces and the raster layers themselves; the
        // next Paint on each host requests them again.
        Pieces.Clear();
        RasterPieces = new ConditionalWeakTable<TrashPolkaRaster.Layers, TintedPiece>();
        TrashPolkaRaster.ReleaseAll();
        Releases++;
    }

    /// <summary>
    /// Number of tint jobs not yet landed.
    /// </summary>
    internal static int ComposesPending => Jobs.Count;

    private static Drawing Tinted(TrashPolkaRaster.Layers layers, Size size, Color tint)
    {
        // Returns the tinted drawing for these layers and accent, or null while it is still being
        // composed or after tinting failed; a null makes Paint leave the current background in
        // place.
        TintedPiece piece = RasterPieces.GetValue(layers, _ => new TintedPiece());
        // A finished drawing for this accent with nothing in flight is reused.
        if (piece.Piece is not null && piece.Accent == tint && piece.Pending is null) return piece.Piece;
        // A job for this accent is already running, so wait for it.
        if (piece.Pending is { } pending && pending.Accent == tint) return null;
        // The drawing already matches, but a job for another accent is in flight, as after
        // switching accent and back; dropping Pending makes that job discard its result when it
        // lands.
        if (piece.Piece is not null && piece.Accent == tint)
        {
            piece.Pending = null;
            return piece.Piece;
        }
        // After a failed compose, no new job is started for these layers.
        if (piece.Failed) return null;

        // Starts the tint work and records it as the target's pending job before registering it.
        var job = new ComposeJob(piece, layers, size, tint, TrashPolkaRaster.TintAsync(layers, tint));
        piece.Pending = job;
        Jobs.Add(job);
        Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        // Whatever the outcome, when the work ends its landing is posted back to the dispatcher
        // that started it, where Retune makes live hosts repaint and pick up the drawing.
        job.Work.Work.ContinueWith(_ => dispatcher.BeginInvoke(new Action(() =>
        {
            if (Land(job)) Retune();
        })), TaskScheduler.Default);
        // Nothing to show yet.
        return null;
    }

    internal static bool[] WaitWithin(Task[] work, int budgetMs)
    {
        // Waits for each task in turn, sharing one budget. With 1000 ms and a first task taking
        // 700 ms, the second waits at most 300 ms; once the budget is spent, later tasks get a
        // zero wait, which only reports whether they have already finished.
        var finished = new bool[work.Length];
        var clock = Stopwatch.StartNew();
        for (int i = 0; i < work.Length; i++)
        {
            int remaining = Math.Max(0, budgetMs - (int)clock.ElapsedMilliseconds);
            try
            {
                finished[i] = work[i].Wait(remaining);
            }
            catch (AggregateException)
            {
                // A faulted or cancelled task counts as finished so Land can record the failure.
                finished[i] = true;
            }
        }
        return finished;
    }

    private static bool Land(ComposeJob job)
    {
        // The dispatcher continuation and FinishComposes can both reach the same job; Done lets
        // only the first of them land it.
        if (job.Done) return false;
        job.Done = true;
        Jobs.Remove(job);
        TintedPiece target = job.Target;
        // A newer job or a reused drawing has replaced this one, so its result is dropped and no
        // repaint is needed.
        if (!ReferenceEquals(target.Pending, job))
        {
            TrashPolkaRaster.Discard(job.Work);
            return false;
        }
        target.Pending = null;
        // Faulted or cancelled work marks the layers as failed. Returning true still triggers a
        // repaint, and that repaint falls back to the vector drawing.
        if (job.Work.Work.Status != TaskStatus.RanToCompletion)
        {
            TrashPolkaRaster.Discard(job.Work);
            target.Failed = true;
            return true;
        }
        target.Accent = job.Accent;
        var clock = Stopwatch.StartNew();
        // Converts the finished work into a drawing, timing only this step.
        target.Piece = TrashPolkaRaster.ToDrawing(job.Size, job.Work);
        LandMs += clock.Elapsed.TotalMilliseconds;
        ComposeCalls++;
        return true;
    }

    internal static void FinishComposes()
    {
        // Lands every pending job that finishes within ComposeWaitMs, blocking the caller for up
        // to that long; jobs still running stay queued and land later through their continuation.
        if (Jobs.Count == 0) return;
        var clock = Stopwatch.StartNew();
        bool landed = false;
        // A snapshot is needed because Land removes jobs from the list.
        ComposeJob[] jobs = Jobs.ToArray();
        bool[] finished = WaitWithin(Array.ConvertAll<ComposeJob, Task>(jobs, j => j.Work.Work), ComposeWaitMs);
        for (int i = 0; i < jobs.Length; i++)
        {
            if (finished[i]) landed |= Land(jobs[i]);
        }
        ComposeMs += clock.Elapsed.TotalMilliseconds;
        // One Retune for the whole batch rather than one per job.
        if (landed) Retune();
    }

    private static void QueueSweep()
    {
        if (_sweepQueued) return;
        _sweepQueued = true;
        // At idle, collects the layer keys still held by live hosts and lets the raster cache trim
        // everything else.
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            _sweepQueued = false;
            var inUse = new HashSet<TrashPolkaRaster.LayerKey>();
            foreach (FrameworkElement element in Live)
            {
                if (element.GetValue(LayersKeyProperty) is TrashPolkaRaster.LayerKey key) inUse.Add(key);
            }
            TrashPolkaRaster.Trim(inUse);
        }));
    }

    // ---- host lifetime -------------------------------------------------------

    private static void OnPartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        HookRelease();
        // Always unhooks first, so repeated part changes never stack handlers.
        element.Loaded -= OnLoaded;
        element.SizeChanged -= Refresh;
        element.IsVisibleChanged -= OnVisibleChanged;
        element.Unloaded -= OnUnloaded;
        Detach(element);
        // Setting the part back to None restores the original background.
        if ((MotifPart)e.NewValue == MotifPart.None)
        {
            Restore(element);
            return;
        }
        element.Loaded += OnLoaded;
        element.SizeChanged += Refresh;
        element.IsVisibleChanged += OnVisibleChanged;
        element.Unloaded += OnUnloaded;
        // A host that is already loaded won't raise Loaded again, so it is attached and painted
        // now.
        if (element.IsLoaded)
        {
            Attach(element);
            Paint(element);
        }
    }

    private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Repaints on becoming visible, deferred to Loaded priority so layout has given the host a
        // size; hiding does nothing.
        if (sender is not FrameworkElement element || e.NewValue is not true) return;
        element.Dispatcher.BeginInvoke(new Action(() => Paint(element)), DispatcherPriority.Loaded);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        Attach(element);
        Paint(element);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        Detach(element);
        // Puts the theme brush back only when the painted brush isn't frozen; a frozen painted
        // brush is left on the host.
        if (element.GetValue(PaintedBrushProperty) is Brush painted && !painted.IsFrozen) Restore(element);
    }

    private static void Attach(FrameworkElement element)
    {
        // Rebind returns the same delegate for a host every time, so removing before adding keeps
        // exactly one subscription per event.
        Action handler = Rebind(element);
        ThemeManager.ThemeChanged -= handler;
        ThemeManager.ThemeChanged += handler;
        Retuned -= handler;
        Retuned += handler;
        WatchBackground(element);
        WatchHighContrast(element);
        // Live feeds the idle sweep.
        Live.Add(element);
    }

    private static void Detach(FrameworkElement element)
    {
        // A host that was never attached has no handler entry, so only the watchers are undone.
        if (Handlers.TryGetValue(element, out Action handler))
        {
            ThemeManager.ThemeChanged -= handler;
            Retuned -= handler;
        }
        UnwatchBackground(element);
        UnwatchHighContrast(element);
        Live.Remove(element);
    }

    private static void WatchHighContrast(FrameworkElement element)
    {
        // The weak table keeps AddValueChanged from being called twice for one host.
        if (WatchedContrast.TryGetValue(element, out _)) return;
        WatchedContrast.Add(element, element);
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(HighContrastResources.IsActiveProperty, element.GetType())
            ?.AddValueChanged(element, OnHighContrastChanged);
    }

    private static void UnwatchHighContrast(FrameworkElement element)
    {
        if (!WatchedContrast.TryGetValue(element, out _)) return;
        WatchedContrast.Remove(element);
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(HighContrastResources.IsActiveProperty, element.GetType())
            ?.RemoveValueChanged(element, OnHighContrastChanged);
    }

    private static void OnHighContrastChanged(object sender, EventArgs e)
    {
        // Paint decides the outcome: while high contrast is active it restores the theme brush,
        // and when high contrast ends it paints again.
        if (sender is FrameworkElement element) Paint(element);
    }

    private static void WatchBackground(FrameworkElement element)
    {
        DependencyProperty dp = BackgroundProperty(element);
        // Hosts without a known Background property are never watched.
        if (dp is null || Watched.TryGetValue(element, out _)) return;
        Watched.Add(element, dp);
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(dp, element.GetType())
            ?.AddValueChanged(element, OnBackgroundChanged);
    }

    private static void UnwatchBackground(FrameworkElement element)
    {
        if (!Watched.TryGetValue(element, out object dp)) return;
        Watched.Remove(element);
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty((DependencyProperty)dp, element.GetType())
            ?.RemoveValueChanged(element, OnBackgroundChanged);
    }

    private static void OnBackgroundChanged(object sender, EventArgs e)
    {
        // Only painted hosts react.
        if (sender is not FrameworkElement element || element.GetValue(PaintedProperty) is null) return;
        DependencyProperty dp = BackgroundProperty(element);
        // The change is this class's own brush being set, so there is nothing to do.
        if (dp is not null && ReferenceEquals(element.GetValue(dp), element.GetValue(PaintedBrushProperty))) return;
        // Something else replaced the background. Clearing the stamp stops Paint from skipping,
        // and the repaint is posted so it runs after the current change completes.
        element.ClearValue(PaintedProperty);
        element.Dispatcher.BeginInvoke(new Action(() => Paint(element)), DispatcherPriority.Render);
    }

    /// <summary>
    /// Maps the three host kinds that have a Background; any other element gets null, and its
    /// background is never written.
    /// </summary>
    private static DependencyProperty BackgroundProperty(FrameworkElement element) => element switch
    {
        Border => Border.BackgroundProperty,
        Panel => Panel.BackgroundProperty,
        Control => Control.BackgroundProperty,
        _ => null,
    };

    // ---- marking surfaces across windows and popups ------------------------

    private static (string Key, MotifPart Part)? SurfaceOf(FrameworkElement el)
    {
        // Skips hosts that ignore hit testing or already have a part.
        if (!el.IsHitTestVisible || GetPart(el) != MotifPart.None) return null;
        Brush background = el switch
        {
            Border border => border.Background,
            Panel panel => panel.Background,
            Control control => control.Background,
            _ => null,
        };
        // Only a fully opaque solid brush can be a theme surface.
        if (background is not SolidColorBrush solid || solid.Color.A != 255) return null;
        foreach (var surface in SurfaceParts)
        {
            // Matches by reference, so a host counts only when its Background is the very instance
            // the key resolves to from that host, not merely an equal colour.
            if (ReferenceEquals(el.TryFindResource(surface.Key), background)) return surface;
        }
        return null;
    }

    private static void Mark(FrameworkElement el, (string Key, MotifPart Part) surface)
    {
        // BaseBrush is set before Part, so the first paint, triggered by the part change, already
        // reads the right key.
        SetBaseBrush(el, surface.Key);
        SetPart(el, surface.Part);
    }

    private static void MarkTree(FrameworkElement root, int budget = 6000)
    {
        // Breadth-first walk over the visual tree that stops after budget nodes, 6000 by default.
        // Children of marked hosts are still walked.
        var pending = new Queue<DependencyObject>();
        pending.Enqueue(root);
        while (pending.Count > 0 && budget-- > 0)
        {
            DependencyObject node = pending.Dequeue();
            if (node is FrameworkElement element && SurfaceOf(element) is { } surface) Mark(element, surface);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                pending.Enqueue(VisualTreeHelper.GetChild(node, i));
            }
        }
    }

    public static void EnableForAllWindows()
    {
        if (_allWindows) return;
        _allWindows = true;
        // Every window's Loaded marks its content tree, and every element's Loaded checks for
        // popup surfaces, since popups live in their own visual trees outside any window.
        EventManager.RegisterClassHandler(
            typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnPopupContentLoaded));
    }

    private static void OnPopupContentLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element is Window) return;
        // The top of a popup marks its whole subtree; any other element marks only itself, and
        // only when it matches a popup surface key.
        if (IsPopupTop(element))
        {
            MarkTree(element);
            return;
        }
        if (SurfaceOf(element) is { } surface && surface.Part == MotifPart.Popup) Mark(element, surface);
    }

    private static bool IsPopupTop(FrameworkElement element)
    {
        DependencyObject parent = VisualTreeHelper.GetParent(element);
        // Looks only at the parent and grandparent, matching the popup root by type name.
        for (int depth = 0; depth < 2 && parent != null; depth++, parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent.GetType().Name == "PopupRoot") return true;
        }
        return false;
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window || window.Content is not FrameworkElement content) return;
        // Content that already has a part is left as it is.
        if (GetPart(content) != MotifPart.None) return;
        MarkTree(content);
    }

    // ---- cache prewarm -------------------------------------------------------

    internal static void PrewarmWhenIdle(Window window)
    {
        // A prewarm needs a disk cache root and the running executable's path; without either,
        // nothing is queued.
        if (_prewarmQueued) return;
        string root = MotifDiskCache.Root;
        if (root == null) return;
        string exe = CurrentExe();
        if (exe == null) return;

        _prewarmQueued = true;
        window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Func<Task>(async () =>
        {
            // Waits two seconds and then for an idle moment before building anything.
            await Task.Delay(2000);
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            // If the window content isn't loaded, the flag is cleared so a later call can try
            // again.
            if (window.Content is not FrameworkElement content || !content.IsLoaded)
            {
                _prewarmQueued = false;
                return;
            }
            // Size and DPI are read on the UI thread and match the key Paint builds for the same
            // window.
            Size size = InkSize(content);
            double dpi = VisualTreeHelper.GetDpi(content).DpiScaleX;
            PrewarmTask = Task.Run(async () =>
            {
                TrashPolkaRaster.LayerKey[] keys = PrewarmSeeds
                    .Select(seed => new TrashPolkaRaster.LayerKey(seed, size, 1.25, dpi))
                    .ToArray();
                // Nothing to do when all three seed layers are already cached.
                if (keys.All(TrashPolkaRaster.IsCached)) return;

                var start = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // Arguments follow the order TryRunCacheBuilder parses them: flag, cache root,
                // width, height, DPI. Numbers use invariant culture so the child parses them back
                // regardless of locale.
                start.Arguments = string.Join(" ", new[]
                {
                    CacheBuilderArgument,
                    root,
                    size.Width.ToString(CultureInfo.InvariantCulture),
                    size.Height.ToString(CultureInfo.InvariantCulture),
                    dpi.ToString("R", CultureInfo.InvariantCulture),
                }.Select(QuoteArgument));

                // EnableRaisingEvents must be set for Exited to fire.
                using var child = new Process { StartInfo = start, EnableRaisingEvents = true };
                var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                child.Exited += (_, _) => exited.TrySetResult(true);
                if (!child.Start()) return;
                try
                {
                    // Runs the child at idle priority; a failure, such as when the child has
                    // already exited, is ignored.
                    child.PriorityClass = ProcessPriorityClass.Idle;
                }
                catch (Exception)
                {
                }
                // Covers a child that exits before the handler could see it; TrySetResult makes a
                // second completion harmless.
                if (child.HasExited) exited.TrySetResult(true);
                await exited.Task;
            });
        }));
    }

    private static string CurrentExe()
    {
        // Returns null when the current process module can't be read, which turns prewarm off.
        try
        {
            using Process process = Process.GetCurrentProcess();
            return process.MainModule?.FileName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static string QuoteArgument(string arg)
    {
        // Plain non-empty arguments pass through unchanged. Anything else is wrapped in quotes
        // using the Windows command-line rules, where backslashes are literal unless they precede
        // a quote.
        if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return arg;
        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in arg)
        {
            if (ch == '\\')
            {
                backslashes++;
            }
            else
            {
                // Backslashes before a quote are doubled, and one more escapes the quote itself,
                // so a\"b becomes "a\\\"b"; before any other character, backslashes are kept as
                // they are.
                quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(ch);
            }
        }
        // Trailing backslashes are doubled so they don't escape the closing quote, so C:\a b\
        // becomes "C:\a b\\"; an empty argument becomes a pair of quotes.
        quoted.Append('\\', backslashes * 2).Append('"');
        return quoted.ToString();
    }

    internal static int? TryRunCacheBuilder(string[] args, string appName)
    {
        // Returns null for any other command line, 2 when a size or DPI doesn't parse, and 0
        // otherwise.
        if (args.Length != 5 || args[0] != CacheBuilderArgument) return null;
        CultureInfo invariant = CultureInfo.InvariantCulture;
        if (!double.TryParse(args[2], NumberStyles.Float, invariant, out double w)
            || !double.TryParse(args[3], NumberStyles.Float, invariant, out double h)
            || !double.TryParse(args[4], NumberStyles.Float, invariant, out double dpi)) return 2;

        // A session-local named mutex lets only one builder per app name run at a time; a second
        // builder exits at once with 0.
        using var mutex = new Mutex(false, "Local\\" + appName + "-motif-cache-builder");
        try
        {
            if (!mutex.WaitOne(0)) return 0;
        }
        catch (AbandonedMutexException)
        {
        }
        // An abandoned mutex, left by a builder that ended without releasing it, still passes
        // ownership to this process, so building goes ahead.
        try
        {
            MotifDiskCache.Root = Path.GetFullPath(args[1]);
            // Builds the same three seed layers the parent checked, at the parent's size and DPI,
            // and blocks until the prewarm task ends.
            TrashPolkaRaster.Prewarm(PrewarmSeeds
                .Select(seed => new TrashPolkaRaster.LayerKey(seed, new Size(w, h), 1.25, dpi))
                .ToArray()).Wait();
            return 0;
        }
        finally
        {
            // Runs whether the build succeeds or throws.
            mutex.ReleaseMutex();
        }
    }

    // ---- ink size ------------------------------------------------------------

    internal static Size? InkScreenOverride { get; set; }

    private static Size InkSize(FrameworkElement element)
    {
        Size screen;
        // InkScreenOverride, when set, replaces the measured screen entirely.
        if (InkScreenOverride is { } forced)
        {
            screen = forced;
        }
        else
        {
            // The cached size starts at the primary screen's DIP size, then grows to cover the
            // monitors the window spans, and never shrinks.
            if (_inkScreen.IsEmpty || _inkScreen.Width == 0)
                _inkScreen = new Size(SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
            if (CoveredMonitors(element) is { } covered)
                _inkScreen = new Size(Math.Max(_inkScreen.Width, covered.Width), Math.Max(_inkScreen.Height, covered.Height));
            screen = _inkScreen;
        }
        // Divides by the 1.25 scale that is also passed to LayerKey and Compose, rounding up: a
        // 1920 by 1080 screen gives 1536 by 864, and a window across two such monitors side by
        // side gives 3072 by 864.
        return new Size(Math.Ceiling(screen.Width / 1.25), Math.Ceiling(screen.Height / 1.25));
    }

    private static Size? CoveredMonitors(FrameworkElement element)
    {
        // Returns null when the host isn't in a window-backed source, the handle is empty or the
        // window rectangle can't be read; InkSize then keeps its previous size.
        if (PresentationSource.FromVisual(element) is not HwndSource source) return null;
        nint hwnd = source.Handle;
        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out NativeRect rect)) return null;

        // The monitor callback reads and writes these static fields, so they are reset here before
        // each enumeration.
        _covering = rect;
        _covered = default;
        _anyCovered = false;
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, CollectMonitor, IntPtr.Zero);
        if (!_anyCovered) return null;

        DpiScale dpi = VisualTreeHelper.GetDpi(element);
        // The union is in physical pixels and is converted to DIPs with the host's DPI; for
        // example, 3840 pixels at scale 1.5 gives 2560.
        return new Size((_covered.Right - _covered.Left) / dpi.DpiScaleX,
                        (_covered.Bottom - _covered.Top) / dpi.DpiScaleY);
    }

    private static bool CollectMonitorRect(nint monitor, nint hdc, ref NativeRect rc, nint data)
    {
        // Monitors that don't overlap the window are skipped; edges that only touch don't count.
        if (rc.Left >= _covering.Right || rc.Right <= _covering.Left
            || rc.Top >= _covering.Bottom || rc.Bottom <= _covering.Top) return true;
        // The first overlapping monitor starts the union and later ones widen its bounding box,
        // which can include area that no monitor covers.
        _covered = _anyCovered
            ? new NativeRect
            {
                Left = Math.Min(_covered.Left, rc.Left),
                Top = Math.Min(_covered.Top, rc.Top),
                Right = Math.Max(_covered.Right, rc.Right),
                Bottom = Math.Max(_covered.Bottom, rc.Bottom),
            }
            : rc;
        _anyCovered = true;
        // Returning true keeps the enumeration going through every monitor.
        return true;
    }

    // ---- painting ------------------------------------------------------------

    private static event Action Retuned;

    /// <summary>
    /// Invokes the repaint delegate of every attached host.
    /// </summary>
    internal static void Retune() => Retuned?.Invoke();

    /// <summary>
    /// Creates the delegate on first use and returns the cached one afterwards; the lambda takes
    /// the host from the table key.
    /// </summary>
    private static Action Rebind(FrameworkElement element) =>
        Handlers.GetValue(element, e => () => Paint(e));

    private static void Refresh(object sender, EventArgs e)
    {
        if (sender is FrameworkElement element) Paint(element);
    }

    private static void Paint(FrameworkElement element)
    {
        MotifPart part = GetPart(element);
        // SecondPane turns a Window part into Split.
        if (part == MotifPart.Window && GetSecondPane(element)) part = MotifPart.Split;

        // A missing resource, a disabled motif, high contrast from either source or a zero-sized
        // host puts the theme brush back instead.
        if (part == MotifPart.None
            || element.TryFindResource("ThemeMotif") is not true
            || HighContrastResources.GetIsActive(element)
            || SystemParameters.HighContrast
            || element.TryFindResource(GetMotifBrush(element) ?? GetBaseBrush(element)) is not SolidColorBrush baseBrush
            || element.TryFindResource("PrimaryBrush") is not SolidColorBrush accent
            || element.ActualWidth <= 0
            || element.ActualHeight <= 0)
        {
            Restore(element);
            return;
        }

        Transform transform = null;
        Rect pane;
        Size surface;
        Window window = Window.GetWindow(element);
        // Popups and hosts outside the window's content tree get a pane of their own size. Other
        // hosts get a pane and transform from MotifPlacement relative to the window content, whose
        // size becomes the surface.
        if (part == MotifPart.Popup
            || (window?.Content is FrameworkElement content && !content.IsAncestorOf(element)))
        {
            pane = new Rect(0, 0, element.ActualWidth, element.ActualHeight);
            surface = pane.Size;
        }
        else
        {
            // Without window content to place against, the host keeps its current background.
            if (window?.Content is not FrameworkElement root) return;
            (pane, transform) = MotifPlacement.PlaceInWindow(element, root);
            surface = new Size(root.ActualWidth, root.ActualHeight);
        }

        double opacity;
        // Flags win in this order: Preview, Page, then the Chrome and Popup parts, then Cell and
        // Screen; otherwise the pane opacity is used.
        if (GetPreview(element)) opacity = TrashPolkaInk.PreviewOpacity;
        else if (GetPage(element)) opacity = TrashPolkaInk.PageOpacity;
        else if (part == MotifPart.Chrome) opacity = TrashPolkaInk.BackgroundOpacity;
        else if (part == MotifPart.Popup) opacity = TrashPolkaInk.PopupOpacity;
        else if (GetCell(element)) opacity = TrashPolkaInk.CellOpacity;
        else if (GetScreen(element)) opacity = TrashPolkaInk.ScreenOpacity;
        else opacity = TrashPolkaInk.PaneOpacity;

        Size inkSize = InkSize(element);
        int seed = part switch
        {
            MotifPart.Window => 160,
            MotifPart.Split => 161,
            _ => 162,
        };
        double dpi = VisualTreeHelper.GetDpi(element).DpiScaleX;
        var layersKey = new TrashPolkaRaster.LayerKey(seed, inkSize, 1.25, dpi);
        // A new layer key means the previous layers may no longer be in use, so a sweep is queued.
        if (element.GetValue(LayersKeyProperty) is not TrashPolkaRaster.LayerKey previous || previous != layersKey)
        {
            element.SetValue(LayersKeyProperty, layersKey);
            QueueSweep();
        }

        Drawing piece;
        TrashPolkaRaster.Layers layers = TrashPolkaRaster.Get(layersKey, Retune);
        // The raster path runs unless tinting these layers has already failed.
        if (layers != null && (!RasterPieces.TryGetValue(layers, out TintedPiece tinted) || !tinted.Failed))
        {
            Color primary = accent.Color;
            // Alpha is dropped, so the tint depends only on the accent's RGB.
            piece = Tinted(layers, inkSize, Color.FromRgb(primary.R, primary.G, primary.B));
            // While the tint is still composing, the current background stays until Retune
            // repaints.
            if (piece is null) return;
            RasterPaints++;
        }
        else
        {
            // Layers still loading from disk: wait rather than draw the vector fallback.
            if (layers == null && TrashPolkaRaster.LoadingFromDisk(layersKey)) return;
            TrashPolkaInk.SetAccent(accent.Color);
            // Vector fallback, cached per part.
            if (!Pieces.TryGetValue(part, out var cached) || cached.Size != inkSize)
            {
                cached = (accent.Color, inkSize, TrashPolkaInk.Draw(accent.Color, inkSize, seed));
                Pieces[part] = cached;
            }
            piece = cached.Piece;
            VectorPaints++;
        }

        // Collects every input of the brush, including the piece instance, so a new tinted drawing
        // forces a repaint while unchanged inputs return early.
        var key = new PaintKey(part, accent.Color, baseBrush.Color, pane, element.RenderSize, opacity, piece);
        if (element.GetValue(PaintedProperty) is PaintKey painted && painted == key) return;

        // Ratio of the pane's width to the host's. When the pane is scaled, the local rectangle is
        // rebuilt in host units and the ink scale is divided by the ratio: a pane 200 wide at (40,
        // 20) for a host 100 wide gives origin (20, 10) and a factor of 0.625.
        double scale = element.ActualWidth > 0 ? pane.Width / element.ActualWidth : 1;
        Rect local = Math.Abs(scale - 1) < 1e-9
            ? pane
            : new Rect(pane.X / scale, pane.Y / scale, element.ActualWidth, element.ActualHeight);
        DrawingBrush brush = TrashPolkaMotif.Compose(baseBrush.Color, piece, local, surface, false, opacity, 1.25 / scale);
        if (transform != null)
        {
            // A frozen brush can't take a transform, so it is cloned first.
            if (brush.IsFrozen) brush = brush.Clone();
            brush.Transform = transform;
        }

        element.SetValue(PaintedProperty, key);
        DependencyProperty background = BackgroundProperty(element);
        // HadLocalBackground is recorded only on the first paint, while PaintedBrush has no local
        // value, so it reflects the host's own background rather than a motif brush.
        if (background != null && element.ReadLocalValue(PaintedBrushProperty) == DependencyProperty.UnsetValue)
        {
            element.SetValue(HadLocalBackgroundProperty,
                element.ReadLocalValue(background) != DependencyProperty.UnsetValue);
        }
        // The painted brush is stored before it is set, so OnBackgroundChanged recognises the
        // write as this class's own.
        element.SetValue(PaintedBrushProperty, brush);
        SetBackground(element, brush);
    }

    private static void Restore(FrameworkElement element)
    {
        // Hosts that were never painted are left alone.
        if (element.GetValue(PaintedProperty) is null) return;
        element.ClearValue(PaintedProperty);
        element.ClearValue(PaintedBrushProperty);
        // With no local background before painting, clearing the value lets styles or inheritance
        // supply it.
        if (!(bool)element.GetValue(HadLocalBackgroundProperty))
        {
            DependencyProperty background = BackgroundProperty(element);
            if (background != null) element.ClearValue(background);
            return;
        }

        // Otherwise the background is bound to the BaseBrush resource, so it follows later theme
        // changes.
        string key = GetBaseBrush(element);
        switch (element)
        {
            case Border border:
                border.SetResourceReference(Border.BackgroundProperty, key); break;
            case Panel panel:
                panel.SetResourceReference(Panel.BackgroundProperty, key); break;
            case Control control:
                control.SetResourceReference(Control.BackgroundProperty, key); break;
        }
    }

    private static void SetBackground(FrameworkElement element, Brush brush)
    {
        switch (element)
        {
            case Border border:
                border.Background = brush; break;
            case Panel panel:
                panel.Background = brush; break;
            case Control control:
                control.Background = brush; break;
        }
    }

    // ---- nested types --------------------------------------------------------

    private readonly record struct PaintKey(
        MotifPart Part, Color Accent, Color Base, Rect Pane, Size Local, double Opacity, Drawing Piece);

    /// <summary>
    /// Per-layer tint state: the finished drawing and its accent, the job in flight, and whether
    /// tinting failed.
    /// </summary>
    private sealed class TintedPiece
    {
        internal Color Accent;
        internal Drawing Piece;
        /// <summary>
        /// Only the job referenced here may land its result; Land discards any other.
        /// </summary>
        internal ComposeJob Pending;
        internal bool Failed;
    }

    /// <summary>
    /// One tint run for one layer set and accent, kept in Jobs until it lands.
    /// </summary>
    private sealed class ComposeJob
    {
        /// <summary>
        /// Set by Land so that a job is landed at most once.
        /// </summary>
        internal bool Done;

        public ComposeJob(TintedPiece target, TrashPolkaRaster.Layers layers, Size size, Color accent,
            TrashPolkaRaster.Tinting work)
        {
            Target = target;
            Layers = layers;
            Size = size;
            Accent = accent;
            Work = work;
        }

        internal TintedPiece Target { get; }
        internal TrashPolkaRaster.Layers Layers { get; }
        internal Size Size { get; }
        internal Color Accent { get; }
        internal TrashPolkaRaster.Tinting Work { get; }
    }
}
