/*
 * Tests the LINCam v4 client, both end to end against a served device and in parts. It covers
 * settings sent and reported back, camera frames turned into photon packs even when reads cut
 * them, selecting photons, and how the control panel shows state, units, signs and disconnects.
 * Frame builds raw frames whose values all derive from a seed, so AssertPack can check any pack
 * against just the seed and the photon count. StateSource feeds the panel states directly for
 * tests that need no server.
 */
using Dravario.DAQ.Client;
using Dravario.DAQ.LINCamV4;
using Dravario.DAQ.ModelView;
using Dravario.DAQ.Utils;
using Dravario.Proto.DAQ;
using Dravario.Proto.DAQ.LINCamV4;
using Google.Protobuf;
using Xunit;

namespace Dravario.DAQ.Tests;

public class LINCamV4Tests
{
    /// <summary>
    /// One data frame as the camera sends it: the header's length (2 bytes), the DataHeader,
    /// padding to 1024 bytes, then the body holding the arrays the header maps. Values derive from
    /// seed: photon i has X = seed + i, Y = X + 100, A = X + 200, Start = 1000 seed + i, Stop = Start + 50.
    /// </summary>
    private static byte[] Frame(ushort seed, int photons, bool service = false)
    {
        // Each photon value is seed + add + i, so the X of Frame(1, 4) is 1, 2, 3, 4 and its Y is
        // 101 to 104.
        ushort[] Photons(int add) => Enumerable.Range(0, photons).Select(i => (ushort)(seed + add + i)).ToArray();
        // Times are 1000 seed + add + i as 64-bit values; the Start of Frame(2, 3) is 2000, 2001,
        // 2002.
        ulong[] Times(ulong add) => Enumerable.Range(0, photons).Select(i => 1000ul * seed + add + (ulong)i).ToArray();
        // The arrays after Stop belong to the frame, not to each photon: 500 histogram bins all
        // equal to seed, two GPIn times and values, and one reference time.
        var arrays = new List<(string, Array)>
        {
            ("X", Photons(0)), ("Y", Photons(100)), ("A", Photons(200)), ("Start", Times(0)), ("Stop", Times(50)),
            ("DRefHist", Enumerable.Repeat((uint)seed, 500).ToArray()), ("GPInTime", new ulong[] { seed, seed + 1ul }),
            ("GPInData", new ushort[] { 1, 0 }), ("RefTime", new ulong[] { 7ul * seed }),
        };
        // The service arrays add one byte, two times and a mark per photon, plus 12 Q values per
        // photon.
        if (service)
            arrays.AddRange([("Valid", Photons(0).Select(x => (byte)x).ToArray()), ("TdcStart", Times(10)), ("TdcStop", Times(20)),
                ("Mark", Photons(300).Select(x => (uint)x).ToArray()), ("Q", Enumerable.Range(0, 12 * photons).Select(q => (ushort)q).ToArray())]);

        var header = new DataHeader();
        var body = new MemoryStream();
        foreach (var (name, values) in arrays)
        {
            // Each entry records its item count and its byte offset within the body, so X starts
            // at 0 and the Y of Frame(1, 4) at 8.
            header.DataMap[name] = new DataItem { Items = values.Length, OffsetBytes = (int)body.Length };
            var bytes = new byte[Buffer.ByteLength(values)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            body.Write(bytes);
        }
        // The body of Frame(1, 2) is 2072 bytes, so that frame is 1024 + 2072 = 3096 bytes.
        header.TotalBytes = (int)body.Length;

        var frame = new byte[1024 + body.Length];
        var headerBytes = header.ToByteArray();
        // The header length takes the first two bytes in the machine's byte order, and the header
        // follows right after it.
        BitConverter.TryWriteBytes(frame.AsSpan(0, 2), (ushort)headerBytes.Length);
        headerBytes.CopyTo(frame, 2);
        // The body always begins at byte 1024, so the header has to fit in the 1022 bytes after
        // the length or the body overwrites it.
        body.ToArray().CopyTo(frame, 1024);
        return frame;
    }

    private static void AssertPack(DataPack pack, ushort seed, int photons)
    {
        Assert.Equal(photons, pack.Length);
        Assert.Equal(Enumerable.Range(seed, photons).Select(x => (ushort)x), pack.X);
        Assert.Equal((ushort)(seed + 101), pack[1].Y);
        Assert.Equal((ushort)(seed + 201), pack[1].A);
        // DeltaT is Start minus Stop, so each photon's 50-tick gap reads as -50.
        Assert.Equal((1000ul * seed + 1, 1000ul * seed + 51, -50), (pack[1].Start, pack[1].Stop, pack[1].DeltaT));
        // All 500 histogram bins equal seed; reading the last index, 499, checks that the array
        // came through whole.
        Assert.Equal(seed, pack.ReferenceDiffHist[499]);
        Assert.Equal([seed, seed + 1ul], pack.GpinTime);
        Assert.Equal([1, 0], pack.GpinValue);
        Assert.Equal([7ul * seed], pack.RefTime);
    }

    [Fact]
    public void ClientSendsCommandsAndGetsPhotonPacks()
    {
        using var server = new DeviceServer("LINCam", 4);
        using var client = new LINCamV4.Client();
        bool commandsChanged = false;
        // The command's CanExecuteChanged must fire once the client connects, which the assert
        // after the wait checks.
        client.SetHVLevelCommand.CanExecuteChanged += (_, _) => commandsChanged = true;
        client.ControlClient.Uri = server.Uri;
        client.DataClient.Uri = server.Uri;
        var packs = new List<DataPack>();
        client.DataReceived += (_, pack) => { lock (packs) packs.Add(pack); };
        DeviceServer.WaitFor(() => client.Connected, "both streams");
        Assert.True(commandsChanged);

        client.SetCfdThreshold(120);
        client.SetCfdZero(0);
        client.SetFGenDivider(8);
        client.SetHVLevel(2400);
        client.SetPhotocathodeOn(true);
        // Waits on the last setting sent; HasPhotocathodeOn marks it as present in the reported
        // settings.
        DeviceServer.WaitFor(() => client.Settings.HasPhotocathodeOn, "the settings reported back");
        // HasCfdZero is true even though zero was sent, so a zero value still counts as set.
        Assert.Equal((120u, true, 8u, 2400u, true), (client.Settings.CfdThreshold, client.Settings.HasCfdZero,
            client.Settings.FgenDivider, client.Settings.HvLevel, client.Settings.PhotocathodeOn));
        // Turning the photocathode off must be reported back as well, not only turning it on.
        client.SetPhotocathodeOn(false);
        DeviceServer.WaitFor(() => !client.Settings.PhotocathodeOn, "the photocathode turned off");

        // Three frames in one acquisition come out as three packs, in order, each with its own
        // photon count.
        server.Acquire([.. Frame(1, 4), .. Frame(2, 3), .. Frame(3, 5)]);
        DeviceServer.WaitFor(() => { lock (packs) return packs.Count == 3; }, "three packs");
        AssertPack(packs[0], 1, 4);
        AssertPack(packs[1], 2, 3);
        AssertPack(packs[2], 3, 5);
    }

    [Fact]
    public async Task BuilderJoinsFramesCutAcrossReads()
    {
        var builder = new DataPackBuilder();
        var packs = new List<DataPack>();
        builder.OnNewDataPack += (_, pack) => packs.Add(pack);
        // The client hands each read to builder.Push, and the packs arrive through the builder's
        // OnNewDataPack event.
        using var client = new DataClientT<ValueTuple>(builder.Push);

        // 500 bytes are too few for a header; the second frame's body is cut twice.
        byte[] frames = [.. Frame(1, 2), .. Frame(2, 4, service: true)];
        // Each read is capped at these sizes in turn. The two frames are 3096 and 3320 bytes, so
        // no cap matches a frame.
        await client.ReadFromStream(new LINTagV1Tests.ChunkedStream(frames, 500, 700, 2500, 600, 1500, 1000, 10000));

        Assert.Equal(2, packs.Count);
        AssertPack(packs[0], 1, 2);
        AssertPack(packs[1], 2, 4);
        // The first frame had no service arrays, so its Q is empty.
        Assert.Empty(packs[0].Q);

        // The mask keeps photons 1 and 3 of seed 2, so X becomes 3 and 5 and Mark becomes 303 and
        // 305.
        var kept = packs[1].Take([false, true, false, true]);
        Assert.Equal([3, 5], kept.X);
        Assert.Equal([303u, 305], kept.Mark);
        // Q holds 12 values per photon, so kept photon 3 takes Q indices 36 to 47.
        Assert.Equal(Enumerable.Range(36, 12).Select(q => (ushort)q), kept[1].Q);
        // TdcStart of photon 1 is 2000 + 10 + 1 = 2011, TdcStop of photon 3 is 2000 + 20 + 3 =
        // 2023, and Valid is the low byte of X, 5.
        Assert.Equal((2011ul, 2023ul, (byte)5), (kept[0].TdcStart, kept[1].TdcStop, kept[1].Valid));
        // Per-frame arrays, such as the GPIn times and the histogram, pass through Take whole.
        Assert.Equal([2ul, 3], kept.GpinTime);
        Assert.Equal(2u, kept.ReferenceDiffHist[0]);
        // With no TdcStart array, photon 1 of the first frame reports 1001, its Start value.
        Assert.Equal(1001ul, packs[0][1].TdcStart);
        // A mask whose length differs from the photon count throws.
        Assert.Throws<ArgumentException>(() => packs[1].Take([true]));
    }

    private static State PanelState() => new()
    {
        Settings = new Settings { PhotocathodeOn = true },
        Profile = new Profile { SystemGuid = "5a1d-77", SerialNumber = "LC4-0042" },
        Telemetry = new Telemetry
        {
            ActualHv = 2400, BeepIsOn = true, PhotocathodeIsOn = true, DetectorTemperature = { -5.5 }, FpgaTemperature = { 45.5 },
            TelemetryTickPs = 1e9, CountMcp = { 50 }, CountTdcRef = { 80000 }, FpgaBoard = "XC7A", FpgaBuildHash = "9f3e2d1",
            MainBoardRevision = "R3", FpgaBuildTime = new BuildTime { Ticks = new DateTime(2024, 5, 6, 7, 8, 9).Ticks },
            ClockFrequency = 80, ActualClockConfig = ClockConfig.External,
        },
    };

    [Fact]
    public void PanelShowsTheDeviceStateAndTogglesReachIt()
    {
        using var server = new DeviceServer("LINCam", 4, PanelState().ToByteArray());
        using var client = new LINCamV4.ControlClient { Uri = server.Uri };
        State? reported = null;
        client.StateReceived += (_, state) => reported = state;
        var panel = new LINCamV4ControlMV(client) { IsActive = true };

        // A stream the client drops and makes again under load shows as a short disconnect.
        DeviceServer.WaitFor(() => panel.SerialNumber == "LC4-0042" && panel.Connected, "the panel to show the state");
        // ExternalTdcClock follows the telemetry's actual clock config, External here, not the
        // settings.
        Assert.True(panel.Beeping && panel.PhotocathodeOn && panel.PhotocathodeStats && panel.ExternalTdcClock);
        Assert.Equal(("5a1d-77", 2400u), (panel.SystemGuid, panel.McpVoltage));
        // Temperatures carry a sign and one decimal: -5.5 and +45.5.
        Assert.Equal(("-5.5", "+45.5"), (panel.DetectorTemperature, panel.FpgaTemperature));
        // With a 1e9 ps tick, 80000 reference counts per tick make 80 MHz, shown as 80.0 with the
        // unit kept apart. The MCP count of 50 per tick shows as 50.0, in thousands per second.
        Assert.Equal(("50.0", "80.0", "MHz"), (panel.CountMcp, panel.LaserFrequency, panel.LaserFrequencyMagnitude));
        // The build time is stored as ticks and shown as yyyy-MM-dd HH:mm:ss.
        Assert.Equal(("XC7A", "9f3e2d1", "R3", "2024-05-06 07:08:09"), (panel.FpgaBoard, panel.FpgaBuildHash, panel.MainBoardRevision, panel.FpgaBuildTime));
        // The TDC period in ns is 1000 / 80 = 12.5.
        Assert.Equal((80.0, "12.5"), (panel.TdcFrequency, panel.TdcPeriodStr));
        Assert.NotNull(panel.BuildHash);
        Assert.NotEmpty(panel.BuildTime);

        // Setting External first lets the toggle be seen moving the clock to Automatic.
        client.Update(new Settings { ClockConfig = ClockConfig.External });
        DeviceServer.WaitFor(() => reported?.Settings.ClockConfig == ClockConfig.External, "the external clock");
        panel.ToggleClockConfig();
        DeviceServer.WaitFor(() => reported?.Settings.ClockConfig == ClockConfig.Automatic, "the automatic clock");

        // After PhotocathodeOn is set false on the panel, the toggle leaves the device reporting
        // it off.
        panel.PhotocathodeOn = false;
        panel.TogglePhotocathodeOn();
        DeviceServer.WaitFor(() => reported?.Settings.PhotocathodeOn == false, "the photocathode off");
        panel.IsActive = false;
    }

    /// <summary> Hands the panel states without a device behind them. </summary>
    private class StateSource : IControlClient
    {
        public event EventHandler<State>? StateReceived;
        public event EventHandler<Uri>? ClientConnected;
        public TimeSpan ClientTimeout { get; set; }
        public void Update(Settings settings) { }
        public void Dispose() { }
        /// <summary>
        /// Raises StateReceived on the calling thread, so Connected can be checked as soon as Send
        /// returns.
        /// </summary>
        public void Send(State state) => StateReceived?.Invoke(this, state);
        /// <summary>
        /// A connect event with a null Uri is what the panel takes as a disconnect.
        /// </summary>
        public void Disconnect() => ClientConnected?.Invoke(this, null!);
    }

    [Fact]
    public void PanelShowsADisconnect()
    {
        var source = new StateSource();
        var panel = new LINCamV4ControlMV(source) { IsActive = true };
        source.Send(PanelState());
        Assert.True(panel.Connected);
        source.Disconnect();
        Assert.False(panel.Connected);
        panel.IsActive = false;
    }

    /// <summary>
    /// MCP counts show in thousands per second to about three digits, so 150900 shows as 150. The
    /// laser rate is scaled to Hz, kHz or MHz with one decimal, and a zero temperature shows as .0
    /// with no sign.
    /// </summary>
    [Theory]
    [InlineData(500u, 999u, -3.5, "0.500", "999.0", "Hz", "-3.5")]
    [InlineData(5000u, 2000u, 0.0, "5.00", "2.0", "kHz", ".0")]
    [InlineData(150900u, 1000000u, 21.5, "150", "1.0", "MHz", "+21.5")]
    public void PanelPicksUnitsAndSigns(uint mcp, uint tdcRef, double temperature, string countMcp, string frequency, string unit, string shown)
    {
        var source = new StateSource();
        var panel = new LINCamV4ControlMV(source) { IsActive = true };
        var state = PanelState();
        // A 1e12 ps tick is one second, so the counts below are per second.
        state.Telemetry.TelemetryTickPs = 1e12;
        state.Telemetry.CountMcp[0] = mcp;
        state.Telemetry.CountTdcRef[0] = tdcRef;
        state.Telemetry.DetectorTemperature[0] = temperature;
        source.Send(state);

        // The text fields fill in after the state arrives, so the test waits for CountMcp.
        DeviceServer.WaitFor(() => panel.CountMcp != "", "the panel to show the state");
        Assert.Equal((countMcp, frequency, unit, shown), (panel.CountMcp, panel.LaserFrequency, panel.LaserFrequencyMagnitude, panel.DetectorTemperature));
        panel.IsActive = false;
    }

    [Fact]
    public void MovingAverageKeepsItsWindow()
    {
        // A window of 3 over 1 to 4 keeps 2, 3 and 4, which average 3.
        var average = new MovingAverage(3).AddRange(new[] { 1, 2, 3, 4 });
        Assert.Equal(3.0, average.GetAverage());
        // Shrinking the window to 2 and adding 10 leaves 4 and 10, which average 7.
        average.Capacity = 2;
        Assert.Equal(7.0, average.AddValue(10).GetAverage());
        // An empty average returns the fallback passed in.
        Assert.Equal(-1.0, new MovingAverage(2).GetAverage(-1));
    }
}
