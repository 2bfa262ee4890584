/*
 * Holds one decoded IRIG time and the tag it was matched to, and derives two second counts from it
 * once, in the constructor; callers can only read the properties.
 */
namespace Dravario.DAQ.vTDC.Irig
{
    public class IrigMessage
    {
        public bool Status { get; private set; }

        public int Seconds { get; private set; }
        public int Minutes { get; private set; }
        public int Hours { get; private set; }
        public int Days { get; private set; }
        public int Years { get; private set; }
        public int Unixtime { get; private set; }
        public int RealUnixtime { get; private set; }
        public ulong CorrespondingTag { get; private set; }

        public override string ToString()
        {
            return "UnixTime: " + Unixtime.ToString() + " TdcTag: " + CorrespondingTag.ToString();
        }

        public IrigMessage(bool status, int seconds, int minutes, int hours, int days, int years, ulong correspondingTag)
        {
            Status = status;
            Seconds = seconds;
            Minutes = minutes;
            Hours = hours;
            Days = days;
            Years = years;
            CorrespondingTag = correspondingTag;
            // These must run after the assignments above, as both read the properties.
            createUnixTime();
            createRealUnixTime();
        }

        private void createUnixTime()
        {
            const int OFFSET = 1123200;
            // Counts every year as 365 days (31,536,000 s) and counts Days from 1, so day 1 adds
            // nothing.
            Unixtime = Seconds + 60 * Minutes + 3600 * Hours + 86400 * (Days -1) + 31536000 * (Years + 30)  + OFFSET;
        }
        
        private void createRealUnixTime()
        {
            // Gives seconds since the start of the year only: Days = 1, Hours = 0, Minutes = 1,
            // Seconds = 5 gives 65.
            RealUnixtime = Seconds + 60 * Minutes + 3600 * Hours + 86400 * (Days -1);
        }
    }
}
