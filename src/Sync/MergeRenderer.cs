/*
 * Merges several aligned source files into one output file. Each source's photon and reference
 * timestamps are read page by page, cut to that source's valid tag range, shifted by its constant
 * offset and merged in time order. RenderMergedPaged creates the datasets, copies source
 * attributes, runs MergePhotons and then MergeRef, and finally writes overlap, usage, benchmark
 * and input attributes. Both merges keep per-source state in parallel arrays indexed by source
 * number k and store k with every output row.
 */
using System;
using System.Collections.Generic;
using Dravario.Base.D7;

namespace Dravario.DAQ.Sync
{
  /// <summary>
  /// Renders merged output to /start/time, /photons/*, /ref/time and /ref/index.
  /// Output time is expressed in the ALIGNED MASTER's tick clock.
  /// </summary>
  public class MergeRenderer
  {
    /// <summary>
    /// Supplies the source count, the paths, the valid Unix overlap and, per source, the constant
    /// offset and the valid tag range in that source's own ticks.
    /// </summary>
    private readonly IRIG_Aligner _aligner;
    /// <summary>
    /// Optional; receives a fraction from 0 to 1 and the phase name, photons or ref.
    /// </summary>
    private readonly Action<double, string> _progress;

    /// <summary>
    /// A full photon page holds 100,000,000 times of 8 bytes plus three ushort columns, about 1.4
    /// GB per source.
    /// </summary>
    private const int PAGE = 100 * 1000 * 1000; // source page
    /// <summary>
    /// 4,194,304 rows are buffered before each append to the output.
    /// </summary>
    private const int BATCH = 4 * 1024 * 1024; // output batch (RAM safe)

    public MergeRenderer(IRIG_Aligner aligner, Action<double, string> progress = null)
    {
      _aligner = aligner;
      _progress = progress;
    }

    /// <summary>Paged k-way merge of accepted photons; streaming, no full materialization.</summary>
    public void RenderMergedPaged(string outPath)
    {
      using (var writer = new D7FileWriter(outPath))
      {
        writer.Create<ulong>("/start/time", 0, 0);
        writer.Create<ushort>("/photons/x", 0, 0);
        writer.Create<ushort>("/photons/y", 0, 0);
        writer.Create<ushort>("/photons/dt", 0, 0);
        writer.Create<int>("/photons/index", 0, 0);
        writer.Create<ulong>("/ref/time", 0, 0);
        writer.Create<int>("/ref/index", 0, 0);

        CopyAllSourceAttributes(writer);
        var bench = new Bench();
        bench.Mark("photons_merge_start");
        // Each merge returns, per source, how many rows it contributed; these become the
        // Merge.Used attributes below.
        var pUsed = MergePhotons(writer, bench);
        bench.Mark("photons_merge_end");

        bench.Mark("ref_merge_start");
        var rUsed = MergeRef(writer, bench);
        bench.Mark("ref_merge_end");

        // Overlap attrs and paged diagnostics
        var (oStart, oEnd) = _aligner.ValidUnixRange;
        writer.SetAttribute("Merge.OverlapUnixStart", oStart.ToString());
        writer.SetAttribute("Merge.OverlapUnixEnd", oEnd.ToString());
        writer.SetAttribute("Merge.InputCount", _aligner.FileCount.ToString());
        for (int k = 0; k < _aligner.FileCount; k++)
        {
          writer.SetAttribute($"Merge.Used.Photons.File{k}", pUsed[k].ToString());
          writer.SetAttribute($"Merge.Used.Ref.File{k}", rUsed[k].ToString());
        }
        foreach (var kv in bench.Summary())
          writer.SetAttribute($"Benchmark.{kv.Key}", kv.Value);
        writer.SetAttribute("MergedBy", "LINCam_Sync_Utility");
        writer.SetAttribute("MergedInputs", string.Join(";", _aligner.Paths));
        writer.Flush();
      }
    }

    /// <summary>
    /// Copies ALL attributes from every source file into the output with a
    /// collision-free prefix "Source{k}:", e.g.
    /// "Source0:Synchronization.TD0.thresholdVoltage_mV".
    /// </summary>
    private void CopyAllSourceAttributes(D7FileWriter writer)
    {
      // Each source is opened only for its own loop pass; an attribute the writer rejects is
      // dropped, and copying goes on with the next one.
      for (int k = 0; k < _aligner.FileCount; k++)
      {
        using var src = new D7FileReader(_aligner.Paths[k]);
        foreach (var a in src.Attributes)
        {
          string key = $"Source{k}:{a.Key}";
          try { writer.SetAttribute(key, a.Value); } catch { }
        }
      }
    }

    /// <summary>
    /// Merges the n sources by a linear scan of the n heads for each photon, so a row costs O(n);
    /// equal times go to the lower source index. Returns the count of accepted photons per source.
    /// </summary>
    private int[] MergePhotons(D7FileWriter writer, Bench bench)
    {
      int n = _aligner.FileCount;
      var used = new int[n];

      var readers = new D7FileReader[n];
      var total = new int[n]; var offset = new int[n];
      var page = new ulong[n][]; var px = new ushort[n][]; var py = new ushort[n][]; var pd = new ushort[n][];
      var cursor = new int[n];
      var loaded = new int[n];
      var constOff = new long[n];
      var tagStart = new ulong[n]; var tagEndEx = new ulong[n];

      // Reads up to PAGE rows from offset[k] into the page buffers and fills zeros for any missing
      // x, y or dt column; at the end of the source it sets loaded[k] to 0, which marks the source
      // as exhausted.
      bool LoadPhotonPage(int k)
      {
        if (offset[k] >= total[k]) { loaded[k] = 0; return false; }
        // For 250,000,000 rows this gives pages of 100,000,000, 100,000,000 and 50,000,000.
        int cnt = (int)Math.Min(PAGE, total[k] - offset[k]);
        page[k] = (ulong[])readers[k].Read("/start/time", offset[k], cnt);
        px[k] = readers[k].Datasets.ContainsKey("/photons/x") ? (ushort[])readers[k].Read("/photons/x", offset[k], cnt) : new ushort[cnt];
        py[k] = readers[k].Datasets.ContainsKey("/photons/y") ? (ushort[])readers[k].Read("/photons/y", offset[k], cnt) : new ushort[cnt];
        pd[k] = readers[k].Datasets.ContainsKey("/photons/dt") ? (ushort[])readers[k].Read("/photons/dt", offset[k], cnt) : new ushort[cnt];
        cursor[k] = 0; loaded[k] = cnt; return true;
      }

      // Keep a validated head per source: hT output ticks, hValid => current is accepted
      var headT = new ulong[n];
      var headValid = new bool[n];
      // Moves cursor[k] to the next photon inside [tagStart, tagEndEx) and stores its output time.
      // The accepted photon stays under cursor[k], where the merge loop reads its x, y and dt.
      // headValid[k] ends false only if the source is spent or has passed its window.
      void AdvanceToValidHead(int k)
      {
        headValid[k] = false;
        while (loaded[k] > 0)
        {
          if (cursor[k] >= loaded[k]) { offset[k] += loaded[k]; LoadPhotonPage(k); continue; }
          ulong tIn = page[k][cursor[k]];
          if (tIn < tagStart[k]) { cursor[k]++; continue; }          // before window: skip
          if (tIn >= tagEndEx[k]) { cursor[k] = loaded[k]; return; } // past window: done (sorted), skip the tail
          // A negative offset wraps in the ulong cast, so subtracting it adds its size: offset
          // -200 turns tick 1,000 into 1,200, and offset 500 turns 1,000,500 into 1,000,000.
          headT[k] = tIn - (ulong)constOff[k]; headValid[k] = true;  // convert to output clock
          return;
        }
      }

      long totalPages = 0;
      for (int k = 0; k < n; k++)
      {
        readers[k] = new D7FileReader(_aligner.Paths[k]);
        // A source without /start/time keeps loaded[k] at 0 and never gets a valid head.
        if (!readers[k].Datasets.ContainsKey("/start/time")) { total[k] = 0; continue; }
        total[k] = (int)readers[k].Datasets["/start/time"].Items;
        // Ceiling division: 250,000,000 rows count as 3 pages.
        totalPages += (total[k] + PAGE - 1) / PAGE;
        offset[k] = 0; cursor[k] = 0; loaded[k] = 0;
        // Only this first page load per source is timed under photons.read; later loads inside the
        // merge are not.
        bench.Tic("photons.read"); LoadPhotonPage(k); bench.Toc("photons.read");
        constOff[k] = _aligner.GetConstantOffset(k);
        (tagStart[k], tagEndEx[k]) = _aligner.GetValidTagRange(k);
      }

      for (int k = 0; k < n; k++) AdvanceToValidHead(k);

      var tPool = System.Buffers.ArrayPool<ulong>.Shared;
      var uPool = System.Buffers.ArrayPool<ushort>.Shared;
      var iPool = System.Buffers.ArrayPool<int>.Shared;

      // Rent may return longer arrays; only the first outCount entries are ever appended.
      var outT = tPool.Rent(BATCH);
      var outX = uPool.Rent(BATCH); var outY = uPool.Rent(BATCH); var outD = uPool.Rent(BATCH);
      var outI = iPool.Rent(BATCH);
      int outCount = 0;

      // Pins the five batch arrays so their addresses stay fixed while Append reads outCount items
      // from each. The handles are freed even if an append throws, and outCount is reset only
      // after a successful write.
      void Flush()
      {
        if (outCount == 0) return;
        bench.Tic("photons.write");
        var hT = System.Runtime.InteropServices.GCHandle.Alloc(outT, System.Runtime.InteropServices.GCHandleType.Pinned);
        var hX = System.Runtime.InteropServices.GCHandle.Alloc(outX, System.Runtime.InteropServices.GCHandleType.Pinned);
        var hY = System.Runtime.InteropServices.GCHandle.Alloc(outY, System.Runtime.InteropServices.GCHandleType.Pinned);
        var hD = System.Runtime.InteropServices.GCHandle.Alloc(outD, System.Runtime.InteropServices.GCHandleType.Pinned);
        var hI = System.Runtime.InteropServices.GCHandle.Alloc(outI, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
          writer.Append("/start/time", typeof(ulong), hT.AddrOfPinnedObject(), outCount);
          writer.Append("/photons/x", typeof(ushort), hX.AddrOfPinnedObject(), outCount);
          writer.Append("/photons/y", typeof(ushort), hY.AddrOfPinnedObject(), outCount);
          writer.Append("/photons/dt", typeof(ushort), hD.AddrOfPinnedObject(), outCount);
          writer.Append("/photons/index", typeof(int), hI.AddrOfPinnedObject(), outCount);
        }
        finally { hT.Free(); hX.Free(); hY.Free(); hD.Free(); hI.Free(); }
        bench.Toc("photons.write");
        outCount = 0;
      }

      long done = 0;
      // Each pass emits the smallest head among the sources that still have a valid one, then
      // advances only that source.
      while (AnyValid(headValid))
      {
        int k = SelectMin(headT, headValid);
        outT[outCount] = headT[k];
        outX[outCount] = px[k][cursor[k]];
        outY[outCount] = py[k][cursor[k]];
        outD[outCount] = pd[k][cursor[k]];
        outI[outCount] = k;
        outCount++; used[k]++;
        if (outCount >= BATCH) Flush();

        cursor[k]++;
        // When the page is used up, the next one is loaded; if there is none, the source leaves
        // the merge, and continue skips AdvanceToValidHead because there is nothing left to scan.
        if (cursor[k] >= loaded[k])
        {
          offset[k] += loaded[k];
          if (!LoadPhotonPage(k)) { headValid[k] = false; continue; }
          // done counts pages loaded after each source's first; Math.Max guards a zero totalPages
          // and Math.Min caps the fraction at 1.
          done++; _progress?.Invoke(Math.Min(1.0, done / (double)Math.Max(1, totalPages)), "photons");
        }
        AdvanceToValidHead(k);
      }

      // Appends the last partial batch before the readers close and the pooled arrays go back.
      Flush();
      for (int k = 0; k < n; k++) readers[k].Dispose();
      tPool.Return(outT); uPool.Return(outX); uPool.Return(outY); uPool.Return(outD); iPool.Return(outI);
      return used;
    }

    /// <summary>
    /// Accumulates Stopwatch ticks and a count per name: Tic stores a start, Toc adds the time
    /// since the last Tic of the same name, and Mark only bumps the count. A Toc with no prior Tic
    /// does nothing.
    /// </summary>
    private sealed class Bench
    {
      private readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();
      private readonly Dictionary<string, (long Ticks, long Count)> _times = new Dictionary<string, (long Ticks, long Count)>();
      private readonly Dictionary<string, long> _starts = new Dictionary<string, long>();

      public void Mark(string name)
      {
        _times[name] = (_times.GetValueOrDefault(name).Ticks, _times.GetValueOrDefault(name).Count + 1);
      }

      public void Tic(string name) => _starts[name] = _sw.ElapsedTicks;
      public void Toc(string name)
      {
        if (_starts.TryGetValue(name, out var s))
        {
          long d = _sw.ElapsedTicks - s;
          var old = _times.GetValueOrDefault(name); _times[name] = (old.Ticks + d, old.Count + 1);
        }
      }

      /// <summary>
      /// Converts ticks to nanoseconds with Stopwatch.Frequency: at 10,000,000 ticks per second one
      /// tick is 100 ns, so 25 ticks give 2500. Names recorded only by Mark report 0 ns.
      /// </summary>
      public Dictionary<string, string> Summary()
      {
        var o = new Dictionary<string, string>();
        double toNs = 1e9 / System.Diagnostics.Stopwatch.Frequency;
        foreach (var kv in _times)
        {
          double ns = kv.Value.Ticks * toNs;
          o[kv.Key + ".total_ns"] = ((long)ns).ToString();
          o[kv.Key + ".count"] = kv.Value.Count.ToString();
        }
        return o;
      }
    }

    /// <summary>
    /// Runs the same paged merge as MergePhotons over /ref/time alone, writing /ref/time and
    /// /ref/index and returning per-source counts; page reads here are not timed.
    /// </summary>
    private int[] MergeRef(D7FileWriter writer, Bench bench)
    {
      int n = _aligner.FileCount;
      var used = new int[n];

      var readers = new D7FileReader[n];
      var total = new int[n]; var offset = new int[n];
      var page = new ulong[n][]; var cursor = new int[n]; var loaded = new int[n];
      var constOff = new long[n];
      var tagStart = new ulong[n]; var tagEndEx = new ulong[n];

      bool LoadRefPage(int k)
      {
        if (offset[k] >= total[k]) { loaded[k] = 0; return false; }
        int cnt = (int)Math.Min(PAGE, total[k] - offset[k]);
        page[k] = (ulong[])readers[k].Read("/ref/time", offset[k], cnt);
        cursor[k] = 0; loaded[k] = cnt; return true;
      }

      var headT = new ulong[n];
      var headValid = new bool[n];
      void AdvanceToValidHead(int k)
      {
        headValid[k] = false;
        while (loaded[k] > 0)
        {
          if (cursor[k] >= loaded[k]) { offset[k] += loaded[k]; LoadRefPage(k); continue; }
          ulong tIn = page[k][cursor[k]];
          // Follows the same window and offset rules as the photon head: skip before tagStart, end
          // the source at tagEndEx, and shift by the constant offset.
          if (tIn < tagStart[k]) { cursor[k]++; continue; }
          if (tIn >= tagEndEx[k]) { cursor[k] = loaded[k]; return; }
          headT[k] = tIn - (ulong)constOff[k]; headValid[k] = true;
          return;
        }
      }

      long totalPages = 0;
      for (int k = 0; k < n; k++)
      {
        readers[k] = new D7FileReader(_aligner.Paths[k]);
        if (!readers[k].Datasets.ContainsKey("/ref/time")) { total[k] = 0; continue; }
        total[k] = (int)readers[k].Datasets["/ref/time"].Items;
        totalPages += (total[k] + PAGE - 1) / PAGE;
        offset[k] = 0; cursor[k] = 0; loaded[k] = 0;
        LoadRefPage(k);
        constOff[k] = _aligner.GetConstantOffset(k);
        (tagStart[k], tagEndEx[k]) = _aligner.GetValidTagRange(k);
      }

      for (int k = 0; k < n; k++) AdvanceToValidHead(k);

      var tPool = System.Buffers.ArrayPool<ulong>.Shared;
      var iPool = System.Buffers.ArrayPool<int>.Shared;

      var outT = tPool.Rent(BATCH);
      var outI = iPool.Rent(BATCH);
      int outCount = 0;

      void Flush()
      {
        if (outCount == 0) return;
        bench.Tic("ref.write");
        var hT = System.Runtime.InteropServices.GCHandle.Alloc(outT, System.Runtime.InteropServices.GCHandleType.Pinned);
        var hI = System.Runtime.InteropServices.GCHandle.Alloc(outI, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
          writer.Append("/ref/time", typeof(ulong), hT.AddrOfPinnedObject(), outCount);
          writer.Append("/ref/index", typeof(int), hI.AddrOfPinnedObject(), outCount);
        }
        finally { hT.Free(); hI.Free(); }
        bench.Toc("ref.write");
        outCount = 0;
      }

      long done = 0;
      while (AnyValid(headValid))
      {
        int k = SelectMin(headT, headValid);
        outT[outCount] = headT[k]; outI[outCount] = k; outCount++; used[k]++;
        if (outCount >= BATCH) Flush();

        cursor[k]++;
        if (cursor[k] >= loaded[k])
        {
          offset[k] += loaded[k];
          if (!LoadRefPage(k)) { headValid[k] = false; continue; }
          done++; _progress?.Invoke(Math.Min(1.0, done / (double)Math.Max(1, totalPages)), "ref");
        }
        AdvanceToValidHead(k);
      }

      Flush();
      for (int k = 0; k < n; k++) readers[k].Dispose();
      tPool.Return(outT); iPool.Return(outI);
      return used;
    }

    private static bool AnyValid(bool[] v) { for (int k = 0; k < v.Length; k++) if (v[k]) return true; return false; }
    /// <summary>
    /// Returns the lowest index among the smallest valid times, or -1 when none is valid; callers
    /// check AnyValid first.
    /// </summary>
    private static int SelectMin(ulong[] t, bool[] v)
    {
      int best = -1; ulong bt = 0;
      for (int k = 0; k < v.Length; k++) if (v[k] && (best < 0 || t[k] < bt)) { best = k; bt = t[k]; }
      return best;
    }
  }
}
