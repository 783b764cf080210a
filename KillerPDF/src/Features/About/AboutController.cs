/*
 * Drives the About card and the in-app update for a host window. Show fills the card with version,
 * signature and settings values, hashes the executable on a pool thread, then checks for a newer
 * release tag. That tag is kept in _updateTag, so that Update, or the prompt in CheckOnStartup,
 * can confirm and call InstallAsync. InstallAsync downloads the release, checks again for unsaved
 * work, prepares a restart handoff through the host, starts the swap and shuts the application
 * down. Every failure path clears _updating and restores the update button and text.
 */
using System.Windows;
using KillerPDF.Controls;
using KillerPDF.Localization;
using KillerPDF.Services;

namespace KillerPDF.Features.About
{
    internal sealed class AboutController
    {
        /// <summary>
        /// All output goes through this host; its Window owns every dialog and supplies the
        /// dispatcher for the hash result.
        /// </summary>
        private readonly IAboutHost _host;
        /// <summary>
        /// Set only when a check finds a newer tag; Update does nothing while this is null or
        /// empty.
        /// </summary>
        private string? _updateTag;
        internal const string StartupCheckSetting = "CheckForUpdatesOnStartup";
        /// <summary>
        /// Static, so one flag is shared by every controller in the process and the startup check
        /// runs at most once per run.
        /// </summary>
        private static bool _startupCheckStarted;
        /// <summary>
        /// True from the start of an install until it fails or is withdrawn; checks that finish
        /// meanwhile leave the progress text alone, and a second install returns at once.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Carries the prepared handoff from BeforeUpdateHandoff to AfterUpdateHandoff; both clear
        /// it first so a stale handoff is never reused.
        /// </summary>
        private IUpdateRestartHandoff? _restart;
        // An empty value shows as the localized "none" rather than a blank row.
        private void ShownValue(ref string? value)
        {
            if (string.IsNullOrEmpty(value)) value = _host.Loc("Str_Margin_None");
        }

        // Unsaved work holds the update: the user is asked to save first.
        private void HoldUpdate(ref bool hold)
        {
            // A host without the restart interface gives null here, which is not equal to true, so
            // such hosts never hold the update.
            if (Restart?.IsDirty != true) return;
            KillerDialog.Show(_host.Window, _host.Loc("Str_Dlg_SaveBeforeUpdate"), "KillerPDF",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            hold = true;
        }

        // Fail closed: without a loaded window and a prepared restart handoff the
        // update does not proceed.
        private void BeforeUpdateHandoff(ref bool proceed)
        {
            _restart = null;
            var restart = Restart;
            if (restart == null || !_host.Window.IsLoaded) { proceed = false; return; }
            // An exception while preparing is treated like a null result: proceed becomes false
            // and the prepare-failed warning is shown.
            try { _restart = restart.PrepareUpdateRestart(); }
            catch { _restart = null; }
            if (_restart != null) return;
            proceed = false;
            PrepareFailed();
        }

        // Commits the prepared handoff once the swap started, otherwise reports the
        // failure; the handoff is disposed either way.
        private void AfterUpdateHandoff(bool started)
        {
            var pending = _restart;
            // Taking and clearing the field first means a repeated call finds null and returns
            // without committing or disposing twice.
            _restart = null;
            if (pending == null) return;
            try
            {
                // Started is reported before Commit; an exception from either is swallowed so
                // Dispose in the finally block still runs.
                if (started) { pending.Started(); pending.Commit(); }
                else PrepareFailed();
            }
            catch { }
            finally { pending.Dispose(); }
        }

        internal AboutController(IAboutHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Only the exact stored value "0" turns the check off; any other value leaves it on.
        /// </summary>
        internal static bool StartupCheckEnabled => ThemeManager.GetSetting(StartupCheckSetting) != "0";

        internal void SetStartupCheck(bool enabled)
        {
            ThemeManager.SetSetting(StartupCheckSetting, enabled ? "1" : "0");
            _host.StartupUpdateCheck = enabled;
        }

        internal void SetStartWithWindows(bool enabled)
        {
            // The registration is read back rather than trusting enabled, so the host shows the
            // state that was actually stored.
            TorriTor.Deployment.StartupRegistration.Set("KillerPDF", enabled, "--minimized");
            if (_host is IAboutStartup startup)
                startup.StartWithWindows = TorriTor.Deployment.StartupRegistration.IsEnabled("KillerPDF");
        }

        /// <summary>
        /// Unlike the startup check, this needs the exact value "1", so it stays off unless turned
        /// on.
        /// </summary>
        internal static bool CloseToTrayEnabled => ThemeManager.GetSetting("CloseToTray") == "1";

        internal void SetCloseToTray(bool enabled)
        {
            ThemeManager.SetSetting("CloseToTray", enabled ? "1" : "0");
            if (_host is IAboutTray tray) tray.CloseToTray = enabled;
        }

        internal async void CheckOnStartup()
        {
            // at-most-once per run
            if (_startupCheckStarted || !StartupCheckEnabled) return;
            _startupCheckStarted = true;
            var tag = await UpdateService.CheckAsync(AppInfo.AssemblyVersion);
            // While an install is running, a late result must not replace its progress text.
            if (tag == null || _updating) return;
            _updateTag = tag;
            _host.UpdateText = string.Format(_host.Loc("Str_About_UpdateAvailable"), tag);
            _host.UpdateVisible = true;
            // The headline is still shown, but the prompt is skipped when the window is hidden or
            // already owns another window, so it never stacks over an open dialog.
            if (!_host.Window.IsVisible || _host.Window.OwnedWindows.Count > 0) return;
            var ask = new ConfirmDialog(
                string.Format(_host.Loc("Str_About_StartupUpdateHeading"), "KillerPDF", tag),
                _host.Loc("Str_About_StartupUpdateDetail"),
                _host.Loc("Str_About_UpdateNow"), _host.Loc("Str_About_NotNow"),
                _host.Loc("Str_About_AlwaysCheckOnStartup"), StartupCheckEnabled)
            { Owner = _host.Window };
            ask.ShowDialog();
            // The checkbox starts at the current setting and is saved whichever button was
            // pressed.
            SetStartupCheck(ask.Check1Checked);
            if (ask.Confirmed)
                await InstallAsync(tag);
        }

        internal void Show()
        {
            // fast synchronous facts first
            _host.Version = "v" + AppInfo.Version;
            _host.ReleaseDate = AppInfo.ReleaseDate;
            var (signed, publisher, thumbprint) = CodeSignature.GetSignerInfo();
            // An unsigned build shows the localized unsigned label in place of a publisher.
            _host.Publisher = signed ? publisher : _host.Loc("Str_About_Unsigned");
            // The alias row is visible only for a signed build whose publisher contains this name,
            // compared case-insensitively; its text is set regardless.
            bool alias = signed && publisher.Contains("Alex Sample", StringComparison.OrdinalIgnoreCase);
            _host.Alias = "“Alex the Builder”";
            _host.AliasVisible = alias;
            var thumb = thumbprint;
            ShownValue(ref thumb);
            _host.Thumbprint = thumb;
            _host.Sha256 = _host.Loc("Str_About_Computing");
            // Hidden until CheckForUpdate at the end of Show finds a tag.
            _host.UpdateVisible = false;
            _host.StartupUpdateCheck = StartupCheckEnabled;
            if (_host is IAboutStartup sw) sw.StartWithWindows =
                TorriTor.Deployment.StartupRegistration.IsEnabled("KillerPDF");
            if (_host is IAboutTray tray) tray.CloseToTray = CloseToTrayEnabled;
            _host.ShowCard();
            // the exe hash, off the dispatcher
            _ = Task.Run(() =>
            {
                var hash = CodeSignature.ExeSha256();
                // The hash is computed on a pool thread, but host properties are set back on the
                // window's dispatcher; an empty hash shows as "none".
                _host.Window.Dispatcher.BeginInvoke(() =>
                {
                    var full = hash;
                    ShownValue(ref full);
                    _host.Sha256 = full;
                });
            });
            CheckForUpdate();
        }

        internal void OpenReleaseNotes()
        {
            WebLink.Open(UpdateService.ReleaseUrl(AppInfo.Version));
        }

        /// <summary>
        /// The same check as the first half of CheckOnStartup, without the prompt; being async
        /// void, Show does not wait for it.
        /// </summary>
        private async void CheckForUpdate()
        {
            var tag = await UpdateService.CheckAsync(AppInfo.AssemblyVersion);
            if (tag == null || _updating) return;
            _updateTag = tag;
            _host.UpdateText = string.Format(_host.Loc("Str_About_UpdateAvailable"), tag);
            _host.UpdateVisible = true;
        }

        internal async void Update()
        {
            var tag = _updateTag;
            if (string.IsNullOrEmpty(tag) || _updating) return;
            var ask = new ConfirmDialog(
                string.Format(_host.Loc("Str_About_UpdateHeading"), "KillerPDF", tag),
                _host.Loc("Str_About_UpdateDetail"),
                _host.Loc("Str_About_UpdateNow"), _host.Loc("Str_Btn_Cancel"))
            { Owner = _host.Window };
            ask.ShowDialog();
            if (!ask.Confirmed) return;
            await InstallAsync(tag);
        }

        private async Task InstallAsync(string tag)
        {
            if (_updating) return;
            // Held before downloading, so unsaved work stops the update without any download.
            bool held = false; HoldUpdate(ref held); if (held) return;
            _updating = true;
            _host.UpdateEnabled = false;
            _host.UpdateText = _host.Loc("Str_About_Downloading");
            string newExe;
            try
            {
                newExe = await UpdateService.DownloadAsync(tag);
            }
            catch (UpdateVerificationException ex)
            {
                _updating = false;
                _host.UpdateEnabled = true;
                _host.UpdateText = string.Format(_host.Loc("Str_About_UpdateAvailable"), tag);
                // A verification failure restores the button and reports the refusal.
                UpdateNotVerified(ex);
                return;
            }
            catch
            {
                _updating = false;
                _host.UpdateEnabled = true;
                _host.UpdateText = string.Format(_host.Loc("Str_About_UpdateAvailable"), tag);
                // Any other download failure restores the button and opens the releases page
                // instead.
                WebLink.Open(UpdateService.ReleasesUrl);
                return;
            }
            // Unsaved work or a failed handoff withdraws the update after the download.
            bool prepared = true, hold = false;
            HoldUpdate(ref hold);
            if (!hold) BeforeUpdateHandoff(ref prepared);
            if (hold || !prepared)
            {
                // Nothing was handed off, so the staged download is discarded.
                UpdateService.DiscardDownload(newExe);
                _updating = false;
                _host.UpdateEnabled = true;
                _host.UpdateText = string.Format(_host.Loc("Str_About_UpdateAvailable"), tag);
                return;
            }
            // Leading v or V characters are stripped, so "v2.3.1" becomes "2.3.1".
            var version = tag.TrimStart('v', 'V');
            try
            {
                await Task.Run(() => UpdateService.StartSwap(newExe, version, null));
            }
            catch (Exception)
            {
                // The swap did not start, so the prepared handoff is disposed and the
                // prepare-failed warning shown.
                AfterUpdateHandoff(false);
                _updating = false;
                _host.UpdateEnabled = true;
                _host.UpdateText = string.Format(_host.Loc("Str_About_UpdateAvailable"), tag);
                return;
            }
            // Only after the swap has started is the handoff committed; a failing shutdown is
            // ignored.
            AfterUpdateHandoff(true);
            try { System.Windows.Application.Current.Shutdown(); } catch { }
        }

        // A download that fails verification is recorded and reported; no retry is offered.
        private void UpdateNotVerified(Exception failure)
        {
            // The failure is recorded with its reason before the warning is shown.
            CrashReporter.Capture(failure, "Update download refused");
            KillerDialog.Show(_host.Window, _host.Loc("Str_About_UpdateNotVerified"), "KillerPDF",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Null on hosts that take no part in the update restart.
        private IAboutUpdateRestart? Restart => _host as IAboutUpdateRestart;

        /// <summary>
        /// Shared warning for a handoff that could not be prepared and for a swap that did not
        /// start.
        /// </summary>
        private void PrepareFailed() =>
            KillerDialog.Show(_host.Window, _host.Loc("Str_UpdateRestartPrepareFailed"), "KillerPDF",
                MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
