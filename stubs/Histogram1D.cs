// Stand-in for the maker's Dravario.Base histogram, which no registry serves: bins spaced evenly
// over [start, end).
using System.Numerics;

namespace Dravario.Base.Histogram;

public class Histogram1D<T>(int start, int end, int bins) where T : INumber<T>
{
    public T[] Value { get; } = new T[bins];

    /// <summary> The bin that holds value, or -1 when value lies outside [start, end). </summary>
    internal int BinOf(long value) =>
        value < start || value >= end ? -1 : (int)((value - start) * Value.Length / (end - start));

    public void Clear() => Array.Clear(Value);

    public void Add(T[] values)
    {
        for (int i = 0; i < Value.Length; i++)
            Value[i] += values[i];
    }

    public void Subtract(T[] values)
    {
        for (int i = 0; i < Value.Length; i++)
            Value[i] -= values[i];
    }
}
