/*
 * Reassembles data frames from a byte stream and unpacks each into a DataPack of typed arrays.
 * Each frame has a 1024-byte block that starts with a two-byte little-endian length and a protobuf
 * DataHeader, followed by TotalBytes of body. The header's DataMap gives each named field's byte
 * offset and item count. Push matches the DataClientT decoder signature. It keeps partial frames
 * in state between calls under a lock and raises OnNewDataPack once per finished frame.
 */
using Google.Protobuf;
using Dravario.Proto.DAQ.LINCamV4;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dravario.DAQ.LINCamV4;

public class DataPackBuilder
{
    private readonly object _guard = new();

    private DataHeader? _header;
    /// <summary>
    /// Reused across frames and only grown, so it can be longer than the current body; reads stay
    /// within TotalBytes.
    /// </summary>
    private byte[] _body = Array.Empty<byte>();
    /// <summary>
    /// Body bytes of the current frame copied so far; meaningful only while _header is set.
    /// </summary>
    private int _bodyOffset;

    public DataPack? DataPack { get; private set; }

    public event EventHandler<DataPack>? OnNewDataPack;

    /// <summary> Clear the state, emvironment and start building next pack </summary>
    public void Reset()
    {
        // Drops a partial frame, so the next push must begin at a header block.
        lock(_guard)
        {
            _header = null;
        }
    }

    public ValueTuple Push(byte[] rawData, int rawLen, out ArraySegment<byte> tail)
    {
        lock(_guard)
        {
            // Every complete frame at hand is built; the rest waits in tail for more data.
            tail = new ArraySegment<byte>(rawData, 0, rawLen);
            // One pass finishes at most one frame, so it repeats while no frame is open and a full
            // header block remains. Example: 3000 bytes with a header block, a 500-byte body and
            // 1476 more bytes build one pack, then open the next frame and stop.
            do
            {
                PushImpl(rawData, tail.Offset, tail.Count, out tail);
            } while (_header is null && tail.Count >= 1024);
            return default;
        }
    }

    /// <summary> Takes rawLen bytes from rdOffset. </summary>
    private ValueTuple PushImpl(byte[] rawData, int rdOffset, int rawLen, out ArraySegment<byte> tail)
    {
        // Cleared on each pass, so after Push it holds a pack only if the last pass completed one;
        // OnNewDataPack reports every frame.
        DataPack = null;

        int rawOffset = rdOffset;

        if (_header is null)
        {
            // Fewer than 1024 bytes cannot hold a header block, so all of it stays in tail.
            if (rawLen < 1024)
            {
                tail = new ArraySegment<byte>(rawData, rdOffset, rawLen);     // this is incomplete block
                return default;
            }

            // Example: bytes 0x2A, 0x01 give length 0x012A = 298, parsed from offset 2.
            int headerLength = (rawData[rdOffset + 1] << 8) + rawData[rdOffset];
            _header = DataHeader.Parser.ParseFrom(rawData, rdOffset + 2, headerLength);
            _bodyOffset = 0;

            if (_body.Length < _header.TotalBytes)
            {
                _body = new byte[_header.TotalBytes];
            }

            rawOffset = rdOffset + 1024;
        }

        // Copies what is available up to the remaining body length, so bytes past the frame end
        // stay in tail for the next frame.
        int cpLen = Math.Min(rdOffset + rawLen - rawOffset, _header.TotalBytes - _bodyOffset);
        Array.Copy(rawData, rawOffset, _body, _bodyOffset, cpLen);
        rawOffset += cpLen;
        _bodyOffset += cpLen;
        tail = new ArraySegment<byte>(rawData, rawOffset, rdOffset + rawLen - rawOffset);

        if (_bodyOffset == _header.TotalBytes) {
            BuildDataPack();
            _header = null;
        }

        return default;
    }

    private void BuildDataPack()
    {
        ArgumentNullException.ThrowIfNull(_header);

        // A "Q" entry enables the extra service arrays; X, GPInTime and RefTime must exist, or the
        // indexer throws.
        bool serviceMode = _header.DataMap.ContainsKey("Q");

        int photonCount = _header.DataMap["X"].Items;
        int gpinCount = _header.DataMap["GPInTime"].Items;
        int refCount = _header.DataMap["RefTime"].Items;

        var dataPack = new DataPack(photonCount, serviceMode, gpinCount, refCount);

        Copy("X", dataPack.X);
        Copy("Y", dataPack.Y);
        Copy("A", dataPack.A);
        Copy("Start", dataPack.Start);
        Copy("Stop", dataPack.Stop);
        Copy("DRefHist", dataPack.ReferenceDiffHist);

        if (serviceMode)
        {
            Copy("Valid", dataPack.Valid);
            Copy("TdcStart", dataPack.TdcStart);
            Copy("TdcStop", dataPack.TdcStop);
            Copy("Mark", dataPack.Mark);
            Copy("Q", dataPack.Q);
        }

        Copy("GPInTime", dataPack.GpinTime);
        Copy("GPInData", dataPack.GpinValue);
        Copy("RefTime", dataPack.RefTime);

        // Subscribers run inside the lock and before DataPack is set.
        OnNewDataPack?.Invoke(this, dataPack);
        DataPack = dataPack;
    }

    /// <summary>
    /// Copies Items times the element size (1, 2, 4 or 8 bytes) from OffsetBytes within the body's
    /// first TotalBytes. Example: 10 uint items at offset 64 copy bytes 64..103. The destination
    /// must be large enough, or CopyTo throws.
    /// </summary>
    private unsafe void Copy(string name, byte[] dst)
    {
        ArgumentNullException.ThrowIfNull(_header);

        int offset = _header.DataMap[name].OffsetBytes;
        int count = _header.DataMap[name].Items;
        var src = new Span<byte>(_body, 0, _header.TotalBytes).Slice(offset, count);
        src.CopyTo(dst.AsSpan());
    }

    /// <summary>
    /// Raw bytes land in the ushort storage in machine byte order, 2 per item.
    /// </summary>
    private unsafe void Copy(string name, ushort[] dst)
    {
        ArgumentNullException.ThrowIfNull(_header);

        int offset = _header.DataMap[name].OffsetBytes;
        int count = 2 * _header.DataMap[name].Items;
        var src = new Span<byte>(_body, 0, _header.TotalBytes).Slice(offset, count);
        src.CopyTo(MemoryMarshal.AsBytes(dst.AsSpan()));
    }

    private unsafe void Copy(string name, uint[] dst)
    {
        ArgumentNullException.ThrowIfNull(_header);

        int offset = _header.DataMap[name].OffsetBytes;
        int count = 4 * _header.DataMap[name].Items;
        var src = new Span<byte>(_body, 0, _header.TotalBytes).Slice(offset, count);
        src.CopyTo(MemoryMarshal.AsBytes(dst.AsSpan()));
    }

    private unsafe void Copy(string name, ulong[] dst)
    {
        ArgumentNullException.ThrowIfNull(_header);

        int offset = _header.DataMap[name].OffsetBytes;
        int count = 8 * _header.DataMap[name].Items;
        var src = new Span<byte>(_body, 0, _header.TotalBytes).Slice(offset, count);
        src.CopyTo(MemoryMarshal.AsBytes(dst.AsSpan()));
    }
}
