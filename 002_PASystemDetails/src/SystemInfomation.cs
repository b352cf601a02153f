/*
 * Collects a machine's system and operating-system details, memory, paging size, boot and clock
 * times, and firewall state, plus a correlation code. Numeric values are nullable, so a value that
 * was never set stays null rather than reading as zero. IsThereData is skipped during JSON
 * serialization and tells whether anything was gathered.
 */
using System;
using Newtonsoft.Json;

namespace PASystemDetails
{
    public class SystemInfomation
    {
        public Int16? current_time_zone;
        public string daylight_in_effect;
        public string description;
        public string domain;
        public string manufacturer;
        public string model;
        public UInt32? number_of_processors;
        public string system_type;
        public UInt64? total_physical_memory;
        public string caption;
        public string os_architecture;
        public string version;
        public string last_boot_up_time;
        public string local_date_time;
        public UInt64? size_stored_in_paging_files;
        public UInt16? firewall_enabled;

        // Correlation
        public string complete_code;


        /// <summary>
        /// Checks only five fields: time zone, manufacturer, processor count, local time and
        /// complete_code. A record with only model and caption set still reports false.
        /// </summary>
        [JsonIgnore]
        public Boolean IsThereData
        {
            get
            {
                Boolean ret = false;
                if (current_time_zone != null) ret = true;
                if (manufacturer != null) ret = true;
                if (number_of_processors != null) ret = true;
                if (local_date_time != null) ret = true;
                if (complete_code != null) ret = true;
                return ret;
            }
        }
    }
}
