/*
 * Turns a Word or Excel file into PDF bytes. A file that starts with the zip signature is opened
 * as a package, and the converter is chosen from its main part. Any other file is exported by an
 * installed Office through late-bound COM on a separate STA thread, which is bounded by a timeout.
 * An ExportSession records the process id of any hidden Office instance started here, so that a
 * timed-out export can end exactly that process. The export writes a temporary PDF, which is read
 * back and then deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace KillerPDF.Services;

/// <summary>
/// Raised when the ProgID is not registered or the COM object cannot be created. Application holds
/// "Word" or "Excel".
/// </summary>
internal sealed class OfficeNotInstalledException(string application)
    : InvalidOperationException
{
    internal string Application { get; } = application;
}

/// <summary>
/// Word is true for a stalled Word export and false for a stalled Excel export.
/// </summary>
internal sealed class OfficeConversionTimeoutException(bool word)
    : TimeoutException
{
    internal bool Word { get; } = word;
}

// OpenXML packages go through the native DOCX/XLSX converters; other Office
// files are exported by an installed Microsoft Office.
internal static class OfficeConversion
{
    /// <summary>
    /// IsSupported compares against these with ordinal, case-insensitive matching, so ".DOCX" is
    /// accepted.
    /// </summary>
    internal static readonly string[] Extensions =
        [".docx", ".doc", ".xlsx", ".xls"];
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);
    private sealed class ExportSession
    {
        /// <summary>
        /// Zero means no process has been noted yet. The automation thread writes this field and
        /// the calling thread reads it after a timeout, so both accesses are volatile.
        /// </summary>
        private int _ownedProcessId;

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hWnd,
            out uint processId);

        /// <summary>
        /// Any of the caught failures leaves the id at zero, so EndOwnedProcess will then do
        /// nothing.
        /// </summary>
        internal void NoteOwnedApplication(object app)
        {
            // The application's window handle identifies its process; only
            // this exact process may later be terminated.
            try
            {
                object? handle = OfficeConversion.Get(app, "Hwnd");
                if (handle is null) return;
                long hwnd = Convert.ToInt64(handle);
                if (hwnd == 0) return;
                // The returned thread id is discarded; only the process id from the out parameter
                // is kept.
                _ = GetWindowThreadProcessId((nint)hwnd, out uint processId);
                Volatile.Write(ref _ownedProcessId, (int)processId);
            }
            catch (Exception ex)
                when (ex is COMException or TargetInvocationException
                    or MissingMethodException or InvalidCastException
                    or FormatException)
            {
            }
        }

        /// <summary>
        /// Does nothing if no process was noted. If the process has already exited or cannot be
        /// ended, the exception is swallowed.
        /// </summary>
        internal void EndOwnedProcess()
        {
            int pid = Volatile.Read(ref _ownedProcessId);
            if (pid == 0) return;
            try
            {
                using Process process = Process.GetProcessById(pid);
                // Only the process noted for this session is ended.
                process.Kill();
            }
            catch (Exception ex)
                when (ex is ArgumentException or InvalidOperationException
                    or System.ComponentModel.Win32Exception)
            {
            }
        }
    }

    internal static bool IsSupported(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the real COM factory together with DefaultTimeout.
    /// </summary>
    internal static byte[] ToPdf(string path) =>
        ToPdf(path, CreateApplication);

    /// <summary>
    /// Callers may supply their own factory, which receives true for Word and false for Excel.
    /// </summary>
    internal static byte[] ToPdf(string path, Func<bool, object> createApplication) =>
        ToPdf(path, createApplication, DefaultTimeout);

    internal static byte[] ToPdf(
        string path,
        Func<bool, object> createApplication,
        TimeSpan timeout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        byte[] bytes = File.ReadAllBytes(path);
        // ".xlsx" and ".xls" start with ".xl". Every other extension is treated as Word.
        bool xl = Path.GetExtension(path)
            .StartsWith(".xl", StringComparison.OrdinalIgnoreCase);
        // 0x50 0x4B is the zip "PK" signature. The part name returned here, not the extension,
        // picks the converter. Anything other than an xl/ or word/ part is rejected.
        if (bytes.Length > 4 && bytes[0] == 0x50 && bytes[1] == 0x4B)
        {
            using ZipArchive package = OfficePackage.Open(bytes);
            string kind = OfficePackage.MainPart(package, xl ? "xl/workbook.xml" : "word/document.xml");
            if (kind.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)) return XlsxConverter.Convert(bytes);
            if (kind.StartsWith("word/", StringComparison.OrdinalIgnoreCase)) return DocxConverter.Convert(bytes);
            throw new InvalidDataException("The file is not a Word or Excel document.");
        }
        // Non-zip files, such as legacy .doc or .xls, need an installed Office.
        return InstalledOffice(path, word: !xl, createApplication, timeout);
    }

    private static byte[] InstalledOffice(
        string path,
        bool word,
        Func<bool, object> createApplication,
        TimeSpan timeout)
    {
        // The GUID in "N" format makes each temporary output name unique per call.
        string output = Path.Combine(Path.GetTempPath(), $"KillerPDF-convert-{Guid.NewGuid():N}.pdf");
        // Written by the automation thread and read only after Join has returned true.
        Exception? failure = null;
        ExportSession session = new();
        // Office automation runs on its own STA thread so a stalled export
        // can be abandoned once the timeout passes.
        Thread automation = new(() =>
        {
            try { Export(Path.GetFullPath(path), output, word, createApplication, session); }
            catch (Exception ex) { failure = ex; }
        }) { IsBackground = true, Name = "KillerPDF Office export" };
        automation.SetApartmentState(ApartmentState.STA);
        automation.Start();
        // On timeout, only the noted Office process is ended and the background thread is
        // abandoned. Because the thread is a background thread, it cannot keep the application
        // alive.
        if (!automation.Join(timeout))
        {
            session.EndOwnedProcess();
            throw new OfficeConversionTimeoutException(word);
        }
        try
        {
            // InvokeMember wraps COM errors, so the inner exception is rethrown with its original
            // stack trace preserved.
            if (failure is TargetInvocationException { InnerException: { } inner })
                failure = inner;
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
            if (!File.Exists(output))
                throw new IOException("The export did not produce a PDF.");
            return File.ReadAllBytes(output);
        }
        finally
        {
            // A failed delete is swallowed so it cannot replace the result or the original
            // exception.
            try
            {
                if (File.Exists(output))
                    File.Delete(output);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// A missing ProgID, a null instance and a COMException during creation all become
    /// OfficeNotInstalledException.
    /// </summary>
    private static object CreateApplication(bool word)
    {
        string name = word ? "Word" : "Excel";
        Type type = Type.GetTypeFromProgID(
                        word ? "Word.Application" : "Excel.Application")
                    ?? throw new OfficeNotInstalledException(name);
        try
        {
            return Activator.CreateInstance(type)
                   ?? throw new OfficeNotInstalledException(name);
        }
        catch (COMException)
        {
            throw new OfficeNotInstalledException(name);
        }
    }

    /// <summary>
    /// Opens, exports and closes one document. In the finally block it releases every COM object
    /// and quits Office only if this call started the session.
    /// </summary>
    private static void Export(
        string path,
        string output,
        bool word,
        Func<bool, object> createApplication,
        ExportSession session)
    {
        object? app = null, documents = null, document = null;
        bool started = false;
        try
        {
            // The session counts as ours only when it is hidden and has nothing
            // open; a user's running instance is never reconfigured or quit.
            app = createApplication(word);
            // If Visible is not a bool, the session is treated as visible and therefore as not
            // ours.
            bool hidden = Get(app, "Visible") is bool visible && !visible;
            documents = Get(app, word ? "Documents" : "Workbooks");
            // Count must be an int equal to zero for the session to count as fresh.
            bool freshHiddenSession = hidden
                                       && Get(documents!, "Count") is int openCount
                                       && openCount == 0;
            started = freshHiddenSession;
            if (freshHiddenSession)
            {
                // Hide only the fresh automation session, never a reused user
                // instance.
                Set(app, "Visible", false);
                // Word's DisplayAlerts takes a number, while Excel's takes a bool.
                Set(app, "DisplayAlerts", word ? 0 : false);
                session.NoteOwnedApplication(app);
            }
            if (word)
            {
                // AutomationSecurity is saved here and restored in the finally block, even if Open
                // throws.
                object? security = Get(app, "AutomationSecurity");
                // Options may be unavailable; its absence is tolerated.
                object? options = TryGet(app, "Options");
                // UpdateLinksAtOpen is restored only if it could be read. A failed read leaves it
                // unchanged afterwards.
                object? originalLinks = options is null
                    ? null : TryGet(options, "UpdateLinksAtOpen");
                try
                {
                    Set(app, "AutomationSecurity", 3); // disable app macros
                    if (options is not null)
                        TrySet(options, "UpdateLinksAtOpen", false);
                    // Word's positional Open arguments are FileName, ConfirmConversions, ReadOnly,
                    // AddToRecentFiles and PasswordDocument, so the file opens read-only, without
                    // a conversion prompt, and is not added to recent files.
                    document = Call(documents!, "Open", path, false, true, false, "");
                }
                finally
                {
                    Set(app, "AutomationSecurity", security!);
                    if (options is not null && originalLinks is not null)
                        TrySet(options, "UpdateLinksAtOpen", originalLinks);
                    Release(options);
                }
                // The document is closed even if the export throws. Close errors are swallowed by
                // TryClose.
                try { Call(document!, "ExportAsFixedFormat", output, 17); }
                finally { TryClose(document!, 0); }
            }
            else
            {
                object? security = Get(app, "AutomationSecurity");
                // A null value means EnableEvents could not be read, so it is not restored
                // afterwards.
                object? events = TryGet(app, "EnableEvents");
                try
                {
                    Set(app, "AutomationSecurity", 3); // msoAutomationSecurityForceDisable
                    TrySet(app, "EnableEvents", false);
                    document = Call(documents!, "Open",
                                    path, 0 /* Do not update links */, true /* read-only */,
                                    Type.Missing, "");
                }
                finally
                {
                    Set(app, "AutomationSecurity", security!);
                    if (events is not null) TrySet(app, "EnableEvents", events);
                }
                try
                {
                    // Excel's export takes the format before the file name, the reverse of Word's
                    // order.
                    Call(document!, "ExportAsFixedFormat",
                         0 /* xlTypePDF */, output);
                }
                finally { TryClose(document!, false); }
            }
        }
        finally
        {
            // The document and its collection are released before the application.
            Release(document); Release(documents);
            if (app is not null)
            {
                if (started)
                {
                    // Only quit the fresh hidden automation session.
                    try { Call(app, "Quit"); } catch (Exception ex)
                        when (ex is COMException or TargetInvocationException)
                    {
                        // A mid-export failure may leave document/COM state invalid. Never
                        // block the exact process/file cleanup initiated by the caller.
                    }
                }
                // The COM reference is released even when a reused instance is left running.
                Release(app);
            }
        }
    }

    /// <summary>
    /// Skipping close errors lets Export's finally block still release objects and quit Office.
    /// </summary>
    private static void TryClose(object document, object saveChanges)
    {
        try { Call(document, "Close", saveChanges); }
        catch (Exception ex) when (ex is COMException or TargetInvocationException)
        {
            // A mid-export failure may leave document/COM state invalid. Never
            // block the exact process/file cleanup initiated by the caller.
        }
    }

    // Late binding avoids any Office interop assembly reference and lets
    // optional properties be missing.
    private static object? Get(object target, string name) =>
        target.GetType().InvokeMember(
            name, BindingFlags.GetProperty, null, target, null);
    private static void Set(object target, string name, object value) =>
        target.GetType().InvokeMember(
            name, BindingFlags.SetProperty, null, target, [value]);
    /// <summary>
    /// Returns null when the member is missing or fails, so a caller cannot tell this apart from a
    /// property whose value is null.
    /// </summary>
    private static object? TryGet(object target, string name)
    {
        try { return Get(target, name); }
        catch (Exception ex) when (ex is COMException
                                       or TargetInvocationException
                                       or MissingMethodException)
        {
            return null;
        }
    }
    private static void TrySet(object target, string name, object value)
    {
        try { Set(target, name, value); }
        catch (Exception ex) when (ex is COMException
                                       or TargetInvocationException
                                       or MissingMethodException)
        {
        }
    }
    /// <summary>
    /// Arguments are positional and must follow the Office method's parameter order.
    /// </summary>
    private static object Call(object target, string name, params object[] arguments) =>
        target.GetType().InvokeMember(
            name, BindingFlags.InvokeMethod, null, target, arguments)!;
    /// <summary>
    /// FinalReleaseComObject drops every runtime reference to the COM object. Objects that are not
    /// COM objects, such as ones from a supplied factory, are left alone.
    /// </summary>
    private static void Release(object? com)
    {
        if (com is not null && Marshal.IsComObject(com))
            Marshal.FinalReleaseComObject(com);
    }
}
