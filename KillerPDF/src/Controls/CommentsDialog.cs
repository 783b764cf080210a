/*
 * Lets a user browse, edit, add, reply to and delete a document's comments in a window, collecting
 * the changes instead of writing them to the document. The constructor mirrors each comment thread
 * into a tree of Node objects, skipping popups. Reload flattens that tree into indented list rows
 * whose Tag points back to the node. Selecting a row loads its text into the editor, and typing
 * writes straight into that node. Deleted comments that came from the document are queued, and the
 * Edits property walks the tree afterwards to produce text changes and additions, followed by
 * removals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Controls;

/// Browses, edits and deletes a document's comments.
internal sealed class CommentsDialog : Window
{
    /// <summary>A comment and its replies, as edited in the dialog. A comment made in
    /// this session carries no <see cref="Source"/> yet; a reply derives its anchor from
    /// its parent.</summary>
    private sealed class Node
    {
        public PdfCommentInfo Source;
        public string Name;
        public int PageIndex;
        public string Contents = "";
        /// <summary>
        /// Contents as loaded from the document; Edits compares against this to decide whether a
        /// text change is emitted.
        /// </summary>
        public string Original = "";
        public string Subtype = "Text";
        public string Author;
        /// <summary>
        /// Taken from the left and top of the source bounds, and null when the source has none; a
        /// reply copies its parent's values.
        /// </summary>
        public double? X, Y;
        public Node Parent;
        public readonly List<Node> Replies = [];
    }

    private readonly List<Node> _roots = [];
    /// <summary>
    /// Sources of deleted comments, including replies removed along with their parent; comments
    /// created in this session never land here because they have no Source.
    /// </summary>
    private readonly List<PdfCommentInfo> _removed = [];
    private readonly ListBox _list = new();
    private readonly TextBox _text = UiKit.Field();
    private readonly TextBlock _empty;
    private readonly Button _reply, _delete, _goTo;
    private readonly int _currentPage;
    private readonly string _author;
    private readonly Action<int> _navigate;
    /// <summary>
    /// True while code itself sets the editor text, so the TextChanged handler does not copy that
    /// text back into a node.
    /// </summary>
    private bool _refreshing;

    /// <summary>
    /// Set only by the Save button; Cancel, Escape and the frame's close button leave it false.
    /// </summary>
    internal bool Saved { get; private set; }

    internal CommentsDialog(Window owner, IReadOnlyList<PdfCommentThread> threads,
        int currentPage, string author, Action<int> navigate)
    {
        _currentPage = currentPage;
        _author = author;
        _navigate = navigate;

        foreach (var thread in threads)
        {
            // Build returns null for a popup thread, so any replies under it are dropped as well.
            var root = Build(thread, null);
            if (root is not null)
                _roots.Add(root);
        }

        Title = "KillerPDF - " + L("Str_DocumentTools_Comments");
        Width = 640; Height = 560;
        MinWidth = 480; MinHeight = 420;
        DialogFrame.Configure(this, owner);

        var panel = new DockPanel { Margin = new Thickness(20, 6, 20, 16), LastChildFill = true };

        var hint = new TextBlock
        {
            Text = L("Str_Comments_Hint"), TextWrapping = TextWrapping.Wrap,
            FontFamily = UiKit.UiFont, FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10)
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);

        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        var save = UiKit.Make(L("Str_Btn_Save"), primary: true);
        save.Click += (_, _) => { Saved = true; Close(); };
        var footer = DialogParts.Footer([cancel, save]);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        var add = DialogParts.IconAction("Str_Comments_Add", 0xE710, (_, _) => AddComment());
        _reply = DialogParts.IconAction("Str_Comments_Reply", 0xE97A, (_, _) => AddReply());
        _delete = DialogParts.IconAction("Str_Ctx_BmDelete", 0xE74D, (_, _) => DeleteSelected());
        _goTo = DialogParts.IconAction("Str_Comments_GoTo", 0xE72A, (_, _) =>
        {
            // The page index is zero-based, and the dialog stays open after navigating.
            if (Selected is { } node) _navigate(node.PageIndex);
        });
        var header = DialogParts.Header(L("Str_DocumentTools_Comments"), add, _reply, _delete, _goTo);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        _text.AcceptsReturn = true;
        _text.TextWrapping = TextWrapping.Wrap;
        _text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _text.VerticalContentAlignment = VerticalAlignment.Top;
        AutomationProperties.SetName(_text, L("Str_Comments_Text"));
        _text.TextChanged += (_, _) =>
        {
            if (_refreshing || Selected is not { } node) return;
            node.Contents = _text.Text;
            // Keep the row's preview in step with what will be saved.
            if (_list.SelectedItem is ListBoxItem { Content: StackPanel { Children.Count: > 1 } row } item
                && row.Children[1] is TextBlock label)
            {
                label.Text = Preview(node.Contents);
            }
        };

        var editor = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var editorHeader = DialogParts.Header(L("Str_Comments_Text"));
        DockPanel.SetDock(editorHeader, Dock.Top);
        editor.Children.Add(editorHeader);
        var textWell = DialogParts.Well(_text, null);
        textWell.Height = 104;
        editor.Children.Add(textWell);
        DockPanel.SetDock(editor, Dock.Bottom);
        panel.Children.Add(editor);

        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.SelectionChanged += (_, _) => SelectionChanged();
        _empty = DialogParts.EmptyHint("Str_Comments_None");
        panel.Children.Add(DialogParts.Well(_list, _empty));

        Content = DialogFrame.Frame(this, owner, Title, Close, panel);
        // With no node to select, Reload falls back to the first row when there is one.
        Reload(null);
    }

    private Node? Selected => (_list.SelectedItem as ListBoxItem)?.Tag as Node;

    /// <summary>Mirrors annotations into editable nodes. Popups are not listed.</summary>
    private static Node? Build(PdfCommentThread thread, Node? parent)
    {
        var source = thread.Comment;
        // The subtype match is exact and case-sensitive.
        if (source.Subtype == "Popup") return null;

        var node = new Node
        {
            Source = source,
            Name = source.Name,
            PageIndex = source.PageIndex,
            Contents = source.Contents,
            Original = source.Contents,
            Author = source.Author,
            Subtype = source.Subtype,
            X = source.Bounds?.Left,
            Y = source.Bounds?.Top,
            Parent = parent
        };

        foreach (var reply in thread.Replies)
        {
            if (Build(reply, node) is { } child)
                node.Replies.Add(child);
        }

        return node;
    }

    private void Reload(Node? select)
    {
        // Rebuilds every row from the node tree; the row whose node is select becomes selected,
        // otherwise the first row.
        _refreshing = true;
        _list.Items.Clear();
        foreach (var root in _roots) AddRows(root, 0, select);
        _empty.Visibility = _list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // After AddComment or AddReply, AddRows has already selected the new row, so the index is
        // not negative and this step is skipped.
        if (_list.SelectedIndex < 0 && _list.Items.Count > 0) _list.SelectedIndex = 0;
        _refreshing = false;
        // Called explicitly so the editor and buttons also follow the list when it ends up empty.
        SelectionChanged();
    }

    private void AddRows(Node node, int depth, Node? select)
    {
        var header = new TextBlock
        {
            Text = string.Format(L("Str_Comments_Header"), node.PageIndex + 1,
                string.IsNullOrWhiteSpace(node.Author) ? L("Str_Comments_NoAuthor") : node.Author,
                Kind(node.Subtype)),
            FontFamily = UiKit.UiFont, FontSize = 11
        };
        header.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        var preview = new TextBlock
        {
            Text = Preview(node.Contents), FontFamily = UiKit.UiFont, FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(preview);
        var item = new ListBoxItem
        {
            Content = content, Tag = node,
            Padding = new Thickness(8 + depth * 18, 5, 8, 5)
        };
        item.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        _list.Items.Add(item);
        // Matches by reference, so the node that was just created is the one selected.
        if (ReferenceEquals(node, select)) _list.SelectedItem = item;

        foreach (var child in node.Replies) AddRows(child, depth + 1, select);
    }

    private static string Preview(string text)
    {
        // Line breaks become spaces, so "a\r\nb" shows as "a b"; empty or whitespace-only text
        // shows as "...".
        var flat = text.ReplaceLineEndings(" ").Trim();
        return flat.Length == 0 ? "..." : flat;
    }

    private static string Kind(string subtype) => subtype switch
    {
        "Text" => L("Str_Comments_Note"),
        "Highlight" => L("Str_Annot_Highlight"),
        "Underline" => L("Str_Annot_Underline"),
        "StrikeOut" => L("Str_Annot_Strikethrough"),
        "FreeText" => L("Str_Annot_TextBox"),
        "Ink" => L("Str_Annot_Drawing"),
        _ => subtype
    };

    private void SelectionChanged()
    {
        var node = Selected;
        _refreshing = true;
        // Wrapped in _refreshing so that loading a node's text does not count as an edit to it.
        _text.Text = node?.Contents ?? "";
        _refreshing = false;

        _text.IsEnabled = node is not null;
        _delete.IsEnabled = node is not null;
        _goTo.IsEnabled = node is not null;
        // A comment with no name cannot be answered through /IRT.
        var canReply = node is not null && !string.IsNullOrEmpty(node.Name);
        _reply.IsEnabled = canReply;
        _reply.ToolTip = node is not null && !canReply
            ? L("Str_Comments_NoReply") : L("Str_Comments_Reply");
    }

    internal void AddComment()
    {
        // A new top-level comment goes on the page that was current when the dialog opened, with
        // no position.
        var node = new Node { Name = NewName(), PageIndex = _currentPage, Author = _author };
        _roots.Add(node);
        Reload(node);
        _text.Focus();
    }

    /// <summary>Selects the row of the given comment.</summary>
    internal bool Select(PdfCommentInfo comment)
    {
        foreach (ListBoxItem item in _list.Items)
        {
            // Matches on page and annotation index of the loaded source, so comments created in
            // this session never match; returns false when no row fits.
            if (item.Tag is Node node && node.Source is { } source
                && source.PageIndex == comment.PageIndex
                && source.AnnotationIndex == comment.AnnotationIndex)
            {
                _list.SelectedItem = item;
                _list.ScrollIntoView(item);
                _text.Focus();
                return true;
            }
        }
        return false;
    }

    internal void Reply() => AddReply();

    private void AddReply()
    {
        // Does nothing without a selection or when the selected comment has no name.
        if (Selected is not { } parent || string.IsNullOrEmpty(parent.Name)) return;
        // A reply answers /IRT, so it must be placed on the parent's page.
        var node = new Node
        {
            Name = NewName(), PageIndex = parent.PageIndex, Author = _author,
            X = parent.X, Y = parent.Y, Parent = parent
        };
        parent.Replies.Add(node);
        Reload(node);
        _text.Focus();
    }

    private void DeleteSelected()
    {
        if (Selected is not { } node) return;
        // Remembered so the selection can stay near the deleted row after the list is rebuilt.
        var index = _list.SelectedIndex;

        // A comment's replies cannot outlive it without orphaning their /IRT, so they go too.
        void Forget(Node gone)
        {
            if (gone.Source is not null) _removed.Add(gone.Source);
            foreach (var child in gone.Replies) Forget(child);
        }

        Forget(node);
        // The node is removed from whichever list holds it: its parent's replies, or the top-level
        // list.
        var siblings = node.Parent?.Replies ?? _roots;
        siblings.Remove(node);

        Reload(null);
        if (_list.Items.Count > 0)
            _list.SelectedIndex = Math.Min(index, _list.Items.Count - 1);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each new comment has its own name
    /// that replies can refer to.
    /// </summary>
    private static string NewName() => "killerpdf-" + Guid.NewGuid().ToString("N");

    /// <summary>The edits to apply to the document, in a stable order.</summary>
    internal IReadOnlyList<KillerPDF.Services.CommentEdit> Edits
    {
        get
        {
            // Walks each tree parent-first, so an added comment always comes before its added
            // replies; all removals follow at the end.
            List<KillerPDF.Services.CommentEdit> edits = [];

            void Walk(Node node)
            {
                if (node.Source is { } source)
                {
                    // Only loaded comments whose text actually changed produce an edit; the
                    // comparison is ordinal.
                    if (node.Contents != node.Original)
                        edits.Add(new KillerPDF.Services.CommentTextEdit(source, node.Contents));
                }
                else
                {
                    // An empty new comment is dropped together with its replies.
                    if (string.IsNullOrWhiteSpace(node.Contents)) return;
                    edits.Add(new KillerPDF.Services.CommentAddition(
                        node.PageIndex, node.Contents, node.Name, node.Parent?.Name, node.X, node.Y));
                }

                foreach (var child in node.Replies) Walk(child);
            }

            foreach (var root in _roots) Walk(root);
            // Removals come from the queue filled by DeleteSelected rather than from the tree,
            // since removed nodes are no longer in it.
            edits.AddRange(_removed.Select(c => new KillerPDF.Services.CommentRemoval(c)));
            return edits;
        }
    }

    /// <summary>
    /// Looks up a localized string resource and falls back to the key itself when there is no
    /// application or the resource is not a string.
    /// </summary>
    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;
}
