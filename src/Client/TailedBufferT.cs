/*
 * Fixed array whose first Tail elements hold carried-over data. AsMemory exposes the free space
 * after them, and CopyTail moves a new tail to the front.
 */
using System;
using System.Collections.Generic;

namespace Dravario.DAQ.Client;

public class TailedBufferT<T>(int size)
{
    public T[] Array { get; init; } = new T[size];

    public int Tail { get; set; }

    public Memory<T> AsMemory() => Array.AsMemory(Tail);

    public void CopyTail(ArraySegment<T> tail)
    {
        Tail = tail.Count;

        if (tail.Offset != 0)
        {
            tail.CopyTo(Array);
        }
    }
}
