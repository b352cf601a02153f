using System;
using Newtonsoft.Json;

namespace PASystemDetails
{
    /// <summary>
    /// The antivirus product Windows Security Center reports.
    /// </summary>
    public class AVInformation
    {
        // key
        public string display_name;
        public UInt32? product_state;

        // corrleation
        public string complete_code;

        /// <summary>
        /// Excluded from JSON; true when the product or completion code was set.
        /// </summary>
        [JsonIgnore]
        public Boolean IsThereData
        {
            get
            {
                Boolean ret = false;
                if (display_name != null) ret = true;
                if (complete_code != null) ret = true;
                return ret;
            }
        }
    }
}
