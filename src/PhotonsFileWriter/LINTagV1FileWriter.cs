/*
 * Records LINTag V1 acquisition data into a D7 file. One background loop reads DataPack messages
 * and another reads State messages, and both write through methods that take the shared _lock.
 * Photon events are sorted by channel into 16 fixed buffers of 50000 entries. A full buffer, or
 * any partial one when flushed at close, is appended to that channel's rawtags stream, together
 * with the values its ClockIndexer produces from the events' T0 values. Status packages append
 * per-channel cps and FPGA temperature, and the first one in each file also stores system
 * attributes; Rotate and Dispose flush the buffers, close the file and drop ".temp" from its name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Dravario.Base.Types;
using Dravario.Proto.DAQ.LINTagV1;

namespace Dravario.DAQ.PhotonsFileWriter;

public class LINTagV1FileWriter : IDisposable
{
  /// <summary>
  /// Guards photonsFile_, the tag buffers, counters and indexers, which both listener tasks and the
  /// public calls touch. Monitor locks are reentrant, so closeCurrentFile can call
  /// ForceFlushBuffers while the lock is already held.
  /// </summary>
  private readonly object _lock;

  private Dravario.Base.D7.D7FileWriter photonsFile_;

  private Channel<Dravario.Proto.DAQ.LINTagV1.State> _stateChannel;
  private Channel<Dravario.DAQ.LINTagV1.DataPack> _dataChannel;

  /// <summary>
  /// Every stream is created from this list whenever a file opens: 16 raw tag streams of 32-byte
  /// records, 16 ms streams, 8 cps streams and one temperature stream. Names are 1-based, so buffer
  /// index 0 maps to ch1.
  /// </summary>
  private NameType[] streams_ =
  [
    new NameType($"/tdc/rawtags/ch{1}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{2}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{3}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{4}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{5}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{6}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{7}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{8}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{9}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{10}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{11}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{12}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{13}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{14}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{15}", typeof(byte), 32),
    new NameType($"/tdc/rawtags/ch{16}", typeof(byte), 32),

    new NameType($"/tdc/ms/ch{1}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{2}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{3}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{4}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{5}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{6}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{7}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{8}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{9}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{10}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{11}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{12}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{13}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{14}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{15}", typeof(ulong)),
    new NameType($"/tdc/ms/ch{16}", typeof(ulong)),

    new NameType($"/status/cps/ch{1}", typeof(double)),
    new NameType($"/status/cps/ch{2}", typeof(double)),
    new NameType($"/status/cps/ch{3}", typeof(double)),
    new NameType($"/status/cps/ch{4}", typeof(double)),
    new NameType($"/status/cps/ch{5}", typeof(double)),
    new NameType($"/status/cps/ch{6}", typeof(double)),
    new NameType($"/status/cps/ch{7}", typeof(double)),
    new NameType($"/status/cps/ch{8}", typeof(double)),

    new NameType("/status/temperature/fpga", typeof(double)),
  ];

  /// <summary>
  /// Reset by openFile, so each rotated file gets its own system attributes from the next status
  /// package.
  /// </summary>
  private bool firstStatisticsPackage = true;

  private bool firstPhotonPackage = true;

  CancellationTokenSource _cts = new();
  CancellationToken _ct;
  private Task _dataTask;
  private Task _statsTask;
  /// <summary>
  /// Counts Dispose calls; only the call that raises it to 1 does the cleanup.
  /// </summary>
  private int disposed_;

  public LINTagV1FileWriter(
    string absPath,
    Channel<Dravario.Proto.DAQ.LINTagV1.State> statChan,
    Channel<Dravario.DAQ.LINTagV1.DataPack> dataChan)
  {
    _stateChannel = statChan;
    _dataChannel = dataChan;
    _ct = _cts.Token;
    _lock = new();

    // Field initializers run before this body, so tagBufferSize is already 50000 here, and each of
    // the 16 channels gets a 50000-slot event array and a matching T0 array.
    for (var i = 0; i < 16; ++i)
    {
      tagBuffer.Add(new Dravario.DAQ.LINTagV1.RawEvent[tagBufferSize]);
      tagT0Buffer.Add(new ulong[tagBufferSize]);
      tagCounters[i] = 0;
    }

    openFile(absPath);
  }

  /// <summary>
  /// One indexer per channel, replaced on every openFile, so indexing starts fresh in each new
  /// file.
  /// </summary>
  private ClockIndexer[] msIndexers = [];

  private void openFile(string absPath)
  {
    photonsFile_ = new Dravario.Base.D7.D7FileWriter(absPath);

    photonsFile_.SetAttribute("FileCreator", "LINTag Capture 1 Version alpha-2024.1.0.0");
    photonsFile_.SetAttribute("FileRecorderVersion", "2024.0.1");
    photonsFile_.SetAttribute("Created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

    foreach (var stream in streams_)
    {
      photonsFile_.Create(stream.Name, stream.Type, stream.Width);
    }

    msIndexers = new ClockIndexer[16];
    for (var i = 0; i < 16; ++i)
    {
      msIndexers[i] = ClockIndexer.FromPsClock(1);
    }

    firstStatisticsPackage = true;
    firstPhotonPackage = true;
  }

  public void PushStatsIncrement(Dravario.Proto.DAQ.LINTagV1.State data)
  {
    lock (_lock)
    {
      if (photonsFile_ is null)
      {
        return;
      }

      // Runs once per open file; the flag is cleared only after the three attributes are written.
      if (firstStatisticsPackage)
      {
        photonsFile_.SetAttribute("SystemSerial", data.Profile.SerialNumber);
        photonsFile_.SetAttribute("SystemVersion", "LINTag V1");
        photonsFile_.SetAttribute("FpgaBuildTime", data.Telemetry.FpgaBuildTime.ToString());
        firstStatisticsPackage = false;
      }

      // Cps must hold at least 8 entries; only channels 1 to 8 have cps streams.
      photonsFile_.Append("/status/cps/ch1", [data.Telemetry.Cps[0]]);
      photonsFile_.Append("/status/cps/ch2", [data.Telemetry.Cps[1]]);
      photonsFile_.Append("/status/cps/ch3", [data.Telemetry.Cps[2]]);
      photonsFile_.Append("/status/cps/ch4", [data.Telemetry.Cps[3]]);
      photonsFile_.Append("/status/cps/ch5", [data.Telemetry.Cps[4]]);
      photonsFile_.Append("/status/cps/ch6", [data.Telemetry.Cps[5]]);
      photonsFile_.Append("/status/cps/ch7", [data.Telemetry.Cps[6]]);
      photonsFile_.Append("/status/cps/ch8", [data.Telemetry.Cps[7]]);

      photonsFile_.Append("/status/temperature/fpga", [data.Telemetry.FpgaTemperature]);
    }
  }

  /// <summary>
  /// The null check runs under the lock, so the file cannot be closed between it and the writes.
  /// </summary>
  public void PushPhotonsIncrement(Dravario.DAQ.LINTagV1.DataPack e)
  {
    if (firstPhotonPackage)
    {
      firstPhotonPackage = false; // This has no effect in LINTag version yet
    }

    lock (_lock)
    {
      if (photonsFile_ is null)
      {
        return;
      }

      // Channel is used as a zero-based index straight into the 16 buffers, so it must lie in
      // 0..15 or the indexing throws. Example: an event on channel 3 fills the next slot of buffer
      // 3, and when that counter reaches 50000 the buffer goes to /tdc/rawtags/ch4.
      for (var i = 0; i < e.Length; ++i)
      {
        int chanNum = e.Data[i].Channel;

        tagBuffer[chanNum][tagCounters[chanNum]] = e.Data[i];
        tagT0Buffer[chanNum][tagCounters[chanNum]] = e.Data[i].T0;

        ++tagCounters[chanNum];

        if (tagCounters[chanNum] == tagBufferSize)
        {
          flushBuffer(chanNum);
        }
      }
    }
  }

  /// <summary>
  /// Must run with _lock held, as every shown caller does. Writes one channel's buffered events and
  /// their ms values, then resets its counter; an empty buffer writes nothing, not even an ms
  /// entry.
  /// </summary>
  private void flushBuffer(int chanNum)
  {
    var photonsChanNum = chanNum + 1;
    
    if (photonsFile_ is null)
    {
      return;
    }

    var streamTags = $"/tdc/rawtags/ch{photonsChanNum}";
    var streamMs = $"/tdc/ms/ch{photonsChanNum}";

    // A full buffer is handed over as is. A partial one is copied into arrays of exactly the
    // filled length (1200 events give 1200-element arrays), so leftover entries from an earlier
    // fill are never written.
    if (tagCounters[chanNum] == tagBufferSize)
    {
      photonsFile_.AppendT(streamTags, tagBuffer[chanNum]);
      msIndexers[chanNum].Push(tagT0Buffer[chanNum]);
    }
    else
    {
      if (tagCounters[chanNum] == 0)
      {
        return;
      }

      var arrChanT0 = new ArraySegment<ulong>(tagT0Buffer[chanNum], 0, tagCounters[chanNum]).ToArray();

      var tempChanTags = new Dravario.DAQ.LINTagV1.RawEvent[tagCounters[chanNum]];

      for (var i = 0; i < tagCounters[chanNum]; ++i)
      {
        tempChanTags[i] = tagBuffer[chanNum][i];
      }

      photonsFile_.AppendT(streamTags, tempChanTags);
      msIndexers[chanNum].Push(arrChanT0);
    }

    // Pop returns what the indexer produced from the T0 values pushed just above.
    photonsFile_.Append(streamMs, msIndexers[chanNum].Pop().ToArray());

    tagCounters[chanNum] = 0;
  }

  /// <summary>
  /// Writes out every channel's partial buffer without closing the file.
  /// </summary>
  public void ForceFlushBuffers()
  {
    lock (_lock)
    {
      for (var i = 0; i < 16; ++i)
      {
        flushBuffer(i);
      }
    }
  }

  /// <summary>
  /// Closing and reopening under one lock means no incoming package can land between the two files
  /// or hit a null file.
  /// </summary>
  public void Rotate(string newAbsPath)
  {
    lock (_lock)
    {
      closeCurrentFile();
      openFile(newAbsPath);
    }
  }

  /// <summary>
  /// Caller holds _lock. Afterwards photonsFile_ is null, so both Push methods return without
  /// writing until openFile runs again.
  /// </summary>
  private void closeCurrentFile()
  {
    ForceFlushBuffers();
    if (photonsFile_ is not null)
    {
      photonsFile_.Flush();
      // Read before Dispose so the rename below can still use it.
      var fileName = photonsFile_.Filename;
      photonsFile_.Dispose();
      photonsFile_ = null;

      // Replace removes every ".temp" in the full path, so run.temp.d7 becomes run.d7.
      if (fileName.Contains(".temp"))
      {
        var newFileName = fileName.Replace(".temp", "");
        File.Move(fileName, newFileName);
      }
    }
  }

  /// <summary>
  /// StartNew with an async delegate returns a Task&lt;Task&gt;, and Unwrap gives a task that
  /// completes only when the read loop itself ends. The loops stop when their channel completes or
  /// the token is cancelled.
  /// </summary>
  public void ListenForMessages()
  {
    _dataTask = Task.Factory.StartNew(listenForData, TaskCreationOptions.LongRunning).Unwrap();
    _statsTask = Task.Factory.StartNew(listenForStats, TaskCreationOptions.LongRunning).Unwrap();
  }

  private async Task listenForStats()
  {
    if (_ct.IsCancellationRequested)
    {
      return;
    }

    // Ends when the writer side completes the channel. A cancel while waiting makes ReadAllAsync
    // throw OperationCanceledException, which ends this task as cancelled.
    await foreach (var e in _stateChannel.Reader.ReadAllAsync(_ct))
    {
      PushStatsIncrement(e);
      if (_ct.IsCancellationRequested)
      {
        return;
      }
    }
  }

  private async Task listenForData()
  {
    if (_ct.IsCancellationRequested)
    {
      return;
    }

    // Same loop as listenForStats, for photon packages.
    await foreach (var e in _dataChannel.Reader.ReadAllAsync(_ct))
    {
      PushPhotonsIncrement(e);
      if (_ct.IsCancellationRequested)
      {
        return;
      }
    }
  }

  /// <summary>
  /// Slot count per channel buffer; a channel is flushed exactly when its counter reaches this
  /// value.
  /// </summary>
  private int tagBufferSize = 50000;
  private List<Dravario.DAQ.LINTagV1.RawEvent[]> tagBuffer = [];
  private List<ulong[]> tagT0Buffer = [];
  private int[] tagCounters = new int[16];

  /// <summary>
  /// Cancel comes first so the listener loops stop fetching packages. The token source is disposed
  /// only after the file is closed.
  /// </summary>
  protected virtual void Dispose(bool disposing)
  {
    if (!disposing)
    {
      return;
    }

    var alreadyDisposed = Interlocked.Increment(ref disposed_);

    if (alreadyDisposed > 1)
    {
      return;
    }

    _cts.Cancel();

    // Under the lock, so a listener still handling a package does not write to a closing file.
    lock (_lock)
    {
      closeCurrentFile();
    }
    _cts.Dispose();
  }

  public void Dispose()
  {
    Dispose(true);
    // Suppress finalization.
    GC.SuppressFinalize(this);
  }
}
