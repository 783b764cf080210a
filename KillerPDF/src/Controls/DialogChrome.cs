namespace KillerPDF.Controls;

/// <summary>The name the dialogs' chrome and the app's local caches go by.</summary>
internal static class DialogChrome
{
    internal static string AppName => "KillerPDF";
}
