/*
 * Builds a live start-stop time histogram from raw data packs in two stages, linked by bounded
 * channels. OnNewData queues each pack. A long-running decoder task splits the pack into
 * start-channel and stop-channel timestamp lists and forwards them together as one unit. A
 * correlator task feeds each unit to the merge correlator and, at most once per MinCommitMs of tag
 * time, commits the correlator's counts as a slice into a ring and adds them to the published
 * histogram. A finite WindowMs subtracts slices as they age out, which makes the histogram a
 * rolling window, while _lock guards the histogram, correlator and ring and readers get a
 * double-buffered copy.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Dravario.Base.Correlator;
using Dravario.Base.Histogram;
using Dravario.DAQ.LINTagV1;
using Dravario.DAQ.Utils;

namespace Dravario.DAQ.OnlineHistogramming;

public sealed class LINTagV1OnlineCorrelator
{
    // histogram configuration
    public uint WindowMs { get; private set; } = 0; // averaging window in milliseconds. 0 means unlimited
    public uint MinCommitMs { get; private set; } = 10;
    public int ExtraSlices { get; private set; } = 25;

    public int StopOffsetPs { get; set; } = 0;

    /// <summary>
    /// Reads the volatile field once, so the length check and the copy use the same array even if a
    /// publish swaps it in between.
    /// </summary>
    public void CopyHistogramTo(Span<uint> destination)
    {
        uint[] snapshot = _publishedSnapshot;
        if (destination.Length < snapshot.Length)
            throw new ArgumentException("Destination span too small.", nameof(destination));

        snapshot.AsSpan().CopyTo(destination);
    }

    /// <summary>
    /// Returns the live published array without copying. It becomes the back buffer at the next
    /// publish and is overwritten at the one after, so callers must finish reading before then.
    /// </summary>
    public uint[] GetHistogramSnapshotUnsafeReadOnly()
    {
        return _publishedSnapshot;
    }


    public int StartChannel => _startChannel;
    public int StopChannel => _stopChannel;
    public uint HistogramLength => _histogramLength;
    public uint BinSize => _binSize;
    public bool IsOnline => _isOnline;
    public Type CorrelatorType => _correlatorType;
    /// <summary>
    /// The X values are in nanoseconds, derived from picosecond settings; a length of 50000 with
    /// bin size 1 gives -50.0, -49.999 and so on.
    /// </summary>
    public double[] XAxis => _xAxis;

    public long DecoderQueueCount => rawEventChannel.Reader.Count;
    public long CorrelatorQueueCount => streamEventChannel.Reader.Count;

    /// <summary>
    /// 9500 is 95% of each channel's capacity of 10000.
    /// </summary>
    public bool IsOverflow => DecoderQueueCount > 9500 || CorrelatorQueueCount > 9500;

    public OnlineHistogrammingStatus Status { get; } = new();

    private Type _correlatorType = typeof(StartStopMergeCorrelator);
    private int _startChannel = 0;
    private int _stopChannel = 1;
    private uint _histogramLength = 50000;
    private uint _binSize = 1;
    private bool _isOnline = true;

    private IMergeCorrelator _mergeCorrelator;

    private Histogram1D<uint> _publishedHistogram = new(-1, 1, 10);
    public Histogram1D<uint> Histogram1D => _publishedHistogram;

    /// <summary>
    /// Maps the bin sizes 1, 5, 10, 25, 50 and 100 to positions 0 to 5; any other bin size gives
    /// -1.
    /// </summary>
    public int BinSizeIndex
    {
        get
        {
            if (_binSize == 1) return 0;
            if (_binSize == 5) return 1;
            if (_binSize == 10) return 2;
            if (_binSize == 25) return 3;
            if (_binSize == 50) return 4;
            if (_binSize == 100) return 5;
            return -1;
        }
    }

    private double[] _xAxis = [];
    /// <summary>
    /// Each row holds the bin counts of one committed slice, and _sliceMs holds the tag time in
    /// milliseconds at which that slice was committed.
    /// </summary>
    private uint[][] _sliceCounts = [];
    private ulong[] _sliceMs = [];

    private readonly object _lock = new();
    /// <summary>
    /// _snapshotBack is filled under the lock and then swapped into _publishedSnapshot, which
    /// readers use without taking the lock.
    /// </summary>
    private volatile uint[] _publishedSnapshot = [];
    private uint[] _snapshotBack = [];

    private CancellationTokenSource _ctsDecoder = new();
    private CancellationTokenSource _ctsCorrelator = new();
    private Task _decoderTask = Task.CompletedTask;
    private Task _correlatorTask = Task.CompletedTask;

    /// <summary>
    /// When the channel is full, the new item is discarded instead of blocking the writer, so a
    /// slow stage loses data rather than stalling the caller of OnNewData.
    /// </summary>
    private readonly Channel<DataPack> rawEventChannel = Channel.CreateBounded<DataPack>(new BoundedChannelOptions(10000)
    {
        SingleWriter = true,
        SingleReader = true,
        AllowSynchronousContinuations = false,
        FullMode = BoundedChannelFullMode.DropWrite
    });

    private readonly Channel<LINTagV1StreamEvent> streamEventChannel = Channel.CreateBounded<LINTagV1StreamEvent>(new BoundedChannelOptions(10000)
    {
        SingleWriter = true,
        SingleReader = true,
        AllowSynchronousContinuations = false,
        FullMode = BoundedChannelFullMode.DropWrite
    });

    // ring buffer for all slices
    private int _ringDepth;
    /// <summary>
    /// _head is the next slot to write, _tail is the oldest live slice and _count is the number of
    /// live slices, all modulo _ringDepth.
    /// </summary>
    private int _head;
    private int _tail;
    private int _count;
    /// <summary>
    /// Tag time of the last committed slice. A value of 0 means no slice has been committed yet, so
    /// the next unit commits at once.
    /// </summary>
    private ulong _lastCommitMs;

    // perf stats
    private readonly Stopwatch _swDecode = new();
    private readonly MovingAverage _decodeMtagsAvg = new(1000);
    private readonly MovingAverage _commitRateAvg = new(200);
    private readonly MovingAverage _corrUnitsAvg = new(200);
    private readonly MovingAverage _corrMTagsAvg = new(200);


    public LINTagV1OnlineCorrelator()
    {
        // base histogram (not necessarily the rolling accumulated one)
        lock (_lock)
        {
            // The histogram and correlator must exist before the worker tasks start, because the
            // correlator task uses _mergeCorrelator as soon as a unit arrives.
            _recreateHistogram_NoTaskStop_NoLock();
            _publishSnapshot_NoLock();
        }

        // StartNew with an async delegate returns a Task<Task>. Unwrap gives the task of the loop
        // itself, so IsCompleted reflects when the loop ends.
        _decoderTask = Task.Factory.StartNew(ProcessChannelData, TaskCreationOptions.LongRunning).Unwrap();
        _correlatorTask = Task.Factory.StartNew(ProcessUnitsOfWork, TaskCreationOptions.LongRunning).Unwrap();

        _decoderTask.ContinueWith(t => Console.WriteLine("Decoder Task Exception " + t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        _correlatorTask.ContinueWith(t => Console.WriteLine("Correlator Task Exception " + t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }

    public void SetIsOnline(bool newOnline)
    {
        _isOnline = newOnline;
    }

    public void SetBinsize(uint newBinsize)
    {
        // Zero is treated as 1. Any change rebuilds the histogram and discards the counts
        // collected so far.
        if (newBinsize == 0) newBinsize = 1;
        if (newBinsize == _binSize) return;
        _binSize = newBinsize;
        _recreateHistogram_Safe();
    }

    public void SetHistogramLengthPs(uint newLength)
    {
        if (newLength == _histogramLength) return;
        _histogramLength = newLength;
        _recreateHistogram_Safe();
    }

    public void SetChannelParameters(int startChannel, int stopChannel)
    {
        // Channels must be 0 to 15. The decoder reads these fields for each pack, so a change
        // applies from the next pack without a rebuild.
        if (startChannel is < 0 or > 15) throw new Exception("Invalid Startchannel!");
        if (stopChannel is < 0 or > 15) throw new Exception("Invalid Stopchannel!");
        _startChannel = startChannel;
        _stopChannel = stopChannel;
    }

    public void SetCorrelatorType(Type newType)
    {
        // Only the two merge correlators that the rebuild can construct are accepted.
        if (newType != typeof(StartStopMergeCorrelator) && newType != typeof(MultiStartMultiStopMergeCorrelator))
            throw new Exception("Only StartStop and MultiStartMultiStop correlators are allowed!");

        if (newType == _correlatorType) return;
        _correlatorType = newType;
        _recreateHistogram_Safe();
    }

    public void ConfigureRolling(uint windowMs, uint minCommitMs = 10, int extraSlices = 25)
    {
        WindowMs = windowMs;
        // A commit gap of at least 1 ms and a non-negative number of extra slices keep the
        // ring-size formula in range.
        MinCommitMs = Math.Max(1u, minCommitMs);
        ExtraSlices = Math.Max(0, extraSlices);

        lock (_lock)
        {
            // Resizing may reallocate and empty the ring. Expiring against the last commit time
            // then applies a shorter window at once, instead of waiting for the next commit.
            _ensureRingCapacity_NoLock();
            _expireOldSlices_NoLock(Status.LastCommitMs);
            _syncStatus_NoLock(Status.LastCommitMs);
            _publishSnapshot_NoLock();
        }
    }

    private readonly Stopwatch _corrRateSw = Stopwatch.StartNew();

    public void OnNewData(object sender, DataPack e)
    {
        if (!_isOnline) return;

        // TryWrite never blocks, so this callback returns at once even when the decoder falls
        // behind.
        if (!rawEventChannel.Writer.TryWrite(e))
            Status.RawDrops++;

        Status.RawQueueCount = rawEventChannel.Reader.Count;
        Status.UnitQueueCount = streamEventChannel.Reader.Count;
        Status.IsOverflow = IsOverflow;
    }

    public void Clear()
    {
        // Worker tasks that have ended are restarted first, so a Clear also resumes processing.
        _ensureTasksAlive();

        lock (_lock)
        {
            _publishedHistogram.Clear();
            _mergeCorrelator.Clear();
            _clearRing_NoLock();
            // Resetting the last commit time makes the next unit commit a slice immediately.
            _lastCommitMs = 0;
            _syncStatus_NoLock(Status.LastCommitMs);
            _publishSnapshot_NoLock();
        }
    }

    // ----------------------------
    // Internal ring/state helpers
    // ----------------------------

    private void _ensureRingCapacity_NoLock()
    {
        int hist = _publishedHistogram.Value.Length;

        // The ring holds the slices a window can contain, plus slack. WindowMs 1000 with
        // MinCommitMs 10 gives 100 + 4 + 25 = 129 slices, an unlimited window gives 16 + 25 = 41,
        // and the result is never below 16.
        int requiredSlices;
        if (WindowMs == 0)
        {
            // growing / unlimited window
            requiredSlices = 16 + ExtraSlices;
        }
        else
        {
            int commitGap = (int)Math.Max(1, MinCommitMs);
            requiredSlices =
                (int)Math.Ceiling(WindowMs / (double)commitGap)
                + 4
                + ExtraSlices;
        }

        requiredSlices = Math.Max(requiredSlices, 16);

        // The ring is reallocated when its depth changes or when the histogram length no longer
        // matches the slice rows or the snapshot buffers; otherwise the existing ring is kept.
        bool needRealloc =
            _sliceCounts.Length != requiredSlices ||
            _sliceCounts.Length == 0 ||
            _sliceCounts[0].Length != hist ||
            _sliceMs.Length != requiredSlices ||
            _publishedSnapshot.Length != hist ||
            _snapshotBack.Length != hist;

        if (!needRealloc)
        {
            _ringDepth = requiredSlices;
            return;
        }

        _sliceCounts = new uint[requiredSlices][];
        for (int i = 0; i < requiredSlices; i++)
            _sliceCounts[i] = new uint[hist];

        _sliceMs = new ulong[requiredSlices];
        _ringDepth = requiredSlices;

        _publishedSnapshot = new uint[hist];
        _snapshotBack = new uint[hist];

        // New buffers hold no slices, so the indices have to restart from zero, and a finite
        // window drops the counts of the slices left behind.
        if (WindowMs != 0)
            _publishedHistogram.Clear();
        _head = 0;
        _tail = 0;
        _count = 0;

        Status.RingDepth = _ringDepth;
    }

    private void _clearRing_NoLock()
    {
        _head = 0;
        _tail = 0;
        _count = 0;

        Array.Clear(_sliceMs, 0, _sliceMs.Length);
        for (int i = 0; i < _sliceCounts.Length; i++)
            Array.Clear(_sliceCounts[i], 0, _sliceCounts[i].Length);
    }

    private void _publishSnapshot_NoLock()
    {
        uint[] cur = _publishedHistogram.Value;

        if (_snapshotBack.Length != cur.Length)
            _snapshotBack = new uint[cur.Length];

        // The copy into the back buffer is made under the lock and then swapped in atomically, so
        // readers only ever see a fully copied array. The previous snapshot becomes the next back
        // buffer.
        Array.Copy(cur, _snapshotBack, cur.Length);

        uint[] published = Interlocked.Exchange(ref _publishedSnapshot, _snapshotBack);
        _snapshotBack = published;
    }

    private void _recreateHistogram_Safe()
    {
        lock (_lock)
        {
            _recreateHistogram_NoTaskStop_NoLock();
            _publishSnapshot_NoLock();
        }
    }

    private void _recreateHistogram_NoTaskStop_NoLock()
    {
        // The bin layout comes from the helper for the current length and bin size. The new
        // correlator drops any counts that were not yet committed.
        int histStart = LINTagHistogramHelper.GetHistogramStart(_histogramLength, _binSize);
        int histEnd = LINTagHistogramHelper.GetHistogramEnd(_histogramLength, _binSize);
        int nbins = LINTagHistogramHelper.getBinNumber(_histogramLength, _binSize);

        _publishedHistogram = new Histogram1D<uint>(histStart, histEnd, nbins);

        _xAxis = new double[nbins];
        for (int i = 0; i < nbins; i++)
            _xAxis[i] = ((-1.0 * _histogramLength) + (i * (double)_binSize)) / 1000.0;

        _mergeCorrelator = _correlatorType == typeof(MultiStartMultiStopMergeCorrelator)
            ? new MultiStartMultiStopMergeCorrelator(histStart, histEnd, nbins)
            : new StartStopMergeCorrelator(histStart, histEnd, nbins);

        // Runs after the histogram is replaced, so the capacity check compares against the new bin
        // count and reallocates the ring.
        _ensureRingCapacity_NoLock();
        _clearRing_NoLock();

        _lastCommitMs = 0;
        _syncStatus_NoLock(Status.LastCommitMs);
    }

    private void _ensureTasksAlive()
    {
        // A finished task (faulted, canceled or completed) is restarted, and queued items are
        // discarded.
        if (_decoderTask.IsCompleted)
        {
            _ctsDecoder.Cancel();
            // Waiting on a finished task returns or throws at once. Any exception is ignored here
            // because the task is being replaced.
            try { _decoderTask.Wait(); } catch { }
            while (rawEventChannel.Reader.TryRead(out _)) { }
            _ctsDecoder = new CancellationTokenSource();
            _decoderTask = Task.Factory.StartNew(ProcessChannelData, _ctsDecoder.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }

        if (_correlatorTask.IsCompleted)
        {
            _ctsCorrelator.Cancel();
            try { _correlatorTask.Wait(); } catch { }
            while (streamEventChannel.Reader.TryRead(out _)) { }
            _ctsCorrelator = new CancellationTokenSource();
            _correlatorTask = Task.Factory.StartNew(ProcessUnitsOfWork, _ctsCorrelator.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }
    }


    private void DecodeChannelEvents(RawEvent[] data, int channel, List<ulong> channelEvents)
    {
        // Each call allocates its own scratch buffer, so the two parallel decodes of one pack
        // share nothing but the read-only input.
        ulong[] buffer = new ulong[11];

        // Stop-channel tags are shifted by StopOffsetPs. A negative offset becomes a large ulong,
        // and the unchecked addition wraps around, which subtracts it.
        ulong offset = (ulong)(channel == StopChannel ? StopOffsetPs : 0);
        foreach (var rawEvent in data)
        {
            if (rawEvent.Channel != channel)
                continue;

            int decodedEvents = rawEvent.Decode(buffer.AsSpan());
            for (int i = 0; i < decodedEvents; i++)
                channelEvents.Add(buffer[i] + offset);
        }
    }

    private async Task ProcessChannelData()
    {
        List<ulong> channelAEvents;
        List<ulong> channelBEvents;

        try
        {
            channelAEvents = new List<ulong>(100);
            channelBEvents = new List<ulong>(100);
            Stopwatch waitSw = new Stopwatch();

            while (true)
            {
                waitSw.Restart();
                bool canRead = await rawEventChannel.Reader.WaitToReadAsync(_ctsDecoder.Token);
                waitSw.Stop();
                Status.DecoderWaitMsTotal += waitSw.ElapsedMilliseconds;
                if (!canRead)
                    break;

                while (rawEventChannel.Reader.TryRead(out DataPack rawItem))
                {
                    if (_ctsDecoder.Token.IsCancellationRequested)
                        break;

                    if (rawItem == null)
                        continue;
                    if (rawItem.Length == 0)
                        continue;

                    // The counts taken before decoding give the number of tags this pack added,
                    // because the lists can carry tags over from earlier packs.
                    int beforeA = channelAEvents.Count;
                    int beforeB = channelBEvents.Count;

                    _swDecode.Restart();
                    // Start and stop tags decode in parallel into separate lists, and the decoder
                    // waits for both before it reads the counts.
                    var ta = Task.Run(() => DecodeChannelEvents(rawItem.Data, _startChannel, channelAEvents));
                    var tb = Task.Run(() => DecodeChannelEvents(rawItem.Data, _stopChannel, channelBEvents));

                    await Task.WhenAll(ta, tb);

                    _swDecode.Stop();
                    double ms = _swDecode.Elapsed.TotalMilliseconds;

                    int addedA = channelAEvents.Count - beforeA;
                    int addedB = channelBEvents.Count - beforeB;
                    int added = addedA + addedB;

                    Status.DecodedTagsTotal += added;

                    if (ms > 0)
                    {
                        // The rate is in million tags per second; 2,000,000 tags in 4 ms gives 500
                        // MT/s.
                        double mtPerS = (1e-6 * added) / (ms / 1000.0);
                        _decodeMtagsAvg.Add(mtPerS);
                        Status.DecodedMTagsPerSecondAvg = _decodeMtagsAvg.GetAverage();
                    }

                    // The lists only survive a pass when one channel has no tags yet. Past 200
                    // million tags, both lists are discarded to bound memory.
                    if (channelAEvents.Count > 200_000_000 || channelBEvents.Count > 200_000_000)
                    {
                        channelAEvents = new List<ulong>(100);
                        channelBEvents = new List<ulong>(100);
                        continue;
                    }

                    // A unit is sent only once both channels have tags; until then, tags keep
                    // accumulating across packs.
                    if (channelAEvents.Count == 0 || channelBEvents.Count == 0)
                        continue;

                    // Tags are in picoseconds, so dividing by 1e9 gives the unit's time in
                    // milliseconds from its first start tag; 2.5e12 ps gives 2500 ms.
                    ulong currentMs = Convert.ToUInt64(channelAEvents[0] / 1e9);

                    // The lists are replaced in both branches, because a written unit now owns
                    // them and the correlator reads them on another thread.
                    if (!streamEventChannel.Writer.TryWrite(new LINTagV1StreamEvent
                        {
                            CurrentMs = currentMs,
                            ChannelATags = channelAEvents,
                            ChannelBTags = channelBEvents
                        }))
                    {
                        Status.UnitDrops++;
                        channelAEvents = new List<ulong>(100);
                        channelBEvents = new List<ulong>(100);
                    }
                    else
                    {
                        channelAEvents = new List<ulong>(100);
                        channelBEvents = new List<ulong>(100);
                        Status.RawQueueCount = rawEventChannel.Reader.Count;
                        Status.UnitQueueCount = streamEventChannel.Reader.Count;
                        Status.IsOverflow = IsOverflow;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // fine
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    private async Task ProcessUnitsOfWork()
    {
        try
        {
            var waitSw = new Stopwatch();
            var rateSw = Stopwatch.StartNew();

            long unitsSinceTick = 0;
            long tagsSinceTick = 0;

            // Holds the wait-time total at the start of the current one-second tick, so the busy
            // time can be worked out for each tick.
            long waitMsAtTickStart = Status.CorrelatorWaitMsTotal;

            var commitRateSw = Stopwatch.StartNew();
            long commitsSinceTick = 0;

            while (true)
            {
                waitSw.Restart();
                bool canRead = await streamEventChannel.Reader.WaitToReadAsync(_ctsCorrelator.Token);
                waitSw.Stop();
                Status.CorrelatorWaitMsTotal += waitSw.ElapsedMilliseconds;
                if (!canRead)
                    break;

                while (streamEventChannel.Reader.TryRead(out var s))
                {
                    if (_ctsCorrelator.Token.IsCancellationRequested)
                        break;
                    if (s == null)
                        continue;

                    // Correlation runs under the lock, as Clear and a geometry change reset or
                    // replace the correlator.
                    lock (_lock)
                        _mergeCorrelator.CorrelateChunk(s.ChannelATags, s.ChannelBTags);

                    Status.CorrelatedUnitsTotal++;
                    unitsSinceTick++;
                    long added = s.ChannelATags.Count + s.ChannelBTags.Count;
                    tagsSinceTick += added;
                    Status.CorrelationTagsTotal += added;

                    double elapsedS = rateSw.Elapsed.TotalSeconds;
                    if (elapsedS >= 1.0)
                    {
                        long waitNow = Status.CorrelatorWaitMsTotal;
                        long waitDelta = waitNow - waitMsAtTickStart;

                        // Busy time is the tick length minus the time spent waiting. For example,
                        // 1.2 s elapsed with 400 ms of waiting gives 0.8 s, and 4,000,000 tags
                        // then give 5 MT/s. The floor of 1e-6 s avoids a division by zero.
                        double busyS = elapsedS - (waitDelta / 1000.0);
                        if (busyS < 1e-6) busyS = 1e-6;

                        double mtPerSBusy = (tagsSinceTick / busyS) / 1e6;
                        _corrMTagsAvg.Add(mtPerSBusy);
                        Status.CorrelationMTagsPerSecondAvg = _corrMTagsAvg.GetAverage();

                        double unitsPerSBusy = unitsSinceTick / (elapsedS);
                        _corrUnitsAvg.Add(unitsPerSBusy);
                        Status.CorrelationUnitsPerSecondAvg = _corrUnitsAvg.GetAverage();

                        unitsSinceTick = 0;
                        tagsSinceTick = 0;

                        waitMsAtTickStart = waitNow;
                        rateSw.Restart();
                    }

                    ulong nowMs = s.CurrentMs;

                    // Commits are spaced by tag time, not wall time. With MinCommitMs 10 and a
                    // last commit at 2500, units stamped 2500 to 2509 only add to the correlator.
                    // For a stamp earlier than the last commit, the unsigned difference wraps to a
                    // large value, so that unit commits.
                    if (_lastCommitMs != 0 && (nowMs - _lastCommitMs) < MinCommitMs)
                        continue;

                    lock (_lock)
                    {
                        // Checked again under the lock, because Clear or a rebuild may have reset
                        // _lastCommitMs after the first check.
                        if (_lastCommitMs != 0 && (nowMs - _lastCommitMs) < MinCommitMs)
                            continue;

                        // The slice is committed before expiry so the cutoff uses the new time,
                        // and the snapshot is published last so readers see the updated histogram.
                        _commitSlice_NoLock(nowMs);
                        _expireOldSlices_NoLock(nowMs);
                        _syncStatus_NoLock(nowMs);
                        _publishSnapshot_NoLock();
                    }

                    commitsSinceTick++;
                    double commitElapsedS = commitRateSw.Elapsed.TotalSeconds;
                    if (commitElapsedS >= 1.0)
                    {
                        double slicesPerS = commitsSinceTick / commitElapsedS;
                        _commitRateAvg.Add(slicesPerS);
                        Status.CommittedSlicesPerSecondAvg = _commitRateAvg.GetAverage();

                        commitsSinceTick = 0;
                        commitRateSw.Restart();
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // fine
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    // ----------------------------
    // Internal ring/state helpers (called under _lock)
    // ----------------------------

    private void _commitSlice_NoLock(ulong nowMs)
    {
        // Reallocates the ring if a rebuild left it sized for a different bin count.
        if (_sliceCounts.Length == 0 || _sliceCounts[0].Length != _publishedHistogram.Value.Length)
            _ensureRingCapacity_NoLock();

        // A full ring evicts its oldest slice. With an unlimited window, the evicted counts stay
        // in the published histogram, so the ring only tracks the most recent slices.
        if (_count == _ringDepth)
        {
            int oldestSlot = _tail;

            if (WindowMs != 0)
                _publishedHistogram.Subtract(_sliceCounts[oldestSlot]);

            _tail = (_tail + 1) % _ringDepth;
            _count--;
        }

        int slot = _head;

        // The correlator's accumulated counts become the slice and are added to the published
        // histogram. Clearing the correlator afterwards starts the next slice from zero.
        uint[] curCorr = _mergeCorrelator.Histogram.Value;
        uint[] slotBuf = _sliceCounts[slot];
        Array.Copy(curCorr, slotBuf, slotBuf.Length);

        _publishedHistogram.Add(slotBuf);
        _mergeCorrelator.Clear();

        _sliceMs[slot] = nowMs;
        _head = (_head + 1) % _ringDepth;
        _count++;

        _lastCommitMs = nowMs;
        Status.LastCommitMs = nowMs;
    }

    private void _expireOldSlices_NoLock(ulong nowMs)
    {
        if (WindowMs == 0)
            return;

        if (_count == 0)
            return;

        ulong window = WindowMs;
        // Slices stamped before the cutoff leave the window. WindowMs 1000 at time 5000 gives a
        // cutoff of 4000, so a slice at 3990 is subtracted and a slice at 4000 is kept. Slices sit
        // in commit order, so the loop stops at the first slice that is kept.
        ulong cutoff = nowMs > window ? nowMs - window : 0;

        while (_count > 0)
        {
            int slot = _tail;
            ulong sliceMs = _sliceMs[slot];
            if (sliceMs >= cutoff)
                break;

            _publishedHistogram.Subtract(_sliceCounts[slot]);
            _tail = (_tail + 1) % _ringDepth;
            _count--;
        }
    }

    private void _syncStatus_NoLock(ulong nowMs)
    {
        Status.LastCommitMs = nowMs;
        Status.ActiveSlices = _count;
        Status.RingDepth = _ringDepth;
        Status.WindowMs = WindowMs;
        Status.MinCommitMs = MinCommitMs;
        Status.RawQueueCount = rawEventChannel.Reader.Count;
        Status.UnitQueueCount = streamEventChannel.Reader.Count;
        Status.IsOverflow = IsOverflow;
    }
}
