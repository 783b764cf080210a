using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Interop;
using KillerPDF.PreviewHandler;

/// <summary>
/// Explorer's part: create the handler, hand it the file as a COM stream, then a window and the
/// rectangle in it to fill, and ask for the preview. The handler is made directly rather than
/// through its CLSID, so nothing needs registering.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: PreviewExample.exe <file.pdf>");
            return;
        }
        var window = new Window { Title = Path.GetFileName(args[0]), Width = 800, Height = 1000 };
        var parent = new WindowInteropHelper(window).EnsureHandle();
        var handler = new PdfPreviewHandler();
        // STGM_READ, as Explorer opens it.
        handler.Initialize(SHCreateStreamOnFileEx(Path.GetFullPath(args[0]), 0, 0, false, 0), 0);
        GetClientRect(parent, out var bounds);
        handler.SetWindow(parent, ref bounds);
        handler.DoPreview();
        window.SizeChanged += (_, _) =>
        {
            GetClientRect(parent, out var resized);
            handler.SetRect(ref resized);
        };
        new Application().Run(window);
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
    private static extern IStream SHCreateStreamOnFileEx(string file, uint mode, uint attributes, bool create, nint template);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool GetClientRect(nint window, out NativeRect rect);
}
