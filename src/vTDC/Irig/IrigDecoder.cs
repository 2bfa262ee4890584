/*
 * Decodes one captured IRIG frame into an IrigMessage. IrigMessageFromSortedList averages the
 * smallest 100 keys of a 200-entry sorted list into a tag. It then reads seconds, minutes, hours,
 * days and years from an int array whose elements act as bits, through five helpers. Each helper
 * sums fixed BCD weights (1, 2, 4, 8, then 10, 20, 40, ...) at its own positions.
 */
using System;
using System.Numerics;

namespace Dravario.DAQ.vTDC.Irig
{
    using System.Collections.Generic;
    using System.Linq;
    using Dravario.Base;
    
    public class IrigDecoder
    {
        /// <summary>
        /// Throws unless list holds exactly 200 entries. arr needs at least 60 elements, as index
        /// 59 is read. The method either throws or returns a message with Status true.
        /// </summary>
        public static IrigMessage? IrigMessageFromSortedList(SortedList<ulong, int> list, int[] arr)
        {
            if (list.Count() != 200)
            {
                throw new Exception("Irig has 100 Bits!");
            }
            
            // BigInteger keeps the sum of 100 ulong keys from overflowing. SortedList keys are
            // ascending, so these are the 100 smallest. Example: keys summing to 1,050 give 1050 /
            // 100 = 10, and integer division drops any remainder.
            BigInteger sum = 0;
            for (int i = 0; i < 100; i++)
            {
                sum += list.Keys[i];
            }

            double tempResult = Convert.ToDouble((ulong)(sum / 100));
            UInt64 corr = Convert.ToUInt64(tempResult);
            
            int seconds = secondsFromIrigWord(arr);
            int minutes = minutesFromIrigWord(arr);
            int hours =  hoursFromIrigWord(arr);
            int days =  daysFromIrigWord(arr);
            int years = yearsFromIrigWord(arr);
            
            return new IrigMessage(true, seconds, minutes, hours, days, years, corr);
        }

        private static int secondsFromIrigWord(int[] word)
        {
            int seconds = 0;
            // The units digit comes from positions 2–5 and the tens from 7–9; position 6 is not
            // read. Example: ones at 2, 4, 7 and 9 give 1 + 4 + 10 + 40 = 55.
            seconds += word[2]; // 1
            seconds += word[3] * 2; // 2
            seconds += word[4] * 4; // 4
            seconds += word[5] * 8; // 8
            seconds += word[7] * 10; //10
            seconds += word[8] * 20; //20
            
            seconds += word[9] * 40; // 40
            
            return seconds;
        }
        
        private static int minutesFromIrigWord(int[] word)
        {
            int minutes = 0;
            minutes += word[11]; // 1
            minutes += word[12] * 2; // 2
            minutes += word[13] * 4; // 4
            minutes += word[14] * 8; // 8
            // 15 is PA
            minutes += word[16] * 10; //10
            minutes += word[17] * 20; //20
            
            // 28 is PB1
            minutes += word[18] * 40; // 40
            
            return minutes;
        }
        
        private static int hoursFromIrigWord(int[] word)
        {
            int hours = 0;
            hours += word[21]; // 1
            hours += word[22] * 2; // 2
            hours += word[23] * 4; // 4
            hours += word[24] * 8; // 8
            // 25 is PA
            hours += word[26] * 10; //10
            hours += word[27] * 20; //20
            
            // 29 is PB2
            
            return hours;
        }
        
        private static int daysFromIrigWord(int[] word)
        {
            int days = 0;
            // Days add a hundreds group at 41–42 after the units and tens; positions 35 and 40 are
            // not read. Example: ones at 31, 36 and 41 give 1 + 10 + 100 = 111.
            days += word[31]; // 1
            days += word[32] * 2; // 2
            days += word[33] * 4; // 4
            days += word[34] * 8; // 8
            // 35 is PA
            days += word[36] * 10; //10
            days += word[37] * 20; //20
            days += word[38] * 40; //40
            days += word[39] * 80; //80
            // 40 is PB3
            days += word[41] * 100; //100
            days += word[42] * 200; //200
            // 44 is PA
            
            return days;
        }
        
        private static int yearsFromIrigWord(int[] word)
        {
            int years = 0;
            years += word[51]; // 1
            years += word[52] * 2; // 2
            years += word[53] * 4; // 4
            years += word[54] * 8; // 8
            // 55 is PA
            years += word[56] * 10; //10
            years += word[57] * 20; //20
            years += word[58] * 40; //40
            years += word[59] * 80; //80
            // 45 is PB4
            
            return years;
        }
    }
}
