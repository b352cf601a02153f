/*
 * Writes a debug log entry naming the requested computer and a position marker, using the logging
 * switch and location held on RunScripts.
 */
using System;

namespace PASystemDetails
{
    public class LoggingScripts
    {
        public LoggingScripts()
        {
        }

        /// <summary>
        /// requestedComp must not be null, because it is upper-cased before formatting.
        /// </summary>
        public void tracking(string requestedComp, string dbgPos)
        {
            Constants.Logging("DEB:", null, string.Format("WindowsSystemUpdates Script Logging on {0}, dbgPos={1},", requestedComp.ToUpper(), dbgPos), ref RunScripts.logging, ref RunScripts.logLocation);
        }
    }
}
