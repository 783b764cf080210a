/*
 * Renders pages for one document at a time. It keeps the open session across calls and reopens it
 * whenever the path, revision or protection object differs.
 */
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>
/// Current/prefetch page renderer. It lazily keeps one render session and
/// reopens it only when the path, protection or revision changes.
/// </summary>
internal sealed class PdfPrimaryRenderSession
{
    private PdfPageRenderSession? _session;
    private string? _path;
    private OpenedProtection? _protection;
    private long _revision;

    internal PdfRenderedPage Render(
        string path,
        OpenedProtection? protection,
        long revision,
        int pageIndex,
        int maximumSize)
    {
        // Protection is compared by reference, so an equal but separate object still forces a
        // reopen.
        if (_session is null || _path != path || _revision != revision
            || !ReferenceEquals(_protection, protection))
        {
            Clear();
            _session = PdfPageRenderSession.OpenEngineFirst(
                path, maximumSize, maximumSize, protection);
            _path = path;
            _protection = protection;
            _revision = revision;
        }
        return _session.RenderFittedPage(
            pageIndex, maximumSize, maximumSize);
    }

    internal void Clear()
    {
        _session?.Dispose();
        _session = null;
        // Clearing _path afterwards stops a second Clear from calling ForgetDocument again.
        // _revision is left alone because a null _session already forces the next Render to
        // reopen.
        if (_path is not null)
            PdfPageRenderSession.ForgetDocument(_path);
        _path = null;
        _protection = null;
    }
}
