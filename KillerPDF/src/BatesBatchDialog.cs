/*
 * Collects Bates numbering settings in a WPF dialog and turns them into a macro step. The
 * constructor builds six text fields in a two-column grid, a position list, and a footer with
 * cancel, apply and an overlap check box. Apply parses the fields by their fixed positions and
 * maps the list index to an edge and alignment. On success it stores Options and Step and sets
 * DialogResult; if parsing fails it shows an error and leaves the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using KillerPdf.Engine.Documents;

namespace KillerPDF;

internal sealed class BatesBatchDialog : Window
{
    /// <summary>
    /// Step and Options stay null until Apply succeeds, so callers should read them only after a
    /// true dialog result.
    /// </summary>
    internal PdfMacroStep Step { get; private set; } = null!;
    internal PdfBatesMacroOptions Options { get; private set; } = null!;
    /// <summary>
    /// The order matches the field table below: 0 start, 1 digits, 2 prefix, 3 suffix, 4 font size,
    /// 5 margin. Apply reads the fields by these indexes.
    /// </summary>
    private readonly List<TextBox> _inputs = [];
    private readonly ComboBox _position = new() { Style = UiKit.DarkComboStyle };
    private readonly CheckBox _overlap;

    internal BatesBatchDialog(Window? owner)
    {
        Title = "KillerPDF - " + L("Str_Production_Bates");
        Width = 620;
        SizeToContent = SizeToContent.Height;
        MinWidth = 500;
        // The height is limited to the work area less 60 pixels, but never below 400.
        MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 60);
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner);
        var root = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        var cancel = UiKit.Make(L("Str_Btn_Cancel"), false);
        cancel.IsCancel = true; cancel.Click += (_, _) => Close();
        var apply = UiKit.Make(L("Str_Tf_Apply"), true);
        apply.IsDefault = true; apply.Click += (_, _) => Apply();
        _overlap = UiKit.CheckBox(L("Str_Production_AllowOverlap"));
        var footer = DialogParts.Footer([cancel, apply], [_overlap]);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var stack = new StackPanel();
        var fields = new Grid();
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        stack.Children.Add(fields);
        foreach (var (key, value) in new[]
        {
            ("Str_Stamp_StartAt", "1"), ("Str_Production_Digits", "6"),
            ("Str_PageLabels_Prefix", ""), ("Str_Production_Suffix", ""),
            ("Str_Stamp_FontSize", "10"), ("Str_Print_Margins", "18")
        })
        {
            // Fields fill two per row pair. For the fourth field Count is 3, so rowBase = 3/2*2 =
            // 2 and column = 3%2*2 = 2. Its label goes in row 2 and its input in row 3 of the
            // right column, because column 1 is the 20-pixel gap.
            var rowBase = _inputs.Count / 2 * 2;
            var column = _inputs.Count % 2 * 2;
            // A label row and an input row are added only when a new left-column pair starts.
            if (column == 0)
            {
                fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            var label = UiKit.GroupLabel(L(key));
            label.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(label, rowBase);
            Grid.SetColumn(label, column);
            fields.Children.Add(label);
            var input = UiKit.Field(double.NaN);
            input.Text = value;
            input.Margin = new Thickness(0, 4, 0, 10);
            // The input gets the label text as its automation name, because the label is a
            // separate element.
            AutomationProperties.SetName(input, L(key));
            Grid.SetRow(input, rowBase + 1);
            Grid.SetColumn(input, column);
            _inputs.Add(input);
            fields.Children.Add(input);
        }
        stack.Children.Add(UiKit.GroupLabel(L("Str_Stamp_Position")));
        // Apply works out the edge and alignment from the index alone, so this order must not
        // change.
        _position.ItemsSource = new[]
        {
            "Str_Pos_BottomRight", "Str_Pos_BottomCenter", "Str_Pos_BottomLeft",
            "Str_Pos_TopRight", "Str_Pos_TopCenter", "Str_Pos_TopLeft"
        }.Select(L).ToArray();
        _position.SelectedIndex = 0;
        _position.Margin = new Thickness(0, 5, 0, 0);
        stack.Children.Add(_position);
        root.Children.Add(new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = DialogFrame.Frame(this, owner, Title, Close, root);
    }

    private void Apply()
    {
        try
        {
            int selected = _position.SelectedIndex;
            // For example, index 4 (top center) is not below 3, so the edge is Top, and 4 % 3 = 1
            // selects Center.
            PdfPageFurnitureEdge edge = selected < 3
                ? PdfPageFurnitureEdge.Bottom : PdfPageFurnitureEdge.Top;
            PdfPageFurnitureAlignment alignment = new[] {
                PdfPageFurnitureAlignment.Right,
                PdfPageFurnitureAlignment.Center,
                PdfPageFurnitureAlignment.Left
            }[selected % 3];
            // Numbers are parsed in the current culture. Empty, non-numeric or overflowing text
            // throws, and the catch below handles it. One margin value is used for both axes.
            double margin = double.Parse(_inputs[5].Text, CultureInfo.CurrentCulture);
            var options = new PdfBatesMacroOptions
            {
                StartNumber = long.Parse(_inputs[0].Text, CultureInfo.CurrentCulture),
                DigitCount = int.Parse(_inputs[1].Text, CultureInfo.CurrentCulture),
                Prefix = _inputs[2].Text,
                Suffix = _inputs[3].Text,
                FontSize = double.Parse(_inputs[4].Text, CultureInfo.CurrentCulture),
                HorizontalMargin = margin, VerticalMargin = margin,
                Edge = edge, Alignment = alignment,
                AllowCollisions = _overlap.IsChecked == true
            };
            // Options is assigned after the step is built, so a throw here leaves both properties
            // unset.
            Step = PdfPageFurnitureMacro.BatesBatchStep(options);
            Options = options;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The dialog stays open so the user can correct the input.
            KillerDialog.Show(this, L("Str_DocumentTools_Failed") + "\n" + ex.Message, "KillerPDF");
        }
    }
    /// <summary>
    /// Falls back to the key itself when the resource is missing or is not a string.
    /// </summary>
    private static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
