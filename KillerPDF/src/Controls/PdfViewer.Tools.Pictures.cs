using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Controls;

/// <summary>
/// Pictures and signatures on a page. A picture is placed in the middle of the current page; a
/// signature (drawn, imported from SVG or a scanned picture, or one kept in the library) follows
/// the pointer as a sign-here stamp, the wheel scales it, a click puts it down.
/// </summary>
internal sealed partial class PdfViewer
{
    /// <summary>Pixels a canvas unit in a signature's picture.</summary>
    private const double InkScale = 3;

    private SignatureAnnotation? _placing;

    /// <summary>Places a picture file (or a PDF's first page, as a picture) on the current page, picked.</summary>
    internal void PlacePicture(string path)
    {
        if (Active is not { Access.MayModify: true } session) return;
        var (bytes, _) = PictureFile.Bytes(Convert.ToBase64String(File.ReadAllBytes(path)), RenderPdfToPng);
        var frame = BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        double width = frame.PixelWidth * 72 / (frame.DpiX > 0 ? frame.DpiX : 96);
        double height = PictureShape.HeightFor(width, frame.PixelWidth, frame.PixelHeight);
        var canvas = session.Canvas(session.Page);
        double scale = Math.Min(1, Math.Min(canvas.Width / 2 / width, canvas.Height / 2 / height));
        var picture = new ImageAnnotation
        {
            ImageData = Convert.ToBase64String(bytes), SourceWidth = width, SourceHeight = height, Scale = scale,
            Position = new Point((canvas.Width - width * scale) / 2, (canvas.Height - height * scale) / 2),
        };
        AddMarks(session, session.Page, [picture]);
        Select(session.Page, picture, false);
        // Delete and the arrows (OnToolKey) act on it at once.
        _surface.Focus();
    }

    /// <summary>
    /// The menu of a picture the page draws: lift it out of the page, as a picture mark in its
    /// place that moves, turns and scales like any other; a picture that cannot be lifted says
    /// why. False when no picture is under the point.
    /// </summary>
    private bool PictureMenu(DocumentSession session, int page, Point point)
    {
        var (info, canvas) = (session.Pages[page], session.Canvas(page));
        Rect Place(PdfContentBounds box) => RedactionGeometry.PageToCanvas(box.Left - info.Left, box.Bottom - info.Bottom, box.Right - info.Left, box.Top - info.Bottom,
            info.Width, info.Height, canvas.Width, canvas.Height, info.Rotation);
        if (PdfPagePictures.Find(session.Parsed, page).LastOrDefault(picture => Place(picture.Bounds).Contains(point)) is not { } hit) return false;
        var lift = new MenuItem { Header = L(hit.Reason is null ? "Str_Tool_LiftPicture" : SourceImageDiagnosis.ReasonKey(hit.Reason)), IsEnabled = hit.Reason is null };
        lift.Click += (_, _) => EditFile?.Invoke(path => LiftPicture(session, path, hit, Place(hit.Bounds)));
        new ContextMenu { Items = { lift } }.IsOpen = true;
        return true;
    }

    /// <summary>
    /// Takes the picture out of the page's content in the working copy and adds it back as a
    /// picture mark marked as the document's own (SourcePdfImage): its pixels as the page drew
    /// them, upright on the unturned page, turned with the page as shown.
    /// </summary>
    private static void LiftPicture(DocumentSession session, string path, PdfPagePicture shown, Rect box)
    {
        var document = PdfDocument.Open(File.ReadAllBytes(path));
        var picture = PdfPagePictures.Find(document, shown.PageIndex).Single(found => found.Operation == shown.Operation && found.Name == shown.Name);
        var frame = PdfPagePictures.Render(document, picture);
        var pixels = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Pbgra32, null, frame.Pixels.ToArray(), frame.Width * 4);
        AtomicFileOutput.Write(path, PdfPagePictures.Remove(document, picture));
        var lifted = LiftedPicture.Copy(picture.PageIndex, box, session.Pages[picture.PageIndex].Rotation);
        lifted.ImageData = Convert.ToBase64String(SignatureInk.EncodePng(pixels));
        session.Markup(picture.PageIndex).Add(lifted);
    }

    /// <summary>A PDF's first page as a PNG.</summary>
    private static byte[] RenderPdfToPng(byte[] pdf)
    {
        string file = App.MakeTempFile("picture");
        File.WriteAllBytes(file, pdf);
        return SignatureInk.EncodePng(StampPreviewMarkup.RenderLayer(file, 0, 2000, 0));
    }

    /// <summary>Picks a signature and holds it as the stamp to place.</summary>
    internal void ShowSignatures()
    {
        if (Active is not { Access.MayModify: true } || Window.GetWindow(this) is not { } owner || PickSignature(owner) is not { } saved) return;
        CommitText();
        _placing = ToAnnotation(saved);
        _canvas.Cursor = Cursors.Cross;
        // Escape (OnToolKey) drops the stamp.
        _surface.Focus();
    }

    private void PlaceSignature(DocumentSession session, int page, Point point)
    {
        var placed = (SignatureAnnotation)DocumentSession.Clone(_placing!, false);
        placed.Position = point - new Vector(placed.SourceWidth * placed.Scale / 2, placed.SourceHeight * placed.Scale / 2);
        (_placing, _hover) = (null, null);
        _canvas.Cursor = _tool is null ? null : Cursors.Cross;
        AddMarks(session, page, [placed]);
    }

    /// <summary>
    /// Signs a signature field: a signature (or initials) from the dialog, fitted into the field's
    /// box and tied to its widget, in place of the one placed there before.
    /// </summary>
    private void FillSignField(bool initials, int objectNumber, int pageIndex, Rect field)
    {
        if (Active is not { } session || Window.GetWindow(this) is not { } owner || PickSignature(owner, initials) is not { } saved) return;
        var signature = ToAnnotation(saved);
        signature.FieldObjectNumber = objectNumber;
        signature.PageIndex = pageIndex;
        signature.Scale = Math.Min(field.Width / signature.SourceWidth, field.Height / signature.SourceHeight);
        signature.Position = new Point(field.X + (field.Width - signature.SourceWidth * signature.Scale) / 2, field.Y + (field.Height - signature.SourceHeight * signature.Scale) / 2);
        var marks = session.Markup(pageIndex);
        Change(session, () =>
        {
            if (SignatureAnnotation.ForField(marks, objectNumber) is { } earlier) marks.Remove(earlier);
            marks.Add(signature);
        });
    }

    /// <summary>The wheel scales the stamp while it shows on a page.</summary>
    private void OnPlacingWheel(object sender, MouseWheelEventArgs e)
    {
        if (_placing is not { } placing || Keyboard.Modifiers == ModifierKeys.Control
            || SignaturePlacementScale.StepWhileShown(placing.Scale, e.Delta, _hover is not null) is not { } scale) return;
        placing.Scale = scale;
        InvalidateMarkup(_hover!.Value.Page);
        e.Handled = true;
    }

    /// <summary>A kept signature as a mark: its strokes and vectors, and the picture drawn from them.</summary>
    private static SignatureAnnotation ToAnnotation(SavedSignature saved) => new()
    {
        SourceWidth = saved.CanvasWidth, SourceHeight = saved.CanvasHeight, StrokeWidth = saved.StrokeWidth,
        Scale = SignaturePlacementScale.Default(saved.Kind == SignatureKind.Initials),
        Strokes = [.. saved.Strokes.Select(stroke => stroke.Select(point => new Point(point.X, point.Y)).ToList())],
        Vectors = saved.Vectors,
        ImageData = saved.ImageData ?? Convert.ToBase64String(Ink(saved)),
    };

    /// <summary>
    /// A signature's picture (PNG): its vectors drawn, or its strokes rasterised and made into
    /// ink the way the signature's look asks (SignatureInk).
    /// </summary>
    private static byte[] Ink(SavedSignature saved)
    {
        int width = Math.Max(1, (int)Math.Ceiling(saved.CanvasWidth * InkScale)), height = Math.Max(1, (int)Math.Ceiling(saved.CanvasHeight * InkScale));
        if (saved.Vectors is { Count: > 0 } vectors)
        {
            var surface = new Canvas { Width = width, Height = height };
            foreach (var shape in SignatureVectorGeometry.Shapes(vectors, 0, 0, InkScale)) surface.Children.Add(shape);
            surface.Measure(new Size(width, height));
            surface.Arrange(new Rect(0, 0, width, height));
            var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            target.Render(surface);
            return SignatureInk.EncodePng(target);
        }
        List<IReadOnlyList<(double X, double Y)>> strokes = [.. saved.Strokes.Select(stroke => (IReadOnlyList<(double X, double Y)>)[.. stroke.Select(point => (point.X, point.Y))])];
        var pixels = SignatureInk.Process(SignatureInk.RasterizeStrokes(strokes, saved.StrokeWidth, width, height, InkScale), width, height,
            new SignatureLook(saved.Threshold, false, saved.Weight, saved.Feather, saved.InkColor), InkScale);
        return SignatureInk.EncodePng(SignatureInk.ToBitmap(pixels, width, height));
    }

    /// <summary>
    /// The signature dialog: the signatures kept in the library, a pad to draw one, SVG and
    /// scanned-picture import, initials, and keeping a new one in the library. Null when cancelled
    /// or nothing was drawn. For a field (<paramref name="forInitials"/> given) the library shows
    /// the kind it asks for, and a new one is of that kind.
    /// </summary>
    private static SavedSignature? PickSignature(Window owner, bool? forInitials = null)
    {
        const double PadWidth = 400, PadHeight = 150;
        var store = new SignatureStore();
        store.Load();
        SavedSignature? chosen = null;
        var dialog = new Window { Title = "KillerPDF - " + L("Str_Tool_Signature"), Width = PadWidth + 48 };
        DialogFrame.Configure(dialog, owner, sizeToContent: true);
        var body = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

        var library = new WrapPanel();
        foreach (var saved in store.Signatures.Where(saved => forInitials is null || (saved.Kind == SignatureKind.Initials) == forInitials))
        {
            var use = new SavedSignatureButton(saved.Name, _ =>
            {
                chosen = saved;
                dialog.DialogResult = true;
            })
            { Content = new Image { Source = Picture(ToAnnotation(saved)), Height = 40, MaxWidth = 160 }, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(4) };
            var remove = new Button { Content = "\uE711", FontFamily = UiKit.IconFont, FontSize = 9, Padding = new Thickness(3), VerticalAlignment = VerticalAlignment.Top, ToolTip = L("Str_Lbl_Delete") };
            remove.SetResourceReference(StyleProperty, "BareButton");
            var entry = new StackPanel { Orientation = Orientation.Horizontal, Children = { use, remove } };
            remove.Click += (_, _) =>
            {
                store.Remove(saved);
                store.Persist();
                library.Children.Remove(entry);
            };
            library.Children.Add(entry);
        }
        if (library.Children.Count > 0) body.Children.Add(library);

        var pad = new Canvas { Width = PadWidth, Height = PadHeight, Background = Brushes.White, ClipToBounds = true, Cursor = Cursors.Pen };
        var strokes = new List<List<Point>>();
        List<Point>? stroke = null;
        List<SignatureVector>? vectors = null;
        string? scan = null;
        Size size = new(PadWidth, PadHeight);
        void Clear()
        {
            pad.Children.Clear();
            strokes.Clear();
            (vectors, scan, size) = (null, null, new(PadWidth, PadHeight));
        }
        pad.MouseLeftButtonDown += (_, e) =>
        {
            if (vectors is not null || scan is not null) Clear();
            stroke = [e.GetPosition(pad)];
            pad.Children.Add(new System.Windows.Shapes.Polyline { Stroke = Brushes.Black, StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round, Points = [stroke[0]] });
            pad.CaptureMouse();
        };
        pad.MouseMove += (_, e) =>
        {
            if (stroke is null) return;
            stroke.Add(e.GetPosition(pad));
            ((System.Windows.Shapes.Polyline)pad.Children[^1]).Points.Add(stroke[^1]);
        };
        pad.MouseLeftButtonUp += (_, _) =>
        {
            pad.ReleaseMouseCapture();
            if (stroke is not null && SignatureInk.FinishStroke(stroke) is { } done) strokes.Add(done);
            stroke = null;
        };
        body.Children.Add(new Border { Child = pad, BorderThickness = new Thickness(1), BorderBrush = UiKit.Brush("PaneBorderBrush"), HorizontalAlignment = HorizontalAlignment.Left });

        var clear = UiKit.Make(L("Str_Tool_Clear"));
        clear.Click += (_, _) => Clear();
        var svg = UiKit.Make(L("Str_Tool_ImportSvg"));
        svg.Click += (_, _) =>
        {
            var picker = new FileDialog(FileDialogMode.Open) { Title = L("Str_Tool_ImportSvg"), Filter = "SVG|*.svg" };
            if (picker.ShowDialog(dialog) != true) return;
            try
            {
                var (shapes, width, height) = SvgSignatureImporter.Import(picker.FileNames[0]).Fit(PadWidth, PadHeight);
                Clear();
                (vectors, size) = (shapes, new Size(width, height));
                foreach (var shape in SignatureVectorGeometry.Shapes(shapes, 0, 0, 1)) pad.Children.Add(shape);
            }
            catch (Exception failure) when (failure is IOException or FormatException or InvalidDataException or System.Xml.XmlException)
            {
                KillerDialog.Show(dialog, failure.Message, "KillerPDF", icon: MessageBoxImage.Warning);
            }
        };
        var picture = UiKit.Make(L("Str_Tool_ImportPicture"));
        picture.Click += (_, _) =>
        {
            var picker = new FileDialog(FileDialogMode.Open)
            {
                Title = L("Str_Tool_ImportPicture"), Filter = L("Str_Tool_ImportPicture") + "|" + string.Join(";", ImagesToPdfPlan.Extensions.Select(extension => "*" + extension)),
            };
            if (picker.ShowDialog(dialog) != true) return;
            try
            {
                // A scan becomes ink: light paper goes clear, the strokes dark.
                var frame = BitmapFrame.Create(new Uri(picker.FileNames[0]), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                var pixels = SignatureInk.ReadPixels(frame, out int width, out int height);
                var ink = SignatureInk.ToBitmap(SignatureInk.Process(pixels, width, height, new SignatureLook(SignatureInk.DefaultSensitivity, true, 0, 0, null), 1), width, height);
                Clear();
                double fit = Math.Min(PadWidth / width, PadHeight / height);
                (scan, size) = (Convert.ToBase64String(SignatureInk.EncodePng(ink)), new Size(width * fit, height * fit));
                pad.Children.Add(new Image { Source = ink, Width = size.Width, Height = size.Height });
            }
            catch (Exception failure) when (failure is IOException or FormatException or NotSupportedException or UnauthorizedAccessException)
            {
                KillerDialog.Show(dialog, failure.Message, "KillerPDF", icon: MessageBoxImage.Warning);
            }
        };
        var initials = UiKit.CheckBox(L("Str_Tool_Initials"));
        initials.IsChecked = forInitials == true;
        var keep = UiKit.CheckBox(L("Str_Tool_KeepSignature"));
        keep.IsChecked = true;
        body.Children.Add(new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Children = { clear, svg, picture } });
        body.Children.Add(initials);
        body.Children.Add(keep);

        var ok = UiKit.Make(L("Str_Btn_OK"), primary: true);
        ok.IsDefault = true;
        ok.Click += (_, _) =>
        {
            if (strokes.Count == 0 && vectors is null && scan is null) return;
            chosen = new SavedSignature
            {
                Kind = initials.IsChecked == true ? SignatureKind.Initials : SignatureKind.Signature,
                Strokes = [.. strokes.Select(line => line.Select(point => new SerializablePoint { X = point.X, Y = point.Y }).ToList())],
                CanvasWidth = size.Width, CanvasHeight = size.Height, Vectors = vectors, ImageData = scan,
            };
            if (keep.IsChecked == true)
            {
                store.Add(chosen);
                store.Persist();
            }
            dialog.DialogResult = true;
        };
        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        body.Children.Add(DialogParts.Footer(cancel, ok));
        dialog.Content = DialogFrame.Frame(dialog, owner, dialog.Title, dialog.Close, body);
        return dialog.ShowDialog() == true ? chosen : null;
    }
}
