/*
 * Holds an update count and a correlation code, and reports whether either one was set.
 */
using System;
using Newtonsoft.Json;

namespace PASystemDetails
{
    public class WindowsUpdates
    {
        public UInt16? total_count;
        // corrleation
        public string complete_code;

        /// <summary>
        /// Left out of JSON; true if either field is non-null, so a total_count of 0 still counts
        /// as data.
        /// </summary>
        [JsonIgnore]
        public Boolean IsThereData
        {
            get
            {
                Boolean ret = false;
                if (total_count != null) ret = true;
                if (complete_code != null) ret = true;
                return ret;
            }
        }
    }
}
