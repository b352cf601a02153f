/*
 * Holds one processor's name, core count, clock speed and identifiers; the nullable counts stay
 * null when no value was set.
 */
using System;

namespace PASystemDetails
{
    public class CPUInfomation
    {
        // key
        public string name;
        public UInt32? number_of_cores;
        public UInt32? max_clock_speed;
        public string processor_id;
        public string device_id;

        // corrleation
        public string complete_code;
    }
}
