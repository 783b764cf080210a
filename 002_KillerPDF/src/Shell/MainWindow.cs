using System.Windows;
using KillerPDF.Services;

namespace KillerPDF.Shell;

/// <summary>
/// The program's window: the documents it holds open, in tab order, the front one last opened.
/// </summary>
internal sealed partial class MainWindow : Window
{
    private readonly List<string> _documents = [];

    public MainWindow()
    {
        Title = "KillerPDF";
    }

    /// <summary>The full paths of the open documents, in tab order.</summary>
    internal IReadOnlyList<string> Documents => _documents;

    /// <summary>Opens a document in this window; one already open comes to the front instead.</summary>
    internal void OpenDocument(string path)
    {
        path = Path.GetFullPath(path);
        if (!_documents.Contains(path, StringComparer.OrdinalIgnoreCase)) _documents.Add(path);
        Title = Path.GetFileName(path) + " - KillerPDF";
    }

    /// <summary>Puts a saved window's tabs back (<see cref="SessionStore"/>), its front tab in front.</summary>
    internal void Restore(SessionWindow saved)
    {
        foreach (var tab in saved.Panes.SelectMany(pane => pane.Tabs)) OpenDocument(tab.Path);
        if (saved.Panes is [{ Tabs.Count: > 0 } front, ..]) OpenDocument(front.Tabs[front.Active].Path);
    }

    /// <summary>
    /// Copies of this window's documents for the process that takes over after the render thread
    /// failed (<see cref="RenderFailureRecovery"/>), numbered from <paramref name="first"/>. A
    /// document is its file, so the copy is the file as it is, under its own encryption.
    /// </summary>
    internal List<RecoveredDocument> Recover(string folder, int first) =>
        _documents.Select((path, index) =>
        {
            var copy = RenderFailureRecovery.CopyPath(folder, Path.GetFileName(path), first + index);
            try
            {
                File.Copy(path, copy, overwrite: false);
                return new RecoveredDocument(path, copy, Path.GetFileName(path));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new RecoveredDocument(path, copy, Path.GetFileName(path), RecoveryError: exception.Message);
            }
        }).ToList();
}
