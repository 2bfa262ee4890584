/*
 * Builds IRIG-B frames edge by edge and feeds them to the virtual TDC and to IrigStreamHandler,
 * then checks the decoded times. IrigEdges encodes each bit as a pulse width, and Bcd writes the
 * time fields into the bits. SyncTests also uses IrigEdges to build its recordings. In the vTDC
 * test, two DeviceServer instances act as devices: rising edges go on an IRIG channel and falling
 * edges on that channel plus 8. In both tests the first frame sent yields no message, so later
 * decoded times begin at the second frame's.
 */
using Dravario.DAQ.Enums;
using Dravario.DAQ.vTDC.Irig;
using Dravario.Proto.DAQ.LINTagV1;
using Xunit;

namespace Dravario.DAQ.Tests;

public class VTdcTests
{
    private const ulong Ms = 1_000_000_000; // ps

    /// <summary>
    /// The edges of IRIG-B frames, one a second from start: bit j of a frame is a pulse at j * 10 ms
    /// of 2 ms (0), 5 ms (1) or 8 ms (marker at bits 0, 9, 19, ..., 99), with the time in BCD.
    /// </summary>
    public static List<(ulong tag, bool rising)> IrigEdges(ulong start, int frames, int second, int minute, int hour, int day, int year, ulong period = 1000 * Ms)
    {
        var edges = new List<(ulong, bool)>();
        for (int f = 0; f < frames; f++)
        {
            var bits = new int[100];
            // Marker bits take value 2, giving a pulse of 2 + 3 * 2 = 8 ms; data bits 0 and 1 give
            // 2 and 5 ms.
            foreach (int marker in new[] { 0, 9, 19, 29, 39, 49, 59, 69, 79, 89, 99 }) bits[marker] = 2;
            // Only the seconds advance from frame to frame. Second 11 sets position 1 (units 1)
            // and position 6 (tens 1).
            Bcd(bits, second + f, 1, 2, 3, 4, 6, 7, 8);
            Bcd(bits, minute, 10, 11, 12, 13, 15, 16, 17);
            Bcd(bits, hour, 20, 21, 22, 23, 25, 26);
            // The day of the year needs a hundreds digit, at positions 40 and 41.
            Bcd(bits, day, 30, 31, 32, 33, 35, 36, 37, 38, 40, 41);
            Bcd(bits, year, 50, 51, 52, 53, 55, 56, 57, 58);
            for (int j = 0; j < 100; j++)
            {
                // Frame f starts f periods after start, and bit j starts 10 ms into the frame. A
                // period longer than 1 s makes the frames drift against the clock, as with c's S +
                // Us in SyncTests.
                ulong rise = start + (ulong)f * period + (ulong)j * 10 * Ms;
                edges.Add((rise, true));
                edges.Add((rise + (ulong)(2 + 3 * bits[j]) * Ms, false));
            }
        }
        return edges;
    }

    /// <summary> Units, tens and hundreds digits, each weighted 1, 2, 4, 8 over the positions. </summary>
    private static void Bcd(int[] bits, int value, params int[] positions)
    {
        for (int k = 0; k < positions.Length; k++)
            bits[positions[k]] = (value / (int)Math.Pow(10, k / 4) % 10 >> k % 4) & 1;
    }

    private static void AssertTime(IrigMessage message, int second, int minute, int hour, int day, int year) =>
        Assert.Equal((second, minute, hour, day, year), (message.Seconds, message.Minutes, message.Hours, message.Days, message.Years));

    [Fact]
    public void VirtualTdcLocksClocksAndDecodesIrigFromEachDevice()
    {
        using var first = new DeviceServer("LINTag", 1);
        using var second = new DeviceServer("LINTag", 1);
        var tdc = new vTDC.vTDC();
        // The device added with 2 and true reports the 10 MHz PLL clock; the one added with 0 and
        // false stays on Automatic.
        tdc.AddDevice(first.Uri.ToString(), 2, true);
        tdc.AddDevice(second.Uri.ToString(), 0, false);
        tdc.Initialize();
        // A second Initialize throws.
        Assert.Throws<Exception>(tdc.Initialize);
        // This collection is read before any data arrives and is still empty at the end, although
        // the property later returns three messages. It does not fill in after it is read.
        var taken = tdc.SubTDCs[0].IrigMessages;

        var states = new State?[2];
        for (int i = 0; i < 2; i++)
        {
            int k = i;
            // k copies i so that each handler stores into its own slot; the for-loop variable is
            // shared across iterations.
            tdc.SubTDCs[k].StateReceived += (_, state) => states[k] = state;
        }
        DeviceServer.WaitFor(() => tdc.SubTDCs.All(t => t.Status == TdcDeviceState.Online), "both TDCs online");
        // Each device's calibration then includes its given channel and that channel plus 8, where
        // Events sends the falling edges.
        DeviceServer.WaitFor(() => states[0]?.Settings.ClockConfig == ClockConfig.Pll10Mhz
            && states[0]!.Settings.StaticCalibration.ContainsKey(10) && states[1]?.Settings.StaticCalibration.ContainsKey(8) == true,
            "the settings reported back");
        Assert.True(states[0]!.Settings.StaticCalibration[2] && states[1]!.Settings.StaticCalibration[0]);
        Assert.Equal(ClockConfig.Automatic, states[1]!.Settings.ClockConfig);

        byte[] Events(int channel, ulong start, int second) => IrigEdges(start, 4, second, 34, 12, 100, 26)
            .SelectMany(e => LINTagV1Tests.RawEventBytes(e.rising ? channel : channel + 8, e.tag)).ToArray();
        // The devices start their frames at different tags (5000 and 7300 ms) and different
        // seconds (10 and 20).
        first.Acquire(Events(2, 5000 * Ms, 10));
        second.Acquire(Events(0, 7300 * Ms, 20));

        DeviceServer.WaitFor(() => tdc.SubTDCs.All(t => t.IrigMessages.Count == 3), "three IRIG messages from each TDC");
        var messages = tdc.SubTDCs.Select(t => t.IrigMessages.ToArray()).ToArray();
        for (int f = 0; f < 3; f++)
        {
            // Four frames give three messages, starting from the second frame: seconds 11 and 21,
            // not 10 and 20.
            AssertTime(messages[0][f], 11 + f, 34, 12, 100, 26);
            AssertTime(messages[1][f], 21 + f, 34, 12, 100, 26);
        }
        // The first message's tag lies within the second that begins at 6000 ms, when the second
        // frame starts.
        Assert.InRange(messages[0][0].CorrespondingTag, 5990 * Ms, 6990 * Ms);
        Assert.Empty(taken);
    }

    private static IrigStreamHandler Feed(IEnumerable<(ulong tag, bool rising)> edges)
    {
        var handler = new IrigStreamHandler(3, 11);
        foreach (var (tag, rising) in edges)
            handler.EnqueueDecodedTags([tag], rising);
        return handler;
    }

    [Fact]
    public void StreamHandlerDecodesOnlyWellFormedFrames()
    {
        // Every field is at a high value: second 59 in the decoded second frame, minute 59, hour
        // 23, day 366 and year 99.
        var edges = IrigEdges(Ms, 2, 58, 59, 23, 366, 99);
        var handler = Feed(edges);
        Assert.True(handler.NewIrigWordReady);
        AssertTime(handler.RetrieveLatestIrigMessage(), 59, 59, 23, 366, 99);
        Assert.False(handler.NewIrigWordReady);

        // P5 of the second frame narrowed from a marker to a one.
        var noMarker = edges.ToList();
        // Each frame holds 200 edges, a rise and a fall per bit, so edge 299 is the fall of bit 49
        // in the second frame. Moving it 3 ms earlier cuts the pulse from 8 ms to 5 ms.
        noMarker[299] = (noMarker[299].tag - 3 * Ms, false);
        Assert.False(Feed(noMarker).NewIrigWordReady);

        var swapped = edges.ToList();
        // Edge 250 is the rise of bit 25 in the second frame. Marking it as falling gives two
        // falls in a row, and no message is produced.
        swapped[250] = (swapped[250].tag, false);
        Assert.False(Feed(swapped).NewIrigWordReady);

        // An edge 5 µs after the last one is dropped; one 20 µs after is not.
        var bounce = edges.ToList();
        // Edge 300 is the rise of bit 50 in the second frame, and the extra rise is inserted right
        // after it; 5_000_000 ps is 5 µs.
        bounce.Insert(301, (bounce[300].tag + 5_000_000, true));
        Assert.True(Feed(bounce).NewIrigWordReady);
        var late = edges.ToList();
        late.Insert(301, (late[300].tag + 20_000_000, true));
        Assert.False(Feed(late).NewIrigWordReady);
    }
}
