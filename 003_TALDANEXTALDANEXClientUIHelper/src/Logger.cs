using System;
using System.Diagnostics;
using Client.Properties;
using System.Configuration;

namespace TALDANEX.TALDANEXClient.ClientLogging
{
    /// <summary>
    /// Logger class is read at the client terminal start-up, enabling logging 
    /// necessary for client application to operate smoothly in the background. 
    /// Logger class allows client application logging during start-up by creating 
    /// a client log file in the executable directory.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Static, so setup happens at most once per process no matter how many Logger instances
        /// are created.
        /// </summary>
        static bool bSetup;

        /// <summary>
        /// Instance property reporting the shared static flag; every instance returns the same
        /// value.
        /// </summary>
        public bool AlreadySetup { get { return bSetup; } }

        /// <summary>
        /// Reads the config file to check whether the logging is enabled. If found true, 
        /// adds a client log file in the given directory with the given name.
        /// </summary>
        /// <param name="path">Client Log file directory.</param>
        /// <param name="fileName">Client Log file name.</param>
        public Logger(string path, string fileName)
        {
            // A second construction skips setup, so only one file listener is ever added and later
            // path and name arguments are ignored.
            if (!bSetup)
            {
                try
                {
                    string fullPath = path;
                    bool checkLogEnable = false;
                    // The config is opened for the running executable, not for this assembly, so
                    // the host's .config file decides whether logging is on.
                    string assemblyConfig = Process.GetCurrentProcess().MainModule.FileName;

                    try
                    {
                        Configuration configurationFile =
                            ConfigurationManager.OpenExeConfiguration(assemblyConfig);

                        // A missing key makes the indexer return null, so reading Value throws;
                        // that lands in the outer catch and leaves logging off.
                        checkLogEnable =
                            Convert.ToBoolean(
                            configurationFile.AppSettings.Settings["LoggingEnabled"].Value);
                    }
                    catch (ConfigurationErrorsException)
                    {
                    }
                    // Logging stays off unless the flag parsed as true, including when the config
                    // could not be read.
                    if (checkLogEnable)
                    {
                        //Add a file listener to the list of debug listeners. On which debug writing 
                        //might happen. You may choose to create the log file when you deploy the 
                        //clent terminal.
                        Trace.Listeners.Add(new TextWriterTraceListener(fullPath + @"\" + fileName));
                        //Autoflush will be cool.
                        Trace.AutoFlush = true;
                    }
                }
                catch (Exception)
                { }
                // Set even when setup failed, so a failed attempt is never retried in this
                // process.
                bSetup = true;
            }
        }

        /// <summary>
        /// Logs the provided string parameter along with date and time into the file 
        /// set for listening. 
        /// </summary>
        /// <param name="s">String to be logged.</param>
        public static void Log(string s)
        {
            // This checks the settings value, not the config read done in the constructor, so the
            // two can disagree about whether a line is written.
            if (Settings.Default.LoggingEnabled)
                Trace.WriteLine(System.DateTime.Now.ToString() + " : " + s);
        }
    }
}
