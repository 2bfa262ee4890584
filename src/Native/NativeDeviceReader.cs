/*
 * Polls a device on a timer and raises the status and data byte arrays from each read as events,
 * with the device as sender. The timer starts in the constructor, so reads begin one interval
 * after construction. A lock keeps callbacks from running at the same time. Dispose stops the
 * timer, waits for any running callback, and then disposes the device only if it is owned.
 */
namespace Dravario.DAQ.Native;

public class NativeDeviceReader : INativeDeviceReader
{
    private readonly Timer _timer;

    public INativeDevice Device { get; init; }
    public bool OwnDevice { get; set; }
    private int disposed_ = 0;

    public event EventHandler<byte[]>? NewStatus;
    public event EventHandler<byte[]>? NewData;

    /// <summary>
    /// Polls every 30 ms and owns the device.
    /// </summary>
    public NativeDeviceReader(INativeDevice device) : this(device, 30, true)
    {
    }

    public NativeDeviceReader(INativeDevice device, int pollingIntervalMs, bool ownDevice=true)
    {
        Device = device;
        OwnDevice = ownDevice;
        // Timer callbacks can overlap when a read takes longer than the interval, and this lock
        // makes them run one at a time.
        var guard = new object();
        _timer = new(_ =>
            {
                lock (guard)
                {
                    OnTimer();
                }
            },
            null,
            pollingIntervalMs, pollingIntervalMs
        );
    }

    private void OnTimer()
    {
        Device.Read(out var status, out var data);
        NewStatus?.Invoke(Device, status);
        NewData?.Invoke(Device, data);
    }


    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) 
            return;

        // Only the first call gets a count of 1, so the teardown runs once even when Dispose is
        // called from several threads.
        var n = Interlocked.Increment(ref disposed_);
        if (n != 1) 
            return;

        // The timer stops first and any running callback is waited for, so no read reaches a
        // disposed device.
        using (var stopped = new ManualResetEvent(false))
            if (_timer.Dispose(stopped)) stopped.WaitOne();

        if (OwnDevice) 
            Device.Dispose();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
