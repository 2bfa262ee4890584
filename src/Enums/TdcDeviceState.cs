namespace Dravario.DAQ.Enums
{
    /// <summary>
    /// State of the TDC device control instance
    /// </summary>
    public enum TdcDeviceState
    {
        /// <summary> the driver is offline </summary>
        Offline,
        /// <summary> the driver is acquiring tdc, but not synchronized with LINCam </summary>
        Connecting,
        /// <summary> the driver is online but not synced </summary>
        Online,
        /// <summary> TDC device is connected and synchronized with LINCam </summary>
        OnlineAndSynced
    }
}
