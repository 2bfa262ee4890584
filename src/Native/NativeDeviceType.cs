using System;

namespace Dravario.DAQ.Native;

/// <summary>
/// Device type enum
/// </summary>
public enum NativeDeviceType
{
    /// <summary> Invalid device type. </summary>
    Unknown = 0,
    /// <summary> Represent generation 1 LINCam. </summary>
    LINCam = 0x1,
    /// <summary> Represent LINTag device. </summary>
    LINTag = 0x2,
    /// <summary>
    /// These values lie above the type values and combine with them, e.g. LINCam | Version is
    /// 0x101.
    /// </summary>
    Version = 0x100,
    Internal = 0x10000
}
