/*
 * Builds three D7 recordings of the same IRIG-B frames, each with a known clock offset from
 * recording b. It checks that IRIG_Aligner finds the seconds all three decode and each file's
 * offset, and that MergeRenderer writes their photons and reference times in b's clock. Recording
 * stores the GPIO edges and shifts photon and reference times by the file's offset. An aligner
 * that recovers the offsets therefore returns the times as given in b's clock. Only IRIG seconds
 * 12 to 14 are shared, so only data within them is merged.
 */
using Dravario.Base.D7;
using Dravario.DAQ.Sync;
using Xunit;

namespace Dravario.DAQ.Tests;

public class SyncTests
{
    private const ulong Ms = 1_000_000_000; // ps
    private const ulong S = 1000 * Ms;
    private const ulong Us = 1_000_000;

    /// <summary>
    /// Three recordings of the same IRIG-B seconds: a (clock 20 s ahead, seconds 10 to 15, taken
    /// up from the end of a pulse), b (the
    /// reference, starting a second later, 11 to 14) and c (5 s ahead, 10 to 14, gaining 1 µs a
    /// second). Photon and reference times are given in b's clock, which reads the IRIG second.
    /// </summary>
    private static List<string> Recordings(string dir)
    {
        // c's offset to b at second 12: 2 µs of drift, less 20 ns from the two edges of the previous
        // frame among the hundred that the frame's tag averages.
        ulong c12 = 5 * S + 2 * Us - 20_000;
        // Times here are in b's clock. a's photons at 11.5 and 15.6 s, a's 11.0 s reference and
        // b's 11.9 s photon fall outside the shared seconds and are left out of the merge.
        return
        [
            Recording(dir, "a.d7", VTdcTests.IrigEdges(30 * S, 6, 10, 0, 0, 1, 26).Prepend((30 * S - 5 * Ms, false)).ToList(), 20 * S, [11500 * Ms, 12500 * Ms, 14500 * Ms, 15600 * Ms], [11000 * Ms, 13200 * Ms]),
            Recording(dir, "b.d7", VTdcTests.IrigEdges(11 * S, 4, 11, 0, 0, 1, 26), 0, [11900 * Ms, 13000 * Ms, 14900 * Ms], [12900 * Ms]),
            Recording(dir, "c.d7", VTdcTests.IrigEdges(15 * S, 5, 10, 0, 0, 1, 26, S + Us), c12, [12700 * Ms, 13500 * Ms], [14200 * Ms]),
        ];
    }

    private static string Recording(string dir, string name, List<(ulong tag, bool rising)> edges, ulong offset, ulong[] photons, ulong[] refs)
    {
        var path = Path.Combine(dir, name);
        using var file = new D7FileWriter(path);
        file.SetAttribute("Device", name);
        file.Create<short>("/gpio/value", 0, 0);
        file.Create<ulong>("/gpio/time", 0, 0);
        file.Create<ulong>("/start/time", 0, 0);
        file.Create<ushort>("/photons/x", 0, 0);
        file.Create<ushort>("/photons/y", 0, 0);
        file.Create<ulong>("/ref/time", 0, 0);
        // Edge levels are stored as 1 for rising and 0 for falling, beside their tags.
        file.Append("/gpio/value", edges.Select(e => (short)(e.rising ? 1 : 0)).ToArray());
        file.Append("/gpio/time", edges.Select(e => e.tag).ToArray());
        // Photon and reference times are stored in the file's own clock, b's time plus the offset.
        // x and y carry the whole second of b's time and one more, so the merged x shows which
        // second each photon came from.
        file.Append("/start/time", photons.Select(t => t + offset).ToArray());
        file.Append("/photons/x", photons.Select(t => (ushort)(t / S)).ToArray());
        file.Append("/photons/y", photons.Select(t => (ushort)(t / S + 1)).ToArray());
        file.Append("/ref/time", refs.Select(t => t + offset).ToArray());
        return path;
    }

    /// <summary>
    /// Reads a dataset whole, cast to the element type it was written with.
    /// </summary>
    private static T[] ReadAll<T>(D7FileReader file, string name) => (T[])file.Read(name, 0, (int)file.Datasets[name].Items);

    [Fact]
    public void RecordingsMergeInAlignedTimeOverTheSharedSeconds()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var aligner = new IRIG_Aligner(Recordings(dir));
        var progress = new List<string>();
        new MergeRenderer(aligner, (_, stage) => progress.Add(stage)).RenderMergedPaged(Path.Combine(dir, "merged.d7"));

        using var merged = new D7FileReader(Path.Combine(dir, "merged.d7"));
        // Photons from all three files, sorted by aligned time and back in b's clock.
        // /photons/index names the source file; for example, 12.7 s came from c, file 2.
        Assert.Equal([12500 * Ms, 12700 * Ms, 13000 * Ms, 13500 * Ms, 14500 * Ms, 14900 * Ms], ReadAll<ulong>(merged, "/start/time"));
        Assert.Equal([0, 2, 1, 2, 0, 1], ReadAll<int>(merged, "/photons/index"));
        Assert.Equal([12, 12, 13, 13, 14, 14], ReadAll<ushort>(merged, "/photons/x"));
        Assert.Equal([13, 13, 14, 14, 15, 15], ReadAll<ushort>(merged, "/photons/y"));
        // No input holds /photons/dt, and the merge writes it as zeros.
        Assert.Equal([0, 0, 0, 0, 0, 0], ReadAll<ushort>(merged, "/photons/dt"));
        // b's 12.9 s, a's 13.2 s and c's 14.2 s references; a's 11.0 s reference lies before the
        // shared range.
        Assert.Equal([12900 * Ms, 13200 * Ms, 14200 * Ms], ReadAll<ulong>(merged, "/ref/time"));
        Assert.Equal([1, 0, 2], ReadAll<int>(merged, "/ref/index"));

        // The shared range covers IRIG seconds 12 to 14 inclusive: b's 14.9 s photon is kept, but
        // a's 15.6 s photon is not.
        Assert.Equal("12", merged.Attributes["Merge.OverlapUnixStart"]);
        Assert.Equal("14", merged.Attributes["Merge.OverlapUnixEnd"]);
        Assert.Equal("3", merged.Attributes["Merge.InputCount"]);
        // Per-file counts: two photons kept from a (file 0) and one reference from c (file 2).
        // Each input's attributes are copied with a SourceN: prefix.
        Assert.Equal("2", merged.Attributes["Merge.Used.Photons.File0"]);
        Assert.Equal("1", merged.Attributes["Merge.Used.Ref.File2"]);
        Assert.Equal("c.d7", merged.Attributes["Source2:Device"]);
        Assert.Equal(string.Join(";", aligner.Paths), merged.Attributes["MergedInputs"]);
    }

    /// <summary> A thread's context that runs nothing while the thread waits, as a UI thread's. </summary>
    private class BlockedContext : SynchronizationContext
    {
        /// <summary>
        /// Every posted callback is dropped, so work waiting to resume on this context never
        /// resumes.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public void AlignerOffsetsSecondsAndTagRanges()
    {
        var paths = Recordings(Directory.CreateTempSubdirectory().FullName);
        IRIG_Aligner? built = null;
        // The aligner is built on a thread whose context never runs posted work. The join within
        // 30 s shows the constructor completes without that context.
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedContext());
            built = new IRIG_Aligner(paths);
        }) { IsBackground = true };
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
        var aligner = built!;
        Assert.True(aligner.IsReady);
        Assert.Equal((12, 14), aligner.ValidUnixRange);
        // b, with zero offset, is the reference, file index 1.
        Assert.Equal(1, aligner.ReferenceFileIndex);

        // c's offset grows by 1 µs for each IRIG second after 10, less the 20 ns in c12, so c(12)
        // equals c12.
        ulong c(int second) => 5 * S + (ulong)(second - 10) * Us - 20_000;
        Assert.Equal([20 * S, 0, c(12)], Enumerable.Range(0, 3).Select(k => (ulong)aligner.GetConstantOffset(k)));
        Assert.Equal(0, aligner.GetOffsetForFileSecond(1, 13));
        Assert.Equal((long)(20 * S), aligner.GetOffsetForFileSecond(0, 13));
        Assert.Equal((long)c(13), aligner.GetOffsetForFileSecond(2, 13));
        // Seconds outside 12 to 14 take the offset of the nearest end: 5 gives c(12), and 99 gives
        // c(14).
        Assert.Equal((long)c(12), aligner.GetOffsetForFileSecond(2, 5));
        Assert.Equal((long)c(14), aligner.GetOffsetForFileSecond(2, 99));

        // b's range starts at the tag of second 12 and has no upper end. A tag before the range
        // still estimates to 12, and a tag 1.1 s in estimates to 13.
        var (first, last) = aligner.GetValidTagRange(1);
        Assert.Equal(ulong.MaxValue, last);
        Assert.Equal(12, aligner.EstimateUnixSecondFromTag(1, first));
        Assert.Equal(12, aligner.EstimateUnixSecondFromTag(1, 0));
        Assert.Equal(13, aligner.EstimateUnixSecondFromTag(1, first + S + 100 * Ms));
        // Past the shared range, a's tags estimate to 15, one beyond the last shared second.
        Assert.Equal(15, aligner.EstimateUnixSecondFromTag(0, ulong.MaxValue));

        var (firstA, lastA) = aligner.GetValidTagRange(0);
        // a's range is b's shifted by a's 20 s offset. Its end maps to second 15 while the tag
        // before it is still in 14, so the end is exclusive.
        Assert.Equal(first + 20 * S, firstA);
        Assert.Equal((15, 14), (aligner.EstimateUnixSecondFromTag(0, lastA), aligner.EstimateUnixSecondFromTag(0, lastA - 1)));
    }
}
