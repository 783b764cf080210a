/*
 * Makes the app's controls more usable from the keyboard and by screen readers: once Initialize
 * runs, every Control that changes size or loads passes through Prepare. Prepare gives a focusable
 * control with no focus visual a FocusRing style, turns a panel made only of same-group radio
 * buttons into one tab stop, and fills in an empty automation name from the control's content,
 * header or tooltip text. Attached flags on each control keep event handlers from being added
 * twice, and a tooltip watcher re-runs the naming whenever the tooltip changes. ModalOverlayPanel
 * presents an in-window overlay to UI Automation as a modal window that a screen reader can close.
 * FocusRing picks its colour by measuring contrast against the theme's surface brushes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorriTor.Accessibility
{
    /// <summary>
    /// Used as a one-way converter when an automation name is bound to content, a header or a
    /// tooltip; the object is reduced to its first readable text through ReadText.
    /// </summary>
    sealed class TooltipNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            return AccessibleControls.ReadText(value);
        }

        /// <summary>
        /// Names are never written back, so the reverse direction leaves the source untouched.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    sealed class RunsNameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter,
            CultureInfo culture)
        {
            // Joins the Text of every Run in a tooltip TextBlock; values that are not strings,
            // such as null, are skipped. For example, "Save " and "file " become "Save file".
            return string.Concat(values.OfType<string>()).Trim();
        }

        public object[] ConvertBack(object value, Type[] targetTypes,
            object parameter, CultureInfo culture)
        {
            return Array.Empty<object>();
        }
    }

    public sealed partial class ModalOverlayPanel : Grid
    {
        /// <summary>
        /// Bubbles, so a handler on any ancestor of the overlay can react to a close request.
        /// </summary>
        public static readonly RoutedEvent DismissRequestedEvent =
            EventManager.RegisterRoutedEvent("DismissRequested", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(ModalOverlayPanel));

        public event RoutedEventHandler DismissRequested
        {
            add => AddHandler(DismissRequestedEvent, value);
            remove => RemoveHandler(DismissRequestedEvent, value);
        }

        /// <summary>
        /// Replaces the Grid's default peer so automation clients see the overlay as a window
        /// instead of a layout panel.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new ModalOverlayPeer(this);
        }

        sealed partial class ModalOverlayPeer : FrameworkElementAutomationPeer, IWindowProvider
        {
            ModalOverlayPanel panel;

            public ModalOverlayPeer(ModalOverlayPanel owner) : base(owner)
            {
                panel = owner;
            }

            protected override string GetClassNameCore()
            {
                return "ModalOverlayDialog";
            }

            protected override AutomationControlType GetAutomationControlTypeCore()
            {
                return AutomationControlType.Window;
            }

            protected override bool IsControlElementCore()
            {
                return true;
            }

            /// <summary>
            /// Returning true here and from IsControlElementCore puts the overlay in both the
            /// control and the content views of the automation tree.
            /// </summary>
            protected override bool IsContentElementCore()
            {
                return true;
            }

            /// <summary>
            /// Only the Window pattern is provided here; requests for any other pattern go to the
            /// base peer.
            /// </summary>
            public override object GetPattern(PatternInterface patternInterface)
            {
                if (patternInterface == PatternInterface.Window) return this;
                return base.GetPattern(patternInterface);
            }

            bool IWindowProvider.Maximizable
            {
                get { return false; }
            }

            bool IWindowProvider.Minimizable
            {
                get { return false; }
            }

            /// <summary>
            /// Reported as modal and topmost, and neither minimizable nor maximizable, since the
            /// overlay covers its host and can only be dismissed.
            /// </summary>
            bool IWindowProvider.IsModal
            {
                get { return true; }
            }

            bool IWindowProvider.IsTopmost
            {
                get { return true; }
            }

            WindowInteractionState IWindowProvider.InteractionState
            {
                get { return WindowInteractionState.ReadyForUserInteraction; }
            }

            WindowVisualState IWindowProvider.VisualState
            {
                get { return WindowVisualState.Normal; }
            }

            /// <summary>
            /// The peer does not hide the overlay itself. It queues a DismissRequested event on the
            /// panel's dispatcher, and whichever handler receives that event decides how to close
            /// it.
            /// </summary>
            void IWindowProvider.Close()
            {
                panel.Dispatcher.BeginInvoke(new Action(() =>
                    panel.RaiseEvent(new RoutedEventArgs(
                        ModalOverlayPanel.DismissRequestedEvent, panel))));
            }

            /// <summary>
            /// Normal is the only state the overlay can be in, so asking for Normal does nothing
            /// and any other state throws.
            /// </summary>
            void IWindowProvider.SetVisualState(WindowVisualState state)
            {
                if (state != WindowVisualState.Normal)
                    throw new InvalidOperationException(
                        "A modal overlay cannot be minimized or maximized.");
            }

            /// <summary>
            /// Returns false at once without waiting.
            /// </summary>
            bool IWindowProvider.WaitForInputIdle(int milliseconds)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Holds the shared converters, attached flags and cached focus styles used by the class
    /// handlers that Initialize registers.
    /// </summary>
    static class AccessibleControls
    {
        static readonly IValueConverter TooltipName = new TooltipNameConverter();
        static readonly IMultiValueConverter RunsName = new RunsNameConverter();
        /// <summary>
        /// Keeps the exact binding this code put on AutomationProperties.Name, so that UpdateName
        /// can tell its own binding apart from a name the app set.
        /// </summary>
        static readonly DependencyProperty OwnedNameProperty =
            DependencyProperty.RegisterAttached("OwnedName", typeof(BindingBase),
                typeof(AccessibleControls));
        /// <summary>
        /// Set while the tooltip change watcher is attached; it is cleared on Unloaded so the
        /// watcher can be attached again later.
        /// </summary>
        static readonly DependencyProperty TrackedTooltipProperty =
            DependencyProperty.RegisterAttached("TrackedTooltip", typeof(bool),
                typeof(AccessibleControls), new PropertyMetadata(false));
        /// <summary>
        /// Marks controls whose Loaded handler is already attached, because SizeChanged fires many
        /// times per control.
        /// </summary>
        static readonly DependencyProperty TrackedLoadProperty =
            DependencyProperty.RegisterAttached("TrackedLoad", typeof(bool),
                typeof(AccessibleControls), new PropertyMetadata(false));
        /// <summary>
        /// Watches ToolTip value changes on any Control so that the automation name follows the
        /// tooltip.
        /// </summary>
        static readonly DependencyPropertyDescriptor TooltipDescriptor =
            DependencyPropertyDescriptor.FromProperty(
                FrameworkElement.ToolTipProperty, typeof(Control));
        static Style _focusStyle, _compactFocusStyle;
        /// <summary>
        /// A control narrower or shorter than this many device-independent pixels gets the compact
        /// focus style.
        /// </summary>
        const double CompactSize = 21;

        /// <summary>
        /// Runs only once; later calls return at the guard. The SizeChanged handler is registered
        /// with handledEventsToo set to true, so it also sees events that other code marked
        /// handled.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            EventManager.RegisterClassHandler(typeof(Control),
                FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(OnControlSizeChanged), true);
            EventManager.RegisterClassHandler(typeof(Hyperlink),
                Keyboard.PreviewGotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(OnHyperlinkPreviewGotFocus));
            foreach (Type type in new[] { typeof(TextBlock), typeof(RepeatButton) })
            {
                try
                {
                    // TextBlock and RepeatButton report themselves as offscreen based on clipping.
                    // An override that cannot be applied to a type throws, and that exception is
                    // swallowed so initialization still finishes.
                    AutomationProperties.IsOffscreenBehaviorProperty.OverrideMetadata(type,
                        new FrameworkPropertyMetadata(IsOffscreenBehavior.FromClip));
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
        }

        static bool _initialized;

        static Style FocusStyle => _focusStyle ?? (_focusStyle = BuildFocusStyle(2));

        /// <summary>
        /// A control that has not been measured yet (zero width or height) is not counted as
        /// compact. A 16 by 30 control is compact because 16 &lt; 21.
        /// </summary>
        static bool IsCompact(FrameworkElement control)
        {
            return control.ActualWidth > 0 && control.ActualHeight > 0 &&
                   (control.ActualWidth < CompactSize || control.ActualHeight < CompactSize);
        }

        static Style CompactFocusStyle
        {
            get { return _compactFocusStyle ?? (_compactFocusStyle = BuildFocusStyle(-3)); }
        }

        internal static Style FocusStyleFor(FrameworkElement element)
        {
            return IsCompact(element) ? CompactFocusStyle : FocusStyle;
        }

        /// <summary>
        /// The inset becomes both the ring's margin and its corner adjustment. With 2, the ring
        /// sits 2 pixels inside the control's bounds. With -3, used for compact controls, the
        /// negative margin draws it 3 pixels outside so it stays visible around a small target. The
        /// style is sealed so one instance can be shared across controls.
        /// </summary>
        static Style BuildFocusStyle(double inset)
        {
            FrameworkElementFactory ring = new FrameworkElementFactory(typeof(FocusRing));
            ring.SetValue(FrameworkElement.MarginProperty, new Thickness(inset));
            ring.SetValue(FocusRing.InsetProperty, inset);
            ControlTemplate template = new ControlTemplate(typeof(Control)) { VisualTree = ring };
            Style style = new Style(typeof(Control));
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            style.Seal();
            return style;
        }

        /// <summary>
        /// Stops keyboard focus from landing on a hyperlink whose hosting element is hidden, and
        /// passes focus on in the same Tab direction instead.
        /// </summary>
        static void OnHyperlinkPreviewGotFocus(object sender, KeyboardFocusChangedEventArgs args)
        {
            Hyperlink link = sender as Hyperlink;
            if (link == null || !ReferenceEquals(args.NewFocus, link)) return;
            // Climbs through content elements such as Paragraph or Span until it reaches the
            // UIElement that hosts the text.
            DependencyObject current = link.Parent;
            while (current is FrameworkContentElement content) current = content.Parent;
            if (!(current is UIElement owner) || owner.IsVisible) return;

            args.Handled = true;
            FocusNavigationDirection direction =
                (Keyboard.Modifiers & ModifierKeys.Shift) == 0
                ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous;
            // The move is queued rather than done inside this focus-change handler. Shift chooses
            // Previous, so Shift+Tab keeps going backwards past the hidden link.
            link.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                link.MoveFocus(new TraversalRequest(direction))));
        }

        static void OnRadioGroupPreviewGotFocus(object sender, KeyboardFocusChangedEventArgs args)
        {
            // Acts only when focus lands on an unchecked option that is entering the group from
            // outside.
            if (!(sender is Panel group) || !(args.NewFocus is RadioButton enteringOption) || enteringOption.IsChecked.GetValueOrDefault()) return;
            // Focus that moves within the group, as with arrow keys, is left alone.
            if (args.OldFocus is Visual old && group.IsAncestorOf(old)) return;
            // Only keyboard entry is redirected; a mouse click on an unchecked option keeps its
            // focus.
            if (!(InputManager.Current.MostRecentInputDevice is KeyboardDevice)) return;

            // The checked option must also be enabled and visible to receive focus. If none
            // qualifies, focus stays on the option that was entered.
            RadioButton selected = group.Children.OfType<RadioButton>().FirstOrDefault(option =>
                option.IsChecked.GetValueOrDefault() && option.IsEnabled && option.IsVisible);
            if (selected == null) return;
            args.Handled = true;
            selected.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => selected.Focus()));
        }

        /// <summary>
        /// SizeChanged is the first per-control event this class sees, so it also attaches the
        /// Loaded handler. Prepare runs on every size change because compactness depends on the
        /// current size.
        /// </summary>
        static void OnControlSizeChanged(object sender, SizeChangedEventArgs args)
        {
            Control control = sender as Control;
            if (control == null) return;
            if (!(bool)control.GetValue(TrackedLoadProperty))
            {
                control.Loaded += OnControlLoaded;
                control.SetValue(TrackedLoadProperty, true);
            }
            Prepare(control);
        }

        static void OnControlLoaded(object sender, RoutedEventArgs args)
        {
            Control control = sender as Control;
            if (control == null) return;
            Prepare(control);
            // For a window, AccessibilityAudit.Record is called once the dispatcher reaches idle
            // priority after loading.
            if (control is Window window)
                window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    new Action(() => AccessibilityAudit.Record(window)));
        }

        internal static void Prepare(Control control)
        {
            // SetCurrentValue is used so the focus style does not replace a binding or style the
            // app put on the property. Windows are skipped.
            if (!(control is Window) && control.Focusable && control.FocusVisualStyle == null)
                control.SetCurrentValue(FrameworkElement.FocusVisualStyleProperty,
                    FocusStyleFor(control));

            // The group qualifies only when the radio button's visual parent is a panel inside a
            // Window, the panel has more than one child, every child is a radio button with the
            // same GroupName, and the app has not set TabNavigation locally on it.
            if (control is RadioButton radio &&
                VisualTreeHelper.GetParent(radio) is Panel group &&
                PresentationSource.FromVisual(radio)?.RootVisual is Window &&
                group.Children.Count > 1 && group.ReadLocalValue(KeyboardNavigation.TabNavigationProperty) == DependencyProperty.UnsetValue &&
                group.Children.Cast<UIElement>().All(child => child is RadioButton option && option.GroupName == radio.GroupName))
            {
                // Tab then stops once in the group and arrow keys wrap around. Because
                // TabNavigation is now set locally, the UnsetValue check fails on later calls, so
                // the focus handler below is attached only once per group.
                KeyboardNavigation.SetTabNavigation(group, KeyboardNavigationMode.Once);
                KeyboardNavigation.SetDirectionalNavigation(group, KeyboardNavigationMode.Cycle);
                group.PreviewGotKeyboardFocus += OnRadioGroupPreviewGotFocus;
            }

            UpdateName(control);
        }

        /// <summary>
        /// Chooses where the automation name comes from. Visible content or header text comes
        /// first, then tooltip text; if neither has readable text, this code's binding is removed.
        /// </summary>
        static void UpdateName(Control control)
        {
            BindingBase owned = BindingOperations.GetBindingBase(control,
                AutomationProperties.NameProperty);
            // If the current Name binding is the very object stored in OwnedName, this code made
            // it and may replace or clear it.
            bool ownsBinding = owned != null ? ReferenceEquals(owned,
                control.GetValue(OwnedNameProperty)) : false;
            // A readable name that this code did not set is left alone.
            if (!ownsBinding && IsReadable(AutomationProperties.GetName(control))) return;

            // HeaderedItemsControl is checked before HeaderedContentControl. Any other control has
            // no visible text here.
            object visibleText = control is ContentControl content ? content.Content
                : control is HeaderedItemsControl headeredItems ? headeredItems.Header
                : control is HeaderedContentControl headered ? headered.Header : null;
            // The tooltip watcher is attached even when the name comes from content, so a later
            // tooltip change can move the name source.
            if (!(bool)control.GetValue(TrackedTooltipProperty))
            {
                TooltipDescriptor.AddValueChanged(control, OnTooltipChanged);
                control.Unloaded += OnControlUnloaded;
                control.SetValue(TrackedTooltipProperty, true);
            }
            if (IsReadable(ReadText(visibleText)))
            {
                // With no tooltip, or only a string tooltip, any owned binding is removed and the
                // name falls back to the control's default. A richer tooltip instead gets the name
                // bound to the visible text through the converter.
                if (control.ToolTip == null || control.ToolTip is string)
                {
                    if (ownsBinding) BindingOperations.ClearBinding(control,
                        AutomationProperties.NameProperty);
                    control.ClearValue(OwnedNameProperty);
                }
                else
                {
                    Binding fromText = new Binding(control is ContentControl ? "Content" : "Header")
                    {
                        Source = control,
                        Converter = TooltipName
                    };
                    BindingOperations.SetBinding(control, AutomationProperties.NameProperty, fromText);
                    control.SetValue(OwnedNameProperty, fromText);
                }
            }
            else if (IsReadable(ReadText(control.ToolTip)))
            {
                // Only a TextBlock with readable text is returned. Binding straight to its Text,
                // or to each of its Runs, keeps the name current when the tooltip text changes in
                // place.
                TextBlock block = FindTextBlock(control.ToolTip);
                BindingBase name;
                // A TextBlock built from Runs has an empty Text property, so each Run is bound
                // separately and RunsName joins the results.
                if (block != null && string.IsNullOrWhiteSpace(block.Text) &&
                    RunsOf(block.Inlines).Any())
                {
                    MultiBinding aggregate = new MultiBinding { Converter = RunsName };
                    foreach (Run run in RunsOf(block.Inlines))
                        aggregate.Bindings.Add(new Binding("Text") { Source = run });
                    name = aggregate;
                }
                else name = block != null
                    ? new Binding("Text") { Source = block }
                    : new Binding("ToolTip") { Source = control, Converter = TooltipName };
                BindingOperations.SetBinding(control, AutomationProperties.NameProperty, name);
                control.SetValue(OwnedNameProperty, name);
            }
            else
            {
                // With no readable source, only this code's own binding is cleared, so any other
                // binding stays in place.
                if (ownsBinding)
                    BindingOperations.ClearBinding(control, AutomationProperties.NameProperty);
                control.ClearValue(OwnedNameProperty);
            }
        }

        /// <summary>
        /// Searches depth-first through content controls and panel children. The first TextBlock
        /// with readable text wins.
        /// </summary>
        static TextBlock FindTextBlock(object value)
        {
            if (value is TextBlock block && IsReadable(BlockText(block))) return block;
            if (value is ContentControl content) return FindTextBlock(content.Content);
            if (value is Panel panel)
                foreach (object child in panel.Children)
                {
                    TextBlock found = FindTextBlock(child as UIElement);
                    if (found != null) return found;
                }
            return null;
        }

        static void OnTooltipChanged(object sender, EventArgs args)
        {
            if (sender is Control control) UpdateName(control);
        }

        static void OnControlUnloaded(object sender, RoutedEventArgs args)
        {
            Control control = sender as Control;
            if (control == null) return;
            TooltipDescriptor.RemoveValueChanged(control, OnTooltipChanged);
            control.Unloaded -= OnControlUnloaded;
            control.SetValue(TrackedTooltipProperty, false);
        }

        /// <summary>
        /// Returns trimmed text, or an empty string when nothing readable is found. In a panel, the
        /// first child with readable text wins; children that are not UIElements read as empty.
        /// </summary>
        internal static string ReadText(object value)
        {
            if (value is string text) return text.Trim();
            if (value is TextBlock block) return BlockText(block).Trim();
            if (value is ContentControl content) return ReadText(content.Content);
            if (value is Panel panel)
                foreach (object child in panel.Children)
                {
                    string found = ReadText(child as UIElement);
                    if (IsReadable(found)) return found;
                }
            return string.Empty;
        }

        /// <summary>
        /// Uses Text when it has visible characters. Otherwise it joins the text of the inline
        /// Runs, including Runs nested in spans.
        /// </summary>
        static string BlockText(TextBlock block)
        {
            return !string.IsNullOrWhiteSpace(block.Text) ? block.Text
                : string.Concat(RunsOf(block.Inlines).Select(run => run.Text));
        }

        /// <summary>
        /// Walks Spans recursively, which covers Bold, Italic and Hyperlink since they derive from
        /// Span. Inlines that are neither Runs nor Spans, such as line breaks, add nothing.
        /// </summary>
        static IEnumerable<Run> RunsOf(InlineCollection inlines)
        {
            foreach (Inline inline in inlines)
            {
                if (inline is Run run) yield return run;
                else if (inline is Span span)
                    foreach (Run nested in RunsOf(span.Inlines)) yield return nested;
            }
        }

        static bool IsReadable(string text)
        {
            // Text that starts with the WPF namespace prefix is rejected, since that is how a type
            // name reads when an object is shown as its default string.
            if (string.IsNullOrWhiteSpace(text) ||
                text.StartsWith("System.Windows.", StringComparison.Ordinal)) return false;
            foreach (char c in text)
            {
                // At least one letter or digit outside the Unicode private-use category is
                // required. Text made only of private-use characters, or only of punctuation, is
                // not readable.
                if (char.IsLetterOrDigit(c) && CharUnicodeInfo.GetUnicodeCategory(c) !=
                    UnicodeCategory.PrivateUse)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The focus visual drawn by the styles from BuildFocusStyle: a 2-pixel border that ignores hit
    /// testing and gets its colour and corners once it is loaded.
    /// </summary>
    sealed class FocusRing : Border
    {
        internal static readonly DependencyProperty InsetProperty =
            DependencyProperty.Register("Inset", typeof(double), typeof(FocusRing),
                new PropertyMetadata(0d));

        internal double Inset
        {
            get { return (double)GetValue(InsetProperty); }
            set { SetValue(InsetProperty, value); }
        }

        public FocusRing()
        {
            BorderThickness = new Thickness(RingThickness);
            SnapsToDevicePixels = true;
            IsHitTestVisible = false;
            // Brush and corner radius are read on Loaded because resource lookup needs the ring to
            // be in the element tree.
            Loaded += (_, __) => Apply();
        }

        void Apply()
        {
            BorderBrush = RingBrush();
            // A resource that is not there, or not a CornerRadius, leaves the
            // ring square.
            double outer = TryFindResource("ControlCornerRadius") is CornerRadius radius
                ? radius.TopLeft : 0;
            // The inner corner radius is the outer one minus the inset. With ControlCornerRadius
            // at 4, an inset of 2 gives 2, while the compact inset of -3 gives 7 so the ring
            // follows the wider outline.
            CornerRadius = new CornerRadius(outer <= 0 ? 0 : Math.Max(0, outer - Inset));
        }

        // A highlight brush is chosen by what it will sit on rather than
        // because the current system exposes it; only the ring outside
        // HighContrast comes from application resources.
        const double RingThickness = 2;
        /// <summary>
        /// The accent brush must reach at least a 3:1 contrast ratio against every surface colour
        /// to be used.
        /// </summary>
        const double MinimumContrast = 3;

        /// <summary>
        /// In high contrast mode the system highlight is used. Otherwise the accent is kept only if
        /// it passes the contrast check on each colour of the background and pane brushes. If
        /// neither brush is found, the list is empty and All returns true, so the accent is used.
        /// </summary>
        Brush RingBrush()
        {
            if (SystemParameters.HighContrast) return SystemColors.HighlightBrush;
            Brush text = TryFindResource("TextBrush") as Brush;
            if (TryFindResource("PrimaryBrush") is SolidColorBrush accent &&
                new[] { "BackgroundBrush", "PaneBrush" }
                    .SelectMany(key => SurfaceColors(TryFindResource(key) as Brush))
                    .ToList().All(surface =>
                        Contrast(Over(accent.Color, surface), surface) >= MinimumContrast))
                return accent;
            // Falls back to the theme's text brush, or to the system window text colour if there
            // is none.
            return text ?? SystemColors.WindowTextBrush;
        }

        static IEnumerable<Color> SurfaceColors(Brush brush)
        {
            switch (brush)
            {
                case SolidColorBrush solid:
                    return new[] { solid.Color };
                case GradientBrush gradient:
                    return gradient.GradientStops.Select(stop => stop.Color);
                default:
                    return Enumerable.Empty<Color>();
            }
        }

        /// <summary>
        /// Blends a possibly transparent accent over an opaque surface, channel by channel. An
        /// accent channel of 200 with alpha 128 over a surface channel of 0 gives round(200 ×
        /// 0.502) = 100. The result is opaque.
        /// </summary>
        static Color Over(Color top, Color bottom)
        {
            double alpha = top.A / 255d;
            byte Mix(byte a, byte b)
            {
                return (byte)Math.Round(a * alpha + b * (1 - alpha));
            }
            return Color.FromRgb(Mix(top.R, bottom.R), Mix(top.G, bottom.G), Mix(top.B, bottom.B));
        }

        /// <summary>
        /// A ratio between 1 and 21. Pure white against black gives (1 + 0.05) / (0 + 0.05) = 21.
        /// </summary>
        static double Contrast(Color a, Color b)
        {
            double left = Luminance(a), right = Luminance(b);
            return (Math.Max(left, right) + 0.05) / (Math.Min(left, right) + 0.05);
        }

        /// <summary>
        /// Relative luminance from 0 to 1. Each sRGB channel is linearized first, then weighted
        /// most heavily for green; white gives 1 and black gives 0.
        /// </summary>
        static double Luminance(Color color)
        {
            double Channel(byte value)
            {
                double normal = value / 255d;
                // Very dark values are scaled linearly, and the rest follow the 2.4 power curve.
                return normal <= 0.03928 ? normal / 12.92 : Math.Pow((normal + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
        }

    }
}
