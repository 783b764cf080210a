/*
 * Declares the Win32 structs and Shell COM interfaces that a preview-pane handler exchanges with
 * its host, plus two helpers every handler call relies on. PreviewUiThread lazily starts one
 * background STA thread that runs a WPF dispatcher with per-monitor DPI awareness. Its Invoke
 * overloads marshal work onto that thread and block the caller until it finishes. PreviewStrings
 * picks one language table from the UI culture when the type is first used, and serves every label
 * and message from it. The interface declarations mirror native vtables, so their method order and
 * signatures fix how the host and handler call each other.
 */
using KillerPDF.Services;
using Microsoft.Win32;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace KillerPDF.PreviewHandler;

/// <summary>
/// Same layout as Win32 RECT, so the field order must stay Left, Top, Right, Bottom; Right and
/// Bottom are edges, so the width is Right minus Left.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

/// <summary>
/// Same layout as Win32 MSG, with the POINT member flattened into X and Y; reordering fields breaks
/// the ref marshalling in TranslateAccelerator.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeMessage
{
    public nint Window;
    public uint Message;
    public nint WParam;
    public nint LParam;
    public uint Time;
    public int X;
    public int Y;
}

internal static partial class PreviewUiThread
{
    /// <summary>
    /// Win32 defines -4 as the pseudo-handle for the per-monitor v2 awareness context.
    /// </summary>
    private static readonly nint PerMonitorAwareV2 = new(-4);

    /// <summary>
    /// The default Lazy mode is thread-safe, so racing first calls still start exactly one thread;
    /// an exception thrown by Start is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Dispatcher> Owner = new(Start);

    /// <summary>
    /// Runs the action inline when already on the UI thread; otherwise the caller blocks until it
    /// completes there, and an exception it throws surfaces in the caller.
    /// </summary>
    internal static void Invoke(Action action)
    {
        var dispatcher = Owner.Value;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    /// <summary>
    /// Same as the action overload, but hands the action's result back to the calling thread.
    /// </summary>
    internal static T Invoke<T>(Func<T> action)
    {
        var dispatcher = Owner.Value;
        return dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
    }

    /// <summary>
    /// Starts the UI thread and blocks until its dispatcher is pumping, or until startup has
    /// failed.
    /// </summary>
    private static Dispatcher Start()
    {
        // RunContinuationsAsynchronously keeps anything waiting on the task from running on the UI
        // thread inside TrySetResult.
        var ready = new TaskCompletionSource<Dispatcher>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                // Set before WPF creates any window on this thread so content scales per monitor;
                // the return value is ignored, so on failure the thread keeps its existing
                // awareness.
                SetThreadDpiAwarenessContext(PerMonitorAwareV2);
                var dispatcher = Dispatcher.CurrentDispatcher;
                // Queued before Run, this fires only once the message loop is actually running, so
                // the first Invoke never targets a dispatcher that is not pumping yet.
                _ = dispatcher.BeginInvoke(DispatcherPriority.Send, () => ready.TrySetResult(dispatcher));
                Dispatcher.Run();
            }
            catch (Exception exception)
            {
                // Startup failure reaches the thread blocked in Start instead of leaving it
                // waiting forever.
                _ = ready.TrySetException(exception);
            }
        })
        {
            // A background thread does not keep the host process alive after its other threads
            // end.
            IsBackground = true,
            Name = "KillerPDF preview UI"
        };
        // WPF requires an STA thread, and the apartment must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Synchronous wait: a startup exception is rethrown here on the calling thread.
        return ready.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Binds to the user32 export at build time; the enclosing class must stay partial for this
    /// declaration to compile.
    /// </summary>
    [LibraryImport("user32.dll")]
    private static partial nint SetThreadDpiAwarenessContext(nint context);
}

internal static class PreviewStrings
{
    /// <summary>
    /// The first seven keys index a Tables row by position; Incomplete and Retry index a
    /// PageProblems row, offset by Incomplete.
    /// </summary>
    internal enum Key { FitWidth, FitPage, ZoomOut, ZoomIn, Open, Protected, Failed, Incomplete, Retry }

    /// <summary>
    /// Each row must hold seven strings in Key order, and en-US must stay present because Resolve
    /// falls back to it; lookups ignore case.
    /// </summary>
    private static readonly Dictionary<string, string[]> Tables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en-US"] = ["Fit width", "Fit page", "Zoom out", "Zoom in", "Open in KillerPDF", "This PDF is password protected. Open it in KillerPDF to enter the password.", "This PDF could not be previewed."],
        ["bn"] = ["প্রস্থে মানান", "পৃষ্ঠায় মানান", "ছোট করুন", "বড় করুন", "KillerPDF-এ খুলুন", "এই PDF পাসওয়ার্ড দিয়ে সুরক্ষিত। পাসওয়ার্ড দিতে এটি KillerPDF-এ খুলুন।", "এই PDF-এর প্রিভিউ দেখানো যায়নি।"],
        ["cs-CZ"] = ["Přizpůsobit šířce", "Přizpůsobit stránce", "Oddálit", "Přiblížit", "Otevřít v KillerPDF", "Toto PDF je chráněno heslem. Otevřete ho v KillerPDF a zadejte heslo.", "Náhled tohoto PDF nelze zobrazit."],
        ["de-DE"] = ["Breite anpassen", "Seite anpassen", "Verkleinern", "Vergrößern", "In KillerPDF öffnen", "Diese PDF ist kennwortgeschützt. Öffnen Sie sie in KillerPDF, um das Kennwort einzugeben.", "Für diese PDF kann keine Vorschau angezeigt werden."],
        ["es"] = ["Ajustar al ancho", "Ajustar a la página", "Alejar", "Acercar", "Abrir en KillerPDF", "Este PDF está protegido con contraseña. Ábralo en KillerPDF para escribir la contraseña.", "No se puede mostrar la vista previa de este PDF."],
        ["fr-FR"] = ["Ajuster à la largeur", "Ajuster à la page", "Zoom arrière", "Zoom avant", "Ouvrir dans KillerPDF", "Ce PDF est protégé par un mot de passe. Ouvrez-le dans KillerPDF pour saisir le mot de passe.", "Impossible d'afficher l'aperçu de ce PDF."],
        ["hu-HU"] = ["Szélességhez igazítás", "Oldalhoz igazítás", "Kicsinyítés", "Nagyítás", "Megnyitás a KillerPDF-ben", "Ez a PDF jelszóval védett. Nyissa meg a KillerPDF-ben a jelszó megadásához.", "Ennek a PDF-nek nem jeleníthető meg az előnézete."],
        ["it-IT"] = ["Adatta alla larghezza", "Adatta alla pagina", "Riduci", "Ingrandisci", "Apri in KillerPDF", "Questo PDF è protetto da password. Aprilo in KillerPDF per inserire la password.", "Impossibile visualizzare l'anteprima di questo PDF."],
        ["ja-JP"] = ["幅に合わせる", "ページに合わせる", "縮小", "拡大", "KillerPDF で開く", "この PDF はパスワードで保護されています。KillerPDF で開いてパスワードを入力してください。", "この PDF をプレビューできませんでした。"],
        ["kk-KZ"] = ["Ені бойынша", "Бет бойынша", "Кішірейту", "Үлкейту", "KillerPDF-те ашу", "Бұл PDF құпиясөзбен қорғалған. Құпиясөзді енгізу үшін оны KillerPDF-те ашыңыз.", "Бұл PDF-ті алдын ала қарау мүмкін болмады."],
        ["ko-KR"] = ["너비에 맞춤", "페이지에 맞춤", "축소", "확대", "KillerPDF에서 열기", "이 PDF는 암호로 보호되어 있습니다. 암호를 입력하려면 KillerPDF에서 여세요.", "이 PDF를 미리 볼 수 없습니다."],
        ["nb-NO"] = ["Tilpass bredde", "Tilpass side", "Zoom ut", "Zoom inn", "Åpne i KillerPDF", "Denne PDF-filen er passordbeskyttet. Åpne den i KillerPDF for å skrive inn passordet.", "Kan ikke forhåndsvise denne PDF-filen."],
        ["pl-PL"] = ["Dopasuj do szerokości", "Dopasuj do strony", "Pomniejsz", "Powiększ", "Otwórz w KillerPDF", "Ten plik PDF jest chroniony hasłem. Otwórz go w KillerPDF, aby wpisać hasło.", "Nie można wyświetlić podglądu tego pliku PDF."],
        ["pt-BR"] = ["Ajustar à largura", "Ajustar à página", "Reduzir", "Ampliar", "Abrir no KillerPDF", "Este PDF é protegido por senha. Abra-o no KillerPDF para digitar a senha.", "Não foi possível visualizar este PDF."],
        ["ru-RU"] = ["По ширине", "По странице", "Уменьшить", "Увеличить", "Открыть в KillerPDF", "Этот PDF защищен паролем. Откройте его в KillerPDF, чтобы ввести пароль.", "Не удалось показать предварительный просмотр этого PDF."],
        ["sl-SI"] = ["Prilagodi širini", "Prilagodi strani", "Pomanjšaj", "Povečaj", "Odpri v KillerPDF", "Ta PDF je zaščiten z geslom. Odprite ga v KillerPDF, da vnesete geslo.", "Predogleda tega PDF-ja ni bilo mogoče prikazati."],
        ["sv-SE"] = ["Anpassa till bredd", "Anpassa till sida", "Zooma ut", "Zooma in", "Öppna i KillerPDF", "Den här PDF-filen är lösenordsskyddad. Öppna den i KillerPDF för att ange lösenordet.", "Den här PDF-filen kunde inte förhandsgranskas."],
        ["tr-TR"] = ["Genişliğe sığdır", "Sayfaya sığdır", "Uzaklaştır", "Yakınlaştır", "KillerPDF'de aç", "Bu PDF parola korumalı. Parolayı girmek için KillerPDF'de açın.", "Bu PDF önizlenemedi."],
        ["uk-UA"] = ["За шириною", "За сторінкою", "Зменшити", "Збільшити", "Відкрити в KillerPDF", "Цей PDF захищено паролем. Відкрийте його в KillerPDF, щоб ввести пароль.", "Не вдалося показати попередній перегляд цього PDF."],
        ["vi-VN"] = ["Vừa chiều rộng", "Vừa trang", "Thu nhỏ", "Phóng to", "Mở trong KillerPDF", "PDF này được bảo vệ bằng mật khẩu. Hãy mở trong KillerPDF để nhập mật khẩu.", "Không thể xem trước PDF này."],
        ["zh-CN"] = ["适合宽度", "适合页面", "缩小", "放大", "在 KillerPDF 中打开", "此 PDF 受密码保护。请在 KillerPDF 中打开并输入密码。", "无法预览此 PDF。"],
        ["zh-TW"] = ["符合寬度", "符合頁面", "縮小", "放大", "在 KillerPDF 中開啟", "此 PDF 受密碼保護。請在 KillerPDF 中開啟並輸入密碼。", "無法預覽此 PDF。"]
    };

    /// <summary>
    /// Each row holds the Incomplete text and then the Retry label, and must use every key found in
    /// Tables, since Get indexes this table by the language resolved against Tables.
    /// </summary>
    private static readonly Dictionary<string, string[]> PageProblems = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en-US"] = ["This page could not be displayed completely.", "Retry"],
        ["bn"] = ["এই পৃষ্ঠাটি সম্পূর্ণভাবে দেখানো যায়নি।", "আবার চেষ্টা করুন"],
        ["cs-CZ"] = ["Tuto stránku nelze zobrazit úplně.", "Zkusit znovu"],
        ["de-DE"] = ["Diese Seite konnte nicht vollständig angezeigt werden.", "Erneut versuchen"],
        ["es"] = ["No se pudo mostrar esta página por completo.", "Reintentar"],
        ["fr-FR"] = ["Cette page n’a pas pu être affichée entièrement.", "Réessayer"],
        ["hu-HU"] = ["Ez az oldal nem jeleníthető meg teljes egészében.", "Újra"],
        ["it-IT"] = ["Non è stato possibile visualizzare completamente questa pagina.", "Riprova"],
        ["ja-JP"] = ["このページを完全に表示できませんでした。", "再試行"],
        ["kk-KZ"] = ["Бұл бетті толық көрсету мүмкін болмады.", "Қайталау"],
        ["ko-KR"] = ["이 페이지를 완전히 표시할 수 없습니다.", "다시 시도"],
        ["nb-NO"] = ["Denne siden kunne ikke vises fullstendig.", "Prøv igjen"],
        ["pl-PL"] = ["Nie można wyświetlić tej strony w całości.", "Spróbuj ponownie"],
        ["pt-BR"] = ["Não foi possível exibir esta página por completo.", "Tentar novamente"],
        ["ru-RU"] = ["Не удалось полностью отобразить эту страницу.", "Повторить"],
        ["sl-SI"] = ["Te strani ni bilo mogoče prikazati v celoti.", "Poskusi znova"],
        ["sv-SE"] = ["Den här sidan kunde inte visas helt.", "Försök igen"],
        ["tr-TR"] = ["Bu sayfa tam olarak görüntülenemedi.", "Yeniden dene"],
        ["uk-UA"] = ["Не вдалося повністю відобразити цю сторінку.", "Повторити"],
        ["vi-VN"] = ["Không thể hiển thị đầy đủ trang này.", "Thử lại"],
        ["zh-CN"] = ["无法完整显示此页面。", "重试"],
        ["zh-TW"] = ["無法完整顯示此頁面。", "重試"]
    };

    /// <summary>
    /// Static initializers run in text order, so both tables exist before Resolve runs; the choice
    /// is fixed for the process, and later culture changes are not picked up.
    /// </summary>
    private static readonly string Language = Resolve(CultureInfo.CurrentUICulture);
    private static readonly string[] Current = Tables[Language];

    /// <summary>
    /// Key.Failed (6) reads Current[6]; Key.Retry (8) reads PageProblems[Language][8 - 7], the
    /// second entry.
    /// </summary>
    internal static string Get(Key key) => key < Key.Incomplete ? Current[(int)key] : PageProblems[Language][(int)key - (int)Key.Incomplete];

    /// <summary>
    /// Chinese is split by script or region: zh-Hant-HK and zh-MO give zh-TW, while zh-SG and plain
    /// zh give zh-CN. Other cultures try an exact name first, so fr-FR matches itself. They then
    /// try the two-letter language, either as a whole key or as a key prefix: de-AT finds de-DE,
    /// es-MX finds es, and pt-PT finds pt-BR. Each language has a single key, so at most one key
    /// matches; anything unmatched, such as en-GB, gets en-US.
    /// </summary>
    internal static string Resolve(CultureInfo culture)
    {
        var name = culture.Name;
        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return name.Contains("Hant", StringComparison.OrdinalIgnoreCase) || name.EndsWith("-TW", StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith("-HK", StringComparison.OrdinalIgnoreCase) || name.EndsWith("-MO", StringComparison.OrdinalIgnoreCase) ? "zh-TW" : "zh-CN";
        if (Tables.ContainsKey(name)) return name;
        var language = culture.TwoLetterISOLanguageName;
        return Tables.Keys.FirstOrDefault(key => key.Equals(language, StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase)) ?? "en-US";
    }
}

/// <summary>
/// Method order must match the native vtable, so members cannot be reordered. Failure HRESULTs
/// become exceptions, except for TranslateAccelerator, which returns its HRESULT directly so that
/// S_FALSE ("not handled") stays a normal result.
/// </summary>
[ComImport(), Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPreviewHandler
{
    void SetWindow(nint window, ref NativeRect rect);
    void SetRect(ref NativeRect rect);
    void DoPreview();
    void Unload();
    void SetFocus();
    void QueryFocus(out nint window);
    [PreserveSig]
    int TranslateAccelerator(ref NativeMessage message);
}

/// <summary>
/// The host passes the file contents as a COM stream; mode carries STGM access flags.
/// </summary>
[ComImport(), Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInitializeWithStream
{
    void Initialize(IStream stream, uint mode);
}

/// <summary>
/// The host hands over its site object, through which the frame interface can be queried; GetSite
/// reports through its HRESULT instead of throwing.
/// </summary>
[ComImport(), Guid("fc4801a3-2ba9-11cf-a229-00aa003d7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IObjectWithSite
{
    void SetSite([MarshalAs(UnmanagedType.IUnknown)] object site);
    [PreserveSig]
    int GetSite(ref Guid interfaceId, out nint site);
}

/// <summary>
/// Declared as IUnknown-based, so only these two methods occupy the vtable after IUnknown, matching
/// the native interface.
/// </summary>
[ComImport(), Guid("00000114-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOleWindow
{
    [PreserveSig]
    int GetWindow(out nint window);
    [PreserveSig]
    int ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool enterMode);
}

/// <summary>
/// Host-side frame; keystrokes the handler does not consume can be offered to it through
/// TranslateAccelerator. GetWindowContext writes into caller-supplied memory passed as a raw
/// pointer.
/// </summary>
[ComImport(), Guid("fec87aaf-35f9-447a-adb7-20234491401a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPreviewHandlerFrame
{
    void GetWindowContext(nint info);
    [PreserveSig]
    int TranslateAccelerator(ref NativeMessage message);
}

/// <summary>
/// Colors are COLORREF values with the byte order 0x00BBGGRR; the font argument is a raw pointer to
/// a LOGFONTW.
/// </summary>
[ComImport(), Guid("196bf9a5-b346-4ef0-aa1e-5dcdb76768b1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPreviewHandlerVisuals
{
    void SetBackgroundColor(uint color);
    void SetFont(nint font);
    void SetTextColor(uint color);
}
