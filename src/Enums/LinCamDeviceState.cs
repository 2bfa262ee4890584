namespace Dravario.DAQ.Enums
{
    /// <summary>
    /// State of LINCAM control instance
    /// </summary>
    public enum LinCamDeviceState
    {
        /// <summary> LINCam is offline </summary>
        Offline,
        /// <summary> The driver is connecting </summary>
        Connecting,
        /// <summary> Device is connected and ready to send the data </summary>
        Online
    }
}
