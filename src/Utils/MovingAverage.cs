/*
 * Keeps the newest Capacity values in a queue and returns their mean on request; the Add methods
 * convert any INumber type to double with CreateTruncating and return the instance for chaining.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Dravario.DAQ.Utils;

public class MovingAverage
{
    private Queue<double> _data;
    public int Capacity { get; set; }
    public Queue<double> Data => _data;

    public MovingAverage(int capacity)
    {
        Capacity = capacity;
        _data = new Queue<double>(capacity);
    }

    public MovingAverage Add<T>(T value) where T: INumber<T>
    {
        AddValue(double.CreateTruncating(value));
        return this;
    }

    public MovingAverage AddValue(double value)
    {
        _data.Enqueue(value);

        // A loop rather than one dequeue, because the Capacity setter can lower the limit; with
        // Capacity 0 or less each value is dropped at once and GetAverage returns emptyValue.
        while (_data.Count > Capacity)
            _data.Dequeue();

        return this;
    }

    public MovingAverage AddRange<T>(IEnumerable<T> values) where T: INumber<T>
    {
        foreach (var value in values)
            Add(value);

        return this;
    }

    public double GetAverage(double emptyValue = 0)
    {
        if (_data.Count == 0)
            return emptyValue;

        double sum = 0;
        foreach (var value in _data)
            sum += value;
        return sum / _data.Count;
    }
}
