using System.Collections.Generic;
using Microsoft.Win32;

namespace KillerPDF.Services;

/// <summary>
/// Writes and removes KillerPDF's Default Apps registration: ProgIds, open and print verbs, the Applications
/// identity, the image conversion verb and the Capabilities entry under <c>Software\KillerPDF</c>. Nothing here
/// writes the default value of an extension key, so the user's own choice of handler stays untouched.
/// </summary>
static class FileAssociationRegistry
{
    /// <summary>
    /// .djv and .djvu share the KillerPDF.djvu ProgId, so Register writes that ProgId twice with
    /// the same values. Unregister deletes it on the first pass and finds nothing on the second,
    /// which is harmless because missing keys are not treated as errors.
    /// </summary>
    internal static readonly IReadOnlyList<FileType> Types =
    [
        new(".pdf", "KillerPDF.pdf", "PDF Document"),
        new(".epub", "KillerPDF.epub", "EPUB Book"),
        new(".djvu", "KillerPDF.djvu", "DjVu Document"),
        new(".djv", "KillerPDF.djvu", "DjVu Document"),
    ];

    internal sealed record FileType(string Extension, string ProgId, string Description);
    internal const string ImageProgId = "KillerPDF.image";
    internal const string ImageVerb = "KillerPDF.ImagesToPdf";
    internal const string ImageVerbEnglishLabel = "Save as KillerPDF";

    internal static void Register(RegistryKey root, string exePath, string pdfIconReference, string appName,
        string urlScheme, string imageVerbLabel = ImageVerbEnglishLabel, bool commandHandler = false)
    {
        // Every open command passes the quoted file path as %1.
        var exeRef = "\"" + exePath + "\"";
        // The quotes keep a path with spaces as one argument. For example, C:\Program
        // Files\KillerPDF\KillerPDF.exe becomes "C:\Program Files\KillerPDF\KillerPDF.exe" "%1".
        var command = exeRef + " \"%1\"";

        // The COM server behind DelegateExecute is registered only when the open verbs reference it;
        // otherwise any earlier registration of it is removed.
        if (commandHandler)
            RegisterExplorerOpen(root, exePath);
        else
            RemoveExplorerOpen(root);

        foreach (var type in Types)
        {
            // CreateSubKey opens a key that already exists, so running Register again overwrites
            // values instead of failing.
            using (var progId = root.CreateSubKey($@"Software\Classes\{type.ProgId}"))
                progId!.SetValue("", type.Description);
            // Only .pdf uses the caller's icon reference; every other type uses the executable's
            // first icon (index 0).
            using (var icon = root.CreateSubKey($@"Software\Classes\{type.ProgId}\DefaultIcon"))
                icon!.SetValue("", type.Extension == ".pdf" ? pdfIconReference : exePath + ",0");
            RegisterOpenVerb(root, $@"Software\Classes\{type.ProgId}", command, commandHandler);
            // The PDF ProgId belongs to .pdf alone, so its print verbs need no AppliesTo filter.
            if (type.Extension == ".pdf")
                RegisterPrintVerbs(root, $@"Software\Classes\{type.ProgId}", exePath, pdfOnly: false);

            // The recommendation for the "Open with" menu, written under OpenWithProgids rather than as the
            // extension's default value.
            using (var recommended = root.CreateSubKey($@"Software\Classes\{type.Extension}\OpenWithProgids"))
                recommended!.SetValue(type.ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }

        // The Applications identity of each executable name, with its friendly name, verbs and supported types.
        foreach (var exeName in new[] { "KillerPDF.App.exe", "KillerPDF.exe" })
        {
            var key = $@"Software\Classes\Applications\{exeName}";
            using (var app = root.CreateSubKey(key))
                app!.SetValue("FriendlyAppName", appName);
            RegisterOpenVerb(root, key, command, commandHandler);
            // Print and Printto on this identity apply to PDF files only.
            RegisterPrintVerbs(root, key, exePath, pdfOnly: true);
            // The handle is disposed at the end of each iteration, before the next executable name
            // is handled.
            using var supported = root.CreateSubKey($@"{key}\SupportedTypes")!;
            foreach (var type in Types) supported.SetValue(type.Extension, "");
            // Image extensions are listed as well, so this identity also accepts images.
            foreach (var extension in ImagesToPdfPlan.Extensions) supported.SetValue(extension, "");
        }
        RegisterImages(root, exePath, command, imageVerbLabel);

        // Capabilities and RegisteredApplications make KillerPDF selectable in Default Apps.
        using (var cap = root.CreateSubKey(@"Software\KillerPDF\Capabilities"))
        {
            cap!.SetValue("ApplicationName", appName);
            cap.SetValue("ApplicationDescription", "Lightweight PDF viewer and editor");
        }
        using (var assoc = root.CreateSubKey(@"Software\KillerPDF\Capabilities\FileAssociations"))
            foreach (var type in Types) assoc!.SetValue(type.Extension, type.ProgId);
        using (var urls = root.CreateSubKey(@"Software\KillerPDF\Capabilities\UrlAssociations"))
            urls!.SetValue(urlScheme, urlScheme);
        using (var registered = root.CreateSubKey(@"Software\RegisteredApplications"))
            registered!.SetValue(appName, @"Software\KillerPDF\Capabilities");
    }

    static void RegisterImages(RegistryKey root, string exePath, string command, string verbLabel)
    {
        using (var progId = root.CreateSubKey(@"Software\Classes\" + ImageProgId))
            progId!.SetValue("", "Image");
        using (var icon = root.CreateSubKey(@"Software\Classes\" + ImageProgId + @"\DefaultIcon"))
            icon!.SetValue("", exePath + ",0");
        // MultiSelectModel "Player" keeps the verb offered when many files are selected.
        using (var open = root.CreateSubKey(@"Software\Classes\" + ImageProgId + @"\shell\open"))
            open!.SetValue("MultiSelectModel", "Player");
        using (var commandKey = root.CreateSubKey(@"Software\Classes\" + ImageProgId + @"\shell\open\command"))
            commandKey!.SetValue("", command);
        foreach (var extension in ImagesToPdfPlan.Extensions)
        {
            // The ProgId name is what matters here; the value itself carries no data.
            using (var recommended = root.CreateSubKey($@"Software\Classes\{extension}\OpenWithProgids"))
                recommended!.SetValue(ImageProgId, Array.Empty<byte>(), RegistryValueKind.None);
            // A verb under SystemFileAssociations appears for the extension whichever ProgId
            // currently owns it.
            var key = $@"Software\Classes\SystemFileAssociations\{extension}\shell\{ImageVerb}";
            using (var verb = root.CreateSubKey(key))
            {
                // A blank label deliberately uses the installed English fallback instead of an empty menu item.
                verb!.SetValue("MUIVerb", string.IsNullOrWhiteSpace(verbLabel)
                    ? ImageVerbEnglishLabel
                    : verbLabel);
                verb.SetValue("Icon", exePath + ",0");
                verb.SetValue("MultiSelectModel", "Player");
            }
            using var commandKey = root.CreateSubKey(key + @"\command")!;
            // The executable receives --images-to-pdf followed by the quoted file path.
            commandKey.SetValue("", $"\"{exePath}\" --images-to-pdf \"%1\"");
        }
    }


    static void RegisterOpenVerb(RegistryKey root, string classKey, string command, bool commandHandler)
    {
        using (var open = root.CreateSubKey(classKey + @"\shell\open"))
            open!.SetValue("MultiSelectModel", "Player");
        using var cmd = root.CreateSubKey(classKey + @"\shell\open\command")!;
        cmd.SetValue("", command);
        // Only with the command handler does the verb get the DelegateExecute GUID; otherwise it is removed so
        // the plain command line is used.
        if (commandHandler)
            cmd.SetValue("DelegateExecute", ExplorerOpenServer.ClassIdText);
        else
            cmd.DeleteValue("DelegateExecute", throwOnMissingValue: false);
    }

    // The class key of the local COM server KillerPDF serves for DelegateExecute.
    static string ExplorerOpenClassKey => @"Software\Classes\CLSID\" + ExplorerOpenServer.ClassIdText;

    /// <summary>
    /// Only the class key of this server is deleted; CLSID itself goes only when nothing else is
    /// left in it.
    /// </summary>
    static void RemoveExplorerOpen(RegistryKey root)
    {
        root.DeleteSubKeyTree(ExplorerOpenClassKey, throwOnMissingSubKey: false);
        DeleteEmptyKeys(root, @"Software\Classes\CLSID");
    }

    static void RegisterExplorerOpen(RegistryKey root, string exePath)
    {
        using (var handler = root.CreateSubKey(ExplorerOpenClassKey))
            handler!.SetValue("", "KillerPDF Explorer open");
        using var server = root.CreateSubKey(ExplorerOpenClassKey + @"\LocalServer32")!;
        // COM starts this command line when the DelegateExecute class is activated.
        server.SetValue("", "\"" + exePath + "\" " + ExplorerOpenServer.Switch);
    }

    static void RegisterPrintVerbs(RegistryKey root, string classKey, string exePath, bool pdfOnly)
    {
        // The shell passes the chosen printer name as %2 for printto.
        foreach (var (verb, action) in new[]
                 {
                     ("print", "--print \"%1\" --shell"),
                     ("printto", "--print \"%1\" --printer \"%2\" --shell")
                 })
        {
            // The verb key is created even without AppliesTo, so the verb exists for every type.
            using (var key = root.CreateSubKey(classKey + @"\shell\" + verb))
            {
                if (pdfOnly)
                    key!.SetValue("AppliesTo", "System.FileExtension:=.pdf");
            }
            using var command = root.CreateSubKey(classKey + @"\shell\" + verb + @"\command")!;
            command.SetValue("", "\"" + exePath + "\" " + action);
        }
    }

    /// <summary>
    /// Removes everything <see cref="Register"/> wrote under <paramref name="root"/>. A UserChoice key is never
    /// touched, and each step is best effort.
    /// </summary>
    internal static void Unregister(RegistryKey root, string appName)
    {
        foreach (var type in Types)
        {
            // The ProgId is entirely ours, so its whole tree goes.
            try { root.DeleteSubKeyTree($@"Software\Classes\{type.ProgId}", throwOnMissingSubKey: false); }
            catch { }

            // Only our own recommendation value, and only if the parent key is empty afterwards.
            var extensionPath = $@"Software\Classes\{type.Extension}";
            try
            {
                // OpenSubKey returns null for a missing key, and the null check then skips the
                // deletion.
                using (var open = root.OpenSubKey(extensionPath + @"\OpenWithProgids", writable: true))
                    open?.DeleteValue(type.ProgId, false);
                // Deletion stops at the first key that still holds something. An extension key
                // with a default value or other subkeys therefore stays.
                DeleteEmptyKeys(root, extensionPath + @"\OpenWithProgids", extensionPath);
            }
            catch { }
        }
        try { RemoveExplorerOpen(root); } catch { }
        try { root.DeleteSubKeyTree(@"Software\Classes\" + ImageProgId, false); } catch { }
        foreach (var extension in ImagesToPdfPlan.Extensions)
        {
            var extensionPath = $@"Software\Classes\{extension}";
            try
            {
                using (var open = root.OpenSubKey(extensionPath + @"\OpenWithProgids", writable: true))
                    open?.DeleteValue(ImageProgId, false);
                DeleteEmptyKeys(root, extensionPath + @"\OpenWithProgids", extensionPath);
            }
            catch { }
            var systemPath = $@"Software\Classes\SystemFileAssociations\{extension}";
            try
            {
                // Only our verb is removed; other verbs under the same shell key are kept.
                root.DeleteSubKeyTree(systemPath + @"\shell\" + ImageVerb, false);
                DeleteEmptyKeys(root, systemPath + @"\shell", systemPath);
            }
            catch { }
        }
        // This key is deleted only when every extension key under it has gone.
        try { DeleteEmptyKeys(root, @"Software\Classes\SystemFileAssociations"); } catch { }
        try { root.DeleteSubKeyTree(@"Software\Classes\Applications\KillerPDF.App.exe", throwOnMissingSubKey: false); }
        catch { }
        try { root.DeleteSubKeyTree(@"Software\Classes\Applications\KillerPDF.exe", throwOnMissingSubKey: false); }
        catch { }
        try { root.DeleteSubKeyTree(@"Software\KillerPDF\Capabilities", throwOnMissingSubKey: false); }
        catch { }
        try
        {
            // Only the value named after appName is removed; other registered applications stay.
            using var registered = root.OpenSubKey(@"Software\RegisteredApplications", writable: true);
            registered?.DeleteValue(appName, throwOnMissingValue: false);
        }
        catch { }
    }


    /// <summary>
    /// Deletes the given keys, deepest first, while they are empty, and stops at the first one that still holds
    /// subkeys or values. Missing keys are skipped.
    /// </summary>
    static void DeleteEmptyKeys(RegistryKey root, params string[] deepestFirst)
    {
        foreach (var path in deepestFirst)
        {
            using (var key = root.OpenSubKey(path))
            {
                // A missing key does not stop the walk, because its parent may still be empty.
                if (key is null) continue;
                // Break rather than continue: a parent of a key that is not empty is itself not
                // empty.
                if (key.SubKeyCount > 0 || key.ValueCount > 0) break;
            }
            // The handle is closed before the key is deleted.
            root.DeleteSubKey(path, throwOnMissingSubKey: false);
        }
    }
}
