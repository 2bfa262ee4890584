/*
 * Computes a symmetric histogram range of ±histogramLength widened by half a bin on each side, and
 * the number of bins that range holds.
 */
using System;

namespace Dravario.DAQ.OnlineHistogramming
{
    public class LINTagHistogramHelper
    {
        public static int GetHistogramStart(UInt32 histogramLength, UInt32 binsize)
        {
            // Integer halving: binsize 10 gives 5, binsize 5 gives 2.
            var halfBinSize = (int)(binsize / 2);
            var result = -(int)histogramLength - halfBinSize;

            return result;
        }

        public static int GetHistogramEnd(UInt32 histogramLength, UInt32 binsize)
        {
            var halfBinSize = (int)(binsize / 2);
            var result = ((int)histogramLength) + halfBinSize;
            return result;
        }

        public static int getBinNumber(UInt32 histogramLength, uint binsize)
        {
            var histEnd = GetHistogramEnd(histogramLength, binsize);
            var histStart = GetHistogramStart(histogramLength, binsize);
            var histWidth = histEnd - histStart;
            // Example: length 1000 and binsize 10 give range -1005..1005, width 2010, 201 bins;
            // binsize 5 gives width 2004 and 400 bins after truncation.
            var result = (int)(histWidth / binsize);
            return result;
        }
    }
}
