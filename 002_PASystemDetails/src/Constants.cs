using System;
using System.Diagnostics;
using System.IO;

namespace PASystemDetails
{
    public static class Constants
    {
        /// <summary>
        /// Set by -ODS: every logged line also goes to the debug output.
        /// </summary>
        public static bool bLogToOutputDebugString = false;
        private static readonly object logLock = new object();

        /// <summary>
        /// Appends a time-stamped line, with the exception when there is one, to the log file when
        /// enabled is true.
        /// </summary>
        public static void Logging(string level, Exception e, string message, ref bool enabled, ref string logLocation)
        {
            if (!enabled)
                return;
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, message, null == e ? "" : " " + e);
            if (bLogToOutputDebugString)
                Debugger.Log(0, "PASystemDetails", line + Environment.NewLine);
            if (String.IsNullOrEmpty(logLocation))
                return;
            lock (logLock)
            {
                File.AppendAllText(logLocation, line + Environment.NewLine);
            }
        }

        /// <summary>
        /// Writes the JSON sent to the service to the output file.
        /// </summary>
        public static void recordJSONFile(string json, string path)
        {
            File.WriteAllText(path, json);
        }
    }
}
