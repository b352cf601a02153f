/*
 * Converts a count of seconds since the Unix epoch into a DateTime by adding them to it.
 */
using System;

namespace MiveRex
{
    public class Conversion
    {
        public DateTime Time_tToDateTime(long time_TDate)
        {
            DateTime aValue = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            aValue = aValue.AddSeconds(time_TDate);
            return aValue;
        }

    }
}
