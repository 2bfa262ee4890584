/*
 * Slices a raw byte buffer into 32-byte RawEvent records and hands back the bytes that do not fill
 * a whole record.
 */
using Google.Protobuf;
using Dravario.Base;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace Dravario.DAQ.LINTagV1
{
    public class DataPack
    {
        public int Length => Data.Length;

        public RawEvent[] Data { get; init; }

        public DataPack(int n)
        {
            Data = new RawEvent[n];
        }

        /// <summary>
        /// Example: rawLen 100 gives n 3, 96 bytes used and a 4-byte tail at offset 96 for the
        /// caller to keep. When the whole array is shorter than one event, the tail is the full
        /// array rather than rawLen bytes, and the pack is empty.
        /// </summary>
        public static unsafe DataPack FromRaw(byte[] rawData, int rawLen, out ArraySegment<byte> tail)
        {
            if (rawData.Length < sizeof(RawEvent))
            {
                tail = new(rawData);
                return new(0);
            }

            fixed (byte* data = rawData)
            {
                int dsize = sizeof(RawEvent);
                int n = rawLen / dsize;

                int usedBytes = n * dsize;
                tail = new(rawData, usedBytes, rawLen - usedBytes);

                var pack = new DataPack(n);
                var pData = data;
                for (int i = 0; i < n; i++)
                {
                    // Each RawEvent copies its 32 bytes, so the pack stays valid after rawData is
                    // reused.
                    pack.Data[i] = new(new ReadOnlySpan<byte>(pData, dsize));
                    pData += dsize;
                }
                return pack;
            }
        }
    }
}
