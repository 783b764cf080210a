using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace KillerPDF.Services;

/// <summary>
/// Local COM server behind the Explorer open command. It registers its class
/// object for one activation and hands back the submitted paths.
/// </summary>
internal static partial class ExplorerOpenServer
{
    internal const string Switch = "--explorer-open";
    internal static readonly Guid ClassId =
        new("CF1944D6-20B1-4AB0-B64C-C03F6AF2CD4C");
    internal static readonly TimeSpan CallWait = TimeSpan.FromSeconds(30);
    internal static string ClassIdText => ClassId.ToString("B").ToUpperInvariant();

    internal static readonly StrategyBasedComWrappers Wrappers = new();

    internal static bool IsServerLaunch(IEnumerable<string> args)
        => args.Any(arg => string.Equals(arg, Switch, StringComparison.OrdinalIgnoreCase));

    internal static object CreateClassFactory(Action<ExplorerOpenRequest> onExecute)
        => new ClassFactory(onExecute);

    /// <summary>Receives one activation and returns its submitted paths.</summary>
    internal static ExplorerOpenRequest? Serve()
    {
        ExplorerOpenRequest? received = null;
        var executed = new ManualResetEventSlim();
        object factory = CreateClassFactory(request =>
        {
            // Only the first activation is kept; later ones cannot overwrite it.
            Interlocked.CompareExchange(ref received, request, null);
            executed.Set();
        });
        IntPtr unknown = Wrappers.GetOrCreateComInterfaceForObject(
            factory, CreateComInterfaceFlags.None);
        // Keeps the multithreaded apartment alive while the registrar thread serves calls.
        CoIncrementMTAUsage(out _);
        var registrar = new Thread(() => Register(unknown, executed))
        { IsBackground = true, Name = "KillerPDF-ExplorerOpen" };
        // Registration happens on an MTA thread so incoming calls do not need this thread's
        // message loop.
        registrar.SetApartmentState(ApartmentState.MTA);
        registrar.Start();
        // Serve blocks until the activation ran or CallWait expired.
        registrar.Join();
        Marshal.Release(unknown);
        return Volatile.Read(ref received);
    }

    private static unsafe void Register(IntPtr factory, ManualResetEventSlim executed)
    {
        Guid classId = ClassId;
        uint cookie;
        // Context 0x4 registers a local server; flags 0 make this a one-use registration, so one
        // activation is served.
        if (CoRegisterClassObject(&classId, factory, 0x4, 0, &cookie) < 0)
            return; // Never strand the Explorer call for the full timeout.
        // Waits until Execute has run, or at most 30 seconds, before revoking.
        executed.Wait(CallWait);
        CoRevokeClassObject(cookie);
    }

    [LibraryImport("ole32.dll")]
    private static unsafe partial int CoRegisterClassObject(
        Guid* classId, nint unknown, uint context, uint flags, uint* cookie);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoRevokeClassObject(uint cookie);

    [LibraryImport("ole32.dll")]
    private static partial int CoIncrementMTAUsage(out nint cookie);

    [GeneratedComClass]
    private sealed partial class ClassFactory(Action<ExplorerOpenRequest> onExecute)
        : IClassFactory
    {
        public int LockServer(int keepLoaded) => 0;

        /// <summary>
        /// Hands out one open command carrying this factory's callback; aggregation is refused.
        /// </summary>
        public unsafe int CreateInstance(nint outer, Guid* iid, nint* instance)
        {
            *instance = 0;
            if (outer != 0) return unchecked((int)0x80040110); // CLASS_E_NOAGGREGATION
            nint unknown = Wrappers.GetOrCreateComInterfaceForObject(new OpenCommand(onExecute), CreateComInterfaceFlags.None);
            try { return Marshal.QueryInterface(unknown, in *iid, out *instance); }
            finally { Marshal.Release(unknown); }
        }
    }

    [GeneratedComClass]
    private sealed partial class OpenCommand(Action<ExplorerOpenRequest> onExecute)
        : IExecuteCommand, IObjectWithSelection
    {
        private const uint MkShift = 0x4;
        private IReadOnlyList<string> _paths = [];
        private uint _keyState;

        public int SetSelection(nint array)
        {
            _paths = array == 0 ? [] : ShellItems.Paths(array);
            return 0;
        }

        // The selection is never handed back out.
        public unsafe int GetSelection(Guid* iid, nint* result)
        {
            *result = 0;
            // Returns E_NOINTERFACE with a null result.
            return unchecked((int)0x80004002);
        }

        // Explorer's live modifier state decides whether a summon may replace
        // the current window or must add a second one.
        public int SetKeyState(uint keyState) { _keyState = keyState; return 0; }
        public int SetParameters(nint parameters) => 0;
        public int SetPosition(long point) => 0;
        public int SetShowWindow(int show) => 0;
        public int SetNoShowUI(int noShowUi) => 0;
        public int SetDirectory(nint directory) => 0;

        public int Execute()
        {
            // MkShift tests the Shift bit of the key state; Shift asks for a new window.
            onExecute(new ExplorerOpenRequest(_paths, (_keyState & MkShift) != 0));
            return 0;
        }
    }
}

/// <summary>A normalized Explorer activation: its documents and whether it
/// asked for a new window.</summary>
internal sealed record ExplorerOpenRequest(
    IReadOnlyList<string> Paths, bool NewWindow);
