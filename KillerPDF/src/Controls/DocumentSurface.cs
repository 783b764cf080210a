/*
 * Exposes the pages of a reading source to UI Automation as one read-only text document, and lets
 * the keyboard move a caret and selection through that text. DocumentSurface builds a
 * DocumentTextModel lazily from the source and rebuilds it whenever the source's Version changes.
 * DocumentPeer answers the Text pattern, and Range implements text ranges as page/offset positions
 * over that model. Selections are passed to the source as page/caret pairs, while Range.Select
 * also keeps the exact logical positions, tagged with the source version, so GetSelection can
 * return them unchanged. The source's TextChanged and SelectionChanged events clear this cached
 * state and raise the matching automation events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Input;
using KillerPDF.Services;

namespace KillerPDF.Controls;

internal sealed class DocumentSurface : Border
{
    /// <summary>
    /// Current reading source; its events are hooked in the Source setter.
    /// </summary>
    private IDocumentReadingSource? _source;
    /// <summary>
    /// Lazily built text model, valid only while _modelVersion equals the source's Version.
    /// </summary>
    private DocumentTextModel? _model;
    private object? _modelVersion;
    /// <summary>
    /// Last range selected through Range.Select, tagged with the source version at that time;
    /// GetSelection ignores it once the version differs.
    /// </summary>
    private (TextPosition Start, TextPosition End, object? Version)? _logicalSelection;
    /// <summary>
    /// True while Range.Select is pushing a selection into the source, so the SelectionChanged it
    /// causes does not clear _logicalSelection.
    /// </summary>
    private bool _selectingRange;
    /// <summary>
    /// Anchor and moving end of a keyboard selection, so repeated Shift+arrow presses extend from
    /// the same anchor.
    /// </summary>
    private TextPosition? _keyboardAnchor, _keyboardCaret;

    public DocumentSurface()
    {
        Focusable = true;
        KeyboardNavigation.SetIsTabStop(this, true);
    }

    /// <summary>
    /// Setting this moves the event handlers from the old source to the new one, so setting the
    /// same source again leaves one handler, not two; it then clears all cached state.
    /// </summary>
    internal IDocumentReadingSource? Source
    {
        get => _source;
        set
        {
            if (_source != null)
            {
                _source.TextChanged -= Reset;
                _source.SelectionChanged -= OnSelection;
            }
            _source = value;
            if (_source != null)
            {
                _source.TextChanged += Reset;
                _source.SelectionChanged += OnSelection;
            }
            Reset();
        }
    }

    internal DocumentTextModel? Model
    {
        get
        {
            // With no source there is no model; the peer and ranges substitute an empty zero-page
            // model.
            if (_source == null) return null;
            var version = _source.Version;
            // Equals handles a null version, so a source reporting null keeps its model until
            // Reset clears it.
            if (_model == null || !Equals(version, _modelVersion))
            {
                // Positions from the old model may not fit the new text, so selection and keyboard
                // state are dropped with it.
                _logicalSelection = null;
                _keyboardAnchor = _keyboardCaret = null;
                // The callback captures this source, not the field, so it keeps reading the source
                // the model was built from.
                var source = _source;
                _model = new DocumentTextModel(source.PageCount,
                    page => source.PageText(page).Text);
                _modelVersion = version;
            }
            return _model;
        }
    }

    private void Reset()
    {
        _model = null;
        _logicalSelection = null;
        _keyboardAnchor = _keyboardCaret = null;
        // FromElement only returns a peer that already exists, so events are raised only once an
        // automation client has caused the peer to be created.
        if (UIElementAutomationPeer.FromElement(this) is DocumentPeer peer)
            peer.RaiseAutomationEvent(AutomationEvents.TextPatternOnTextChanged);
    }

    private void OnSelection()
    {
        // A selection change coming from the source itself invalidates the remembered logical and
        // keyboard positions; one caused by Range.Select keeps them.
        if (!_selectingRange)
        {
            _logicalSelection = null;
            _keyboardAnchor = _keyboardCaret = null;
        }
        if (UIElementAutomationPeer.FromElement(this) is DocumentPeer peer)
            peer.RaiseAutomationEvent(AutomationEvents.TextPatternOnTextSelectionChanged);
    }

    /// <summary>
    /// Accepts arrows, Home, End, PageUp and PageDown, rejecting any with Alt or Windows held and
    /// Ctrl+PageUp/PageDown; for example Shift+Left and Ctrl+Home pass, Ctrl+PageDown does not.
    /// </summary>
    internal static bool IsReadingNavigation(Key key, ModifierKeys modifiers)
    {
        if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0 ||
            key is not (Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End or
                Key.PageUp or Key.PageDown))
        {
            return false;
        }
        return !modifiers.HasFlag(ModifierKeys.Control) ||
               key is not (Key.PageUp or Key.PageDown);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var modifiers = Keyboard.Modifiers;
        // Keys are ignored unless they reach the focused surface unhandled and there is a source
        // with at least one page.
        if (e.Handled || !IsKeyboardFocused || !IsReadingNavigation(e.Key, modifiers) ||
            Source is not IDocumentReadingSource source || source.PageCount <= 0 || Model is not { } model)
        {
            return;
        }

        // CreatePeerForElement returns the existing peer or makes one through
        // OnCreateAutomationPeer, which is always a DocumentPeer.
        var peer = (DocumentPeer)UIElementAutomationPeer.CreatePeerForElement(this);
        var current = (Range)peer.GetSelection()[0];
        // Keyboard movement continues from the last keyboard caret; otherwise from the end of the
        // current selection.
        var focus = _keyboardCaret ?? current.EndPosition;
        bool extend = modifiers.HasFlag(ModifierKeys.Shift);
        // Shift keeps the earlier anchor, falling back to the selection's start; without Shift the
        // anchor follows the caret.
        var anchor = extend ? _keyboardAnchor ?? current.StartPosition : focus;
        var target = focus;
        bool action = modifiers.HasFlag(ModifierKeys.Control);
        // An unshifted Left or Right on a non-empty selection collapses it to its start or end
        // instead of moving.
        if (!extend && current.StartPosition != current.EndPosition && e.Key is Key.Left or Key.Right)
            target = e.Key == Key.Left ? current.StartPosition : current.EndPosition;
        else if (e.Key == Key.Home)
            target = action ? model.Start : model.Enclosing(focus, ReadingUnit.Line).Start;
        else if (e.Key == Key.End)
        {
            // Ctrl+End goes to the document end; plain End takes the line's end and then steps
            // back one position, unless that end is the document end.
            target = action ? model.End : model.Enclosing(focus, ReadingUnit.Line).End;
            if (!action && target != model.End) target = model.Previous(target);
        }
        else
        {
            // PageUp/PageDown move by page, Up/Down by line, Ctrl+Left/Right by word and plain
            // Left/Right by character.
            var unit = e.Key is Key.PageUp or Key.PageDown ? ReadingUnit.Page :
                e.Key is Key.Up or Key.Down ? ReadingUnit.Line :
                action ? ReadingUnit.Word : ReadingUnit.Character;
            // Line and page moves first snap to the start of the enclosing unit, so a move lands
            // on the start of the neighbouring line or page.
            if (unit is ReadingUnit.Line or ReadingUnit.Page) target = model.Enclosing(target, unit).Start;
            model.MoveEndpoint(ref target, unit, e.Key is Key.Left or Key.Up or Key.PageUp ? -1 : 1);
        }

        if (!extend) anchor = target;
        // The caret is scrolled into view before the selection changes.
        source.ScrollToCaret(target.Page, source.PageText(target.Page).CaretAt(target.Offset));
        // The range is built in document order whichever way the caret moved; for example anchor
        // (2,10) and target (2,4) select (2,4) to (2,10).
        new Range(peer, anchor <= target ? anchor : target, anchor <= target ? target : anchor).Select();
        // These are stored after Select, because Select clears both fields.
        _keyboardAnchor = anchor;
        _keyboardCaret = target;
        e.Handled = true;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new DocumentPeer(this);

    /// <summary>
    /// Text-pattern provider for the surface; every range it creates shares the surface's model and
    /// source.
    /// </summary>
    internal sealed class DocumentPeer : FrameworkElementAutomationPeer, ITextProvider
    {
        public DocumentPeer(DocumentSurface owner) : base(owner) { }
        internal DocumentSurface Surface => (DocumentSurface)Owner;

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Document;
        protected override string GetClassNameCore() => "PdfDocument";
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;

        /// <summary>
        /// The Text pattern is offered only while a source is attached.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Text && Surface.Source != null ? this : base.GetPattern(patternInterface);

        internal IRawElementProviderSimple? Provider => ProviderFromPeer(this);
        /// <summary>
        /// With no source, an empty zero-page model stands in so range calls still have a model to
        /// work on.
        /// </summary>
        private DocumentTextModel Model => Surface.Model ?? new DocumentTextModel(0, _ => string.Empty);

        public ITextRangeProvider DocumentRange => new Range(this, Model.Start, Model.End);
        public SupportedTextSelection SupportedTextSelection => SupportedTextSelection.Single;

        /// <summary>
        /// Returns one range: the remembered logical selection if its version is current, else the
        /// source's caret selection converted to offsets, else a collapsed range at the start of
        /// the current page.
        /// </summary>
        public ITextRangeProvider[] GetSelection()
        {
            var model = Model;
            var source = Surface.Source;
            if (Surface._logicalSelection is { } logical && Equals(logical.Version, source?.Version))
                return new ITextRangeProvider[] { new Range(this, model.Normalize(logical.Start), model.Normalize(logical.End)) };
            if (source?.Selection is { } selection)
            {
                var start = source.PageText(selection.StartPage);
                var end = source.PageText(selection.EndPage);
                // On a multi-page selection the start page runs from StartCaret to that page's
                // CaretCount and the end page from caret 0 to EndCaret; for example page 2 caret 5
                // to page 4 caret 3 takes its start from page 2 and its end from
                // SelectionOffsets(0, 3) on page 4.
                var startOffsets = start.SelectionOffsets(selection.StartCaret,
                    selection.StartPage == selection.EndPage ? selection.EndCaret : start.CaretCount);
                var endOffsets = selection.StartPage == selection.EndPage
                    ? startOffsets : end.SelectionOffsets(0, selection.EndCaret);
                return new ITextRangeProvider[]
                {
                    new Range(this, new TextPosition(selection.StartPage, startOffsets.Start),
                              new TextPosition(selection.EndPage, endOffsets.End))
                };
            }
            // A negative current page is clamped to 0 before the position is normalized.
            var caret = model.Normalize(new TextPosition(Math.Max(0, source?.CurrentPage ?? 0), 0));
            return new ITextRangeProvider[] { new Range(this, caret, caret) };
        }

        public ITextRangeProvider[] GetVisibleRanges()
        {
            var source = Surface.Source;
            if (source == null) return Array.Empty<ITextRangeProvider>();
            var result = new List<ITextRangeProvider>();
            foreach (var (page, caret, endCaret) in source.VisibleCaretRanges())
            {
                var offsets = source.PageText(page).SelectionOffsets(caret, endCaret);
                // Visible caret spans that hold no text produce no range.
                if (offsets.Start < offsets.End)
                    result.Add(new Range(this, new TextPosition(page, offsets.Start), new TextPosition(page, offsets.End)));
            }
            return result.ToArray();
        }

        /// <summary>
        /// The document has no child elements, so any child maps to the whole document.
        /// </summary>
        public ITextRangeProvider? RangeFromChild(IRawElementProviderSimple childElement) => DocumentRange;

        public ITextRangeProvider? RangeFromPoint(Point screenLocation)
        {
            var source = Surface.Source;
            // The source takes points in the surface; UI Automation gives them on the screen.
            var hit = source?.CaretFromScreenPoint(Surface.PointFromScreen(screenLocation));
            var model = Model;
            // A point over no text falls back to the start of the current page; otherwise the hit
            // caret is turned into a character offset on its page.
            var position = hit == null ? new TextPosition(Math.Max(0, source?.CurrentPage ?? 0), 0) :
                new TextPosition(hit.Value.Page, source!.PageText(hit.Value.Page).OffsetOf(hit.Value.Caret));
            var normal = model.Normalize(position);
            return new Range(this, normal, normal);
        }
    }

    /// <summary>
    /// Text range between two page/offset positions; most methods pass the stored endpoints through
    /// Model.Normalize before using them.
    /// </summary>
    private sealed class Range : ITextRangeProvider
    {
        private DocumentPeer peer;
        private TextPosition _start, _end;

        public Range(DocumentPeer peer, TextPosition start, TextPosition end)
        {
            this.peer = peer;
            _start = start;
            _end = end;
        }
        internal TextPosition StartPosition => _start;
        internal TextPosition EndPosition => _end;

        private DocumentTextModel Model => peer.Surface.Model ?? new DocumentTextModel(0, _ => string.Empty);
        private IDocumentReadingSource? Source => peer.Surface.Source;

        /// <summary>
        /// Format has no runs of its own here and is treated as Character; any unit not listed
        /// covers the whole document.
        /// </summary>
        private static ReadingUnit Unit(TextUnit unit) => unit switch
        {
            TextUnit.Character => ReadingUnit.Character,
            TextUnit.Format => ReadingUnit.Character,
            TextUnit.Word => ReadingUnit.Word,
            TextUnit.Line => ReadingUnit.Line,
            TextUnit.Paragraph => ReadingUnit.Paragraph,
            TextUnit.Page => ReadingUnit.Page,
            _ => ReadingUnit.Document,
        };

        /// <summary>
        /// Only ranges created by this provider can be compared or used as targets.
        /// </summary>
        private static Range Of(ITextRangeProvider other) =>
            other as Range ?? throw new ArgumentException("The range belongs to another text provider.");
        private TextPosition Endpoint(TextPatternRangeEndpoint endpoint) =>
            endpoint == TextPatternRangeEndpoint.Start ? _start : _end;
        /// <summary>
        /// The new endpoint is normalized, and the opposite endpoint is dragged along if it would
        /// fall on the wrong side; for example setting Start to (1,25) on (1,10)-(1,20) yields
        /// (1,25)-(1,25).
        /// </summary>
        private void SetEndpoint(TextPatternRangeEndpoint endpoint, TextPosition value)
        {
            value = Model.Normalize(value);
            if (endpoint == TextPatternRangeEndpoint.Start)
            {
                _start = value;
                if (_end < _start) _end = _start;
            }
            else
            {
                _end = value;
                if (_start > _end) _start = _end;
            }
        }

        public ITextRangeProvider Clone() => new Range(peer, _start, _end);

        /// <summary>
        /// Endpoints are compared after normalization, so positions that normalize to the same
        /// place count as equal.
        /// </summary>
        public bool Compare(ITextRangeProvider range)
        {
            var other = Of(range);
            return Model.Normalize(_start) == Model.Normalize(other._start) &&
                   Model.Normalize(_end) == Model.Normalize(other._end);
        }

        public int CompareEndpoints(TextPatternRangeEndpoint endpoint, ITextRangeProvider targetRange,
            TextPatternRangeEndpoint targetEndpoint) =>
            Model.Normalize(Endpoint(endpoint)).CompareTo(Model.Normalize(Of(targetRange).Endpoint(targetEndpoint)));

        /// <summary>
        /// The unit enclosing the start endpoint replaces both endpoints; the old end is not
        /// considered.
        /// </summary>
        public void ExpandToEnclosingUnit(TextUnit unit)
        {
            (_start, _end) = Model.Enclosing(_start, Unit(unit));
        }

        /// <summary>
        /// No text attributes are searchable, so no attribute match is ever found.
        /// </summary>
        public ITextRangeProvider? FindAttribute(int attribute, object value, bool backward) => null;
        public ITextRangeProvider? FindText(string text, bool backward, bool ignoreCase)
        {
            var found = Model.Find(_start, _end, text, backward, ignoreCase);
            return found == null ? null : new Range(peer, found.Value.Start, found.Value.End);
        }

        /// <summary>
        /// IsReadOnly is the only attribute answered, always true; every other attribute is
        /// reported as not supported.
        /// </summary>
        public object GetAttributeValue(int attribute) =>
            attribute == TextPattern.IsReadOnlyAttribute.Id ? (object)true : AutomationElementIdentifiers.NotSupported;

        public double[] GetBoundingRectangles()
        {
            var source = Source;
            if (source == null) return Array.Empty<double>();
            var start = Model.Normalize(_start);
            var end = Model.Normalize(_end);
            // An empty range is widened to one character so a caret still gets a rectangle:
            // forward if text follows, otherwise back one; for example (3,12) on a 12-character
            // page becomes (3,11)-(3,12). An empty page stays empty.
            if (start == end && start.Page < Model.PageCount)
            {
                var length = source.PageText(start.Page).Text.Length;
                if (start.Offset < length) end = new TextPosition(start.Page, start.Offset + 1);
                else if (start.Offset > 0) start = new TextPosition(start.Page, start.Offset - 1);
            }
            var result = new List<double>();
            // Each page in the range contributes its segments, clipped to the start offset on the
            // first page and the end offset on the last.
            for (int page = start.Page; page <= end.Page && page < Model.PageCount; page++)
            {
                var text = source.PageText(page);
                // Both corners of each rectangle are mapped to the screen and the result flattened
                // into x, y, width, height quadruples, as UI Automation expects.
                foreach (var seg in text.Segments(page == start.Page ? start.Offset : 0,
                    page == end.Page ? end.Offset : text.Text.Length))
                {
                    // The source gives places in the surface; UI Automation takes them on the screen.
                    foreach (var rect in source.ScreenRects(page, seg.Start, seg.End).Select(rect =>
                                 new Rect(peer.Surface.PointToScreen(rect.TopLeft), peer.Surface.PointToScreen(rect.BottomRight))))
                        result.AddRange(new[] { rect.X, rect.Y, rect.Width, rect.Height });
                }
            }
            return result.ToArray();
        }

        public IRawElementProviderSimple? GetEnclosingElement() => peer.Provider;
        public string GetText(int maxLength) => Model.GetText(_start, _end, maxLength);

        public int Move(TextUnit unit, int count)
        {
            // A zero count leaves the range as it is and reports no movement without calling the
            // model.
            if (count == 0) return 0;
            return Model.Move(ref _start, ref _end, Unit(unit), count);
        }

        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count)
        {
            var value = Endpoint(endpoint);
            int moved = Model.MoveEndpoint(ref value, Unit(unit), count);
            // The moved position goes through SetEndpoint so it is normalized and the endpoints
            // stay ordered; the count returned is the model's.
            SetEndpoint(endpoint, value);
            return moved;
        }

        public void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, ITextRangeProvider targetRange,
            TextPatternRangeEndpoint targetEndpoint) => SetEndpoint(endpoint, Of(targetRange).Endpoint(targetEndpoint));

        /// <summary>
        /// Converts the offset range into page carets for the source and records the logical
        /// selection so GetSelection can return these exact positions.
        /// </summary>
        public void Select()
        {
            var source = Source;
            if (source == null) return;
            var start = Model.Normalize(_start);
            var end = Model.Normalize(_end);
            var startText = source.PageText(start.Page);
            var endText = source.PageText(end.Page);
            var startSegments = startText.Segments(start.Offset,
                start.Page == end.Page ? end.Offset : startText.Text.Length);
            var endSegments = start.Page == end.Page ? startSegments : endText.Segments(0, end.Offset);
            // The start caret is the leftmost segment start on the start page and the end caret
            // the rightmost segment end on the end page; with no segments the offset maps directly
            // to a caret.
            int caret = startSegments.Count > 0 ? startSegments.Min(r => r.Start) : startText.CaretAt(start.Offset);
            int anchor = endSegments.Count > 0 ? endSegments.Max(r => r.End) : endText.CaretAt(end.Offset);
            // Recorded before calling the source, because the source's SelectionChanged may query
            // GetSelection during the call.
            peer.Surface._logicalSelection = (start, end, source.Version);
            peer.Surface._keyboardAnchor = peer.Surface._keyboardCaret = null;
            // The previous flag value is restored afterwards rather than cleared, so a nested
            // Select does not end the outer one's protection.
            bool previous = peer.Surface._selectingRange;
            peer.Surface._selectingRange = true;
            try
            {
                // On a single page the end caret is kept no lower than the start caret; for
                // example start caret 7 and end caret 5 become 7 to 7.
                source.Select(start.Page, caret, end.Page, Math.Max(anchor, start.Page == end.Page ? caret : 0));
            }
            catch
            {
                // If the source rejects the selection, the recorded logical selection is dropped
                // so it cannot outlive the failure.
                peer.Surface._logicalSelection = null;
                throw;
            }
            finally { peer.Surface._selectingRange = previous; }
        }

        /// <summary>
        /// Only a single selection is supported, so adding or removing selection ranges is refused.
        /// </summary>
        public void AddToSelection() => throw new InvalidOperationException();
        public void RemoveFromSelection() => throw new InvalidOperationException();
        public void ScrollIntoView(bool alignToTop)
        {
            var source = Source;
            if (source == null) return;
            // Scrolls to the start endpoint when aligning to the top and to the end endpoint
            // otherwise.
            var position = Model.Normalize(alignToTop ? _start : _end);
            source.ScrollToCaret(position.Page, source.PageText(position.Page).CaretAt(position.Offset), alignToTop);
        }
        /// <summary>
        /// Ranges contain no embedded elements.
        /// </summary>
        public IRawElementProviderSimple[] GetChildren() => Array.Empty<IRawElementProviderSimple>();
    }
}
