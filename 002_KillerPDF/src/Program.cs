namespace KillerPDF;

/// <summary>
/// The program's start. The command line and the WPF application join here as they are built.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args) => 0;
}
