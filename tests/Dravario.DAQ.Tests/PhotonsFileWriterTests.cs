/*
 * Writes LINTag V1 states and tag data through LINTagV1FileWriter, which takes States and
 * DataPacks from two unbounded channels once ListenForMessages is called, then reads the D7 files
 * back. The helpers build a State with known rates and temperature, pack (channel, time in ps)
 * events from raw 32-byte events, and wait until the writer has written everything sent. Rotate
 * finishes one file and continues in another, and each finished file loses the .temp part of its
 * name. A second test traces ClockIndexer, which records, for each millisecond, the index of the
 * first photon past it.
 */
using System.Threading.Channels;
using Dravario.Base.D7;
using Dravario.DAQ.LINTagV1;
using Dravario.DAQ.PhotonsFileWriter;
using Dravario.Proto.DAQ;
using Dravario.Proto.DAQ.LINTagV1;
using Xunit;

namespace Dravario.DAQ.Tests;

public class PhotonsFileWriterTests
{
    private const ulong Ms = 1_000_000_000; // ps

    internal static State StateWith(string serial, double rate, double temperature)
    {
        var state = new State
        {
            Profile = new Profile { SerialNumber = serial },
            Telemetry = new Telemetry { FpgaTemperature = temperature, FpgaBuildTime = new BuildTime { Ticks = 42 } },
        };
        // Channel i reports rate + i, so a stored rate shows its channel: rate 10 gives 10 on ch1
        // and 17 on ch8.
        for (uint i = 0; i < 8; i++) state.Telemetry.Cps[i] = rate + i;
        return state;
    }

    internal static DataPack Pack(params (int channel, ulong t0)[] events)
    {
        // Each event becomes its raw bytes, concatenated in the given order; the out value of
        // FromRaw is not needed.
        byte[] raw = events.SelectMany(e => LINTagV1Tests.RawEventBytes(e.channel, e.t0)).ToArray();
        return DataPack.FromRaw(raw, raw.Length, out _);
    }

    private static ulong[] T0s(D7FileReader file, string stream)
    {
        var bytes = (byte[])file.Read(stream, 0, (int)file.Datasets[stream].Items);
        // Each stored raw event takes 32 bytes, so the dataset is cut into 32-byte chunks and each
        // chunk is read for its T0.
        return bytes.Chunk(32).Select(e => new RawEvent(e).T0).ToArray();
    }

    private static void Drain<T>(Channel<T> channel)
    {
        DeviceServer.WaitFor(() => channel.Reader.Count == 0, "the writer to take what was sent");
        Thread.Sleep(200); // the last item taken is written under the writer's lock
    }

    [Fact]
    public void WriterRecordsEventsIndexAndStatusAndRotates()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var states = Channel.CreateUnbounded<State>();
        var data = Channel.CreateUnbounded<DataPack>();
        // The file is opened under a .temp name. The finished file drops .temp, as the file list
        // below checks.
        var writer = new LINTagV1FileWriter(Path.Combine(dir, "run1.temp.d7"), states, data);
        writer.ListenForMessages();

        states.Writer.TryWrite(StateWith("LT-1", 10, 40.5));
        // Device channels 0 and 3 go to the 1-based datasets ch1 and ch4. The ch1 times 0.2, 0.5,
        // 1.3, 3.7 and 3.9 ms, spread over two packs, land in one dataset in order.
        data.Writer.TryWrite(Pack((0, Ms / 5), (3, Ms), (0, Ms / 2)));
        data.Writer.TryWrite(Pack((0, 13 * Ms / 10), (0, 37 * Ms / 10), (0, 39 * Ms / 10)));
        states.Writer.TryWrite(StateWith("LT-2", 20, 41.5));
        Drain(states);
        Drain(data);

        // Later states and data go to run2. Each file's serial attribute comes from the first
        // state it receives, LT-1 rather than LT-2 in run1.
        writer.Rotate(Path.Combine(dir, "run2.temp.d7"));
        states.Writer.TryWrite(StateWith("LT-3", 30, 42.5));
        data.Writer.TryWrite(Pack((3, 5 * Ms), (3, 15 * Ms / 2)));
        Drain(states);
        Drain(data);
        writer.Dispose();

        Assert.Equal(["run1.d7", "run2.d7"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());

        using (var first = new D7FileReader(Path.Combine(dir, "run1.d7")))
        {
            Assert.Equal([Ms / 5, Ms / 2, 13 * Ms / 10, 37 * Ms / 10, 39 * Ms / 10], T0s(first, "/tdc/rawtags/ch1"));
            Assert.Equal([Ms], T0s(first, "/tdc/rawtags/ch4"));
            // The first entry is 0, for the millisecond holding the first photon. Each later entry
            // is the index of the first photon past the next boundary: 2 at 1 ms (the 1.3 ms
            // photon), then 3 at 2 ms and at 3 ms (the 3.7 ms photon).
            Assert.Equal([0ul, 2, 3, 3], (ulong[])first.Read("/tdc/ms/ch1", 0, 4));
            // A channel with no events still gets its dataset, with zero items.
            Assert.Equal(0, first.Datasets["/tdc/rawtags/ch2"].Items);
            // Status rates are stored one value per state, as reported.
            Assert.Equal([10.0, 20.0], (double[])first.Read("/status/cps/ch1", 0, 2));
            Assert.Equal([17.0, 27.0], (double[])first.Read("/status/cps/ch8", 0, 2));
            Assert.Equal([40.5, 41.5], (double[])first.Read("/status/temperature/fpga", 0, 2));
            Assert.Equal("LT-1", first.Attributes["SystemSerial"]);
            Assert.Equal("LINTag V1", first.Attributes["SystemVersion"]);
            Assert.Contains("42", first.Attributes["FpgaBuildTime"]);
        }

        using var second = new D7FileReader(Path.Combine(dir, "run2.d7"));
        Assert.Equal([5 * Ms, 15 * Ms / 2], T0s(second, "/tdc/rawtags/ch4"));
        // The first photon, at 5 ms, gives 0; the next entries point at the 7.5 ms photon, index
        // 1.
        Assert.Equal([0ul, 1, 1], (ulong[])second.Read("/tdc/ms/ch4", 0, 3));
        Assert.Equal(0, second.Datasets["/tdc/rawtags/ch1"].Items);
        Assert.Equal([32.0], (double[])second.Read("/status/cps/ch3", 0, 1));
        Assert.Equal("LT-3", second.Attributes["SystemSerial"]);
    }

    [Fact]
    public void ClockIndexerMarksEachMillisecondBoundary()
    {
        var indexer = ClockIndexer.FromPsClock(1);
        // A photon exactly on a boundary counts before it. The 1 ms photon is index 1, yet the
        // entry for 1 ms is 2.
        indexer.Push([Ms / 2, Ms, 3 * Ms / 2 + 1]);
        Assert.Equal([0ul, 2], indexer.Pop());

        // A gap of three milliseconds marks three boundaries at the same photon, counted from the
        // same origin as before the Pop.
        indexer.Push(9 * Ms / 2 + 5);
        indexer.Push(9 * Ms / 2 + 6);
        // The entries for 2, 3 and 4 ms all point at index 3, the 4.5 ms photon. TotalTicks counts
        // all five entries so far, across the Pop.
        Assert.Equal([3ul, 3, 3], indexer.Pop());
        Assert.Equal(5ul, indexer.TotalTicks);

        // A time earlier than one already pushed throws.
        Assert.Throws<PhotonAATInconsistencyException>(() => indexer.Push(Ms));
    }
}
