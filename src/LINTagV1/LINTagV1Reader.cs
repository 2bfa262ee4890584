/*
 * Configures the native reader for LINTag version 1, loading that device type's driver library
 * with a status buffer size of 32 << 20 (32 Mi) and a data buffer size of 1024 << 20 (1 Gi).
 */
using Microsoft.Extensions.Logging;
using Dravario.DAQ.Native;

namespace Dravario.DAQ.LINTagV1;
public class LINTagV1Reader : NativeDeviceReader
{
    public static NativeDeviceType NativeDeviceType { get; } = NativeDeviceType.LINTag.SetVersion(1);

    public LINTagV1Reader() : base(new NativeDevice(new NativeDeviceOptions()
    {
        LibraryName = NativeDeviceType.DriverDllName(),
        DeviceType = NativeDeviceType,
        StatusBufferSize = 32 << 20,
        DataBufferSize = 1024 << 20,
    }), 10, true)
    {
    }
}
