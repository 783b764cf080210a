/*
 * Shows a fixed number of equal-width cells with one character centered in each, while an ordinary
 * TextBox underneath does the real editing. The TextBox's text, caret and selection are made
 * transparent, and RefreshCharacters redraws a Canvas on top with the characters and either a
 * translucent selection band or a blinking caret. That redraw runs when the text, selection,
 * focus, size or a font property changes. Font properties reach the drawing through private
 * dependency properties bound to the editor, whose change callbacks trigger the redraw. Mouse
 * input is intercepted in preview handlers and mapped to cell indexes, so clicks and drags select
 * by cell rather than by the editor's own text layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;

namespace KillerPDF.Controls;

// One cell per character interval, with an editor behind it carrying the selection, caret,
// clipboard, undo and keyboard behavior.
internal sealed class CombTextBox : Grid
{
    private Brush _characterBrush = Brushes.Black;
    internal TextBox Editor { get; }
    private readonly Canvas _characters = new() { IsHitTestVisible = false };
    private readonly int _cellCount;
    private readonly Brush _caretBrush;
    private readonly Brush _selectionBrush;
    private readonly Rectangle _caret = new() { Width = 1.5, IsHitTestVisible = false };
    /// <summary>
    /// RefreshCharacters stops this timer on every call and restarts it only when a bare caret is
    /// drawn.
    /// </summary>
    private readonly DispatcherTimer _blink = new() { Interval = TimeSpan.FromMilliseconds(530) };
    /// <summary>
    /// Cell where a plain click began; it is set only while a drag is in progress and cleared on
    /// button release or loss of capture.
    /// </summary>
    private int? _dragAnchor;

    internal CombTextBox(TextBox editor, int cellCount, double fontSize)
    {
        Editor = editor;
        _cellCount = cellCount;
        Editor.FontSize = fontSize;
        SetBinding(CharacterSizeProperty, new Binding("FontSize") { Source = editor });
        SetBinding(CharacterFamilyProperty, new Binding("FontFamily") { Source = editor });
        SetBinding(CharacterWeightProperty, new Binding("FontWeight") { Source = editor });
        SetBinding(CharacterStyleProperty, new Binding("FontStyle") { Source = editor });
        SetBinding(CharacterDecorationsProperty, new Binding("TextDecorations") { Source = editor });
        Width = editor.Width;
        Height = editor.Height;
        // A cell count of 0 is treated as 1; a 200-wide editor with 10 cells gives cells 20 wide,
        // and this readonly width is never recomputed afterwards.
        _cellWidth = editor.Width / Cells;
        Width = _cellWidth * Cells;
        Background = Brushes.Transparent;
        // Clearing the editor's own size lets the grid size it, so its area lines up with the
        // cells.
        Editor.Width = double.NaN;
        Editor.Height = double.NaN;
        Editor.Foreground = Brushes.Transparent;
        // The original brushes are kept before the editor's are made transparent, so the overlay
        // can draw with them.
        _caretBrush = Editor.CaretBrush ?? Brushes.Black;
        _selectionBrush = Editor.SelectionBrush ?? SystemColors.HighlightBrush;
        Editor.CaretBrush = Brushes.Transparent;
        Editor.SelectionOpacity = 0;
        _caret.Fill = _caretBrush;
        _blink.Tick += (_, _) => _caret.Visibility = _caret.Visibility == Visibility.Visible
            ? Visibility.Hidden
            : Visibility.Visible;
        Children.Add(Editor);
        Children.Add(_characters);
        Editor.TextChanged += (_, _) => RefreshCharacters();
        Editor.SelectionChanged += (_, _) => RefreshCharacters();
        Editor.IsKeyboardFocusedChanged += (_, _) => RefreshCharacters();
        Editor.PreviewMouseLeftButtonDown += (_, e) =>
        {
            var cell = CellAt(e);
            Editor.Focus();
            if (e.ClickCount > 1)
            {
                Editor.SelectAll();
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                // Extends from SelectionStart to the clicked cell, including that cell when it
                // lies at or after the anchor: anchor 2 and cell 5 with 8 characters select
                // characters 2 through 5.
                var anchor = Math.Min(Editor.SelectionStart, Editor.Text.Length);
                var end = Math.Min(cell >= anchor ? cell + 1 : cell, Editor.Text.Length);
                Editor.Select(Math.Min(anchor, end), Math.Abs(end - anchor));
            }
            else
            {
                // The caret is clamped to the text length, so a click on an empty cell lands after
                // the last character; mouse capture keeps the drag going outside the control.
                Editor.CaretIndex = Math.Min(cell, Editor.Text.Length);
                _dragAnchor = cell;
                Editor.CaptureMouse();
            }

            // Marking the event handled keeps the TextBox from placing the caret by its own text
            // layout, which does not match the cells.
            e.Handled = true;
        };
        Editor.PreviewMouseMove += (_, e) =>
        {
            if (_dragAnchor is not { } anchor || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var cell = CellAt(e);
            // Staying on the anchor cell without a selection leaves a plain caret; once the
            // pointer has moved away, returning to the anchor selects that one cell.
            if (cell != anchor || Editor.SelectionLength > 0)
            {
                SelectCells(anchor, cell);
            }

            e.Handled = true;
        };
        Editor.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (_dragAnchor is null)
            {
                return;
            }

            _dragAnchor = null;
            Editor.ReleaseMouseCapture();
            e.Handled = true;
        };
        // Capture can be lost without a button release, so the drag also ends here.
        Editor.LostMouseCapture += (_, _) => _dragAnchor = null;
        SizeChanged += (_, _) => RefreshCharacters();
        RefreshCharacters();
    }

    private static readonly DependencyProperty CharacterSizeProperty = DependencyProperty.Register(
        nameof(CharacterSize), typeof(double), typeof(CombTextBox), new PropertyMetadata(12.0,
            (owner, _) => ((CombTextBox)owner).RefreshCharacters()));
    private double CharacterSize => (double)GetValue(CharacterSizeProperty);

    private static readonly DependencyProperty CharacterFamilyProperty = DependencyProperty.Register(
        nameof(CharacterFamily), typeof(FontFamily), typeof(CombTextBox), new PropertyMetadata(
            SystemFonts.MessageFontFamily, (owner, _) => ((CombTextBox)owner).RefreshCharacters()));
    private FontFamily CharacterFamily => (FontFamily)GetValue(CharacterFamilyProperty);

    private static readonly DependencyProperty CharacterWeightProperty = DependencyProperty.Register(
        nameof(CharacterWeight), typeof(FontWeight), typeof(CombTextBox), new PropertyMetadata(
            FontWeights.Normal, (owner, _) => ((CombTextBox)owner).RefreshCharacters()));
    private FontWeight CharacterWeight => (FontWeight)GetValue(CharacterWeightProperty);

    private static readonly DependencyProperty CharacterStyleProperty = DependencyProperty.Register(
        nameof(CharacterStyle), typeof(FontStyle), typeof(CombTextBox), new PropertyMetadata(
            FontStyles.Normal, (owner, _) => ((CombTextBox)owner).RefreshCharacters()));
    private FontStyle CharacterStyle => (FontStyle)GetValue(CharacterStyleProperty);

    private static readonly DependencyProperty CharacterDecorationsProperty = DependencyProperty.Register(
        nameof(CharacterDecorations), typeof(TextDecorationCollection), typeof(CombTextBox),
        new PropertyMetadata(null, (owner, _) => ((CombTextBox)owner).RefreshCharacters()));
    private TextDecorationCollection? CharacterDecorations => (TextDecorationCollection?)GetValue(CharacterDecorationsProperty);

    internal Brush CharacterBrush
    {
        get => _characterBrush;
        set
        {
            _characterBrush = value ?? Brushes.Black;
            RefreshCharacters();
        }
    }

    private int Cells => Math.Max(1, _cellCount);

    private int CellAt(MouseEventArgs e) =>
        KillerPDF.Services.CombFieldLayout.CellIndexAt(e.GetPosition(Editor).X, Math.Max(1, _cellWidth * Cells), Cells);

    private void SelectCells(int from, int to)
    {
        // Both end cells are included, clamped to the text length: from 3 to 1 over 5 characters
        // selects 1 to 3, and a range lying wholly past the text only moves the caret to the end.
        var first = Math.Min(Math.Min(from, to), Editor.Text.Length);
        var end = Math.Min(Math.Max(from, to) + 1, Editor.Text.Length);
        if (end > first)
        {
            Editor.Select(first, end - first);
        }
        else
        {
            Editor.CaretIndex = first;
        }
    }

    private readonly double _cellWidth;

    private void RefreshCharacters()
    {
        // The overlay is rebuilt from scratch each time, so losing focus removes the caret and the
        // band.
        _characters.Children.Clear();
        _blink.Stop();
        // With no size yet there is nothing to draw in; the SizeChanged handler redraws once a
        // size arrives.
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        var size = CharacterSize;
        var cell = _cellWidth;
        if (Editor.IsKeyboardFocused)
        {
            // A selected range is highlighted; a bare caret blinks where the next character
            // lands, after the last one when the row is full.
            var anchor = Math.Min(Editor.SelectionStart, Editor.Text.Length);
            var end = Math.Min(Editor.SelectionStart + Editor.SelectionLength, Editor.Text.Length);
            if (end > anchor)
            {
                var band = new Rectangle
                {
                    Width = (end - anchor) * cell,
                    Height = ActualHeight,
                    Fill = _selectionBrush,
                    Opacity = 0.35,
                    IsHitTestVisible = false,
                };
                Canvas.SetLeft(band, anchor * cell);
                _characters.Children.Add(band);
            }
            else
            {
                var index = Math.Min(Editor.CaretIndex, Editor.Text.Length);
                // The caret sits 2 px inside the left edge of its cell, or 2 px inside the right
                // edge once every cell is filled: with 10 cells of 20, caret 3 is at 62 and caret
                // 10 at 198.
                var x = index >= Cells ? Cells * cell - 2 : index * cell + 2;
                _caret.Height = Math.Min(ActualHeight, size * 1.2);
                Canvas.SetLeft(_caret, x);
                Canvas.SetTop(_caret, (ActualHeight - _caret.Height) / 2);
                _caret.Visibility = Visibility.Visible;
                _characters.Children.Add(_caret);
                // Restarting the timer after each redraw shows the caret solid right after every
                // edit or move.
                _blink.Start();
            }
        }

        // Characters beyond the cell count stay in the editor but are not drawn.
        for (var i = 0; i < Math.Min(Editor.Text.Length, Cells); i++)
        {
            var glyph = new TextBlock
            {
                Text = Editor.Text[i].ToString(),
                Width = cell,
                FontFamily = CharacterFamily,
                FontSize = size,
                FontWeight = CharacterWeight,
                FontStyle = CharacterStyle,
                TextDecorations = CharacterDecorations,
                Foreground = _characterBrush,
                TextAlignment = TextAlignment.Center,
            };
            _characters.Children.Add(glyph);
            // Measured at the cell width so the vertical centering below can use its desired
            // height.
            glyph.Measure(new Size(cell, double.PositiveInfinity));
            Canvas.SetLeft(glyph, i * cell);
            Canvas.SetTop(glyph, (ActualHeight - glyph.DesiredSize.Height) / 2 - KillerPDF.Services.TextCapCentering.Lift(glyph.FontFamily, size));
        }
    }
}
