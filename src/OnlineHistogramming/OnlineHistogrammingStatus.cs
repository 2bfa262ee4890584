/*
 * Holds plain public counters and gauges that the online correlator's producer, decoder and
 * correlator paths update and that callers read for monitoring. The fields are written without
 * locks, so fields read together need not come from the same moment.
 */
namespace Dravario.DAQ.OnlineHistogramming;

public sealed class OnlineHistogrammingStatus
{
    // Queue/backpressure
    public long RawQueueCount;
    public long UnitQueueCount;
    public long RawDrops;
    public long UnitDrops;

    // Decoder perf
    public double DecodedMTagsPerSecondAvg;   // MT/s (avg)
    public long DecodedTagsTotal;
    public long CorrelatedUnitsTotal;
    
    public double CommittedSlicesPerSecondAvg;
    
    public double CorrelationUnitsPerSecondAvg; // units/s (avg)
    public long CorrelationTagsTotal;
    public double CorrelationMTagsPerSecondAvg; // MT/s (avg)
    
    public long DecoderWaitMsTotal;
    public long CorrelatorWaitMsTotal;

    // Rolling histogram progress
    public ulong LastCommitMs;
    public int ActiveSlices;
    public int RingDepth;
    public uint WindowMs;
    public uint MinCommitMs;
    public bool IsOverflow;
}
