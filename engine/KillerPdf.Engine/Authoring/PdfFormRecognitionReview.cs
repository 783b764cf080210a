using System.Text;
using KillerPdf.Engine.Documents;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace KillerPdf.Engine.Authoring;

/// <summary>
/// A place on a page that looks like a blank to fill in, in the page's user space. Whether it lies
/// over printed text is null when the page's text could not be read.
/// </summary>
public sealed record PdfFormFieldProposal(string Id, int PageIndex, PdfContentBounds Bounds, string SuggestedName, bool? CoversPrintedText);

/// <summary>
/// The blanks found on a document's pages and what was decided about each. It never changes: a
/// decision returns a new review, so a dialog can be left without keeping any.
/// </summary>
public sealed class PdfFormRecognitionReview
{
    private readonly Dictionary<string, string?> _decisions;

    private PdfFormRecognitionReview(IReadOnlyList<PdfFormFieldProposal> proposals, Dictionary<string, string?> decisions) =>
        (Proposals, _decisions) = (proposals, decisions);

    public IReadOnlyList<PdfFormFieldProposal> Proposals { get; }

    /// <summary>Takes the proposal as a text field called <paramref name="name"/>.</summary>
    /// <exception cref="ArgumentException">No proposal has that id, or the name is blank.</exception>
    public PdfFormRecognitionReview Accept(string proposalId, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return Decide(proposalId, name);
    }

    /// <exception cref="ArgumentException">No proposal has that id.</exception>
    public PdfFormRecognitionReview Reject(string proposalId) => Decide(proposalId, null);

    /// <summary>
    /// Adds an empty text field, with its widget on the proposal's page, for each accepted proposal
    /// (multiline when the blank is taller than two lines), and returns the whole saved file.
    /// </summary>
    /// <exception cref="InvalidOperationException">A name is taken by another field or holds a dot (which
    /// would make it a child of another field), or the document is locked or open only for reading.</exception>
    public byte[] ApplyAccepted(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var writer = new FormWriter(document.OpenSharp(PdfDocumentOpenMode.Modify));
        var taken = writer.Fields().Select(field => field.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var proposal in Proposals)
        {
            if (_decisions.GetValueOrDefault(proposal.Id) is not { } name) continue;
            if (name.Contains('.') || !taken.Add(name))
                throw new InvalidOperationException($"The field name \"{name}\" is taken or holds a dot.");
            writer.AddTextField(proposal.PageIndex, name, proposal.Bounds);
        }
        return FormWriter.Save(writer.Sharp);
    }

    /// <summary>
    /// Looks for blanks on every page: runs of three or more underscores in the text, empty ruled
    /// boxes, and ruled lines to write on, each named after the label before it ("Name: ____") or
    /// above it. Names are made unique among themselves and the form's fields. The page content
    /// is read for its lines; form XObjects it draws are not looked into.
    /// </summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static PdfFormRecognitionReview Recognize(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var boxes = PdfPageBoxInformation.Read(document);
        var letters = Letters(document, boxes.Count);
        var names = PdfFormDataExporter.Export(document).Fields.Select(field => field.Name).ToHashSet(StringComparer.Ordinal);
        var proposals = new List<PdfFormFieldProposal>();
        for (int pageIndex = 0; pageIndex < boxes.Count; pageIndex++)
        {
            var text = letters[pageIndex];
            var (rects, rules) = LineArt(document.Sharp.Pages[pageIndex]);
            var found = new List<PdfContentBounds>();
            foreach (var run in Underscores(text ?? []))
                Add(run);
            // An empty box: wide enough to write in, not a frame around other boxes.
            var empty = rects.Where(r => r.Width >= 18 && r.Height is >= 8 and <= 144 && r.Width <= boxes[pageIndex].CropBox.Width * 0.95
                && !(text ?? []).Any(letter => Inside(letter, r))).ToList();
            foreach (var r in empty.Where(r => !empty.Any(other => other != r && Contains(r, other))))
                Add(new(r.Left + 1, r.Bottom + 1, r.Right - 1, r.Top - 1));
            foreach (var (left, right, y) in rules.Where(rule => rule.Right - rule.Left >= 36).OrderByDescending(rule => rule.Y))
            {
                // Room up to the next line above, at most a line of handwriting.
                double room = rules.Where(other => other.Y > y + 1 && other.Left < right && other.Right > left).Select(other => other.Y - y).DefaultIfEmpty(19).Min();
                Add(new(left, y + 1, right, y + Math.Clamp(room - 1, 10, 18)));
            }

            void Add(PdfContentBounds bounds)
            {
                if (found.Any(other => Overlap(other, bounds) > 0.5)) return;
                found.Add(bounds);
                string name = Unique(Label(text ?? [], bounds));
                proposals.Add(new($"{pageIndex}:{found.Count}", pageIndex, bounds, name,
                    text?.Any(letter => letter.Value != '_' && Inside(letter, bounds)) ?? null));
            }
        }
        return new(proposals, []);

        string Unique(string name)
        {
            string unique = name;
            for (int n = 2; !names.Add(unique); n++) unique = $"{name} {n}";
            return unique;
        }
    }

    private PdfFormRecognitionReview Decide(string proposalId, string? name)
    {
        if (!Proposals.Any(proposal => proposal.Id == proposalId))
            throw new ArgumentException($"No proposal has the id \"{proposalId}\".", nameof(proposalId));
        return new(Proposals, new(_decisions) { [proposalId] = name });
    }

    /// <summary>A letter of a page in user space, with the font size it was drawn at.</summary>
    private sealed record Letter(char Value, double Left, double Bottom, double Right, double Top, double Size);

    /// <summary>Each page's printed letters in user space; null for a page PDFium could not read.</summary>
    private static List<Letter>?[] Letters(PdfDocument document, int pageCount)
    {
        var pages = PdfPageInformation.Read(document);
        var letters = new List<Letter>?[pageCount];
        for (int i = 0; i < pageCount; i++)
        {
            try
            {
                letters[i] = [.. PdfiumText.ReadCharacters(document, i).Where(c => !char.IsWhiteSpace(c.Value) && !char.IsControl(c.Value))
                    .Select(c => new Letter(c.Value, pages[i].Left + c.Box.Left, pages[i].Bottom + c.Box.Bottom,
                        pages[i].Left + c.Box.Right, pages[i].Bottom + c.Box.Top, Math.Clamp(c.FontSize, 6, 36)))];
            }
            catch (InvalidDataException)
            {
            }
        }
        return letters;
    }

    /// <summary>Runs of three or more underscores on one line: from just under them to a line's height above.</summary>
    private static IEnumerable<PdfContentBounds> Underscores(List<Letter> letters)
    {
        for (int i = 0; i < letters.Count; i++)
        {
            if (letters[i].Value != '_') continue;
            int end = i;
            while (end + 1 < letters.Count && letters[end + 1] is { Value: '_' } next
                && next.Left - letters[end].Right < next.Size * 0.5 && Math.Abs(next.Bottom - letters[end].Bottom) < next.Size * 0.3)
                end++;
            if (end - i >= 2)
                yield return new(letters[i].Left, letters[i].Bottom, letters[end].Right, letters[i].Bottom + letters[i].Size * 1.2);
            i = end;
        }
    }

    /// <summary>
    /// The label of a blank: the words just before it on its line, or else the nearest line just above
    /// it; "Field" when there is none. Dots (which split field names) and trailing colons go.
    /// </summary>
    private static string Label(List<Letter> letters, PdfContentBounds blank)
    {
        var before = letters.Where(letter => letter.Right <= blank.Left + 1
                && (letter.Bottom + letter.Top) / 2 is var y && y >= blank.Bottom - 2 && y <= blank.Top + 2)
            .OrderByDescending(letter => letter.Right).ToList();
        // Back from the blank to a wide gap or to the blank before it.
        int count = 0;
        for (double edge = blank.Left; count < before.Count && before[count].Value != '_' && edge - before[count].Right < before[count].Size * 2; count++)
            edge = before[count].Left;
        var words = before.Take(count).Reverse().ToList();
        if (words.Count == 0)
        {
            var above = letters.Where(letter => letter.Value != '_' && letter.Bottom >= blank.Top - 1 && letter.Bottom <= blank.Top + letter.Size * 1.6
                && letter.Right > blank.Left && letter.Left < blank.Right).ToList();
            double nearest = above.Count > 0 ? above.Min(letter => letter.Bottom) : 0;
            words = [.. above.Where(letter => letter.Bottom - nearest < letter.Size * 0.5).OrderBy(letter => letter.Left)];
        }
        var label = new StringBuilder();
        for (int i = 0; i < words.Count; i++)
        {
            if (i > 0 && words[i].Left - words[i - 1].Right > words[i].Size * 0.2) label.Append(' ');
            label.Append(words[i].Value);
        }
        string name = string.Join(' ', label.ToString().Replace('.', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries)).TrimEnd(':', ' ');
        return name.Length == 0 ? "Field" : name.Length > 40 ? name[..40].TrimEnd() : name;
    }

    /// <summary>
    /// The rectangles and horizontal lines the page's content strokes (and the thin filled bars
    /// that draw lines), in user space. Curves and slanted lines are passed over.
    /// </summary>
    private static (List<PdfContentBounds> Rects, List<(double Left, double Right, double Y)> Rules) LineArt(PdfSharp.Pdf.PdfPage page)
    {
        var rects = new List<PdfContentBounds>();
        var rules = new List<(double Left, double Right, double Y)>();
        var pathRects = new List<PdfContentBounds>();
        var segments = new List<(double X1, double Y1, double X2, double Y2)>();
        var stack = new Stack<double[]>();
        double[] m = [1, 0, 0, 1, 0, 0];
        (double X, double Y) current = (0, 0), start = (0, 0);
        (double X, double Y) T(double x, double y) => (m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]);
        CSequence content;
        try
        {
            content = ContentReader.ReadContent(page);
        }
        catch (ContentReaderException)
        {
            return (rects, rules);
        }
        foreach (var op in content.OfType<COperator>())
        {
            double[] n = [.. op.Operands.Select(operand => operand switch { CReal r => r.Value, CInteger i => i.Value, _ => double.NaN })];
            switch (op.OpCode.Name)
            {
                case "q": stack.Push([.. m]); break;
                case "Q": if (stack.Count > 0) m = stack.Pop(); break;
                case "cm" when n.Length == 6:
                    m = [n[0] * m[0] + n[1] * m[2], n[0] * m[1] + n[1] * m[3], n[2] * m[0] + n[3] * m[2], n[2] * m[1] + n[3] * m[3],
                        n[4] * m[0] + n[5] * m[2] + m[4], n[4] * m[1] + n[5] * m[3] + m[5]];
                    break;
                case "m" when n.Length == 2: current = start = T(n[0], n[1]); break;
                case "l" when n.Length == 2:
                    var to = T(n[0], n[1]);
                    segments.Add((current.X, current.Y, to.X, to.Y));
                    current = to;
                    break;
                case "h": segments.Add((current.X, current.Y, start.X, start.Y)); current = start; break;
                case "re" when n.Length == 4:
                    var (a, b) = (T(n[0], n[1]), T(n[0] + n[2], n[1] + n[3]));
                    // Kept only while the matrix keeps it upright.
                    if (Math.Abs(m[1]) < 1e-6 && Math.Abs(m[2]) < 1e-6 || Math.Abs(m[0]) < 1e-6 && Math.Abs(m[3]) < 1e-6)
                        pathRects.Add(new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
                    current = start = T(n[0], n[1]);
                    break;
                case "S" or "s" or "B" or "B*" or "b" or "b*" or "f" or "F" or "f*":
                    bool stroked = op.OpCode.Name is not ("f" or "F" or "f*");
                    foreach (var r in pathRects)
                    {
                        if (r.Height <= 2.5 && r.Width > 0) rules.Add((r.Left, r.Right, (r.Bottom + r.Top) / 2));
                        else if (stroked) rects.Add(r);
                    }
                    if (stroked)
                        foreach (var (x1, y1, x2, y2) in segments)
                            if (Math.Abs(y1 - y2) < 0.5 && x1 != x2) rules.Add((Math.Min(x1, x2), Math.Max(x1, x2), y1));
                    goto case "n";
                case "n": pathRects.Clear(); segments.Clear(); break;
            }
        }
        // A box's own top and bottom edges are no lines to write on.
        rules.RemoveAll(rule => rects.Any(r => rule.Left >= r.Left - 1 && rule.Right <= r.Right + 1
            && (Math.Abs(rule.Y - r.Top) < 1.5 || Math.Abs(rule.Y - r.Bottom) < 1.5)));
        return (rects, rules);
    }

    private static bool Inside(Letter letter, PdfContentBounds r)
    {
        double x = (letter.Left + letter.Right) / 2, y = (letter.Bottom + letter.Top) / 2;
        return x > r.Left && x < r.Right && y > r.Bottom && y < r.Top;
    }

    private static bool Contains(PdfContentBounds outer, PdfContentBounds inner) =>
        inner.Left >= outer.Left && inner.Right <= outer.Right && inner.Bottom >= outer.Bottom && inner.Top <= outer.Top;

    /// <summary>The shared area as a share of the smaller box's.</summary>
    private static double Overlap(PdfContentBounds a, PdfContentBounds b)
    {
        double w = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left), h = Math.Min(a.Top, b.Top) - Math.Max(a.Bottom, b.Bottom);
        double smaller = Math.Min(a.Width * a.Height, b.Width * b.Height);
        return w <= 0 || h <= 0 || smaller <= 0 ? 0 : w * h / smaller;
    }
}
