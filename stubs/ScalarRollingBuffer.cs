// Stand-in for the maker's Dravario.Base rolling buffer, which no registry serves: keeps the newest
// capacity values.
namespace Dravario.Base.Utils;

public class ScalarRollingBuffer(int capacity)
{
    private readonly Queue<double> _values = new(capacity);

    public void PushElement(double value)
    {
        lock (_values)
        {
            _values.Enqueue(value);
            if (_values.Count > capacity) _values.Dequeue();
        }
    }

    public void ClearBuffer()
    {
        lock (_values) _values.Clear();
    }

    /// <summary> The values held, oldest first. </summary>
    public double[] ToArray()
    {
        lock (_values) return _values.ToArray();
    }
}
