/*
 * Collects the options for reducing file size: whether to downsample images, the target DPI and
 * the recompression quality. The defaults are downsampling on, 150 DPI and quality 80. Only OK
 * runs Commit, which sets Confirmed; Cancel and the frame's close button just close the window, so
 * callers check Confirmed rather than DialogResult. Unchecking downsampling disables the DPI field
 * and the quality slider, but Commit still reads both.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace KillerPDF;

// Options for reducing file size: whether images get downsampled, to what DPI,
// and how hard they are recompressed.
internal sealed class ReduceSizeDialog : Window
{
    internal bool Confirmed { get; private set; }
    internal bool Downsample { get; private set; }
    /// <summary>
    /// The defaults match the controls' starting values, so the properties hold sensible values
    /// even when Commit never runs.
    /// </summary>
    internal double Dpi { get; private set; } = 150;
    internal int Quality { get; private set; } = 80;

    private readonly CheckBox _downsample;
    private readonly TextBox _dpi;
    private readonly Slider _quality;
    private readonly TextBlock _qualityValue;

    internal ReduceSizeDialog(Window owner)
    {
        Title = "KillerPDF - " + L("Str_Reduce_Title");
        Width = 420;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, topMost: false, popupSurface: true);

        var sliderStyle = owner.TryFindResource("DarkSlider") as Style;
        var body = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

        var hint = new TextBlock
        {
            Text = L("Str_Reduce_Hint"),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = UiKit.UiFont, FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10)
        };
        // A resource reference, so the brush follows later changes to MutedTextBrush.
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        body.Children.Add(hint);

        _downsample = UiKit.CheckBox(L("Str_Reduce_Downsample"));
        _downsample.IsChecked = true;
        _downsample.Margin = new Thickness(0, 0, 0, 8);
        body.Children.Add(_downsample);

        body.Children.Add(UiKit.GroupLabel(L("Str_ExportImg_Dpi")));
        _dpi = UiKit.Field();
        _dpi.Text = "150";
        _dpi.Margin = new Thickness(0, 3, 0, 10);
        body.Children.Add(_dpi);

        body.Children.Add(UiKit.GroupLabel(L("Str_Reduce_Quality")));
        // Quality is limited to the range 25 to 100 in steps of 1; tick marks every 5 and
        // LargeChange 5 set the coarse step.
        _quality = new Slider { Minimum = 25, Maximum = 100, Value = 80, TickFrequency = 5, SmallChange = 1, LargeChange = 5, Margin = new Thickness(0, 2, 0, 2) };
        if (sliderStyle is not null) _quality.Style = sliderStyle;
        _qualityValue = new TextBlock
        {
            Text = "80%",
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = UiKit.Brush("MutedTextBrush"),
            FontFamily = UiKit.MonoFont, FontSize = 10
        };
        // The "0" format rounds the displayed value, so 82.6 shows as "83%".
        _quality.ValueChanged += (_, e) => _qualityValue.Text = $"{e.NewValue:0}%";
        body.Children.Add(_quality);
        body.Children.Add(_qualityValue);

        // ApplyEnabled runs only when the box is toggled; the box starts checked, which matches
        // the controls starting enabled.
        _downsample.Checked += (_, _) => ApplyEnabled();
        _downsample.Unchecked += (_, _) => ApplyEnabled();

        var cancel = UiKit.Make(L("Str_Tf_Cancel"), accent: false);
        cancel.IsCancel = true;
        // Closes without setting Confirmed, so the caller sees the dialog as cancelled.
        cancel.Click += (_, _) => Close();

        var ok = UiKit.Make(L(UiStrings.Key.OK), accent: true);
        ok.IsDefault = true;
        ok.Click += (_, _) => Commit();

        var row = UiKit.ButtonRow(cancel, ok);
        row.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(row);

        Content = DialogFrame.Frame(this, owner, Title, Close, body);
    }

    private void Commit()
    {
        Downsample = _downsample.IsChecked == true;
        // Parsing uses the current culture. "300" gives 300, while "20", "5000" or "abc" all fall
        // back to 150; both limits, 36 and 1200, are accepted.
        Dpi = double.TryParse(_dpi.Text.Trim(), out var dpi) && dpi >= 36 && dpi <= 1200 ? dpi : 150;
        // Math.Round rounds halves to even by default, so a slider value of 82.5 becomes 82.
        Quality = (int)Math.Round(_quality.Value);
        Confirmed = true;
        Close();
    }

    private static string L(string key) =>
        Application.Current?.TryFindResource(key) as string ?? key;

    /// <summary>
    /// Only the enabled state changes; the values stay as entered and are still read in Commit.
    /// </summary>
    private void ApplyEnabled()
    {
        var on = _downsample.IsChecked == true;
        _dpi.IsEnabled = on;
        _quality.IsEnabled = on;
    }
}
