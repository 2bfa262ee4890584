/*
 * Stores one LINTagV1 event as a fixed 32-byte block read as four 64-bit words: word 0 is the base
 * time T0, the top four bits of words 1 and 2 hold the channel and the tag count minus one, and
 * the low 60 bits of words 1 to 3 hold nine 20-bit offsets. Decode rebuilds absolute tag times by
 * adding the last Count - 1 offsets to T0.
 */
using System;
using System.Runtime.InteropServices;

namespace Dravario.DAQ.LINTagV1
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [System.Diagnostics.DebuggerDisplay("Ch: {Channel}, T0: {T0}")]
    public unsafe partial struct RawEvent
    {
        /// <summary>
        /// Copies one event, the first 32 bytes of raw.
        /// </summary>
        public RawEvent(ReadOnlySpan<byte> raw)
        {
            // raw must hold at least 32 bytes, or the slice throws; the bytes are copied into the
            // struct, so the event does not depend on the source buffer.
            fixed (byte* p = _raw)
                raw[..32].CopyTo(new Span<byte>(p, 32));
        }

        public readonly int Channel
        {
            get
            {
                fixed (byte* p = _raw)
                    return (int)(((ulong*)p)[1] >> 60);
            }
        }

        public readonly ulong T0
        {
            get
            {
                fixed (byte* p = _raw)
                    return ((ulong*)p)[0];
            }
        }

        public readonly int Count
        {
            get
            {
                // Four bits give a Count from 1 to 16.
                fixed (byte* p = _raw)
                    return ((int)(((ulong*)p)[2] >> 60) + 1);
            }
        }

        public readonly int Decode(Span<ulong> tags)
        {
            int n = Count;

            fixed (byte* p = _raw)
                Decode((ulong*)p, n, tags);

            return n;
        }

        public readonly int Decode(ulong[] tags)
        {
            int n = Count;

            fixed (byte* p = _raw)
                Decode((ulong*)p, n, tags);

            return n;
        }

        /// <summary>
        /// tags must have room for count values. Example: count 3 starts i at 7, so tags gets T0,
        /// then T0 plus offsets 7 and 8; count 1 leaves only T0.
        /// </summary>
        static void Decode(ulong* buf, int count, Span<ulong> tags)
        {
            const ulong mask = (1ul << 20) - 1;
            ulong tzero = buf[0];

            Span<ulong> buffer =
            [
                tzero + ((buf[1] >> 40) & mask),
                tzero + ((buf[1] >> 20) & mask),
                tzero + ((buf[1] >> 0) & mask),

                tzero + ((buf[2] >> 40) & mask),
                tzero + ((buf[2] >> 20) & mask),
                tzero + ((buf[2] >> 0) & mask),

                tzero + ((buf[3] >> 40) & mask),
                tzero + ((buf[3] >> 20) & mask),
                tzero + ((buf[3] >> 0) & mask),
            ];

            tags[0] = tzero; // T0
            for (int i = 10 - count, j = 1; i < buffer.Length; i++, j++)
                tags[j] = buffer[i];
        }

        fixed byte _raw[32];
    }
}
