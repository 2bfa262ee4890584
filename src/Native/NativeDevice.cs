/*
 * Wraps a native acquisition library loaded at run time. The constructor pins a status buffer and
 * a data buffer, resolves the library's Init, Read, Write and Close entry points and passes both
 * buffers to Init. Read then asks the library where the valid bytes lie in those buffers and
 * returns copies of them, and Write passes a settings array straight through. Dispose calls Close
 * before it unloads the library and unpins the buffers. Init must succeed inside the constructor,
 * so a constructed device has already been started.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using NativeLibraryLoader;
using Dravario.Base;

namespace Dravario.DAQ.Native;

public class NativeDevice : INativeDevice, IDisposable
{
    /// <summary>
    /// Shared by all devices, so the first device constructed gets Id 1.
    /// </summary>
    private static int _id = 0;

    private readonly byte[] _statusBuffer;
    private readonly byte[] _dataBuffer;

    /// <summary>
    /// The buffers stay pinned for the device's lifetime because Read takes no buffer arguments.
    /// The native side reports positions inside the arrays given to Init, so those arrays must not
    /// move.
    /// </summary>
    private readonly GCHandle _statusHandle;
    private readonly GCHandle _dataHandle;

    private readonly NativeLibraryLoader.NativeLibrary _lib;

    public byte[] StatusBuffer => _statusBuffer;
    public byte[] DataBuffer => _dataBuffer;

    public int Id { get; init; }
    public NativeDeviceType DeviceType { get; init; }

    private readonly ReadDelegate _read;
    private readonly WriteDelegate _write;
    private readonly CloseDelegate _close;

    public NativeDevice(NativeDeviceOptions options)
    {
        Id = Interlocked.Increment(ref _id);
        DeviceType = options.DeviceType;

        _statusBuffer = new byte[options.StatusBufferSize];
        _dataBuffer = new byte[options.DataBufferSize];

        _statusHandle = GCHandle.Alloc(_statusBuffer, GCHandleType.Pinned);
        _dataHandle = GCHandle.Alloc(_dataBuffer, GCHandleType.Pinned);

        try
        {
            // Passes the bare name and its Windows, Linux and macOS file-name forms as candidates;
            // for example "acq" also gives acq.dll, libacq.so and libacq.dylib.
            _lib = new NativeLibraryLoader.NativeLibrary(
            [
                options.LibraryName ?? "",
                options.LibraryName + ".dll",
                "lib" + options.LibraryName + ".so",
                "lib" + options.LibraryName + ".dylib"
            ]);

            var init = _lib.LoadFunction<InitDelegate>("Init");
            var read = _lib.LoadFunction<ReadDelegate>("Read");
            var set = _lib.LoadFunction<WriteDelegate>("Write");
            var close = _lib.LoadFunction<CloseDelegate>("Close");

            ArgumentNullException.ThrowIfNull(init, nameof(init));
            ArgumentNullException.ThrowIfNull(read, nameof(read));
            ArgumentNullException.ThrowIfNull(set, nameof(set));
            ArgumentNullException.ThrowIfNull(close, nameof(close));

            _read = read;
            _write = set;
            _close = close;

            // Init receives the pinned arrays with their lengths. Its return code goes through
            // Status, and a failure throws into the catch below.
            nint statusCode = init(_statusBuffer, _statusBuffer.Length, _dataBuffer, _dataBuffer.Length);
            Status status = Status.FromNative(statusCode);
            // Throws on a failed init status.
            Status.Throw(status);
        }
        catch
        {
            // A device that failed to start releases the library and the pinned handles.
            _lib?.Dispose();
            _dataHandle.Free();
            _statusHandle.Free();
            throw;
        }
    }

    public void Read(out byte[] status, out byte[] data)
    {
        // The library reports how many status bytes are valid from the start of the status buffer
        // and where the data sits; an offset of 4096 with a size of 1024 copies bytes 4096 to
        // 5119.
        _read(out int statusSize, out int dataOffset, out int dataSize);

        var statusSegment = new ArraySegment<byte>(_statusBuffer, 0, statusSize);
        status = statusSegment.ToArray();

        var dataSegment = new ArraySegment<byte>(_dataBuffer, dataOffset, dataSize);
        data = dataSegment.ToArray();
    }

    public void Write(byte[] settings)
    {
        _write(settings, settings.Length);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;

        // The counter makes cleanup run only once when Dispose is called repeatedly or from
        // several threads, because every later call sees 2 or more and returns.
        int counter = Interlocked.Increment(ref disposed_);
        if (counter != 1) return;

        // Close runs before the library is unloaded, since the delegate points into it.
        _close();
        _lib.Dispose();

        _dataHandle.Free();
        _statusHandle.Free();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private delegate nint InitDelegate(byte[] status, int statusSize, byte[] data, int dataSize);
    private delegate void ReadDelegate(out int statusSize, out int dataOffset, out int dataSize);
    private delegate void WriteDelegate(byte[] settings, int settingsSize);
    private delegate void CloseDelegate();

    private int disposed_;
}

public class NativeDeviceOptions
{
    public NativeDeviceType DeviceType { get; set; }
    public string LibraryName { get; set; } = "";
    public int StatusBufferSize { get; set; } = 2 * 1024 * 1024; // 2 MiB
    public int DataBufferSize { get; set; } = 256 * 1024 * 1024; // 256 MiB
}
