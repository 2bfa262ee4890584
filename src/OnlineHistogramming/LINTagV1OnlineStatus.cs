/*
 * Keeps a rolling history of eight per-channel Cps values, each in a buffer created with 1500.
 * PushStatus records only every fourth incoming state and scales each entry by 1000 before pushing
 * it.
 */
using Dravario.Base.Utils;
using Dravario.Proto.DAQ.LINTagV1;

namespace Dravario.DAQ.OnlineHistogramming;

public class LINTagV1OnlineStatus
{
    public ScalarRollingBuffer[] RingBuffer = new ScalarRollingBuffer[8];

    public LINTagV1OnlineStatus()
    {
        for (int i = 0; i < 8; i++)
            RingBuffer[i] = new ScalarRollingBuffer(1500);
    }

    private int _counter = 0;

    public void PushStatus(object sender, Dravario.Proto.DAQ.LINTagV1.State e)
    {
        _counter += 1;
        if (_counter != 4) return;
        _counter = 0;
        for (uint i = 0; i < 8; i++)
            RingBuffer[i].PushElement(e.Telemetry.Cps[i] * 1000);
    }

    public void ClearBuffers()
    {
        for (int i = 0; i < 8; i++)
            RingBuffer[i].ClearBuffer();
    }
}
