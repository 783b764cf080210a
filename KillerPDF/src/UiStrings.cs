namespace KillerPDF;

/// <summary>Resource keys shared by several dialogs.</summary>
internal static class UiStrings
{
    internal static class Key
    {
        internal const string OK = "Str_Btn_OK";
    }
}
