/*
 * Records one disk's free space and total size, keyed by its name.
 */
using System;

namespace PASystemDetails
{
    public class DiskSpaceInformation
    {
        public string name; //key
        public UInt64? free_space;
        public UInt64? size;
        // corrleation
        public string complete_code;

    }
}
