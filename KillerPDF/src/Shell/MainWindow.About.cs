using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KillerPDF.Features.About;
using KillerPDF.Services;
using TorriTor.Accessibility;
using TorriTor.Shell;

namespace KillerPDF.Shell;

/// <summary>
/// The about card (version, signer, update check and install, start-up and tray choices, this
/// version's notes) and the tray: closing can hide the window there, and Ctrl+Q quits.
/// </summary>
internal sealed partial class MainWindow : IAboutHost, IAboutStartup, IAboutTray, IAboutUpdateRestart
{
    /// <summary>
    /// Starts collapsed; only ShowCard makes it visible, and every way of dismissing it collapses
    /// it again.
    /// </summary>
    private readonly ModalOverlayPanel _aboutOverlay = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Each fact's value block, keyed by the resource key of its label. The setters below look
    /// blocks up by the same strings, so they throw if called before BuildAboutCard has filled
    /// this.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _aboutValues = [];
    private readonly TextBlock _updateText = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _update = UiKit.Make("", primary: true);
    private readonly DockPanel _updateRow = new() { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
    private readonly CheckBox _startupCheck = UiKit.CheckBox(""), _startWithWindows = UiKit.CheckBox(""), _closeToTray = UiKit.CheckBox("");
    private TorriTor.Shell.CloseToTray _tray = null!;
    private AboutController? _about;

    /// <summary>
    /// Created on first use, so no controller exists until the card's buttons or the window first
    /// ask for one.
    /// </summary>
    private AboutController About => _about ??= new AboutController(this);

    private FrameworkElement BuildAboutCard()
    {
        var card = new StackPanel { Margin = new Thickness(24, 18, 24, 18), Width = 460 };
        var name = new TextBlock { Text = Program.AppName, FontSize = 26, Margin = new Thickness(0, 0, 0, 10) };
        name.SetResourceReference(TextBlock.FontFamilyProperty, "WordmarkFont");
        card.Children.Add(name);
        var facts = new Grid();
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        facts.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (string key in new[] { "Str_About_Version", "Str_About_Released", "Str_About_Publisher", "Str_About_Alias", "Str_About_Thumbprint", "Str_About_Sha256" })
        {
            var label = new TextBlock { Margin = new Thickness(0, 2, 12, 2) };
            label.SetResourceReference(TextBlock.TextProperty, key);
            label.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            // Stored under its label key; a key renamed here has to be renamed in the matching
            // setter too.
            var value = _aboutValues[key] = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            if (key is "Str_About_Thumbprint" or "Str_About_Sha256") value.FontFamily = UiKit.MonoFont;
            // Each key adds one auto-height row, and Count - 1 is that new row, so the label and
            // its value always share a row.
            facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(label, facts.RowDefinitions.Count - 1);
            Grid.SetRow(value, facts.RowDefinitions.Count - 1);
            Grid.SetColumn(value, 1);
            facts.Children.Add(label);
            facts.Children.Add(value);
        }
        card.Children.Add(facts);
        _update.SetResourceReference(ContentControl.ContentProperty, "Str_About_UpdateNow");
        _update.Margin = new Thickness(12, 0, 0, 0);
        _update.Click += (_, _) => About.Update();
        // The button is added first and docked right, so the text, added last, fills the width
        // that is left and wraps beside it.
        DockPanel.SetDock(_update, Dock.Right);
        _updateRow.Children.Add(_update);
        _updateRow.Children.Add(_updateText);
        card.Children.Add(_updateRow);
        _startupCheck.SetResourceReference(ContentControl.ContentProperty, "Str_About_AlwaysCheckOnStartup");
        _startupCheck.Click += (_, _) => About.SetStartupCheck(_startupCheck.IsChecked == true);
        _startWithWindows.SetResourceReference(ContentControl.ContentProperty, "Str_About_StartWithWindows");
        _startWithWindows.Click += (_, _) => About.SetStartWithWindows(_startWithWindows.IsChecked == true);
        _closeToTray.SetResourceReference(ContentControl.ContentProperty, "Str_About_CloseToTray");
        _closeToTray.Click += (_, _) => About.SetCloseToTray(_closeToTray.IsChecked == true);
        var choices = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var check in new[] { _startupCheck, _startWithWindows, _closeToTray }) choices.Children.Add(check);
        card.Children.Add(choices);
        // Only when the embedded changelog has notes for this version; otherwise the card has no
        // "what's new" block.
        if (ReleaseNotes.LoadEmbedded(typeof(MainWindow).Assembly, AppInfo.Version) is { } notes) card.Children.Add(WhatsNew(notes));
        var releaseNotes = Labelled("Str_About_ReleaseNotes");
        releaseNotes.Click += (_, _) => About.OpenReleaseNotes();
        var close = Labelled("Str_DocumentTools_Close", primary: true);
        close.IsCancel = true;
        close.Click += (_, _) => HideOverlay(_aboutOverlay);
        var footer = DialogParts.Footer([close], releaseNotes);
        footer.Margin = new Thickness(0, 16, 0, 0);
        card.Children.Add(footer);
        return Overlay(_aboutOverlay, card);
    }

    /// <summary>This version's notes from the embedded changelog, under their section headings.</summary>
    private UIElement WhatsNew(ReleaseNotes notes)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Text = notes.Summary };
        foreach (var section in notes.Sections)
        {
            text.Inlines.Add(new System.Windows.Documents.LineBreak());
            var heading = new System.Windows.Documents.Run();
            // A heading shows the resource "Str_WhatsNew_" plus its name, so every heading the
            // changelog uses needs such a resource.
            heading.SetResourceReference(System.Windows.Documents.Run.TextProperty, "Str_WhatsNew_" + section.Heading);
            text.Inlines.Add(new System.Windows.Documents.Bold(heading));
            foreach (string item in section.Items)
            {
                text.Inlines.Add(new System.Windows.Documents.LineBreak());
                text.Inlines.Add(new System.Windows.Documents.Run("• " + item));
            }
        }
        // Long notes scroll inside 180 units of height instead of stretching the card.
        return new ScrollViewer { Content = text, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>A modal card over the window: a dimmed backdrop, the card in the middle; Escape, a
    /// click beside the card or an assistive technology's close dismisses it.</summary>
    private static ModalOverlayPanel Overlay(ModalOverlayPanel overlay, FrameworkElement content)
    {
        // Alpha 0x80 is 128 of 255, a black backdrop at about half opacity.
        overlay.Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
        var card = new Border
        {
            Child = content,
            CornerRadius = UiKit.RadCard,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        card.SetResourceReference(Border.BackgroundProperty, "PaneBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
        // Clicks on the card stop here; otherwise they would bubble to the overlay and close it.
        card.MouseDown += (_, e) => e.Handled = true;
        overlay.Children.Add(card);
        overlay.MouseDown += (_, _) => HideOverlay(overlay);
        overlay.KeyDown += (_, e) =>
        {
            // Other keys are left unhandled, so they still reach the card's controls.
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            HideOverlay(overlay);
        };
        overlay.DismissRequested += (_, _) => HideOverlay(overlay);
        return overlay;
    }

    private static void ShowOverlay(ModalOverlayPanel overlay)
    {
        overlay.Visibility = Visibility.Visible;
        // Focus moves at Input priority, after the now-visible panel has had a chance to lay out.
        // Moving it at once could find nothing focusable in a panel that was collapsed until now.
        overlay.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            () => overlay.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));
    }

    /// <summary>
    /// Only hides the panel; the card and its handlers stay and are reused the next time it is
    /// shown.
    /// </summary>
    private static void HideOverlay(ModalOverlayPanel overlay) => overlay.Visibility = Visibility.Collapsed;

    public string Version { set => _aboutValues["Str_About_Version"].Text = value; }

    public string ReleaseDate { set => _aboutValues["Str_About_Released"].Text = value; }

    public string Publisher { set => _aboutValues["Str_About_Publisher"].Text = value; }

    public string Alias { set => _aboutValues["Str_About_Alias"].Text = value; }

    public bool AliasVisible
    {
        set
        {
            // Hides every cell of the alias row, both the label and the value, by matching its row
            // index. The Auto-height row then takes no space.
            var row = _aboutValues["Str_About_Alias"];
            foreach (UIElement cell in ((Grid)row.Parent).Children)
                if (Grid.GetRow(cell) == Grid.GetRow(row)) cell.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public string Thumbprint { set => _aboutValues["Str_About_Thumbprint"].Text = value; }

    public string Sha256 { set => _aboutValues["Str_About_Sha256"].Text = value; }

    public string UpdateText { set => _updateText.Text = value; }

    public bool UpdateVisible { set => _updateRow.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    public bool UpdateEnabled { set => _update.IsEnabled = value; }

    public bool StartupUpdateCheck { set => _startupCheck.IsChecked = value; }

    public bool StartWithWindows { set => _startWithWindows.IsChecked = value; }

    public bool CloseToTray { set => _closeToTray.IsChecked = value; }

    public void ShowCard() => ShowOverlay(_aboutOverlay);

    /// <summary>Unsaved work in any window holds an update back.</summary>
    public bool IsDirty => Application.Current.Windows.OfType<MainWindow>().Any(window => window._viewer.Sessions.Any(session => session.Dirty));

    /// <summary>Stages every window's saved documents, the front one of this window in front, for the
    /// process that starts after the update.</summary>
    public IUpdateRestartHandoff? PrepareUpdateRestart()
    {
        // Untitled sessions are left out, since they have no file to reopen.
        var files = Application.Current.Windows.OfType<MainWindow>()
            .SelectMany(window => window._viewer.Sessions.Where(session => !session.Untitled).Select(session => session.OriginalFile));
        // This window's front file is passed separately, so it comes to the front after the
        // restart.
        return new RestartHandoff(App.UpdateRestart.Stage(files, _viewer.Active?.OriginalFile));
    }

    /// <summary>Close to tray (the about card's choice) and Ctrl+Q, which quits from wherever the
    /// window is.</summary>
    private void AttachTray()
    {
        // The close-to-tray check is a lambda, so each close reads the current setting and a
        // change in the about card applies at once.
        _tray = TorriTor.Shell.CloseToTray.Attach(this, Program.AppName, Loc, () => AboutController.CloseToTrayEnabled,
            brand: () => TorriTor.Shell.CloseToTray.Brand(Mark(), "Killer", "PDF"));
        // Ctrl+Q goes through the tray's Exit, so it quits even when closing would only hide the
        // window to the tray.
        QuitShortcut.Attach(this, _tray.Exit);
    }

    /// <summary>Starts in the tray (<c>--minimized</c>, which start with Windows passes).</summary>
    internal void HideToTray() => _tray.HideToTray();

    private static Image Mark()
    {
        var mark = new Image();
        // A missing or unreadable icon leaves the image without a source, so the tray's brand
        // shows no mark but is still built.
        try { mark.Source = BitmapFrame.Create(new Uri("pack://application:,,,/Killer/kp-icon.ico")); }
        catch (Exception failure) when (failure is IOException or NotSupportedException or FileFormatException) { }
        return mark;
    }

    /// <summary>The staged restart record: kept once the swap started, withdrawn otherwise.</summary>
    private sealed class RestartHandoff(Guid token) : IUpdateRestartHandoff
    {
        /// <summary>
        /// Stays false until Commit; Dispose withdraws the staged record in every other case.
        /// </summary>
        private bool _committed;

        // The record is on disk already; the swap's start asks nothing more of it.
        public void Started()
        {
        }

        public void Commit() => _committed = true;

        public void Dispose()
        {
            // Without a commit the update did not go ahead, so the staged files must not be
            // reopened by a later start.
            if (!_committed) App.UpdateRestart.Cancel(token);
        }
    }
}
