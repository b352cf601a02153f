/*
 * Carries a machine's BIOS serial number and a correlation code, and reports whether either one
 * was filled in.
 */
using System;
using Newtonsoft.Json;

namespace PASystemDetails
{
    public class BIOSInformation
    {
        // key
        public string serial_number;

        // corrleation
        public string complete_code;

        /// <summary>
        /// Left out of JSON output; true when at least one of the two fields is non-null, false
        /// only when both are null.
        /// </summary>
        [JsonIgnore]
        public Boolean IsThereData
        {
            get
            {
                Boolean ret = false;
                if (serial_number != null) ret = true;
                if (complete_code != null) ret = true;
                return ret;
            }
        }
    }
}
