// Stand-in for the maker's Dravario.Base correlators, which no registry serves: both count the
// delay stop - start of sorted tag lists into a histogram over [start, end).
using Dravario.Base.Histogram;

namespace Dravario.Base.Correlator;

public interface IMergeCorrelator
{
    Histogram1D<uint> Histogram { get; }
    void CorrelateChunk(List<ulong> starts, List<ulong> stops);
    void Clear();
}

public abstract class MergeCorrelator(int start, int end, int bins) : IMergeCorrelator
{
    public Histogram1D<uint> Histogram { get; } = new(start, end, bins);

    public abstract void CorrelateChunk(List<ulong> starts, List<ulong> stops);

    public void Clear() => Histogram.Clear();

    protected void Count(long delay)
    {
        int bin = Histogram.BinOf(delay);
        if (bin >= 0) Histogram.Value[bin]++;
    }
}

/// <summary> Each stop is paired with the latest unpaired start before it. </summary>
public class StartStopMergeCorrelator(int start, int end, int bins) : MergeCorrelator(start, end, bins)
{
    public override void CorrelateChunk(List<ulong> starts, List<ulong> stops)
    {
        int next = 0;
        ulong? pending = null;
        foreach (var stop in stops)
        {
            while (next < starts.Count && starts[next] <= stop)
                pending = starts[next++];
            if (pending is not ulong latest) continue;
            Count((long)(stop - latest));
            pending = null;
        }
    }
}

/// <summary> Every start is paired with every stop. </summary>
public class MultiStartMultiStopMergeCorrelator(int start, int end, int bins) : MergeCorrelator(start, end, bins)
{
    private readonly int _start = start, _end = end;

    public override void CorrelateChunk(List<ulong> starts, List<ulong> stops)
    {
        int first = 0;
        foreach (var stop in stops)
        {
            while (first < starts.Count && (long)stop - (long)starts[first] >= _end)
                first++;
            for (int i = first; i < starts.Count && (long)stop - (long)starts[i] >= _start; i++)
                Count((long)stop - (long)starts[i]);
        }
    }
}
