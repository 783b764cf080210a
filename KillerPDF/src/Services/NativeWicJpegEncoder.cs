/*
 * Turns a caller-supplied buffer of 8-bit gray or RGB samples into JPEG bytes by driving the
 * Windows Imaging Component encoder through raw COM vtable calls instead of managed wrappers.
 * EncodePhoto initializes COM on the calling thread and creates the factory, then the encoder, an
 * in-memory stream, a frame and its property bag, in that order. It then feeds pixel rows in
 * fixed-size chunks and commits the frame before the encoder. Finally it copies the finished
 * stream out of its global memory block. Get resolves each interface method by slot, and
 * WriteOption fills the property-bag structs defined at the bottom.
 */
using System.Runtime.InteropServices;

namespace KillerPDF.Services;

/// <summary>
/// Encodes already-decoded photo samples as an SOF0 JPEG through Windows Imaging
/// Component COM.
/// </summary>
internal static partial class NativeWicJpegEncoder
{
    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(
        ref Guid clsid,
        nint outer,
        uint context,
        ref Guid iid,
        out nint instance);

    [LibraryImport("ole32.dll")]
    private static partial int CoInitializeEx(nint reserved, uint mode);

    [LibraryImport("ole32.dll")]
    private static partial void CoUninitialize();

    [LibraryImport("ole32.dll")]
    private static partial int CreateStreamOnHGlobal(
        nint memory,
        int deleteOnRelease,
        out nint stream);

    [LibraryImport("kernel32.dll")]
    private static partial nint GlobalLock(nint memory);

    [LibraryImport("kernel32.dll")]
    private static partial int GlobalUnlock(nint memory);

    [LibraryImport("ole32.dll")]
    private static partial int GetHGlobalFromStream(nint stream, out nint memory);

    /// <summary>
    /// Samples are row-major and tightly packed, with no row padding, and RGB order is expected for
    /// three components. Cancellation is checked before setup, before each chunk and around the
    /// commits, so a cancelled call throws instead of returning partial output.
    /// </summary>
    internal static unsafe byte[] EncodePhoto(
        ReadOnlySpan<byte> samples,
        int width,
        int height,
        int components,
        int quality,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (components != 1 && components != 3)
            throw new ArgumentOutOfRangeException(nameof(components));
        // The product is computed in long so large sizes cannot wrap; for example 100×70 RGB must
        // supply exactly 21000 bytes.
        if ((long)width * height * components != samples.Length)
            throw new ArgumentException("JPEG samples do not match the image dimensions.", nameof(samples));
        if (quality is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(quality));

        int coMode = CoInitializeEx(0, 0);
        // Any failure other than this one specific code throws, and that code is tolerated without
        // raising.
        if (coMode < 0 && coMode != unchecked((int)0x80010106))
            Marshal.ThrowExceptionForHR(coMode);
        nint factory = 0;
        nint encoder = 0;
        nint frame = 0;
        nint properties = 0;
        nint stream = 0;
        // Set only after AddMemoryPressure succeeds, so the finally block removes exactly the
        // pressure that was added.
        bool pressureReported = false;
        try
        {
            // CLSID_WICImagingFactory1 and IID_IWICImagingFactory.
            Guid factoryClsid = new("cacaf262-9370-4615-a13b-9f5539da4c0a");
            Guid factoryIid = new("ec5ec8a9-c395-4314-9c77-54d7a935ff70");
            Marshal.ThrowExceptionForHR(CoCreateInstance(ref factoryClsid, 0, 1, ref factoryIid, out factory));
            // GUID_ContainerFormatJpeg
            Guid jpeg = new("19e4a5aa-5662-4fc5-a0c0-1758028e1057");
            Marshal.ThrowExceptionForHR(Get<CreateEncoder>(factory, 8)(factory, ref jpeg, 0, out encoder));
            // The stream owns a growable global memory block that is freed when the stream is
            // released, so the bytes must be copied out before the finally block runs.
            Marshal.ThrowExceptionForHR(CreateStreamOnHGlobal(0, 1, out stream));
            GC.AddMemoryPressure(samples.Length);
            pressureReported = true;
            Marshal.ThrowExceptionForHR(Get<InitializeEncoder>(encoder, 3)(encoder, stream, 2));
            Marshal.ThrowExceptionForHR(Get<CreateFrame>(encoder, 10)(encoder, out frame, out properties));
            // The 1–100 quality is scaled to a float fraction, so 75 becomes 0.75f, and the type
            // tag matches the Float field being set.
            WriteOption(properties, "ImageQuality", new Variant { Type = 4, Float = quality / 100f });
            // YCbCr 4:4:4 subsampling.
            WriteOption(properties, "JpegYCrCbSubsampling", new Variant { Type = 17, Byte = 3 });
            Marshal.ThrowExceptionForHR(Get<InitializeFrame>(frame, 3)(frame, properties));
            Marshal.ThrowExceptionForHR(Get<SetSize>(frame, 4)(frame, (uint)width, (uint)height));
            Marshal.ThrowExceptionForHR(Get<SetResolution>(frame, 5)(frame, 96, 96));
            Guid requestedFormat = components == 3
                ? new("6fddc324-4e03-4bfe-b185-3d77768dc90c") // GUID_WICPixelFormat24bppBGR
                : new("6fddc324-4e03-4bfe-b185-3d77768dc908"); // GUID_WICPixelFormat8bppGray
            // SetPixelFormat may overwrite its ref argument with a format it prefers, so a copy is
            // passed and compared afterward; raw bytes in any other layout would be misread.
            Guid pixelFormat = requestedFormat;
            Marshal.ThrowExceptionForHR(Get<SetPixelFormat>(frame, 6)(frame, ref pixelFormat));
            if (pixelFormat != requestedFormat)
                throw new NotSupportedException("The photo JPEG encoder changed the requested pixel format.");

            // Bytes per row. With width 100 and three components this is 300.
            int stride = checked(width * components);
            // BGR swapping is confined to one chunk rather than the whole photo.
            const int rows = 32;
            // The scratch buffer holds at most one chunk: 300×32 = 9600 bytes, or less for images
            // under 32 rows. It is reused for every chunk.
            var converted = GC.AllocateUninitializedArray<byte>(checked(stride * Math.Min(height, rows)));
            // Resolved once outside the loop rather than per chunk.
            var writePixels = Get<WritePixels>(frame, 10);
            for (int row = 0; row < height; row += rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Height 70 gives chunks of 32, 32 and 6 rows, so the last call passes 6 lines and
                // 1800 bytes.
                int lines = Math.Min(height - row, rows);
                int length = checked(stride * lines);
                var chunk = samples.Slice(checked(row * stride), length);
                if (components == 1)
                    chunk.CopyTo(converted);
                else
                    for (int offset = 0; offset < length; offset += 3)
                    {
                        converted[offset] = chunk[offset + 2];
                        converted[offset + 1] = chunk[offset + 1];
                        converted[offset + 2] = chunk[offset];
                    }
                // Pins the managed buffer so the native encoder reads a stable address during
                // WritePixels.
                fixed (byte* pixels = converted)
                    Marshal.ThrowExceptionForHR(writePixels(frame, (uint)lines, (uint)stride, (uint)length, (nint)pixels));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The frame must be committed before the encoder, or the encoder commit cannot
            // complete the container.
            Marshal.ThrowExceptionForHR(Get<Commit>(frame, 12)(frame));
            Marshal.ThrowExceptionForHR(Get<Commit>(encoder, 11)(encoder));
            cancellationToken.ThrowIfCancellationRequested();
            // Seeking zero bytes from the end leaves the position at the stream's size, which is
            // used as the encoded length.
            Marshal.ThrowExceptionForHR(Get<Seek>(stream, 5)(stream, 0, 2, out ulong end));
            if (end > int.MaxValue)
                throw new NotSupportedException("The photo JPEG exceeds the supported byte limit.");
            Marshal.ThrowExceptionForHR(GetHGlobalFromStream(stream, out nint memory));
            nint data = GlobalLock(memory);
            if (data == 0)
                throw new InvalidOperationException("The encoded JPEG buffer is unavailable.");
            try
            {
                // The cast cannot overflow because sizes above int.MaxValue were rejected earlier.
                var jpegBytes = new byte[(int)end];
                Marshal.Copy(data, jpegBytes, 0, jpegBytes.Length);
                return jpegBytes;
            }
            finally
            {
                GlobalUnlock(memory);
            }
        }
        finally
        {
            // Each pointer is released only if it was obtained, so a failure partway through setup
            // still cleans up what exists. Releasing the stream also frees its memory block.
            if (properties != 0) Marshal.Release(properties);
            if (frame != 0) Marshal.Release(frame);
            if (encoder != 0) Marshal.Release(encoder);
            if (factory != 0) Marshal.Release(factory);
            if (stream != 0) Marshal.Release(stream);
            if (pressureReported) GC.RemoveMemoryPressure(samples.Length);
            // CoUninitialize runs only when CoInitializeEx reported success, keeping the two calls
            // balanced.
            if (coMode >= 0) CoUninitialize();
        }
    }

    /// <summary>
    /// Writes a single named option into an encoder property bag. The name is marshaled to COM task
    /// memory because the struct holds only a pointer, and it is freed once the call returns,
    /// whether or not it fails.
    /// </summary>
    private static void WriteOption(nint bag, string name, Variant value)
    {
        nint nameBuffer = Marshal.StringToCoTaskMemUni(name);
        try
        {
            Property option = new()
            {
                Kind = 0,
                Type = value.Type,
                Name = nameBuffer,
            };
            Marshal.ThrowExceptionForHR(Get<WriteProperty>(bag, 4)(bag, 1, ref option, ref value));
        }
        finally
        {
            Marshal.FreeCoTaskMem(nameBuffer);
        }
    }

    /// <summary>
    /// Reads the object's vtable pointer, then the function pointer at slot × pointer size within
    /// it. Slot 4 on a 64-bit process reads offset 32.
    /// </summary>
    private static T Get<T>(nint unknown, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(unknown), slot * nint.Size));

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateEncoder(nint self, ref Guid format, nint vendor, out nint encoder);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int InitializeEncoder(nint self, nint stream, uint cache);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateFrame(nint self, out nint frame, out nint properties);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int InitializeFrame(nint self, nint properties);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetSize(nint self, uint width, uint height);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetResolution(nint self, double x, double y);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetPixelFormat(nint self, ref Guid format);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int WritePixels(nint self, uint lines, uint stride, uint length, nint pixels);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int WriteProperty(nint self, uint count, ref Property property, ref Variant value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Commit(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Seek(nint self, long move, uint origin, out ulong position);

    /// <summary>
    /// Sequential layout mirrors the native bag-property record; only Kind, Type and Name are
    /// filled, and the rest stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Property
    {
        public uint Kind;
        public ushort Type;
        public ushort ClipboardFormat;
        public uint Hint;
        public nint Name;
        public Guid Class;
    }

    /// <summary>
    /// Value fields share offset 8, so only the one matching Type is meaningful, and the 24-byte
    /// size covers the full native variant.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct Variant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public byte Byte;
        [FieldOffset(8)] public float Float;
    }
}
