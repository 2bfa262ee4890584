/*
 * Feeds packed start tags on channel 0 and stop tags on channel 1 into LINTagV1OnlineCorrelator
 * through OnNewData, with times in ps, and reads back the published histogram. Counts appear in
 * the background, so the tests poll with WaitForCounts rather than asserting right after sending
 * data. The helpers copy the histogram into an array the length of XAxis and read the count at an
 * exact delay in ns. The tests cover bin placement, bin size and length changes, both correlator
 * types, the rolling window, Clear, the online switch and the stop offset, and the rate buffers of
 * LINTagV1OnlineStatus.
 */
using Dravario.Base.Correlator;
using Dravario.DAQ.OnlineHistogramming;
using Xunit;
using static Dravario.DAQ.Tests.PhotonsFileWriterTests;

namespace Dravario.DAQ.Tests;

public class OnlineHistogrammingTests
{
    /// <summary>
    /// One millisecond in picoseconds, the unit of every tag time passed to Pack.
    /// </summary>
    private const ulong Ms = 1_000_000_000; // ps

    private static uint[] Histogram(LINTagV1OnlineCorrelator correlator)
    {
        // The array is sized to XAxis so each count lines up with its delay. At finds a delay's
        // position with Array.IndexOf, which needs the exact axis value; a delay not on the axis
        // gives -1 and the indexing throws.
        var histogram = new uint[correlator.XAxis.Length];
        correlator.CopyHistogramTo(histogram);
        return histogram;
    }

    /// <summary> The published count at a delay in ns. </summary>
    private static uint At(LINTagV1OnlineCorrelator correlator, double delayNs) =>
        Histogram(correlator)[Array.IndexOf(correlator.XAxis, delayNs)];

    /// <summary>
    /// The histogram fills in after OnNewData returns, so the tests poll the condition through
    /// DeviceServer.WaitFor.
    /// </summary>
    private static void WaitForCounts(LINTagV1OnlineCorrelator correlator, Func<bool> condition) =>
        DeviceServer.WaitFor(condition, "the published histogram");

    [Fact]
    public void StartStopPairsLandInTheBinsOfTheirDelays()
    {
        var correlator = new LINTagV1OnlineCorrelator();
        // Five start-stop pairs: three stops come 1000 ps after their starts and two come 2500 ps
        // after. That gives 3 counts at 1.0 ns and 2 at 2.5 ns, 5 counts from 10 decoded tags.
        correlator.OnNewData(this, Pack(
            (0, 5_000_000), (1, 5_001_000), (0, 6_000_000), (1, 6_001_000), (0, 7_000_000),
            (1, 7_001_000), (0, 8_000_000), (1, 8_002_500), (0, 9_000_000), (1, 9_002_500)));

        WaitForCounts(correlator, () => Histogram(correlator).Sum(c => c) == 5);
        Assert.Equal(3u, At(correlator, 1.0));
        Assert.Equal(2u, At(correlator, 2.5));
        // Histogram1D holds the same counts that CopyHistogramTo gives.
        Assert.Equal(Histogram(correlator), correlator.Histogram1D.Value);
        Assert.Equal(10, correlator.Status.DecodedTagsTotal);
    }

    [Fact]
    public void GeometryChangesRebuildHistogramAndAxis()
    {
        var correlator = new LINTagV1OnlineCorrelator();
        correlator.SetBinsize(10);
        Assert.Equal(2, correlator.BinSizeIndex);
        Assert.Equal(10001, correlator.XAxis.Length);
        Assert.Equal(10001, correlator.GetHistogramSnapshotUnsafeReadOnly().Length);

        // A ±1000 ps range at 10 ps bins gives 201 bins centred from -1.0 to 1.0 ns. The outer
        // edges lie half a bin further out, at -1005 and 1005 ps, as the helper check below shows.
        correlator.SetHistogramLengthPs(1000);
        Assert.Equal(201, correlator.Histogram1D.Value.Length);
        Assert.Equal((-1.0, 1.0), (correlator.XAxis[0], correlator.XAxis[200]));

        // A 996 ps delay falls in the bin centred on 1.0 ns, whose edges are 995 and 1005 ps.
        correlator.OnNewData(this, Pack((0, Ms), (1, Ms + 996)));
        WaitForCounts(correlator, () => At(correlator, 1.0) == 1);

        // A bin size of 0 is taken as 1 ps, at index 0.
        correlator.SetBinsize(0);
        Assert.Equal((1u, 0), (correlator.BinSize, correlator.BinSizeIndex));
        Assert.Equal(2000, correlator.XAxis.Length);

        // (1005 - (-1005)) / 10 = 201 bins, matching the histogram length above.
        Assert.Equal((-1005, 1005, 201), (LINTagHistogramHelper.GetHistogramStart(1000, 10),
            LINTagHistogramHelper.GetHistogramEnd(1000, 10), LINTagHistogramHelper.getBinNumber(1000, 10)));
    }

    [Fact]
    public void MultiStartMultiStopCountsEveryPair()
    {
        var startStop = new LINTagV1OnlineCorrelator();
        var multi = new LINTagV1OnlineCorrelator();
        multi.SetCorrelatorType(typeof(MultiStartMultiStopMergeCorrelator));
        // The stop at Ms + 3000 follows two starts. The default correlator pairs it only with the
        // later start (2 ns); the multi-start one pairs it with both (2 ns and 3 ns).
        foreach (var correlator in new[] { startStop, multi })
            correlator.OnNewData(this, Pack((0, Ms), (0, Ms + 1000), (1, Ms + 3000)));

        WaitForCounts(multi, () => At(multi, 3.0) == 1 && At(multi, 2.0) == 1);
        WaitForCounts(startStop, () => At(startStop, 2.0) == 1);
        Assert.Equal(0u, At(startStop, 3.0));
        Assert.Equal(typeof(MultiStartMultiStopMergeCorrelator), multi.CorrelatorType);

        // A type that is not a correlator is rejected, as are the argument values 16 and -1 for
        // the channel parameters.
        Assert.Throws<Exception>(() => multi.SetCorrelatorType(typeof(string)));
        Assert.Throws<Exception>(() => multi.SetChannelParameters(16, 1));
        Assert.Throws<Exception>(() => multi.SetChannelParameters(0, -1));
    }

    [Fact]
    public void RollingWindowClearOnlineAndStopOffset()
    {
        var correlator = new LINTagV1OnlineCorrelator();
        correlator.ConfigureRolling(windowMs: 20, minCommitMs: 1);

        correlator.OnNewData(this, Pack((0, Ms), (1, Ms + 1000)));
        WaitForCounts(correlator, () => At(correlator, 1.0) == 1);
        // After the window is widened to 40 ms, a pair arrives 99 ms after the first. Only its 2
        // ns count remains, in a single active slice.
        correlator.ConfigureRolling(windowMs: 40, minCommitMs: 1);
        correlator.OnNewData(this, Pack((0, 100 * Ms), (1, 100 * Ms + 2000)));
        WaitForCounts(correlator, () => At(correlator, 2.0) == 1);
        Assert.Equal(0u, At(correlator, 1.0));
        Assert.Equal(1, correlator.Status.ActiveSlices);

        // Clear zeroes every bin at once; no polling is needed.
        correlator.Clear();
        Assert.All(Histogram(correlator), c => Assert.Equal(0u, c));

        // Data sent while offline is not counted. The 3 ns pair at 150 ms never appears, which the
        // final sum of 1 confirms.
        correlator.SetIsOnline(false);
        correlator.OnNewData(this, Pack((0, 150 * Ms), (1, 150 * Ms + 3000)));
        correlator.SetIsOnline(true);
        // A 500 ps stop offset moves the 1000 ps pair into the 1.5 ns bin, so the offset is added
        // to the measured delay.
        correlator.StopOffsetPs = 500;
        correlator.OnNewData(this, Pack((0, 200 * Ms), (1, 200 * Ms + 1000)));
        WaitForCounts(correlator, () => At(correlator, 1.5) == 1);
        Assert.Equal(1, Histogram(correlator).Sum(c => c));
    }

    [Fact]
    public void OnlineStatusKeepsEveryFourthCountRate()
    {
        var status = new LINTagV1OnlineStatus();
        // Push n carries rate n + i on channel i. Only every fourth push is kept, scaled by 1000:
        // channel 0 keeps 4 and 8 as 4000 and 8000, and channel 7 keeps 11 and 15 as 11000 and
        // 15000.
        for (int n = 1; n <= 8; n++)
            status.PushStatus(this, StateWith("LT", n, 40));

        Assert.Equal([4000.0, 8000.0], status.RingBuffer[0].ToArray());
        Assert.Equal([11000.0, 15000.0], status.RingBuffer[7].ToArray());
        // ClearBuffers empties the buffers; channel 3 is checked.
        status.ClearBuffers();
        Assert.Empty(status.RingBuffer[3].ToArray());
    }
}
