/*
 * Tests LINTag v1 event handling. A client against a served device gets its settings back and
 * decodes acquired raw events, and the Info and Control calls answer. RawEventBytes builds the
 * 32-byte raw event the device writes and Tags decodes one back into absolute tags, so channel, T0
 * and offsets make a round trip. A partial event at the end of a read waits for the rest of the
 * stream, checked both through DataPack.FromRaw directly and through a ChunkedStream that cuts
 * reads at given sizes.
 */
using Dravario.DAQ.LINTagV1;
using Dravario.DAQ.Native;
using Dravario.Proto.DAQ;
using Dravario.Proto.DAQ.LINTagV1;
using Grpc.Net.Client;
using Xunit;

namespace Dravario.DAQ.Tests;

public class LINTagV1Tests
{
    /// <summary>
    /// One raw event as the device writes it: T0, then nine 20-bit offsets from T0 in words 1 to 3,
    /// of which the last count - 1 hold the further tags; the channel tops word 1, count - 1 tops
    /// word 2.
    /// </summary>
    public static byte[] RawEventBytes(int channel, ulong t0, params uint[] offsets)
    {
        var words = new ulong[4];
        words[0] = t0;
        words[1] = (ulong)channel << 60;
        // The top nibble of word 2 holds the number of offsets, which is count - 1.
        words[2] = (ulong)offsets.Length << 60;
        for (int k = 0; k < offsets.Length; k++)
        {
            // Offsets fill the last fields: three offsets use fields 6, 7 and 8, all in word 3, at
            // shifts 40, 20 and 0.
            int field = 9 - offsets.Length + k;
            words[1 + field / 3] |= (ulong)offsets[k] << (40 - 20 * (field % 3));
        }
        // Four 64-bit words make 32 bytes per event, in the machine's byte order.
        return words.SelectMany(BitConverter.GetBytes).ToArray();
    }

    public static ulong[] Tags(RawEvent e)
    {
        // 16 slots exceed the most an event holds, T0 plus nine offsets; Decode returns how many
        // it wrote.
        var tags = new ulong[16];
        return tags[..e.Decode(tags)];
    }

    [Fact]
    public async Task ClientGetsStateAndDataFromTheServedDevice()
    {
        using var server = new DeviceServer("LINTag", 1);
        using var client = new LINTagV1.Client();
        client.ControlClient.Uri = server.Uri;
        client.DataClient.Uri = server.Uri;
        var packs = new List<DataPack>();
        client.DataReceived += (_, pack) => { lock (packs) packs.Add(pack); };

        DeviceServer.WaitFor(() => client.Connected, "both streams");

        var settings = new Settings { ClockConfig = ClockConfig.Pll10Mhz };
        settings.StaticCalibration[3] = true;
        client.Update(settings);
        DeviceServer.WaitFor(() => client.Settings.ClockConfig == ClockConfig.Pll10Mhz, "the settings reported back");
        Assert.True(client.State.Settings.StaticCalibration[3]);

        // Channel 15 fills the 4-bit channel field; the three events carry zero, three and one
        // offsets.
        server.Acquire([.. RawEventBytes(0, 1000), .. RawEventBytes(5, 2000, 10, 20, 30), .. RawEventBytes(15, 3000, 7)]);
        // Events may come split over several packs, so the lengths are summed.
        DeviceServer.WaitFor(() => { lock (packs) return packs.Sum(p => p.Length) == 3; }, "three events");

        var events = packs.SelectMany(p => p.Data).ToArray();
        Assert.Equal([0, 5, 15], events.Select(e => e.Channel));
        Assert.Equal([1000ul], Tags(events[0]));
        Assert.Equal([2000ul, 2010, 2020, 2030], Tags(events[1]));
        Assert.Equal([3000ul, 3007], Tags(events[2]));

        using var channel = GrpcChannel.ForAddress(server.Uri);
        var info = new NativeReaderService.NativeReaderServiceClient(channel).Info(new InfoRequest());
        // Info reports the packed device type as an int, and the device ID 1.
        Assert.Equal((int)NativeDeviceType.LINTag.SetVersion(1), info.DeviceType);
        Assert.Equal(1, info.DeviceId);

        // A control call ends once its client closes the request stream.
        using var control = new NativeReaderService.NativeReaderServiceClient(channel).Control();
        await control.RequestStream.CompleteAsync();
        var ended = Task.Run(async () => { while (await control.ResponseStream.MoveNext(default)) { } });
        // The call must end within 10 seconds once its request stream is closed.
        Assert.Same(ended, await Task.WhenAny(ended, Task.Delay(10000)));
    }

    [Fact]
    public void DecodeGivesT0AndTheFurtherTags()
    {
        var single = new RawEvent(RawEventBytes(2, 123456789));
        Assert.Equal((2, 123456789ul, 1), (single.Channel, single.T0, single.Count));
        Assert.Equal([123456789ul], Tags(single));

        // The last offset is the largest 20-bit value, so a lost bit would show.
        var offsets = new uint[] { 1, 2, 3, 4, 5, 6, 7, 8, (1 << 20) - 1 };
        var full = new RawEvent(RawEventBytes(9, 500, offsets));
        Assert.Equal(10, full.Count);
        Assert.Equal(offsets.Select(o => 500ul + o).Prepend(500ul), Tags(full));
    }

    [Fact]
    public async Task PartialEventsWaitForTheRestOfTheStream()
    {
        byte[] raw = [.. RawEventBytes(1, 100), .. RawEventBytes(2, 200, 5)];

        // Only 50 of the 64 raw bytes are given: one 32-byte event decodes, and the 18 bytes after
        // it come back as the tail.
        var pack = DataPack.FromRaw(raw, 50, out var tail);
        Assert.Equal(1, pack.Length);
        Assert.Equal((32, 18), (tail.Offset, tail.Count));

        using var client = new Client.DataClientT<DataPack>(DataPack.FromRaw);
        var packs = new List<DataPack>();
        client.DataReceived += (_, p) => packs.Add(p);
        // Reads of 50 and then 14 bytes: the 14 complete the 18-byte tail, 18 + 14 = 32, into the
        // second event.
        await client.ReadFromStream(new ChunkedStream(raw, 50, 14));

        Assert.Equal([1, 1], packs.Select(p => p.Length));
        Assert.Equal([200ul, 205], Tags(packs[1].Data[0]));
    }

    /// <summary> Hands out its bytes in reads of the given sizes. </summary>
    internal class ChunkedStream(byte[] data, params int[] chunks) : MemoryStream(data)
    {
        private int _read;

        /// <summary>
        /// Each read is cut to the next size in the list; past the end of the list the last size
        /// repeats.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            base.ReadAsync(buffer[..Math.Min(buffer.Length, chunks[Math.Min(_read++, chunks.Length - 1)])], cancellationToken);
    }
}
