/*
 * Holds one batch of LINCamV4 photon events as parallel arrays, one element per photon, plus a
 * 500-bin reference histogram and general-purpose input and reference timestamps whose counts do
 * not depend on the photon count. Service-mode packs also carry valid flags, TDC times, marks and
 * twelve Q values per photon; otherwise those arrays are empty, and that emptiness is how Take and
 * Entry tell the modes apart. Take builds a filtered copy, and Entry is an indexed view of one
 * photon.
 */
using Google.Protobuf;
using Dravario.Base;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace Dravario.DAQ.LINCamV4
{
    public class DataPack
    {
        public ushort[] X { get; init; }

        public ushort[] Y { get; init; }

        public ushort[] A { get; init; }

        public byte[] Valid { get; init; }

        public ulong[] Start { get; init; }

        public ulong[] Stop { get; init; }

        ///<summary>[500]</summary>
        public uint[] ReferenceDiffHist { get; init; }

        public ulong[] TdcStart {  get; init; }

        public ulong[] TdcStop {  get; init; }

        public uint[] Mark { get; init; }

        public ushort[] Q { get; init; }

        public ulong[] GpinTime { get; init; }

        public ushort[] GpinValue { get; init; }

        public ulong[] RefTime { get; init; }

        public Entry this[int index] => new Entry(this, index);

        public int Length => X.Length;

        /// <summary>
        /// Example: photons 3 with serviceMode true gives every per-photon array length 3 and Q
        /// length 36.
        /// </summary>
        public DataPack(int photons, bool serviceMode, int gpins, int refs)
        {
            X = new ushort[photons];
            Y = new ushort[photons];
            A = new ushort[photons];
            Start = new ulong[photons];
            Stop = new ulong[photons];
            ReferenceDiffHist = new uint[500];

            if (serviceMode)
            {
                Valid = new byte[photons];
                TdcStart = new ulong[photons];
                TdcStop = new ulong[photons];
                Mark = new uint[photons];
                Q = new ushort[photons * 12];
            }
            else
            {
                Valid = Array.Empty<byte>();
                TdcStart = Array.Empty<ulong>();
                TdcStop = Array.Empty<ulong>();
                Mark = Array.Empty<uint>();
                Q = Array.Empty<ushort>();
            }

            GpinTime = new ulong[gpins];
            GpinValue = new ushort[gpins];
            RefTime = new ulong[refs];
        }

        /// <summary>
        /// Counts the true entries first to size the result, then copies the kept photons in order.
        /// Example: valid {true, false, true} keeps photons 0 and 2 as 0 and 1, and in service mode
        /// Q[24..35] goes to result.Q[12..23]. A mask of the wrong length throws ArgumentException.
        /// </summary>
        public DataPack Take(bool[] valid)
        {
            if (valid.Length != Length) {
                throw new ArgumentException(nameof(valid));
            }

            int totalCount = Length;
            int photonCount = 0;

            for (int i = 0; i < totalCount; i++)
            {
                if (valid[i]) { ++photonCount; }
            }

            // A service-mode pack with zero photons also has an empty Q, so its result is built as
            // non-service; with no photons the arrays are empty either way.
            bool service = Q.Length != 0;
            var result = new DataPack(photonCount, service, GpinTime.Length, RefTime.Length);

            int rd = 0;

            for (int d = 0; d < totalCount; d++)
            {
                if (valid[d])
                {
                    result.X[rd] = X[d];
                    result.Y[rd] = Y[d];
                    result.A[rd] = A[d];
                    result.Start[rd] = Start[d];
                    result.Stop[rd] = Stop[d];

                    if (service)
                    {
                        result.Valid[rd] = Valid[d];
                        result.TdcStart[rd] = TdcStart[d];
                        result.TdcStop[rd] = TdcStop[d];
                        result.Mark[rd] = Mark[d];

                        for (int i = 0; i < 12; i++)
                        {
                            result.Q[rd * 12 + i] = Q[d * 12 + i];
                        }
                    }

                    rd++;
                }
            }

            // The histogram and the input and reference timestamps are not per photon, so they are
            // copied whole whatever the mask says.
            for (int i=0; i<ReferenceDiffHist.Length; i++)
            {
                result.ReferenceDiffHist[i] = ReferenceDiffHist[i];
            }

            for (int i = 0; i < GpinTime.Length; i++)
            {
                result.GpinTime[i] = GpinTime[i];
                result.GpinValue[i] = GpinValue[i];
            }

            for (int i = 0; i < RefTime.Length; i++)
            {
                result.RefTime[i] = RefTime[i];
            }


            return result;
        }

        /// <summary>
        /// Reads through to the pack's arrays at one index without copying them, so later writes to
        /// the pack show through; the index is checked only when a property reads an array.
        /// </summary>
        public readonly struct Entry
        {
            private readonly DataPack _pack;
            private readonly int _index;

            public readonly ArraySegment<ushort> Q;

            internal Entry(DataPack pack, int index)
            {
                _pack = pack;
                _index = index;

                if (pack.Q.Length != 0)
                {
                    // Outside service mode Q stays default, an ArraySegment with no array and
                    // Count 0.
                    Q = new ArraySegment<ushort>(pack.Q, index * 12, 12);
                }
            }

            public ushort X => _pack.X[_index];

            public ushort Y => _pack.Y[_index];

            public ushort A => _pack.A[_index];

            /// <summary>
            /// Unlike Mark and the TDC times, Valid has no fallback, so it can be read only on a
            /// service-mode pack.
            /// </summary>
            public byte Valid => _pack.Valid[_index];

            public ulong Start => _pack.Start[_index];

            public ulong Stop => _pack.Stop[_index];

            /// <summary>
            /// The subtraction is done in ulong and cut to int, so in an unchecked context Start
            /// 1000, Stop 400 gives 600, and Start 400, Stop 1000 wraps round to -600.
            /// </summary>
            public int DeltaT => (int)(Start - Stop);

            public uint Mark => _pack.Mark.Length > 0 ? _pack.Mark[_index] : 0U;

            public ulong TdcStart => _pack.TdcStart.Length > 0 ? _pack.TdcStart[_index] : Start;

            public ulong TdcStop => _pack.TdcStop.Length > 0 ? _pack.TdcStop[_index] : Stop;
        }
    }
}
