namespace KillerPDF.Services;

/// <summary>
/// Follows a document's background pagination: whenever the refresh interval passes or pagination
/// ends, the pages paginated so far are shown, until the caller reports that it has stopped. A last
/// pass marked as finished follows once pagination is over.
/// </summary>
internal static class NativePaginationFollower
{
    internal static async Task FollowAsync(
        NativeWorkingDocument book,
        TimeSpan refresh,
        Func<bool> stopped,
        Action<int, int, bool> showViews)
    {
        // Starting from the count already shown lets the first pass report only what is new.
        int shown = book.ShownPageCount;
        while (book.IsPaginating)
        {
            // WhenAny returns when pagination ends or the refresh interval
            // passes, and never throws the pagination's fault here.
            await Task.WhenAny(book.Pagination, Task.Delay(refresh));
            // The stop check follows each wait so no view is touched after the caller has stopped.
            if (stopped())
                return;
            shown = Show(book, showViews, shown, false);
        }

        if (stopped())
            return;
        // The last pass runs even when the loop never ran, so a document already paginated still
        // gets its finished pass.
        Show(book, showViews, shown, true);
    }

    /// <summary>
    /// The pagination task's fault, logged with the file's name. Logging is best effort: a failure
    /// to log is swallowed, bar running out of memory.
    /// </summary>
    internal static void LogStopped(NativeWorkingDocument book, string fileName, Func<Exception, string, string> log)
    {
        // GetBaseException unwraps the AggregateException to the fault that stopped pagination; a
        // task with no fault logs nothing.
        Exception? fault = book.Pagination.Exception?.GetBaseException();
        if (fault is null)
            return;

        try
        {
            log(fault, "EPUB pagination stopped: " + fileName);
        }
        catch (Exception logFault) when (logFault is not OutOfMemoryException)
        {
            // Logging is best effort.
        }
    }

    private static int Show(
        NativeWorkingDocument book,
        Action<int, int, bool> showViews,
        int before,
        bool finished)
    {
        // A view that fails to show keeps the count where it was, so the
        // next pass offers those pages again.
        (_, int shown) = book.ShowPaginatedPages();
        try
        {
            showViews(before, shown, finished);
            return shown;
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            // Returning the old count means the next pass hands the same range to the views again.
            return before;
        }
    }
}
