using Dravario.DAQ.Native;
using Dravario.Proto.DAQ.LINCamV4;
using System.Linq;

namespace Dravario.DAQ.LINCamV4;

/// <summary>
/// This class handles communication from TDC/CAM devices.
/// This is where one creates an instance of a CAM device and starts to acquire the 3D data
/// </summary>
public class LINCamV4Reader : NativeDeviceReader
{

    /// <summary>
    /// Native buffers of 32 MiB for status and 512 MiB for data.
    /// </summary>
    public LINCamV4Reader()
        : base(new NativeDevice(new NativeDeviceOptions {
            LibraryName = NativeDeviceType.DriverDllName(),
            DeviceType = NativeDeviceType,
            StatusBufferSize = 32 * 1024 * 1024,
            DataBufferSize = 512 * 1024 * 1024
        }),
        10,
        true)
    {
    }

    /// <summary>
    /// Also supplies the device type for the options above.
    /// </summary>
    public static NativeDeviceType NativeDeviceType { get; } = NativeDeviceType.LINCam.SetVersion(4);
}
