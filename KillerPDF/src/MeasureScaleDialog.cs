/*
 * Edits a document's measurement scale in one of two modes: a typed ratio of a paper length to a
 * real length, or a drawn calibration line (its length in PDF points) paired with a known real
 * length. The constructor fills the controls either from a previous DialogState or from defaults
 * derived from the current profile and the caller's unit. OK runs Commit, which parses the active
 * mode's entries, builds Profile and closes with DialogResult true. Reset closes with true and a
 * null Profile; Cancel closes with false. "Draw calibration line" also closes with false but sets
 * RequestCalibration, and State keeps the entries so the caller can reopen the dialog with them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using KillerPdf.Engine.Documents;
using KillerPDF.Services;

namespace KillerPDF;

/// <summary>
/// Scale editor for a measured document.
/// Modes: a fixed ratio of a paper distance to a real distance, or an on-page
/// calibration line whose real-world length is entered by the user.
/// </summary>
internal sealed class MeasureScaleDialog : Window
{
    /// <summary>null when the scale was reset.</summary>
    internal PdfMeasurementProfile? Profile { get; private set; }

    /// <summary>Apply the edited scale to every page rather than only this one.</summary>
    internal bool AllPages => _allPages.IsChecked == true;

    /// <summary>Also rewrite measurements already drawn with the old scale. False when
    /// there is no such measurement to offer the option for.</summary>
    internal bool UpdateExisting => _updateExisting?.IsChecked ?? false;
    /// <summary>The dialog was closed with "Draw calibration line" so the viewer can start the draw.</summary>
    internal bool RequestCalibration { get; private set; }

    /// <summary>The dialog's current entries, to reopen it with them.</summary>
    internal DialogState State => new(
        _calibrate.IsChecked == true,
        _paperLength.Text,
        UnitOf(_paperUnit),
        _calibrate.IsChecked == true ? _knownLength.Text : _realLength.Text,
        UnitOf(_calibrate.IsChecked == true ? _knownUnit : _realUnit),
        _precision.SelectedIndex < 0 ? 2 : _precision.SelectedIndex,
        AllPages,
        _updateExisting?.IsChecked ?? true);

    private readonly RadioButton _ratio;
    private readonly RadioButton _calibrate;
    private readonly TextBox _paperLength;
    private readonly ComboBox _paperUnit;
    private readonly TextBox _realLength;
    private readonly ComboBox _realUnit;
    private readonly TextBox _knownLength;
    private readonly ComboBox _knownUnit;
    private readonly TextBlock _lineText;
    private readonly ComboBox _precision;
    private readonly CheckBox _allPages;
    /// <summary>
    /// Created only when some page has measurements; otherwise it stays null, UpdateExisting
    /// reports false and State reports true, so the default carries over to a later opening.
    /// </summary>
    private readonly CheckBox? _updateExisting;
    private readonly TextBlock _problem;
    /// <summary>
    /// Length of the calibration line in PDF points (72 per inch), or null when no line has been
    /// drawn.
    /// </summary>
    private readonly double? _linePoints;
    private readonly int _measurementsHere;
    private readonly int _measurementsEverywhere;
    /// <summary>
    /// RealLength and RealUnit hold the calibrate mode's known length when Calibrate is true, and
    /// the ratio mode's real side otherwise; the constructor reads them back the same way.
    /// </summary>
    internal sealed record DialogState(bool Calibrate, string PaperLength, string PaperUnit, string RealLength, string RealUnit, int Precision, bool AllPages, bool UpdateExisting);

    internal MeasureScaleDialog(System.Windows.Window owner, PdfMeasurementProfile? current, string unit,
        double? linePoints, DialogState? previous, int measurementsHere, int measurementsEverywhere)
    {
        _linePoints = linePoints;
        _measurementsHere = measurementsHere;
        _measurementsEverywhere = measurementsEverywhere;
        Title = "KillerPDF - " + L("Str_MeasureScale_Title");
        Width = 520; SizeToContent = SizeToContent.Height; UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, resizable: false, modeless: true);

        // Without a convertible scale on the document, the dialog starts from the
        // caller's unit and its family (metric or customary).
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The current profile's unit wins only when MeasurementUnits can convert it; otherwise the
        // caller's unit is used.
        var familyUnit = current != null && MeasurementUnits.CanConvert(current.UnitSymbol)
            ? current.UnitSymbol : unit;
        // The paper side of a default ratio is one centimetre for metric units and one inch for
        // all others.
        var family = MeasurementUnits.Find(familyUnit).Metric ? "cm" : "in";
        // With a profile, its units per point are converted to familyUnit and scaled by 72 points
        // per inch and by the family unit's size in inches, giving the real length of one paper cm
        // or in. Without a profile, the default is full size: for mm, 1 cm is 0.3937 in and 1 mm
        // is 0.03937 in, so the ratio is 1 cm = 10 mm.
        var realLength = current != null && MeasurementUnits.CanConvert(current.UnitSymbol)
            ? MeasurementUnits.ConvertScale(current.UnitsPerPoint, current.UnitSymbol, familyUnit)
                  * 72d * MeasurementUnits.Find(family).Inches
            : MeasurementUnits.Find(family).Inches / MeasurementUnits.Find(familyUnit).Inches;
        // A fresh state preselects calibrate mode whenever a line was supplied, leaves "update
        // existing" on and "all pages" off, and takes precision from the profile or the unit's
        // default.
        previous ??= new DialogState(linePoints != null, "1", family, Number(realLength, culture), familyUnit,
            current?.Precision ?? MeasurementUnits.DefaultPrecision(familyUnit), false, true);

        var panel = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

        _ratio = UiKit.Radio(L("Str_MeasureScale_Ratio"));
        _ratio.GroupName = "MeasureScaleMode";
        _ratio.Margin = new Thickness(0, 2, 0, 6);
        panel.Children.Add(_ratio);
        var ratioRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(22, 0, 0, 12),
        };
        _paperLength = LengthField(previous.PaperLength);
        _paperUnit = UnitCombo(previous.PaperUnit);
        // In calibrate state, RealLength held the known length, so the ratio fields show the
        // derived ratio instead.
        _realLength = LengthField(previous.Calibrate ? Number(realLength, culture) : previous.RealLength);
        _realUnit = UnitCombo(previous.Calibrate ? familyUnit : previous.RealUnit);
        ratioRow.Children.Add(_paperLength);
        ratioRow.Children.Add(_paperUnit);
        ratioRow.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "=", FontFamily = UiKit.UiFont, FontSize = 13, Foreground = UiKit.Brush("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 10, 0),
        });
        ratioRow.Children.Add(_realLength);
        ratioRow.Children.Add(_realUnit);
        panel.Children.Add(ratioRow);

        _calibrate = UiKit.Radio(L("Str_MeasureScale_Calibrate"));
        _calibrate.GroupName = "MeasureScaleMode";
        _calibrate.Margin = new Thickness(0, 2, 0, 6);
        panel.Children.Add(_calibrate);
        var lineRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(22, 0, 0, 6),
        };
        _lineText = new TextBlock
        {
            FontFamily = UiKit.UiFont, FontSize = 12, Foreground = UiKit.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 250, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        lineRow.Children.Add(_lineText);
        var drawLine = UiKit.Make(L("Str_MeasureScale_DrawLine"));
        drawLine.Padding = new Thickness(10, 4, 10, 4);
        // DialogResult is false here, as with Cancel, so the caller must check RequestCalibration
        // to tell the two apart.
        drawLine.Click += (_, _) =>
        {
            RequestCalibration = true;
            DialogResult = false;
            Close();
        };
        lineRow.Children.Add(drawLine);
        panel.Children.Add(lineRow);
        var realRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(22, 0, 0, 12),
        };
        realRow.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = L("Str_MeasureScale_RealLength"),
            FontFamily = UiKit.UiFont, FontSize = 12, Foreground = UiKit.Brush("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        });
        // Blank unless the previous state was calibrate mode, because otherwise RealLength belongs
        // to the ratio side.
        _knownLength = LengthField(previous.Calibrate ? previous.RealLength : "");
        _knownUnit = UnitCombo(previous.RealUnit);
        // Switching between a metric and a customary unit changes whether the line is reported in
        // mm or in.
        _knownUnit.SelectionChanged += (_, _) => UpdateLineText();
        realRow.Children.Add(_knownLength);
        realRow.Children.Add(_knownUnit);
        panel.Children.Add(realRow);

        // Precision: the number of decimal places measurements are shown with.
        var precisionRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10),
        };
        precisionRow.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = L("Str_MeasureScale_Precision"),
            FontFamily = UiKit.UiFont, FontSize = 12, Foreground = UiKit.Brush("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        });
        _precision = new ComboBox { Width = 64, VerticalAlignment = VerticalAlignment.Center };
        if (UiKit.DarkComboStyle != null) _precision.Style = UiKit.DarkComboStyle;
        // The item index equals the number of decimal places, so SelectedIndex is read directly as
        // the precision.
        for (var i = 0; i <= 4; i++)
            _precision.Items.Add(i.ToString(culture));
        _precision.SelectedIndex = Math.Clamp(previous.Precision, 0, 4);
        precisionRow.Children.Add(_precision);
        panel.Children.Add(precisionRow);

        _allPages = UiKit.CheckBox(L("Str_MeasureScale_AllPages"));
        _allPages.IsChecked = previous.AllPages;
        _allPages.Margin = new Thickness(0, 0, 0, 6);
        panel.Children.Add(_allPages);
        // The label shows a measurement count that depends on "all pages", so both of that box's
        // events relabel it.
        if (_measurementsEverywhere > 0)
        {
            _updateExisting = UiKit.CheckBox("");
            _updateExisting.IsChecked = previous.UpdateExisting;
            _updateExisting.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(_updateExisting);
            _allPages.Checked += (_, _) => UpdateExistingLabel();
            _allPages.Unchecked += (_, _) => UpdateExistingLabel();
            UpdateExistingLabel();
        }

        // Shown by every failed Commit, which leaves the dialog open with Profile unchanged.
        _problem = new TextBlock
        {
            Text = L("Str_MeasureScale_Invalid"),
            Foreground = UiKit.Brush("MutedTextBrush"), FontFamily = UiKit.UiFont,
            FontSize = 11, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 4, 0, 0),
        };
        panel.Children.Add(_problem);

        panel.Children.Add(new TextBlock
        {
            Text = L("Str_MeasureScale_Hint"),
            Foreground = UiKit.Brush("MutedTextBrush"), FontFamily = UiKit.UiFont,
            FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12),
        });
        var reset = UiKit.Make(L("Str_MeasureScale_Reset"));
        // A null Profile with a true result is how the caller tells a reset from a cancel.
        reset.Click += (_, _) => { Profile = null; DialogResult = true; Close(); };
        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => { DialogResult = false; Close(); };
        var save = UiKit.Make(L("Str_Btn_OK"), primary: true); save.IsDefault = true;
        save.Click += (_, _) => Commit();

        // Reset sits at its own end of the row, apart from Cancel and OK.
        var footer = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(reset, Dock.Left);
        footer.Children.Add(reset);
        var buttons = UiKit.ButtonRow(cancel, save);
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        panel.Children.Add(footer);

        // A supplied line forces calibrate mode even when the previous state was in ratio mode.
        _ratio.IsChecked = !previous.Calibrate && linePoints == null;
        _calibrate.IsChecked = previous.Calibrate || linePoints != null;
        UpdateLineText();

        // The frame's own close action counts as a cancel.
        Content = DialogFrame.Frame(this, owner, Title, () => { DialogResult = false; Close(); }, panel);
        // The caret goes to the value box of the selected mode: the known length in
        // calibrate mode, the real length in ratio mode.
        Loaded += (_, _) => (_calibrate.IsChecked == true ? _knownLength : _realLength).Focus();
        // Focusing a value box picks the mode it belongs to.
        _knownLength.GotFocus += (_, _) => _calibrate.IsChecked = true;
        // Commit reads only the checked mode, so typing into a box of the other mode without this
        // switch would have no effect.
        _paperLength.GotFocus += (_, _) => _ratio.IsChecked = true;
        _realLength.GotFocus += (_, _) => _ratio.IsChecked = true;
    }

    /// <summary>
    /// Counts this page's measurements, or every page's when "all pages" is checked. The box is
    /// disabled at zero, as when only other pages hold measurements and "all pages" is off.
    /// </summary>
    private void UpdateExistingLabel()
    {
        if (_updateExisting is null) return;
        var count = AllPages ? _measurementsEverywhere : _measurementsHere;
        _updateExisting.Content = string.Format(L("Str_MeasureScale_UpdateExisting"), count);
        _updateExisting.IsEnabled = count > 0;
    }

    /// <summary>
    /// Converts points to inches by dividing by 72. For example, a 144-point line reads 2.00 in, or
    /// 50.8 mm for a metric unit.
    /// </summary>
    private void UpdateLineText()
    {
        if (_linePoints is not double points) { _lineText.Text = L("Str_MeasureScale_NoLine"); return; }
        var unit = MeasurementUnits.Find(UnitOf(_knownUnit));
        // Report the chosen line in the family of the unit the operator is measuring in.
        _lineText.Text = string.Format(L("Str_MeasureScale_LineLength"),
            unit.Metric
                ? MeasurementUnits.FormatLength(points / 72d * 25.4, "mm", 1, System.Globalization.CultureInfo.CurrentCulture)
                : MeasurementUnits.FormatLength(points / 72d, "in", 2, System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Calibrate example: a 144-point line with a known 5 m is 2 in of paper, which is 2 / 0.3937 ≈
    /// 5.08 cm. The ratio text reads 5.08 cm = 5 m and the scale is 5 / 144 ≈ 0.0347 m per point.
    /// Ratio mode takes both sides as typed and leaves the conversion to
    /// MeasurementUnits.UnitsPerPoint.
    /// </summary>
    private void Commit()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // No selection falls back to two decimal places, as State does.
        var precision = _precision.SelectedIndex < 0 ? 2 : _precision.SelectedIndex;
        try
        {
            if (_calibrate.IsChecked == true)
            {
                // Needs a drawn line of positive length and a known length that parses in the
                // current culture; a missing line shows the same message as a bad number.
                if (_linePoints is not { } points || points <= 0
                    || !MeasurementUnits.TryParseLength(_knownLength.Text, culture, out var knownLength)) { _problem.Visibility = Visibility.Visible; return; }
                var unit = UnitOf(_knownUnit);
                // Derive a fixed ratio from the line and the operator's known length;
                // the paper side is given in cm or in, after the unit's family.
                var inchesInPaper = points / 72.0;
                var family = MeasurementUnits.Find(unit).Metric ? "cm" : "in";
                var paperInFamily = inchesInPaper / MeasurementUnits.Find(family).Inches;
                Profile = new PdfMeasurementProfile(
                    MeasurementUnits.RatioText(Math.Round(paperInFamily, 4), family, knownLength, unit),
                    knownLength / points,
                    unit, precision);
            }
            else
            {
                if (!MeasurementUnits.TryParseLength(_paperLength.Text, culture, out var paper)
                    || !MeasurementUnits.TryParseLength(_realLength.Text, culture, out var real)) { _problem.Visibility = Visibility.Visible; return; }
                var paperUnit = UnitOf(_paperUnit);
                var realUnit = UnitOf(_realUnit);
                Profile = new PdfMeasurementProfile(
                    MeasurementUnits.RatioText(paper, paperUnit, real, realUnit),
                    MeasurementUnits.UnitsPerPoint(paper, paperUnit, real, realUnit),
                    realUnit, precision);
            }
        }
        catch (ArgumentException) { _problem.Visibility = Visibility.Visible; return; }
        DialogResult = true; Close();
    }

    private static TextBox LengthField(string text)
    {
        var field = UiKit.Field(72);
        field.Text = text;
        field.Margin = new Thickness(0, 0, 6, 0);
        field.VerticalAlignment = VerticalAlignment.Center;
        return field;
    }

    /// <summary>
    /// Each item's Tag holds the unit id that UnitOf reads back. A unit that is not offered selects
    /// the first offered one instead.
    /// </summary>
    private static ComboBox UnitCombo(string selected)
    {
        var combo = new ComboBox { Width = 120, VerticalAlignment = VerticalAlignment.Center };
        if (UiKit.DarkComboStyle != null) combo.Style = UiKit.DarkComboStyle;
        foreach (var unit in MeasurementUnits.Offered)
        {
            var item = new ComboBoxItem { Content = UnitName(unit.Id), Tag = unit.Id };
            combo.Items.Add(item);
            if (unit.Id == selected) combo.SelectedItem = item;
        }
        if (combo.SelectedItem == null)
            combo.SelectedIndex = 0;
        return combo;
    }

    /// <summary>
    /// No selected item is read as inches.
    /// </summary>
    private static string UnitOf(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "in";

    /// <summary>Localised display name for an offered unit id.</summary>
    internal static string UnitName(string unit) => L("Str_Measure_Unit_" + unit.Replace("-", ""));

    /// <summary>
    /// Text for a length: two decimal places from 100 upward, four below, in the given culture.
    /// </summary>
    private static string Number(double value, System.Globalization.CultureInfo culture) =>
        value.ToString(value >= 100 ? "0.##" : "0.####", culture);

    /// <summary>
    /// Falls back to the key itself when there is no running application or no string resource
    /// under that key.
    /// </summary>
    private static string L(string key) => System.Windows.Application.Current?.TryFindResource(key) as string ?? key;
}
