namespace KillerPDF.Presentation;

/// <summary>
/// Stand-in for the native HDR transport (a D3D11 device, a DXGI swap chain and a DirectComposition
/// visual in the owned viewport window), a renderer that is not part of this build. Its device
/// never comes up: <see cref="Initialize"/> fails as D3D11CreateDevice would without a usable
/// adapter, and <see cref="WindowsPdfFramePresenter"/> then reports the fallback and the viewer
/// stays on its SDR path.
/// </summary>
internal sealed class WindowsPdfNativeTransport(int width, int height) : IDisposable
{
    /// <summary>DXGI_ERROR_UNSUPPORTED.</summary>
    private const int Unsupported = unchecked((int)0x887A0004);

    internal int Width { get; private set; } = width;
    internal int Height { get; private set; } = height;

    /// <summary>Never initialised, so never lost.</summary>
    internal bool IsStale => false;

    internal void Initialize(nint ownedWindow) => throw new NativeFailure("D3D11CreateDevice", Unsupported);

    internal void Resize(int width, int height) => (Width, Height) = (width, height);

    internal void Upload(Half[] premultipliedLinearRgba) => throw new NativeFailure("Upload", Unsupported);

    internal void AttachRoot() => throw new NativeFailure("AttachRoot", Unsupported);

    internal void Present() => throw new NativeFailure("Present", Unsupported);

    internal void Commit() => throw new NativeFailure("Commit", Unsupported);

    public void Dispose()
    {
    }

    /// <summary>A native call that failed: the operation's name and its HRESULT.</summary>
    internal sealed class NativeFailure : Exception
    {
        internal NativeFailure(string operation, int hresult) : base(operation + " failed.")
        {
            Operation = operation;
            HResult = hresult;
        }

        internal string Operation { get; }
    }
}
