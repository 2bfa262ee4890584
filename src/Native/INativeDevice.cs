using System;

namespace Dravario.DAQ.Native;

/// <summary>  Callback of received LINCam device data </summary>
/// <param name="device">Device that received the data</param>
/// <param name="data">Received data</param>
public delegate void NativeDeviceDataHandler(INativeDevice device, ArraySegment<byte> data);


/// <summary>
/// Settings and status cross this boundary only as opaque byte arrays.
/// </summary>
public interface INativeDevice : IDisposable
{
    int Id { get; }
    NativeDeviceType DeviceType { get; }

    void Read(out byte[] status, out byte[] data);
    void Write(byte[] settings);
}

/// <summary>
/// Raises raw status and data bytes as byte arrays.
/// </summary>
public interface INativeDeviceReader : IDisposable
{
    INativeDevice Device { get; }
    bool OwnDevice { get; set; }

    event EventHandler<byte[]> NewData;
    event EventHandler<byte[]> NewStatus;
}
