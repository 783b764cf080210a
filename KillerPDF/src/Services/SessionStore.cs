using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KillerPDF.Services;

/// <summary>One restorable tab: a real file the user opened — never a temporary one.</summary>
internal sealed record SessionTab(string Path, int Page, double Zoom);

/// <summary>One tab strip: its tabs in order and the index of the one in front.</summary>
internal sealed record SessionPane(IReadOnlyList<SessionTab> Tabs, int Active);

/// <summary>A window and the panes it shows.</summary>
internal sealed record SessionWindow(IReadOnlyList<SessionPane> Panes);

/// <summary>
/// Everything one process held open. The top level is a list of <b>windows</b>, not a list of
/// files, so each window's panes come back as they were.
/// </summary>
internal sealed record SessionSnapshot(IReadOnlyList<SessionWindow> Windows)
{
    /// <summary>Files across every window — the number the restore offer is phrased in.</summary>
    [JsonIgnore]
    internal int FileCount => Windows.Sum(window => window.Panes.Sum(pane => pane.Tabs.Count));
}

/// <summary>
/// What was open when the last process quit, and whether the next cold launch gets it back.
///
/// A single JSON document holds every window, pane and tab.
/// </summary>
internal static class SessionStore
{
    internal const string ModeSetting = "RestoreSession";
    internal const string FileName = "session.json";

    /// <summary>
    /// These are the pre-JSON setting names that FromLegacy reads. They are removed when the mode
    /// becomes Never.
    /// </summary>
    private static readonly string[] LegacyKeys =
        ["OpenTabs", "ActiveTab", "OpenTabsB", "ActiveTabB", "LastFile"];

    /// <summary>
    /// Camel-case names are used both for writing and reading, so Save and Load must share this
    /// instance.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>The file every reader and writer agrees on, under the user data root.</summary>
    internal static string DefaultFile => Path.Combine(AppDataPaths.UserRoot, FileName);

    /// <summary>The wire value becomes the typed mode; anything unrecognised asks.</summary>
    internal static SessionRestoreMode ParseMode(string value) => value switch
    {
        "always" => SessionRestoreMode.Always,
        "never" => SessionRestoreMode.Never,
        _ => SessionRestoreMode.Ask
    };

    /// <summary>
    /// This is the inverse of ParseMode. Any other value is written as "ask", which reads back as
    /// Ask.
    /// </summary>
    internal static string ModeValue(SessionRestoreMode mode) => mode switch
    {
        SessionRestoreMode.Always => "always",
        SessionRestoreMode.Never => "never",
        _ => "ask"
    };

    /// <summary>
    /// Whether a cold launch should put the previous session back, and whether it asks first.
    ///
    /// <c>--restore</c> is not a third mode here — it is the same silent restore, just unconditional,
    /// and it beats a command line that names a file.
    /// </summary>
    /// <param name="forced"><c>--restore</c> was given: skip both the setting and the offer.</param>
    /// <param name="restorableFiles">How many of the recorded files still exist. 0 restores nothing.</param>
    internal static SessionRestoreAction Decide(
        SessionRestoreMode mode,
        IReadOnlyList<string> args,
        Func<string, bool> fileExists,
        bool forced,
        int restorableFiles)
    {
        // This runs before the forced check, so --restore with nothing restorable still restores
        // nothing.
        if (restorableFiles <= 0)
        {
            return SessionRestoreAction.None;
        }
        if (forced)
        {
            return SessionRestoreAction.Silent;
        }

        // The launch itself is a document. Opening a PDF from Explorer, and every protocol verb,
        // must not first throw the caller's own file away for a reopen.
        for (var i = 1; i < args.Count; i++)
        {
            var argument = args[i];
            if (argument.StartsWith("killerpdf:", StringComparison.OrdinalIgnoreCase))
            {
                return SessionRestoreAction.None;
            }
            if (!argument.StartsWith('-') && !argument.StartsWith('/') && fileExists(argument))
            {
                return SessionRestoreAction.None;
            }
        }

        // Ask and Always only apply when the command line named no document.
        return mode switch
        {
            SessionRestoreMode.Ask => SessionRestoreAction.Ask,
            SessionRestoreMode.Always => SessionRestoreAction.Silent,
            _ => SessionRestoreAction.None
        };
    }

    /// <summary>
    /// Switching to <see cref="SessionRestoreMode.Never"/> takes the saved session file and the
    /// legacy settings down with it.
    /// </summary>
    internal static void ApplyMode(SessionRestoreMode mode, string file, Action<string> removeSetting)
    {
        if (mode != SessionRestoreMode.Never)
        {
            return;
        }
        // Never removes both the JSON file and every legacy key, so a later switch back cannot
        // revive an old session.
        Delete(file);
        foreach (var key in LegacyKeys)
        {
            removeSetting(key);
        }
    }

    internal static void Save(string file, SessionSnapshot snapshot)
    {
        // The directory must exist before the write, and GetFullPath lets a bare file name resolve
        // to a real directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        AtomicFileOutput.Write(file, JsonSerializer.SerializeToUtf8Bytes(snapshot, Json));
    }

    /// <summary>
    /// A missing or unreadable file is simply nothing to restore.
    /// </summary>
    internal static SessionSnapshot? Load(string file)
    {
        try
        {
            if (!File.Exists(file))
            {
                return null;
            }
            var snapshot = JsonSerializer.Deserialize<SessionSnapshot>(File.ReadAllBytes(file), Json);
            // A document that parses but has no windows list is treated the same as no file.
            return snapshot?.Windows is not null ? Clean(snapshot) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                       JsonException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    internal static void Delete(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort.
        }
    }

    /// <summary>Drops null windows, panes and tabs and clamps every active index — a document written by hand must not build a null tab.</summary>
    private static SessionSnapshot Clean(SessionSnapshot snapshot) => new(
        new List<SessionWindow>(snapshot.Windows.Where(window => window?.Panes is not null)
            .Select(window => new SessionWindow(new List<SessionPane>(
                window.Panes.Where(pane => pane?.Tabs is not null).Select(pane =>
                {
                    var kept = pane.Tabs
                        .Where(tab => tab is not null && !string.IsNullOrWhiteSpace(tab.Path))
                        .Select(tab => tab with { Page = Math.Max(0, tab.Page), Zoom = tab.Zoom is > 0 and < double.PositiveInfinity ? tab.Zoom : 1 })
                        .ToArray();
                    // An empty pane clamps to 0, because the upper bound never drops below 0.
                    return new SessionPane(kept, Math.Clamp(pane.Active, 0, Math.Max(0, kept.Length - 1)));
                }))))));

    /// <summary>
    /// Removes files that no longer exist, pane by pane, and reports the paths removed.
    ///
    /// <para>Each pane's active index is moved to the nearest surviving tab at or before the saved
    /// one. Empty panes at the end of a window are dropped; a window with nothing left is dropped
    /// entirely.</para>
    /// </summary>
    internal static (SessionSnapshot Kept, IReadOnlyList<string> Missing) WithoutMissing(
        SessionSnapshot snapshot, Func<string, bool> fileExists)
    {
        var missing = new List<string>();
        var windows = new List<SessionWindow>();

        foreach (var window in snapshot.Windows)
        {
            var panes = new List<SessionPane>();
            foreach (var pane in window.Panes)
            {
                panes.Add(Keep(pane, tab => fileExists(tab.Path),
                    tab => { if (!missing.Contains(tab.Path, StringComparer.OrdinalIgnoreCase)) missing.Add(tab.Path); }));
            }
            // Only trailing empty panes are removed, so an empty leading pane is still in place
            // when the check below looks at index 0.
            while (panes.Count > 0 && panes[^1].Tabs.Count == 0)
            {
                panes.RemoveAt(panes.Count - 1);
            }
            // A window keeps its layout only when its first pane still has tabs. Otherwise only
            // panes[1] is carried over, and a window with no tabs left is not added.
            if (panes.Count > 0 && panes[0].Tabs.Count > 0)
            {
                windows.Add(new SessionWindow(panes));
            }
            else if (panes.Count > 1)
            {
                // Only the second pane survived: it becomes the window's only pane.
                windows.Add(new SessionWindow([panes[1]]));
            }
        }

        return (new SessionSnapshot(windows), missing);
    }

    internal static void RemoveFiles(string file, IEnumerable<string> paths)
    {
        var snapshot = Load(file);
        if (snapshot is null)
        {
            return;
        }
        var drop = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        // This reuses the missing-file pass, with "exists" meaning "not named in paths", so
        // dropped tabs get the same active-index and pane handling.
        var (kept, missing) = WithoutMissing(snapshot, path => !drop.Contains(path));
        // The file is rewritten only when at least one tab was actually removed.
        if (missing.Count > 0)
        {
            Save(file, kept);
        }
    }

    private static SessionPane Keep(SessionPane pane, Func<SessionTab, bool> keep, Action<SessionTab> dropped)
    {
        var kept = new List<SessionTab>();
        var active = 0;
        for (var i = 0; i < pane.Tabs.Count; i++)
        {
            var tab = pane.Tabs[i];
            if (keep(tab))
            {
                // Tracks the last kept tab at or before the saved front tab. With tabs A,B,C,
                // Active 2 and C missing, the kept tabs are A,B and the front is 1. If every tab
                // up to Active was dropped, active stays 0, which is the first survivor after it.
                if (i <= pane.Active)
                {
                    active = kept.Count;
                }
                kept.Add(tab);
            }
            else
            {
                dropped(tab);
            }
        }
        return new SessionPane(kept, kept.Count == 0 ? 0 : Math.Min(active, kept.Count - 1));
    }

    /// <summary>
    /// Turns the tabs that still relate to a file into a pane, in their original order.
    /// <paramref name="tabs"/> is the pane's own tab strip and <paramref name="activePath"/> its
    /// front tab. Empty, temporary, missing and duplicate paths are left out.
    /// </summary>
    internal static SessionPane PaneFrom(
        IEnumerable<(string Path, int Page, double Zoom)> tabs, string? activePath, Func<string, bool> isTemporary)
    {
        var kept = new List<SessionTab>();
        foreach (var (path, page, zoom) in tabs)
        {
            if (string.IsNullOrWhiteSpace(path) || isTemporary(path) || !File.Exists(path))
            {
                continue;
            }
            // Duplicates are dropped case-insensitively, and the first occurrence keeps its place.
            if (kept.Exists(tab => string.Equals(tab.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // This uses the same page and zoom sanitising as Clean, so live and loaded tabs follow
            // one rule.
            kept.Add(new SessionTab(path, Math.Max(0, page), zoom is > 0 and < double.PositiveInfinity ? zoom : 1));
        }

        // A null or unmatched front path gives -1, which becomes 0.
        var active = activePath is null
            ? -1
            : kept.FindIndex(tab => string.Equals(tab.Path, activePath, StringComparison.OrdinalIgnoreCase));
        return new SessionPane(kept, Math.Max(0, active));
    }

    /// <summary>
    /// Collapses a snapshot onto one window: every tab of every window in a single pane, duplicate
    /// paths dropped, with the first window's front tab still in front.
    /// </summary>
    internal static SessionWindow IntoOneWindow(SessionSnapshot snapshot)
    {
        if (snapshot.Windows.Count == 0)
        {
            return new SessionWindow([]);
        }
        if (snapshot.Windows.Count == 1)
        {
            return snapshot.Windows[0];
        }

        var all = new List<SessionTab>();
        foreach (var tab in snapshot.Windows.SelectMany(window => window.Panes).SelectMany(pane => pane.Tabs))
        {
            if (!all.Exists(kept => string.Equals(kept.Path, tab.Path, StringComparison.OrdinalIgnoreCase)))
            {
                all.Add(tab);
            }
        }
        var front = snapshot.Windows[0].Panes[0];
        // A saved Active beyond the first pane's tabs means there is no front path, so the first
        // tab goes in front.
        var path = front.Tabs.Count > front.Active ? front.Tabs[front.Active].Path : null;
        var at = path is null ? 0 : all.FindIndex(tab => string.Equals(tab.Path, path, StringComparison.OrdinalIgnoreCase));
        return new SessionWindow([new SessionPane(all, Math.Max(0, at))]);
    }

    /// <summary>
    /// Rebuilds <paramref name="pane"/>, handing each tab to <paramref name="seed"/> along with what
    /// it was saved at, and returns the pane plus the instance the pane's front tab lands on.
    /// </summary>
    internal static (List<T> Panes, T Active) Build<T>(SessionPane pane, Func<string, T> deferred, Action<T, SessionTab> seed)
        where T : class
    {
        var panes = new List<T>();
        foreach (var tab in pane.Tabs)
        {
            var entry = deferred(tab.Path);
            seed(entry, tab);
            panes.Add(entry);
        }
        // With no tabs, the returned Active is null despite the non-null type. Callers must check
        // the list count first.
        return (panes, panes.Count == 0 ? null! : panes[Math.Clamp(pane.Active, 0, panes.Count - 1)]);
    }

    /// <summary>
    /// The pre-JSON settings, upgraded once: a '|'-separated path list and a front path for each
    /// of up to two panes.
    /// </summary>
    internal static SessionSnapshot? FromLegacy(Func<string, string?> read)
    {
        var list = read("OpenTabs");
        if (string.IsNullOrEmpty(list))
        {
            // LastFile is the fallback only when OpenTabs is absent or empty.
            list = read("LastFile");
        }
        var first = Pane(list, read("ActiveTab"));
        var second = Pane(read("OpenTabsB"), read("ActiveTabB"));
        if (first.Tabs.Count == 0 && second.Tabs.Count == 0)
        {
            // Legacy settings that hold nothing give an empty snapshot rather than null.
            return new SessionSnapshot([]);
        }
        // The second pane is kept only when it has tabs, so a one-pane legacy layout stays one
        // pane.
        IReadOnlyList<SessionPane> panes = second.Tabs.Count <= 0 ? [first] : [first, second];
        return new SessionSnapshot([new SessionWindow(panes)]);
    }

    internal static SessionPane Pane(string? list, string? active)
    {
        // Empty segments are skipped, so "a||b" yields two tabs. Legacy tabs have no saved
        // position, so page 0 and zoom 1 are used.
        var tabs = (list ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(path => new SessionTab(path, 0, 1)).ToArray();
        // A null or unmatched front path gives -1, which becomes index 0.
        var at = Array.FindIndex(tabs, tab => string.Equals(tab.Path, active, StringComparison.OrdinalIgnoreCase));
        return new SessionPane(tabs, Math.Max(0, at));
    }
}
