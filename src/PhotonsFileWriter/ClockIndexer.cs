/*
 * Builds a millisecond index over a stream of clock ticks that must not decrease. Push measures
 * each tick from the first one and scales the difference by multiplier_. For every further
 * divider_ crossed, it appends the zero-based number of the current tick to index_, so each entry
 * marks the first tick at or after a millisecond boundary. Pop hands the gathered entries to the
 * caller and starts a fresh list.
 */
using System.Collections.Generic;

namespace Dravario.DAQ.PhotonsFileWriter
{
  public class ClockIndexer
  {
    public const ulong UsPerMs = 1000;
    public const ulong NsPerMs = 1000 * 1000;
    public const ulong PsPerMs = 1000 * 1000 * 1000;

    private readonly ulong multiplier_;
    private readonly ulong divider_;
    /// <summary>
    /// Counts every pushed tick and is never reset, so indices stay global across Pop calls.
    /// </summary>
    private ulong total_ticks_;
    private ulong first_tick_;
    private ulong last_tick_;
    private ulong offset_;
    private List<ulong> index_ = new List<ulong>();

    public ClockIndexer(ulong multiplier, ulong divider)
    {
      multiplier_ = multiplier;
      divider_ = divider;
      index_.Add(0);
    }

    public static ClockIndexer FromPsClock(ulong period_ps)
    {
      return new ClockIndexer(period_ps, PsPerMs);
    }

    public static ClockIndexer FromNsClock(ulong period_ns)
    {
      return new ClockIndexer(period_ns, NsPerMs);
    }

    public List<ulong> msIndex => index_;

    public int Count => index_.Count;

    public ulong TotalTicks => total_ticks_;

    public void Push(System.ReadOnlySpan<ulong> ticks)
    {
      int n = ticks.Length;
      for (int i = 0; i < n; ++i)
        Push(ticks[i]);
    }

    public void Push(IEnumerable<ulong> ticks)
    {
      foreach (var tick in ticks) 
        Push(tick);
    }

    /// <summary>
    /// Example with FromNsClock(5): tick 100 only sets the base; tick 300100 gives 1,500,000 ns,
    /// crossing one millisecond, so index 1 is added and offset_ becomes 1,000,000; tick 700100
    /// gives 2,500,000 after the offset, so index 2 is added twice, once per millisecond crossed.
    /// </summary>
    public void Push(ulong tick)
    {
      if (tick < last_tick_)
        throw new PhotonAATInconsistencyException("Fatal: This photon arrived before the last indexed one!");
      last_tick_ = tick;

      ++total_ticks_;
      if (total_ticks_ == 1)
      {
        offset_ = 0;
        first_tick_ = tick;
        return;
      }

      tick -= first_tick_;
      var ps = tick * multiplier_ - offset_;
      if (ps < divider_)
        return;

      for (; ps >= divider_; ps -= divider_)
      {
        index_.Add(total_ticks_ - 1);
        offset_ += divider_;
      }
    }

    public List<ulong> Pop()
    {
      // The fresh list starts empty, without the leading 0 the constructor adds.
      var result = index_;
      index_ = new List<ulong>();
      return result;
    }
  }
}
