using ReqRespDNClient;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CommandLine.Utility;
using Tools;

namespace PASystemDetails
{
    /// <summary>
    /// One instance serves one process run. StartScripts never returns normally, because every path
    /// out of it calls Environment.Exit through CloseApp2, and the timer and parent-exit handlers
    /// also end the process directly. So state such as the lists and the sending flag is never
    /// reset for a second run.
    /// </summary>
    public class RunScripts
    {
        /// <summary>
        /// Every section object and list entry starts at InComplete_Code. It is raised to
        /// Complete_Code only when the field that marks a full record arrives. Error_Handler may
        /// instead write up to eight hex characters into the same complete_code field, so the value
        /// sent for a section is "0", "1" or an error code taken from script error text.
        /// </summary>
        public static string Complete_Code = "0";
        public static string InComplete_Code = "1";
        /// <summary>
        /// Holds milliseconds, not minutes. GetParametersUsingTicket sets it from the TO argument
        /// or to the 720000 default, and StartTimers derives both timer intervals from it. A value
        /// of 0 at StartTimers would give the kill timer an invalid interval.
        /// </summary>
        private double killTime = 0;
        /// <summary>
        /// These are the process exit codes handed to Environment.Exit. In the code here, 3 comes
        /// from the kill timer, 8 from the send timer after a send, 4 when no host accepted the
        /// data, 5 when the JSON could not be built, 6 for a zero port, 2 for an exception escaping
        /// StartScripts, and 1 for argument, timer or send exceptions. 0 comes from a normal finish
        /// or from the parent process exiting.
        /// </summary>
        public enum ExitCode
        {
            EXIT_CODE_GOOD = 0,
            EXIT_CODE_ERROR = 1,
            EXIT_CODE_TOP_EXCEPTION = 2,
            EXIT_CODE_SCRIPT_TIMEOUT = 3,
            EXIT_CODE_HTTP_CONNECTION_ERROR = 4,
            EXIT_CODE_RETURN_FILE_ERROR = 5,
            EXIT_CODE_PORT_NUMBER_ERROR = 6,
            EXIT_CODE_MAIN_EXCEPTION = 7,
            EXIT_CODE_DATA_INCOMPLETE = 8
        }

        /// <summary>
        /// This is the result of BuildReturnString. PutParametersUsingTicket2 sends only on
        /// FILE_CODE_GOOD; any other value ends the process with EXIT_CODE_RETURN_FILE_ERROR.
        /// </summary>
        public enum ReturnFileCode
        {
            FILE_CODE_GOOD = 0,
            FILE_CODE_ERROR = 1
        }

        /// <summary>
        /// The kill timer is created in StartTimers with the full killTime interval, and its
        /// handler exits with EXIT_CODE_SCRIPT_TIMEOUT. sendDataTimer fires 60000 ms earlier and
        /// sends whatever has been collected. StartScripts stops both timers only after its own
        /// send has returned.
        /// </summary>
        private static System.Timers.Timer dropDeadTimer = null;
        private static System.Timers.Timer sendDataTimer = null;
        // 1 once the results are being sent, by the main thread or the send timer.
        private int sending = 0;
        /// <summary>
        /// When this is non-empty at build time, BuildReturnString appends it to the JSON as a
        /// "log_entries" string value. Otherwise the key is left out.
        /// </summary>
        public string errorLog = "";

        private bool saveOutPut = false;
        private string jsonOutPutFile = "";
        /// <summary>
        /// Serves as the monitor object for every lock in this class. It guards the section objects
        /// and lists shared between the collecting thread and a send-timer thread running
        /// BuildReturnString.
        /// </summary>
        private string globalLock = "lock";
        /// <summary>
        /// compID and groupID are copied from the CID and GID arguments and are echoed in the JSON
        /// header. They are empty strings when the arguments are absent.
        /// </summary>
        private string compID = "";
        private string groupID = "";
        /// <summary>
        /// This is the target computer name. Scripts receive it as $computername, GetAntiVirus
        /// receives it as a parameter, and it is echoed in the JSON and in every log line.
        /// </summary>
        public string requestedComp = "";
        /// <summary>
        /// This is the fallback host from HOST2. blHost2 records that one was given, and only then
        /// does PutParametersUsingTicket2 retry there after three failures on HOST.
        /// </summary>
        public string host2 = "";
        public bool blHost2 = false;
        /// <summary>
        /// The run-as credentials are filled only from a CREDDEXID response with at least three
        /// fields. When runAsUser stays empty, the checks run under the process's own identity.
        /// </summary>
        private string runAsUser = "";
        private string runAsDomain = "";
        private string runAsPassword = "";
        /// <summary>
        /// This is the process named by PID. Its Exited event ends this process through
        /// parentProcess_Exited, so the collector does not outlive the process that launched it.
        /// </summary>
        private Process parentProcess = null;

        /// <summary>
        /// logging is enabled by LOG and bDebugLogging by DEBUG. Both are passed by ref to
        /// Constants.Logging: "NORMAL:" and "ERROR:" lines use logging, and "DEB:" lines use
        /// bDebugLogging.
        /// </summary>
        public static bool logging = false;
        public static bool bDebugLogging = false;
        /// <summary>
        /// StartTimers sets this right after starting the timers. GetTimerValue measures elapsed
        /// time from it, so the timestamps in the logs count from timer start.
        /// </summary>
        private DateTime startDate;
        public static string logLocation = "";

        /// <summary>
        /// Each collector appends one entry per kept script result to one of these lists.
        /// BuildReturnString serializes a list as a JSON array, and only when the list has at least
        /// one entry.
        /// </summary>
        private List<object> diskInformation = new List<object>();
        private List<object> diskSpaceList = new List<object>();
        private List<object> cpuList = new List<object>();
        private List<object> tasksList = new List<object>();
        private List<object> appList = new List<object>();

        private Properties pr = new Properties();

        /// <summary>
        /// These single-object sections are filled by the collectors. BuildReturnString includes
        /// each one only when its IsThereData is true, and BIOSInfomation replaces bi for every
        /// result it reads.
        /// </summary>
        private WindowsUpdates wu = new WindowsUpdates();
        private AVInformation avi = new AVInformation();
        private SystemInfomation si = new SystemInfomation();
        private BIOSInformation bi = new BIOSInformation();
        /// <summary>
        /// LoadRunScript opens a new runspace and pipeline for each script and closes them
        /// afterwards. These fields therefore only hold the current script's pair, while iss, the
        /// default session state, is reused for every runspace.
        /// </summary>
        private Runspace runspace;
        private Pipeline pipeLine;
        private InitialSessionState iss = InitialSessionState.CreateDefault();

        // Start Scripts
        public string StartScripts()
        {
            try
            {
                // Must come first: it sets killTime, the hosts, the port and the credentials used
                // below. It can itself end the process on a bad port, a missing HOST or any
                // parsing exception.
                GetParametersUsingTicket();

                // Timers start before any check runs, so the kill limit and the one-minute-early
                // partial send cover all of DoAllChecks, however long the scripts take.
                StartTimers();

                // Credentials exist only when the CREDDEXID request returned three fields. With
                // them, every check, including the scripts' remote calls, runs inside the
                // Impersonator scope.
                if (runAsUser != null && runAsUser != "")
                {
                    // Impersonation
                    using (new Impersonator(runAsUser, runAsDomain, runAsPassword))
                    {
                        DoAllChecks();
                    }
                }
                else
                {
                    DoAllChecks();
                }

                // Only the first of this and the send timer sends; when the timer came first, its
                // exit ends the process.
                if (0 != Interlocked.Exchange(ref sending, 1))
                    Thread.Sleep(Timeout.Infinite);

                // If the send fails on every host, or the JSON cannot be built, this call exits
                // the process itself, so the lines below run only after a successful send.
                PutParametersUsingTicket2();

                // The timers are stopped after the send so that neither the partial-send handler
                // nor the kill handler fires during the final exit.
                sendDataTimer.Stop();
                dropDeadTimer.Stop();

                CloseApp2(ExitCode.EXIT_CODE_GOOD);
            }
            catch (Exception e)
            {
                // Any exception escaping the steps above ends the process with
                // EXIT_CODE_TOP_EXCEPTION. Exceptions from the individual checks are caught inside
                // each check and do not reach here.
                Constants.Logging("ERROR:", e, String.Format("Exception StartScripts Error Code: {0}", Convert.ToInt16(ExitCode.EXIT_CODE_TOP_EXCEPTION)), ref logging, ref logLocation);
                CloseApp2(ExitCode.EXIT_CODE_TOP_EXCEPTION);
            }

            return " ";
        }

        /// <summary>
        /// Run all the checks
        /// </summary>
        private void DoAllChecks()
        {
            // The checks run in this fixed order and each one catches its own exceptions, so one
            // failing script only leaves its own section empty or incomplete. If the send timer
            // fires partway through, only the sections finished so far carry data.
            AntiVirusInforamtion();
            CPUInformation();
            DriveInformation2();
            // The this. qualifier marks this as the method call; the method shares its name with
            // the DiskSpaceInformation type it fills.
            this.DiskSpaceInformation();
            ScheduledTasks2();
            SystemInformation();
            WindowsSystemUpdates();
            AppInventoryInformation();
            BIOSInfomation();
        }

        /// <summary>
        /// Check if a registry key exists and if its value matches what is expected.
        /// Used for internal debug.
        /// </summary>
        /// <returns></returns>
        private bool CheckMyRegistryValue()
        {
            bool isMyFlagSet = false;
            string subKey = @"SOFTWARE\Obtebex";
            string regValue = "MyDebugSwitch";

            try
            {
                string regSubKeyValue = GetAntiVirus.GetRegistryKeyValue(subKey, regValue, requestedComp);
                Constants.Logging("NORMAL:", null, String.Format("CheckMyRegistryValue is {0}. Writing output file: {1}", regSubKeyValue, jsonOutPutFile), ref bDebugLogging, ref logLocation);
                if (regSubKeyValue == "1")
                {
                    isMyFlagSet = true;
                }
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception CheckMyRegistryValue: ", ref logging, ref logLocation);
            }

            return isMyFlagSet;
        }

        /// <summary>
        /// Get Arguments from the command line
        /// </summary>
        private void GetParametersUsingTicket()
        {
            try
            {
                // The array from GetCommandLineArgs includes the program path as its first
                // element. Arguments is indexed by switch name, and the checks below treat a null
                // result as a switch that was not given.
                string[] args = Environment.GetCommandLineArgs();

                Arguments CommandLine = new Arguments(args);
                string sDebugValue = "";

                // The ODS switch is a presence flag, and it is written in both branches, so an
                // earlier value of Constants.bLogToOutputDebugString is always replaced.
                if (CommandLine["ODS"] != null) Constants.bLogToOutputDebugString = true; else Constants.bLogToOutputDebugString = false;

                // LOG enables normal logging and gives the same path to Request.sLogFilePath, so
                // this class and the Request client write to one log location.
                if (CommandLine["LOG"] != null)
                {
                    logging = true;
                    logLocation = CommandLine["LOG"];
                    Request.sLogFilePath = logLocation;
                }

                if (CommandLine["TO"] != null) 
                {
                    // TO is in minutes and may be fractional. TO=5 gives 300000 ms, and
                    // StartTimers then fires the send timer at 240000 ms. A TO of one minute or
                    // less gives a send interval of zero or a wrapped unsigned value, which the
                    // Timer constructor rejects, so StartTimers exits with EXIT_CODE_ERROR. A
                    // non-numeric TO throws here and exits with EXIT_CODE_ERROR.
                    killTime = TimeSpan.FromMinutes(Convert.ToDouble(CommandLine["TO"])).TotalMilliseconds;     // Convert from minutes to ms
                }
                else 
                {
                    killTime = 720000;         // Default to 12 minutes
                }

                if (CommandLine["COMPUTER"] != null)
                {
                    requestedComp = CommandLine["COMPUTER"];
                    // "." stands for the local machine. It is replaced by the real name so that
                    // scripts and the JSON always get an actual computer name.
                    if (requestedComp == ".") requestedComp = Environment.MachineName;
                }
                else 
                {
                    requestedComp = Environment.MachineName;
                }

                Constants.Logging("NORMAL:", null, String.Format("**** Starting PASystemDetails on {0} User:{1} ", requestedComp.ToUpper(), System.Security.Principal.WindowsIdentity.GetCurrent().Name), ref logging, ref logLocation);
                Constants.Logging("NORMAL:", null, String.Format("Starting GetParametersUsingTicket on {0}", requestedComp.ToUpper()), ref logging, ref logLocation);

                // DEBUG is read after the two start lines have been logged, so "DEB:" output
                // begins only from this point on.
                if (CommandLine["DEBUG"] != null)
                {
                    bDebugLogging = true;
                }
                sDebugValue += String.Format(", Debug Set: {0}", bDebugLogging);

                // OUTPUT makes PutParametersUsingTicket2 also write the JSON to this file path,
                // after the send attempts, whatever their outcome.
                if (CommandLine["OUTPUT"] != null)
                {
                    saveOutPut = true;
                    jsonOutPutFile = CommandLine["OUTPUT"];
                }
                sDebugValue += String.Format(", Output File Location: {0}", jsonOutPutFile);

                if (CommandLine["CID"] != null)
                {
                    compID = CommandLine["CID"];
                }
                sDebugValue += String.Format(", compID: {0}", compID);

                // When GID is present, the target is always reset to the local machine, even if
                // COMPUTER named another one. requestedComp is never empty at this point, so the
                // debug note is logged whenever GID is given.
                if (CommandLine["GID"] != null)
                {
                    groupID = CommandLine["GID"];
                    if (requestedComp != null && requestedComp != "")
                    {
                        Constants.Logging("DEB:", null, String.Format("Computer name \"{0}\" was entered on the command line when using a Group ID \"{1}\". Computer name will be reset.", requestedComp.ToUpper(), groupID), ref bDebugLogging, ref logLocation);
                    }
                    requestedComp = Environment.MachineName;
                }
                sDebugValue += String.Format(", Group ID: {0}", groupID);

                if (CommandLine["PORT"] != null)
                {
                    // Convert.ToUInt16 throws for values above 65535 or non-numeric text, and that
                    // exception ends the process with EXIT_CODE_ERROR through the catch below.
                    Request.sPort = Convert.ToUInt16(CommandLine["PORT"]);
                }
                sDebugValue += String.Format(", Port: {0}", Request.sPort);
                // When PORT was absent, Request.sPort keeps whatever value it already had, and a
                // zero there ends the process with EXIT_CODE_PORT_NUMBER_ERROR.
                if (0 == Request.sPort)
                {
                    Constants.Logging("DEB:", null, String.Format("BAD PORT: {0}", Request.sPort), ref bDebugLogging, ref logLocation);
                    CloseApp2(ExitCode.EXIT_CODE_PORT_NUMBER_ERROR);
                }

                // HOST is required. Without it the process exits with EXIT_CODE_ERROR before any
                // timer starts. HOST2 below is optional and only logged when missing.
                if (CommandLine["HOST"] != null)
                {
                    Request.sHostServer = CommandLine["HOST"];
                }
                else
                {
                    Constants.Logging("DEB:", null, "Missing HOST", ref bDebugLogging, ref logLocation);
                    CloseApp2(ExitCode.EXIT_CODE_ERROR);
                }
                if (CommandLine["HOST2"] != null)
                {
                    host2 = CommandLine["HOST2"];
                    blHost2 = true;
                }
                else
                {
                    Constants.Logging("DEB:", null, "Missing HOST2", ref bDebugLogging, ref logLocation);
                }

                // The PID is parsed outside the inner try, so a non-numeric PID exits with
                // EXIT_CODE_ERROR. If the process is not found, GetProcessById throws, the inner
                // catch swallows the exception, and no parent watch is set.
                if (CommandLine["PID"] != null)
                {
                    int iPID = Convert.ToInt32(CommandLine["PID"]);
                    try
                    {
                        parentProcess = Process.GetProcessById(iPID);
                        // EnableRaisingEvents must be true before Process raises Exited. Without
                        // it, parentProcess_Exited would never run.
                        parentProcess.EnableRaisingEvents = true;
                        parentProcess.Exited += new EventHandler(parentProcess_Exited);
                    }
                    catch (Exception)
                    {
                    }
                }
                
                // The credential lookup happens before the timers start, so a slow reply delays
                // the start of the kill timer.
                if (CommandLine["CREDDEXID"] != null)
                {
                    string credDexId = CommandLine["CREDDEXID"];
                    char seperatorChar = '\u0001';
                    Request request = new Request();
                    string resp = "";
                    Request.rrCode rc = new Request.rrCode();
                    // A failed request is only recorded. The code still goes on to parse resp, and
                    // the field-count check below then decides whether impersonation happens.
                    if (!request.SendRequest(35u, string.Format("<DEXID>{0}</DEXID>", credDexId), ref resp, ref rc, true, "ScriptRunAsCredentials"))
                    {
                        Request.RecordErrMsg("ScriptRunAsCredentials", string.Format("PASystemDetails Failed to Get Run As Credentials. [CREDDEXID:{0}; RETURN CODE:{1}]", credDexId, rc));
                    }
                    else if (bDebugLogging)
                    {
                        Request.RecordErrMsg("ScriptRunAsCredentials", string.Format("Completed Credentials Request. [CREDDEXID:{0}; RETURN CODE:{1}]", credDexId, rc));
                    }

                    // The reply is expected as user, domain and password separated by U+0001. An
                    // empty reply splits into one empty field, so fewer than three fields leave
                    // the run-as fields empty and no impersonation takes place.
                    string[] args2 = resp.Split(seperatorChar);

                    if (!(args2.Length < 3))
                    {
                        runAsUser = args2[0];
                        runAsDomain = args2[1];
                        runAsPassword = args2[2];
                    }
                }
                

                Constants.Logging("NORMAL:", null, string.Format(" Parameters on {0}: " + sDebugValue, requestedComp.ToUpper()), ref logging, ref logLocation);

                Constants.Logging("NORMAL:", null, String.Format("Finished GetParametersUsingTicket on {0}", requestedComp.ToUpper()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                // Any parsing exception in this method, such as a bad TO, PORT or PID value, ends
                // the process with EXIT_CODE_ERROR.
                Constants.Logging("ERROR:", e, "Exception GetParametersUsingTicket", ref logging, ref logLocation);
                CloseApp2(ExitCode.EXIT_CODE_ERROR);
            }
        }

        /// <summary>
        /// Send the collected data to the web service
        /// </summary>
        private void PutParametersUsingTicket2()
        {
            string returnJSONString = "";
            string resp = "";
            bool bSent = false;

            Request req = new Request();
            Request.rrCode rc = new Request.rrCode();

            Constants.Logging("NORMAL:", null, String.Format("Starting PutParametersUsingTicket on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

            try
            {
                // BuildReturnString takes the section locks one at a time, so when called from the
                // send timer it captures whatever the collecting thread has finished so far.
                RunScripts.ReturnFileCode returnCode = BuildReturnString(ref returnJSONString);

                switch (returnCode)
                {
                    case RunScripts.ReturnFileCode.FILE_CODE_GOOD:
                        // Up to three tries per host, with sleeps of 2 s, 4 s and 6 s after
                        // failures. That adds 12 s of waiting per host, including the sleep after
                        // the last failed try.
                        for (int i = 1; i < 4; i++)
                        {
                            if (!req.SendRequest(232u, returnJSONString, ref resp, ref rc, true, "PASystemDetails-PutData"))
                            {
                                Thread.Sleep(i * 2000);

                                Constants.Logging("DEB:", null, String.Format("PutParametersUsingTicket can't send returnJSONString on {0} [{1}] (TRY# {2}, RC: {3}) ", requestedComp.ToUpper(), GetTimerValue(), i, rc.ToString("X")), ref bDebugLogging, ref logLocation);
                                // The hex form of rc is logged with each failed try; the error
                                // line below is written only after the third.
                                if (i == 3)
                                {
                                    Constants.Logging("ERROR:", null, String.Format("PutParametersUsingTicket Could Not Send Data for {0} After 3 Tries [Exit Return Code: {1}]", requestedComp.ToUpper(), Convert.ToInt16(ExitCode.EXIT_CODE_HTTP_CONNECTION_ERROR)), ref logging, ref logLocation);
                                }
                            }
                            else
                            {
                                // bSent is set only on success and the loop exits at once, so the
                                // HOST2 block below is skipped after any successful try.
                                bSent = true;
                                AddDataStringToLogFile(returnJSONString);
                                Constants.Logging("NORMAL:", null, String.Format("Finished PutParametersUsingTicket on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                                break;
                            }
                        }

                        // If second host is passed from command line servicestatus, then try to send data to it

                        if (!bSent && blHost2)
                        {
                            // Request.sHostServer is static, so switching to HOST2 stays in effect
                            // for any later request made by this process.
                            Request.sHostServer = host2;

                            // Here bSent starts true and is cleared only when the third HOST2 try
                            // fails. A success breaks out with it still true.
                            bSent = true;

                            for (int i = 1; i < 4; i++)
                            {
                                if (!req.SendRequest(232u, returnJSONString, ref resp, ref rc, true, "PASystemDetails-PutData"))
                                {
                                    Thread.Sleep(i * 2000);

                                    Constants.Logging("DEB:", null, String.Format("PutParametersUsingTicket can't send returnJSONString on {0} [{1}] (TRY# {2}, RC: {3}) ", requestedComp.ToUpper(), GetTimerValue(), i, rc.ToString("X")), ref bDebugLogging, ref logLocation);
                                    if (i == 3)
                                    {
                                        bSent = false;
                                        Constants.Logging("ERROR:", null, String.Format("PutParametersUsingTicket Could Not Send Data for {0} After 3 Tries [Exit Return Code: {1}]", requestedComp.ToUpper(), Convert.ToInt16(ExitCode.EXIT_CODE_HTTP_CONNECTION_ERROR)), ref logging, ref logLocation);
                                    }
                                }
                                else
                                {
                                    AddDataStringToLogFile(returnJSONString);
                                    Constants.Logging("NORMAL:", null, String.Format("Finished PutParametersUsingTicket on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                                    break;
                                }
                            }
                            
                        }
                        

                        // The output file is written before the exit below, so it is produced even
                        // when no host accepted the data.
                        if (saveOutPut)
                        {
                            Constants.recordJSONFile(returnJSONString, jsonOutPutFile);
                            Constants.Logging("DEB:", null, String.Format("Save OutPut is TRUE. Writing output file to: {0}", jsonOutPutFile), ref bDebugLogging, ref logLocation);
                        }

                        // Reached only when every try on every available host failed, and it ends
                        // the process with EXIT_CODE_HTTP_CONNECTION_ERROR. On success the method
                        // returns and the caller picks the exit code: 0 from StartScripts, 8 from
                        // the send timer.
                        if (!bSent) CloseApp2(ExitCode.EXIT_CODE_HTTP_CONNECTION_ERROR);

                        break;
                    // FILE_CODE_ERROR means BuildReturnString caught an exception. Nothing is sent
                    // and the process exits with EXIT_CODE_RETURN_FILE_ERROR.
                    case RunScripts.ReturnFileCode.FILE_CODE_ERROR:
                    default:
                        Constants.Logging("DEB:", null, String.Format("ERROR: Return JSON file error."), ref bDebugLogging, ref logLocation);
                        CloseApp2(ExitCode.EXIT_CODE_RETURN_FILE_ERROR);
                        break;
                }
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception PutParametersUsingTicket", ref logging, ref logLocation);
                // This exits directly through Environment.Exit, so the CloseApp2 close log line is
                // not written on this path.
                Environment.Exit(Convert.ToInt16(ExitCode.EXIT_CODE_ERROR));
            }
        }


        /// <summary>
        /// Logging the Data String
        /// </summary>
        /// <param name="dataString"></param>
        private void AddDataStringToLogFile(string dataString)
        {
            // Called only after a successful send. It places the full JSON in the normal log
            // between start and end markers named after the target computer.
            Constants.Logging("NORMAL:", null, String.Format("**** Starting Data String for {0} ****", requestedComp.ToUpper()), ref logging, ref logLocation);
            Constants.Logging("JSON:", null, dataString, ref logging, ref logLocation);
            Constants.Logging("NORMAL:", null, String.Format("**** End Data String for {0} ****", requestedComp.ToUpper()), ref logging, ref logLocation);
        }

        /// <summary>
        /// Open the Pipeline
        /// </summary>
        private void OpenPipeline()
        {
            try
            {
                Constants.Logging("DEB:", null, "Starting OpenPipeline", ref bDebugLogging, ref logLocation);
                // Each script gets a fresh runspace built from the same default
                // InitialSessionState, so variables and state from one script never carry over to
                // the next.
                runspace = RunspaceFactory.CreateRunspace(iss);
                runspace.Open();
                pipeLine = runspace.CreatePipeline();
                Constants.Logging("DEB:", null, "Finished OpenPipeline", ref bDebugLogging, ref logLocation);
            }
            catch (Exception e)
            {
                // On failure runspace and pipeLine are left as they were, and LoadRunScript's next
                // use of them throws into its own catch, which returns null.
                Constants.Logging("ERROR:", e, "Exception OpenPipeline", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Close the Pipeline
        /// </summary>
        private void ClosePipeLine()
        {
            try
            {
                Constants.Logging("DEB:", null, "Starting ClosePipeline", ref bDebugLogging, ref logLocation);
                // The pipeline is stopped and disposed before its runspace is closed, because the
                // pipeline belongs to that runspace.
                pipeLine.Stop();
                pipeLine.Dispose();
                runspace.Close();
                runspace.Dispose();
                Constants.Logging("DEB:", null, "Finished ClosePipeline", ref bDebugLogging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception ClosePipeline", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Load the scripts.
        /// </summary>
        /// <param name="fileName"></param>
        private Collection<PSObject> LoadRunScript(string fileName)
        {
            Collection<PSObject> results = null;
            StreamReader file = null;

            try
            {
                Constants.Logging("DEB:", null, "Starting LoadRunScript", ref bDebugLogging, ref logLocation);

                StringBuilder errors = new StringBuilder();
                LoggingScripts logger = new LoggingScripts();
     
                // Opens the runspace and pipeline this method fills. They are closed again at the
                // end, or in the catch on failure.
                OpenPipeline();

                // The resource name must match an embedded resource, such as
                // "PASystemDetails.Script_BIOSInfo.txt". For an unknown name
                // GetManifestResourceStream returns null, the StreamReader constructor throws, and
                // the method returns null.
                file = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName));

                // Scripts see the LoggingScripts instance as $Log and the target as $computername.
                // Both must be set before Invoke, because they exist only in this runspace.
                runspace.SessionStateProxy.SetVariable("Log", logger);

                runspace.SessionStateProxy.SetVariable("computername", requestedComp);

                string fileTextString = file.ReadToEnd();

                // The whole resource text is added as one script, so its output objects become the
                // returned collection in the order the script writes them.
                pipeLine.Commands.AddScript(fileTextString);

                Constants.Logging("DEB:", null, "Pipeline Commands read in", ref bDebugLogging, ref logLocation);

                // Invoke blocks until the script finishes. Nothing here limits its run time; only
                // the send and kill timers bound a hanging script.
                results = pipeLine.Invoke();

                // Non-terminating script errors do not stop Invoke; they collect in the Error
                // stream. They are logged here, and the partial results are still returned to the
                // caller.
                if (pipeLine.Error.Count > 0)
                {
                    StringBuilder sBuilder = new StringBuilder();
                    while (!pipeLine.Error.EndOfPipeline)
                    {
                        // Each error item is expected to wrap an ErrorRecord; other items are
                        // skipped. The command name, position, category and error id are kept for
                        // the log.
                        PSObject psObject = pipeLine.Error.Read() as PSObject;
                        if (psObject != null)
                        {
                            ErrorRecord error = psObject.BaseObject as ErrorRecord;
                            if (error != null)
                            {
                                sBuilder.AppendLine(error.InvocationInfo.MyCommand.Name + " : " + error.Exception.Message);
                                sBuilder.AppendLine(error.InvocationInfo.PositionMessage);
                                sBuilder.AppendLine(string.Format("+ CategoryInfo: {0}", error.CategoryInfo));
                                sBuilder.AppendLine(string.Format("+ FullyQualifiedErrorId: {0}", error.FullyQualifiedErrorId));
                            }
                        }
                    }
                    Constants.Logging("DEB:", null, String.Format("PipeLine Error - [Time:{0}] [Mesage:{1}]", GetTimerValue(), sBuilder.ToString()), ref bDebugLogging, ref logLocation);
                    Constants.Logging("NORMAL:", null, String.Format("PipeLine Error - [Time:{0}] [Mesage:{1}]", GetTimerValue(), sBuilder.ToString()), ref logging, ref logLocation);
                }

                // After an exception, the catch below closes the runspace and the file.
                ClosePipeLine();

                file.Close();
                file.Dispose();

                Constants.Logging("DEB:", null, "Finished LoadRunScript", ref bDebugLogging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception LoadRunScript", ref logging, ref logLocation);
                // On an exception the pipeline and file are released here. results stays null, and
                // each caller checks for null before parsing.
                if (pipeLine != null) ClosePipeLine();
                if (file != null) file.Dispose();
            }

            return results;
        }

        /// <summary>
        /// Load the scripts asynchronously.
        /// </summary>
        /// <param name="fileName"></param>
        private Collection<PSObject> LoadRunScriptAsync(string fileName)
        {
            Collection<PSObject> results = new Collection<PSObject>();

            try
            {
                Constants.Logging("DEB:", null, "Starting LoadRunScript", ref bDebugLogging, ref logLocation);

                string fileTextString = "";
                StringBuilder errors = new StringBuilder();

                StreamReader file = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName));

                PowerShell PowerShellInstance = PowerShell.Create().AddScript("$computername=$args[0]").AddArgument(requestedComp);

                fileTextString = file.ReadToEnd();

                PowerShellInstance.Commands.AddScript(fileTextString);

                Constants.Logging("DEB:", null, "Pipeline Commands read in", ref bDebugLogging, ref logLocation);

                IAsyncResult IAResult = PowerShellInstance.BeginInvoke();

                IAResult.AsyncWaitHandle.WaitOne(240000, true);

                foreach (PSObject p in PowerShellInstance.EndInvoke(IAResult))
                {
                    if (p != null)
                    {
                        results.Add(p);
                    }
                }
                file.Close();
                file.Dispose();

                Constants.Logging("DEB:", null, "Finished LoadRunScript", ref bDebugLogging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in LoadRunScript", ref logging, ref logLocation);
            }

            return results;
        }

        /// <summary>
        /// Win32_WindowsUpdates
        /// </summary>
        private void WindowsSystemUpdates()
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting WindowsSystemUpdates on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                Collection<PSObject> results;
                // The script is expected to emit pairs of name and value, with names in mixed case
                // such as "CriticalCount", which ConvertPSNameToClassName turns into
                // "critical_count".
                string fileName = @"PASystemDetails.Script_WindowsUpdates2.txt";
                short updateTotal = 0;
                bool blGoodData = false;
                bool blNoError = true;

                // The section is marked incomplete only inside the lock below, so a null result
                // here leaves wu unchanged.
                results = LoadRunScript(fileName);

                Constants.Logging("NORMAL:", null, String.Format(" WU: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                if (results != null)
                {
                    lock (globalLock)
                    {
                        // blNoError stays true only if no error item and no
                        // unknown name was seen. Only then are the total and the complete code
                        // stored. Otherwise total_count is sent as null.
                        wu.complete_code = InComplete_Code;
                        foreach (PSObject result in results)
                        {
                            // result.BaseObject must be an object array of at least two elements;
                            // any other shape throws and ends the method through its catch,
                            // leaving wu marked incomplete.
                            string name = ConvertPSNameToClassName(((object[])result.BaseObject)[0].ToString());
                            ushort value = 0;
                            string returnString = "";

                            // Only these four names carry text; every other name is parsed as a
                            // UInt16 count. "reliability_records_error" is read as text but has no
                            // case of its own, so it reaches default and marks the section
                            // incomplete.
                            if (name != "update_session_error" &&
                                name != "reliability_records_error" &&
                                name != "titles" &&
                                name != "autoupdate_notification_level")
                            {
                                // A non-numeric value, or one above 65535, throws here and stops
                                // all parsing for this section, leaving complete_code at
                                // InComplete_Code and total_count unset.
                                value = Convert.ToUInt16(((object[])result.BaseObject)[1]);
                                if (!blGoodData)
                                {
                                    blGoodData = true;
                                }
                            }
                            else
                            {
                                if (((object[])result.BaseObject)[1] == null)
                                {
                                    returnString = "";
                                }
                                else
                                {
                                    returnString = CleanUpString(((object[])result.BaseObject)[1].ToString());
                                }
                            }
                            switch (name)
                            {
                                case "critical_count":
                                    // Only the critical, important and optional counts add up.
                                    // With 2, 3 and 1 the total is 6, sent as total_count with
                                    // complete code "0". A sum above 32767 throws
                                    // OverflowException and ends the method.
                                    updateTotal = Convert.ToInt16(updateTotal + value);
                                    break;
                                case "important_count":
                                    updateTotal = Convert.ToInt16(updateTotal + value);
                                    break;
                                case "optional_count":
                                    updateTotal = Convert.ToInt16(updateTotal + value);
                                    break;
                                // The monthly counts have cases of their own so that they do not
                                // fall into default and mark the section incomplete; their values
                                // are parsed above but not stored.
                                case "total_updates_current_month":
                                    break;
                                case "failed_updates_current_month":
                                    break;
                                case "total_updates_last_month":
                                    break;
                                case "failed_updates_last_month":
                                    break;
                                // The update titles go to the normal log only and are not added to
                                // the JSON.
                                case "titles":
                                    Constants.Logging("NORMAL:", null, String.Format("{0} - List of Updates, {1}", requestedComp.ToUpper(), returnString), ref logging, ref logLocation);
                                    break;
                                case "update_session_error":
                                    blNoError = false;
                                    Error_Handler("WindowsSystemUpdates", requestedComp.ToUpper(), returnString, ref wu.complete_code);
                                    break;
                                case "autoupdate_notification_level":
                                    blNoError = false;
                                    Error_Handler("WindowsSystemUpdates: Autoupdate Notification Level", requestedComp.ToUpper(), returnString, ref wu.complete_code);
                                    break;
                                default:
                                    blNoError = false;
                                    Constants.Logging("DEB:", null, String.Format("Item: {0} did not match class member name in the WindowsSystemUpdates class.", name), ref bDebugLogging, ref logLocation);
                                    break;
                            }
                        }
                        if (blNoError)
                        {
                            wu.total_count = Convert.ToUInt16(updateTotal);
                            wu.complete_code = Complete_Code;
                        }
                        else
                        {
                            wu.total_count = null;
                        }
                    }

                    Constants.Logging("NORMAL:", null, String.Format(" WU: Total Count of Updates [Server:{0} Count:{1}] [{2}]", requestedComp.ToUpper(), Convert.ToUInt16(updateTotal), GetTimerValue()), ref logging, ref logLocation);
                }
                else
                {
                    // A null result means the script could not be loaded or run, and wu keeps
                    // whatever state it had before this method ran.
                    Constants.Logging("DEB:", null, "WindowsSystemUpdates LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }

                Constants.Logging("NORMAL:", null, String.Format("Finished WindowsSystemUpdates on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in WindowsSystemUpdates", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// AntiVirus Information
        /// </summary>
        private void AntiVirusInforamtion()
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting AntiVirusInforamtion on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                GetAntiVirus gav = new GetAntiVirus();

                lock (globalLock)
                {
                    // avi is filled by GetAntiVirus through the ref argument while the lock is
                    // held, so a send-timer build cannot serialize it partway through.
                    gav.FindAVProduct(requestedComp, ref avi);
                }              

                Constants.Logging("NORMAL:", null, String.Format("Finished AntiVirusInforamtion on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in AntiVirusInforamtion", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// System Information
        /// </summary>
        private void SystemInformation()
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting SystemInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                string fileName = @"PASystemDetails.Script_SystemInfo.txt";
                // Each result is expected to be an object array holding one name/value pair for
                // one system property.
                Collection<PSObject> results = LoadRunScript(fileName);

                Constants.Logging("NORMAL:", null, String.Format(" SI: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                if (results != null)
                {
                    lock (globalLock)
                    {
                        // The section starts as complete and is downgraded by any error item or
                        // unknown name, which is the reverse of the other collectors.
                        si.complete_code = Complete_Code;
                        foreach (PSObject result in results)
                        {
                            // The loop variable does not index the pair, so a two-element result
                            // is handled once, and every pass reads elements 0 and 1.
                            for (int i = 0; i < ((object[])result.BaseObject).Length - 1; i++)
                            {
                                string name = ConvertPSNameToClassName(((object[])result.BaseObject)[0].ToString());
                                // A null value throws NullReferenceException here; the method
                                // catch then skips all remaining results, and fields parsed
                                // earlier stay set.
                                string itemValue = CleanUpString(((object[])result.BaseObject)[1].ToString().Trim());
                                switch (name)
                                {
                                    case "current_time_zone":
                                        // Values are parsed with Convert, so text that is not
                                        // numeric for an integer field throws and ends parsing of
                                        // this section the same way.
                                        si.current_time_zone = Convert.ToInt16(itemValue);
                                        break;
                                    case "daylight_in_effect":
                                        si.daylight_in_effect = itemValue;
                                        break;
                                    case "domain":
                                        si.domain = itemValue;
                                        break;
                                    case "description":
                                        si.description = itemValue;
                                        break;
                                    case "manufacturer":
                                        si.manufacturer = itemValue;
                                        break;
                                    case "model":
                                        si.model = itemValue;
                                        break;
                                    case "number_of_processors":
                                        si.number_of_processors = Convert.ToUInt32(itemValue);
                                        break;
                                    case "system_type":
                                        si.system_type = itemValue;
                                        break;
                                    case "total_physical_memory":
                                        si.total_physical_memory =Convert.ToUInt64(itemValue);
                                        break;
                                    case "caption":
                                        si.caption = itemValue;
                                        break;
                                    // The key has an underscore between O and S because each
                                    // capital letter gets one: "OSArchitecture" becomes
                                    // "O_S_Architecture", then "o_s_architecture".
                                    case "o_s_architecture":
                                        si.os_architecture = itemValue;
                                        break;
                                    case "version":
                                        si.version = itemValue;
                                        break;
                                    case "last_boot_up_time":
                                        // ParseCIM returns DateTime.MinValue for anything it
                                        // cannot parse, and that is sent as null rather than as a
                                        // year-one date.
                                        DateTime date1 = ParseCIM(itemValue);
                                        if (date1 != DateTime.MinValue)
                                        {
                                            // The "s" format gives the sortable form
                                            // "yyyy-MM-ddTHH:mm:ss", with no milliseconds and no
                                            // time zone.
                                            si.last_boot_up_time = date1.ToString("s");
                                        }
                                        else
                                        {
                                            si.last_boot_up_time = null;
                                        }
                                        break;
                                    case "local_date_time":
                                        DateTime date2 = ParseCIM(itemValue);
                                        if (date2 != DateTime.MinValue)
                                        {
                                            si.local_date_time = date2.ToString("s");
                                        }
                                        else
                                        {
                                            si.local_date_time = null;
                                        }
                                        break;
                                    case "size_stored_in_paging_files":
                                        si.size_stored_in_paging_files = Convert.ToUInt64(itemValue);
                                        break;
                                    case "firewall_enabled":
                                        // A firewall flag is stored as a UInt16, so text that is
                                        // not a whole number in that range throws.
                                        si.firewall_enabled = Convert.ToUInt16(itemValue);
                                        break;
                                    case "computer_system_error":
                                        Error_Handler("System Information", requestedComp.ToUpper(), itemValue, ref si.complete_code);
                                        if (si.complete_code == Complete_Code) si.complete_code = InComplete_Code;     // This will set off the good code if the is an exception error even if the rest of the data is good
                                        break;
                                    case "operating_system_error":
                                        Error_Handler("Operating Information", requestedComp.ToUpper(), itemValue, ref si.complete_code);
                                        if (si.complete_code == Complete_Code) si.complete_code = InComplete_Code;     // This will set off the good code if the is an exception error even if the rest of the data is good
                                        break;
                                    case "firewall_enabled_error":
                                        Error_Handler("Firewall Enabled", requestedComp.ToUpper(), itemValue, ref si.complete_code);
                                        if (si.complete_code == Complete_Code) si.complete_code = InComplete_Code;     // This will set off the good code if the is an exception error even if the rest of the data is good
                                        break;
                                    default:
                                        si.complete_code = InComplete_Code;         // This will set off the good code is everything fails
                                        Constants.Logging("ERROR:", null, String.Format("Item: {0} did not match class member name in the SystemInformation class.", name), ref logging, ref logLocation);
                                        break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, "SystemInformation LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }

                Constants.Logging("NORMAL:", null, String.Format("Finished SystemInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in SystemInformation", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// CPU Information
        /// </summary>
        private void CPUInformation()
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting CPUInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                Collection<PSObject> results;
                CPUInfomation cpu = new CPUInfomation();
                string fileName = @"PASystemDetails.Script_CPUInformation.txt";

                results = LoadRunScript(fileName);

                Constants.Logging("NORMAL:", null, String.Format(" CI: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                if (results != null)
                {
                    lock (globalLock)
                    {
                        foreach (PSObject result in results)
                        {
                            // A new object is made for each result, so one result becomes at most
                            // one list entry. The object created at declaration is never added.
                            cpu = new CPUInfomation();
                            cpu.complete_code = InComplete_Code;
                            bool blKeep = false;

                            // Results normally hold several inner name/value pairs. When element i
                            // is not an array, the cast below throws and the fallback reads the
                            // result itself as a single pair.
                            for (int i = 0; i < ((object[])result.BaseObject).Length; i++)
                            {
                                string name = null;
                                string itemValue = null;

                                bool blInternalError = false;
                                try
                                {
                                    name = ConvertPSNameToClassName(((object[])((object[])result.BaseObject)[i])[0].ToString());
                                }
                                catch (Exception)
                                {
                                    blInternalError = true;
                                }

                                if (!blInternalError)
                                {
                                    itemValue = CleanUpString(((object[])((object[])result.BaseObject)[i])[1].ToString());
                                }
                                else
                                {
                                    // Fallback for a bare pair: elements 0 and 1 are read
                                    // directly, and i is advanced past the value. With {"Error",
                                    // text}, i goes from 0 to 1, the loop step makes it 2, and the
                                    // loop ends after one pass.
                                    try
                                    {
                                        name = ConvertPSNameToClassName(((object[])result.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])result.BaseObject)[1].ToString());
                                        i++;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }


                                switch (name)
                                {
                                    // An entry is kept only if it has a non-empty name or an error
                                    // item; results without either are dropped.
                                    case "name":
                                        cpu.name = itemValue;
                                        if (itemValue != "" && itemValue != null) blKeep = true;
                                        break;
                                    case "number_of_cores":
                                        // An empty or non-numeric core count or clock speed throws
                                        // and ends the whole method, so CPUs parsed before it stay
                                        // in cpuList and later ones are lost.
                                        cpu.number_of_cores = Convert.ToUInt32(itemValue);
                                        break;
                                    case "max_clock_speed":
                                        cpu.max_clock_speed = Convert.ToUInt32(itemValue);
                                        break;
                                    case "processor_id":
                                        cpu.processor_id = itemValue;
                                        break;
                                    case "device_id":
                                        cpu.device_id = itemValue;
                                        // device_id is the field that marks a full record; only
                                        // then does complete_code become "0".
                                        cpu.complete_code = Complete_Code;
                                        break;
                                    case "error":
                                        Error_Handler("CPUInformation", requestedComp.ToUpper(), itemValue, ref cpu.complete_code);
                                        // Error items are kept so the server receives the error
                                        // code that Error_Handler put in complete_code.
                                        blKeep = true;
                                        break;
                                    default:
                                        Constants.Logging("ERROR:", null, String.Format("Item: {0} did not match class member name in the CPUInformation class.", name), ref logging, ref logLocation);
                                        break;
                                }
                            }

                            if (blKeep)
                            {
                                cpuList.Add(cpu);
                                blKeep = false;
                            }
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, "CPUInformation LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }

                Constants.Logging("NORMAL:", null, String.Format("Finished CPUInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in CPUInformation", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Scheduled Task Information
        /// </summary>
        private void ScheduledTasks2()
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting ScheduledTasks2 on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                Collection<PSObject> results;
                ScheduledTasks t = new ScheduledTasks();
                string fileName = @"PASystemDetails.Script_SchTasksInfo.txt";

                results = LoadRunScript(fileName);

                Constants.Logging("NORMAL:", null, String.Format(" ST: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                if (results != null)
                {
                    lock (globalLock)
                    {
                        foreach (PSObject result in results)
                        {
                            // blError serves both as the flag for a bare-pair fallback and as the
                            // drop flag. A task is added only when no inner element failed the
                            // cast, or when the fallback pair was an error item, which clears the
                            // flag again.
                            bool blError = false;

                            t = new ScheduledTasks();
                            t.complete_code = InComplete_Code;
                            for (int i = 0; i < ((object[])result.BaseObject).Length; i++)
                            {
                                string name = null;
                                string itemValue = null;

                                try
                                {
                                    name = ConvertPSNameToClassName(((object[])((object[])result.BaseObject)[i])[0].ToString());
                                }
                                catch (Exception)
                                {
                                    blError = true;
                                }

                                if (!blError)
                                {
                                    itemValue = CleanUpString(((object[])((object[])result.BaseObject)[i])[1].ToString());
                                }
                                else
                                {
                                    try
                                    {
                                        name = ConvertPSNameToClassName(((object[])result.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])result.BaseObject)[1].ToString());
                                        i++;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }


                                switch (name)
                                {
                                    case "name":
                                        t.task_name = itemValue;
                                        break;
                                    case "state":
                                        t.status = itemValue;
                                        break;
                                    case "last_run_time":
                                        try
                                        {
                                            // Convert.ToDateTime uses the current culture, so the
                                            // accepted text depends on the machine's date
                                            // settings. Unparsable text leaves last_run_time null
                                            // through the catch.
                                            DateTime output = Convert.ToDateTime(itemValue);
                                            // DateTime.MinValue is never stored, so last_run_time
                                            // is left unassigned for it.
                                            if (output != DateTime.MinValue) t.last_run_time = output.ToString("s");
                                        }
                                        catch
                                        {
                                            t.last_run_time = null;
                                        }

                                        break;
                                    case "last_task_result":
                                        // Empty result text is sent as null rather than as "".
                                        if (itemValue != "")
                                        {
                                            t.last_result = itemValue;
                                        }
                                        else
                                        {
                                            t.last_result = null;
                                        }
                                        // last_task_result is the field that marks a full task
                                        // record and raises complete_code to "0".
                                        t.complete_code = Complete_Code;
                                        break;
                                    case "error":
                                        Error_Handler("ScheduledTasks2", requestedComp.ToUpper(), itemValue, ref t.complete_code);
                                        blError = false;
                                        break;
                                    default:
                                        Constants.Logging("ERROR:", null, String.Format("Item: {0} did not match class member name in the ScheduledTasks2 class.", name), ref logging, ref logLocation);
                                        break;
                                }
                            }
                            if (!blError)
                            {
                                tasksList.Add(t);
                            }
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, "ScheduledTasks2 LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }

                Constants.Logging("NORMAL:", null, String.Format("Finished ScheduledTasks2 on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in ScheduledTasks2", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Win32_DiskDrive - Gets MediaType and Interface Type
        /// </summary>
        private void DriveInformation2()
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting DriveInformation2 on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                Collection<PSObject> results;
                DriveInfomation drive = new DriveInfomation();
                string fileName = @"PASystemDetails.Script_HardDiskInfo.txt";

                results = LoadRunScript(fileName);

                Constants.Logging("NORMAL:", null, String.Format(" DI: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                if (results != null)
                {
                    lock (globalLock)
                    {
                        foreach (PSObject result in results)
                        {
                            bool blKeep = false;

                            // Each result becomes at most one drive entry. The entry is kept only
                            // for a hard-disk media type or an error item.
                            drive = new DriveInfomation();
                            drive.complete_code = InComplete_Code;
                            for (int i = 0; i < ((object[])result.BaseObject).Length; i++)
                            {
                                string name = null;
                                string itemValue = null;

                                bool blInternalError = false;
                                try
                                {
                                    name = ConvertPSNameToClassName(((object[])((object[])result.BaseObject)[i])[0].ToString());
                                }
                                catch (Exception)
                                {
                                    blInternalError = true;
                                }

                                if (!blInternalError)
                                {
                                    itemValue = CleanUpString(((object[])((object[])result.BaseObject)[i])[1].ToString());
                                }
                                else
                                {
                                    try
                                    {
                                        name = ConvertPSNameToClassName(((object[])result.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])result.BaseObject)[1].ToString());
                                        i++;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }


                                switch (name)
                                {
                                    case "index":
                                        drive.index = itemValue;
                                        break;
                                    case "media_type":
                                        // The match is a case-sensitive substring test for "hard
                                        // disk" anywhere in the media type text.
                                        if (itemValue.IndexOf("hard disk") != -1)     // Only Hard Drives!  Don't want any SSD's!
                                        {
                                            blKeep = true;
                                        }
                                        break;
                                    case "status":
                                        drive.status = itemValue;
                                        break;
                                    case "disk_drive_error":
                                        Error_Handler("DriveInformation2", requestedComp.ToUpper(), itemValue, ref drive.complete_code);
                                        blKeep = true;
                                        break;
                                    default:
                                        Constants.Logging("ERROR:", null, String.Format("Item: {0} did not match class member name in the DriveInformation2 class.", name), ref logging, ref logLocation);
                                        break;
                                }
                            }
                            if (blKeep)
                            {
                                // A kept drive still at InComplete_Code is raised to "0". An error
                                // item whose text carried a hex code keeps that code, because the
                                // code is no longer "1".
                                if (drive.complete_code == InComplete_Code) drive.complete_code = Complete_Code;
                                diskInformation.Add(drive);
                            }
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, "DriveInformation2 LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }

                Constants.Logging("NORMAL:", null, String.Format("Finished DriveInformation2 on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in DriveInformation2", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Disk Space Information
        /// </summary>
        private void DiskSpaceInformation()
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting DiskSpaceInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                Collection<PSObject> results;
                DiskSpaceInformation dsi = new DiskSpaceInformation();
                string fileName = @"PASystemDetails.Script_DiskSpaceInfo.txt";

                results = LoadRunScript(fileName);

                Constants.Logging("NORMAL:", null, String.Format(" DS: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                if (results != null)
                {
                    lock (globalLock)
                    {
                        foreach (PSObject result in results)
                        {
                            bool blKeep = false;
                            // A new entry per result. It is kept only when its size is above zero
                            // or it is an error item.
                            dsi = new DiskSpaceInformation();
                            dsi.complete_code = InComplete_Code;
                            for (int i = 0; i < ((object[])result.BaseObject).Length; i++)
                            {
                                string name = null;
                                string itemValue = null;

                                bool blInternalError = false;
                                try
                                {
                                    name = ConvertPSNameToClassName(((object[])((object[])result.BaseObject)[i])[0].ToString());
                                }
                                catch (Exception)
                                {
                                    blInternalError = true;
                                }

                                if (!blInternalError)
                                {
                                    itemValue = CleanUpString(((object[])((object[])result.BaseObject)[i])[1].ToString());
                                }
                                else
                                {
                                    try
                                    {
                                        name = ConvertPSNameToClassName(((object[])result.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])result.BaseObject)[1].ToString());
                                        i++;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                switch (name)
                                {
                                    case "name":
                                        dsi.name = itemValue;
                                        break;
                                    case "free_space":
                                        // Empty or non-numeric space values throw and end the
                                        // method, so volumes parsed before stay in diskSpaceList
                                        // and later ones are lost.
                                        dsi.free_space = Convert.ToUInt64(itemValue);
                                        break;
                                    case "size":
                                        dsi.size = Convert.ToUInt64(itemValue);
                                        dsi.complete_code = Complete_Code;
                                        // size is the field that marks a full record, so
                                        // complete_code becomes "0" even for a zero size, though
                                        // such an entry is not kept.
                                        if (dsi.size > 0) blKeep = true;
                                        break;
                                    case "disk_space_error":
                                        Error_Handler("DiskSpaceInformation", requestedComp.ToUpper(), itemValue, ref dsi.complete_code);
                                        blKeep = true;
                                        // The extra step skips the element after an error item. In
                                        // the bare-pair fallback, i is already 1 here, so this
                                        // moves it to 2 and the loop ends.
                                        i++;
                                        break;
                                    default:
                                        Constants.Logging("ERROR:", null, String.Format("Item: {0} did not match class member name in the DiskSpaceInformation class.", name), ref logging, ref logLocation);
                                        break;
                                }
                            }
                            if (blKeep)
                            {
                                diskSpaceList.Add(dsi);
                            }
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, "DiskSpaceInformation LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }

                Constants.Logging("NORMAL:", null, String.Format("Finished DiskSpaceInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in DiskSpaceInformation", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Application Inventory Information
        /// </summary>
        private void AppInventoryInformation()
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting AppInventoryInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                Collection<PSObject> results;
                AppInventory app = new AppInventory();
                string fileName = @"PASystemDetails.Script_AppInventoryInfo.txt";

                results = LoadRunScript(fileName);

                Constants.Logging("NORMAL:", null, String.Format(" AI: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                if (results != null)
                {
                    lock (globalLock)
                    {
                        foreach (PSObject result in results)
                        {
                            bool blError = false;

                            // Unlike the other list collectors, every result is added, whatever it
                            // holds.
                            app = new AppInventory();
                            app.complete_code = InComplete_Code;
                            for (int i = 0; i < ((object[])result.BaseObject).Length; i++)
                            {
                                string name = null;
                                string itemValue = null;

                                try
                                {
                                    name = ConvertPSNameToClassName(((object[])((object[])result.BaseObject)[i])[0].ToString());
                                }
                                catch (Exception)
                                {
                                    blError = true;
                                }

                                if (!blError)
                                {
                                    // A null value becomes an empty string before cleanup, so
                                    // missing display fields are sent as "" rather than throwing.
                                    if( ((object[])((object[])result.BaseObject)[i])[1] == null) itemValue = ""; else itemValue = CleanUpString(((object[])((object[])result.BaseObject)[i])[1].ToString());
                                }
                                else
                                {
                                    try
                                    {
                                        name = ConvertPSNameToClassName(((object[])result.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])result.BaseObject)[1].ToString());
                                        i++;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                switch (name)
                                {
                                    case "display_name":
                                        app.display_name = itemValue;
                                        break;
                                    case "display_version":
                                        app.display_version= itemValue;
                                        break;
                                    case "publisher":
                                        app.publisher = itemValue;
                                        break;
                                    case "error":
                                        Error_Handler("AppInventory", requestedComp.ToUpper(), itemValue, ref app.complete_code);
                                        break;
                                    default:
                                        Constants.Logging("ERROR:", null, String.Format("Item: {0} did not match class member name in the AppInventoryInformation class.", name), ref logging, ref logLocation);
                                        break;
                                }
                            }
                            // Only results made of inner pairs are raised to "0". A bare-pair
                            // result, such as a lone error item, keeps the code Error_Handler
                            // wrote or InComplete_Code.
                            if (!blError)
                            {
                                app.complete_code = Complete_Code;
                            }
                            appList.Add(app);
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, "AppInventoryInformation LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }

                Constants.Logging("NORMAL:", null, String.Format("Finished AppInventoryInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in AppInventoryInformation", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// BIOS Information
        /// </summary>
        private void BIOSInfomation()
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting BIOSInfomation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                Collection<PSObject> results;
                string fileName = @"PASystemDetails.Script_BIOSInfo.txt";

                results = LoadRunScript(fileName);

                Constants.Logging("NORMAL:", null, String.Format(" BI: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                if (results != null)
                {
                    lock (globalLock)
                    {
                        foreach (PSObject result in results)
                        {
                            bool blComplete = false;

                            // bi is replaced for each result, so only the last result's data is
                            // sent.
                            bi = new BIOSInformation();
                            bi.complete_code = InComplete_Code;
                            for (int i = 0; i < ((object[])result.BaseObject).Length; i++)
                            {
                                string name = null;
                                string itemValue = null;

                                bool blInternalError = false;
                                try
                                {
                                    // Each result here is itself one name/value pair, read
                                    // directly from elements 0 and 1. Every pass of the loop reads
                                    // that same pair.
                                    name = ConvertPSNameToClassName(((object[])result.BaseObject)[0].ToString());
                                }
                                catch (Exception)
                                {
                                    blInternalError = true;
                                }

                                if (!blInternalError)
                                {
                                    itemValue = CleanUpString(((object[])result.BaseObject)[1].ToString().Trim());
                                }
                                else
                                {
                                    try
                                    {
                                        name = ConvertPSNameToClassName(((object[])result.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])result.BaseObject)[1].ToString());
                                        i++;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }


                                switch (name)
                                {
                                    case "serial_number":
                                        bi.serial_number = itemValue;
                                        // Finding a serial number is what marks the BIOS record
                                        // complete.
                                        blComplete = true;
                                        break;
                                    case "bios_error":
                                        Error_Handler("BIOSInfomation", requestedComp.ToUpper(), itemValue, ref bi.complete_code);
                                        break;
                                    default:
                                        Constants.Logging("ERROR:", null, String.Format("Item: {0} did not match class member name in the BIOSInfomation class.", name), ref logging, ref logLocation);
                                        break;
                                }
                            }
                            // This runs after the loop, so a serial number wins over an error code
                            // that Error_Handler wrote into the same result's complete_code.
                            if (blComplete)
                            {
                                bi.complete_code = Complete_Code;
                            }
                        }
                    }
                }
                else
                {
                    Constants.Logging("DEB:", null, "BIOSInfomation LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }

                Constants.Logging("NORMAL:", null, String.Format("Finished BIOSInfomation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in BIOSInfomation", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Error Handler
        /// </summary>
        /// <param name="callingFunc"></param>
        /// <param name="requestedComp"></param>
        /// <param name="itemValue"></param>
        /// <param name="complete_code"></param>
        private void Error_Handler(string callingFunc, string requestedComp, string itemValue, ref string complete_code)
        {
            // This takes up to eight characters after "0x". For text ending "HRESULT:
            // 0x800706BA)", eight characters remain out of nine, giving "800706BA". If only "0x12"
            // remains, Math.Min gives 2 and the code is "12".
            if (itemValue.IndexOf("0x") != -1) complete_code = itemValue.Substring(itemValue.IndexOf("0x") + 2, Math.Min(8, itemValue.Length - itemValue.IndexOf("0x") - 2));
            else if (itemValue.IndexOf(" 8") != -1) complete_code = itemValue.Substring(itemValue.IndexOf(" 8") + 1, Math.Min(8, itemValue.Length - itemValue.IndexOf(" 8") - 1));
            // The fallback matches a space followed by '8' and keeps the 8 characters that start
            // at the '8' (fewer where the text ends first). If neither pattern matches,
            // complete_code keeps whatever value the caller had set.
            if (complete_code == "800706BA")
            {
                //exception= The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)
                Constants.Logging("ERROR:", null, String.Format(" ********** Exception Error Code {0} **********   This error occurs when PASystemDetials can't run because RPC is not running on {1}. PASystemDetials returns \"1\" to the main service to flag the use of PAExec on the next run of PASystemDetials on {1}. ", complete_code, requestedComp.ToUpper()), ref logging, ref logLocation);
            }
            else
            {
                // Other errors are logged with the caller's label, the computer and the raw error
                // text; the extracted code only reaches the JSON through complete_code.
                Constants.Logging("ERROR:", null, String.Format("{0} Error from {1}, {2}", callingFunc, requestedComp.ToUpper(), itemValue), ref logging, ref logLocation);
            }
            
        }

        /// <summary>
        /// Convert PowerShell name to Class Name
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string ConvertPSNameToClassName(string text)
        {
            StringBuilder newText = null;

            try
            {
                // Null or empty names become "", which matches no case in the collectors, so they
                // fall to each default branch.
                if (string.IsNullOrEmpty(text)) return "";

                // Twice the input length is the most the result can need: one underscore before
                // each character after the first.
                newText = new StringBuilder(text.Length * 2);

                newText.Append(text[0]);

                for (int i = 1; i < text.Length; i++)
                {
                    // An underscore goes before every capital letter unless a space precedes it.
                    // "LastBootUpTime" becomes "Last_Boot_Up_Time", then "last_boot_up_time" after
                    // lowercasing, while spaces pass through unchanged.
                    if (char.IsUpper(text[i]) && text[i - 1] != ' ') newText.Append('_');
                    newText.Append(text[i]);
                }
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception ConvertPSNameToClassName", ref logging, ref logLocation);

            }

            return newText.ToString().ToLower();
        }

        /// <summary>
        /// Build the Return String
        /// </summary>
        /// <returns></returns>
        private RunScripts.ReturnFileCode BuildReturnString(ref string returnJSONString)
        {
            try
            {
                Constants.Logging("NORMAL:", null, String.Format("Starting BuildReturnString {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                string returnString = "";
                // The JSON is built by concatenation: an object holding "properties", which opens
                // with the three header strings. Each section that follows adds its own leading
                // comma and key, so a missing section leaves no dangling comma.
                string propertiesString = "{\"properties\": {";
                string windowsUpdateString = ",\"windows_updates\": ";
                string antivirusString = ",\"antivirus_information\": ";
                string systemString = ",\"system_information\": ";
                string cpuInfoString = ",\"cpu_information\": ";
                string driveInfoString = ",\"drive_information\": ";
                string driveSpaceString = ",\"drive_space_information\": ";
                string tasksString = ",\"scheduled_task_information\": ";
                string appString = ",\"application_information\": ";
                string biosString = ",\"bios_information\": ";

                string propertiesEndString = "}}";

                // Each section is read under its own lock. A send-timer build can therefore
                // interleave with a collector between sections, but never while a collector is
                // filling one.
                lock (globalLock)
                {
                    returnString = propertiesString;
                    returnString += string.Format("\"compID\":\"{0}\",", compID);
                    returnString += string.Format("\"requestedComp\":\"{0}\",", requestedComp);
                    returnString += string.Format("\"groupID\":\"{0}\"", groupID);
                }

                lock (globalLock)
                {
                    // Single-object sections are included only when IsThereData reports content,
                    // and list sections only when they hold at least one entry; absent data means
                    // an absent key rather than null.
                    if (wu.IsThereData)
                    {
                        returnString += windowsUpdateString;
                        returnString += ConverterObjectToJson(wu);
                    }
                }

                lock (globalLock)
                {
                    if (avi.IsThereData)
                    {
                        returnString += antivirusString;
                        returnString += ConverterObjectToJson(avi);
                    }
                }


                lock (globalLock)
                {
                    if (si.IsThereData)
                    {
                        returnString += systemString;
                        returnString += ConverterObjectToJson(si);
                    }
                }

                lock (globalLock)
                {
                    if (cpuList.Count >= 1)
                    {
                        returnString += cpuInfoString;
                        returnString += ConverterObjectToJson(cpuList);
                    }
                }

                lock (globalLock)
                {
                    if (diskInformation.Count >= 1)
                    {
                        returnString += driveInfoString;
                        returnString += ConverterObjectToJson(diskInformation);
                    }
                }

                lock (globalLock)
                {
                    if (diskSpaceList.Count >= 1)
                    {
                        returnString += driveSpaceString;
                        returnString += ConverterObjectToJson(diskSpaceList);
                    }
                }

                lock (globalLock)
                {
                    if (tasksList.Count >= 1)
                    {
                        returnString += tasksString;
                        returnString += ConverterObjectToJson(tasksList);
                    }
                }

                lock (globalLock)
                {
                    if (appList.Count >= 1)
                    {
                        returnString += appString;
                        returnString += ConverterObjectToJson(appList);
                    }
                }

                lock (globalLock)
                {
                    if (bi.IsThereData)
                    {
                        returnString += biosString;
                        returnString += ConverterObjectToJson(bi);
                    }
                }

                // errorLog is placed between quotes exactly as held, without going through the
                // serializer.
                if (errorLog != null && errorLog != "")
                {
                    returnString += string.Format(",\"log_entries\": \"{0}\"", errorLog);
                }

                // This closes both the inner properties object and the outer object.
                returnString += propertiesEndString;

                Constants.Logging("NORMAL:", null, String.Format("Finishing BuildReturnString {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                returnJSONString = returnString;

                // The string is handed back through the ref argument only on success; on an
                // exception returnJSONString stays "" and FILE_CODE_ERROR is returned.
                return RunScripts.ReturnFileCode.FILE_CODE_GOOD;
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception BuildReturnString", ref logging, ref logLocation);
                return RunScripts.ReturnFileCode.FILE_CODE_ERROR;
            }
        }

        /// <summary>
        /// Convert Object To JSON
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private string ConverterObjectToJson(object obj)
        {
            // This produces compact Json.NET output with no indentation. For the List<object>
            // sections, each element is serialized by its runtime type's public members.
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Start Timers
        /// </summary>
        private void StartTimers()
        {
            try
            {
                // killTime is rounded to whole milliseconds for the timer interval and the log
                // lines.
                uint milliseconds = Convert.ToUInt32(killTime);
                // With the default 720000, the kill timer fires after 12 minutes.
                dropDeadTimer = new System.Timers.Timer(milliseconds);
                dropDeadTimer.Elapsed += new System.Timers.ElapsedEventHandler(DropDead_Elapsed);
                dropDeadTimer.Start();
                // The minutes shown use integer division, so 90000 ms is logged as 1 minute.
                Constants.Logging("NORMAL:", null, String.Format("Starting Drop Dead Timer on {0} RunTime={1} mins", requestedComp.ToUpper(), (milliseconds / 1000) / 60), ref logging, ref logLocation);

                // The send timer runs one minute before the kill timer: with the 720000 default it
                // fires at 660000 ms (11 minutes). The gap leaves time for the retries and sleeps
                // in PutParametersUsingTicket2 before the kill timer ends the process.
                sendDataTimer = new System.Timers.Timer(milliseconds - 60000);
                sendDataTimer.Elapsed += new System.Timers.ElapsedEventHandler(SendData_Elapsed);
                sendDataTimer.Start();
                Constants.Logging("NORMAL:", null, String.Format("Starting Send Data Timer on {0} RunTime={1} mins", requestedComp.ToUpper(), ((milliseconds - 60000) / 1000) / 60), ref logging, ref logLocation);

                // Elapsed-time logging counts from here, so GetTimerValue output before this line
                // is measured from the default DateTime.
                startDate = DateTime.Now;

            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception StartTimers", ref logging, ref logLocation);
                // A timer constructor rejecting its interval lands here and ends the process
                // before any check runs.
                CloseApp2(ExitCode.EXIT_CODE_ERROR);
            }
        }

        /// <summary>
        /// Kills App after time expires
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DropDead_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Closing the timer prevents another Elapsed event; the exit below then ends the
                // process, even in the middle of a check or a send.
                dropDeadTimer.Close();
                Constants.Logging("NORMAL:", null, String.Format("#### DropDead_Elapsed Closing Application on {0}. [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                CloseApp2(ExitCode.EXIT_CODE_SCRIPT_TIMEOUT);
            }
            catch (Exception err)
            {
                Constants.Logging("ERROR:", err, "#### Exception DropDead_Elapsed", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Timer to send data one minute before the drop dead timer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SendData_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Sends whatever has been gathered so far, then exits with
                // EXIT_CODE_DATA_INCOMPLETE, whatever the outcome of the send; unless the main
                // thread or an earlier tick is already sending.
                if (0 != Interlocked.Exchange(ref sending, 1))
                    return;
                // Runs on a timer thread while the main thread may still be inside a check.
                // BuildReturnString waits for that check to release globalLock and then sends only
                // the sections finished so far.
                PutParametersUsingTicket2();
                sendDataTimer.Close();
                // Reaching this line means the data was sent, because the failure paths inside
                // PutParametersUsingTicket2 end the process themselves with code 4, 5 or 1.
                CloseApp2(ExitCode.EXIT_CODE_DATA_INCOMPLETE);
                Constants.Logging("NORMAL:", null, String.Format("#### SendData_Elapsed Data Sent Incomplete Data for {0}. [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception err)
            {
                Constants.Logging("ERROR:", err, "#### Exception SendData_Elapsed", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Closes the app when the parent breaks
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void parentProcess_Exited(object sender, EventArgs e)
        {
            try
            {
                // Only the kill timer is closed. The exit below ends the process, so the send
                // timer cannot fire afterwards.
                dropDeadTimer.Close();
                Constants.Logging("NORMAL:", null, String.Format("Parent Closing Application on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                // The parent's exit is treated as a normal end: the code is EXIT_CODE_GOOD, and
                // nothing collected so far is sent.
                CloseApp();
            }
            catch (Exception err)
            {
                Constants.Logging("ERROR:", err, "#### Exception parentProcess_Exited", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Close the App
        /// </summary>
        private void CloseApp()
        {
            Constants.Logging("NORMAL:", null, String.Format("**** Close PASystemDetails on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            // Environment.Exit ends the whole process from whichever thread calls it, so callers
            // do not continue past this call.
            Environment.Exit(Convert.ToInt16(ExitCode.EXIT_CODE_GOOD));
        }

        private void CloseApp2(ExitCode exitCode)
        {
            Constants.Logging("NORMAL:", null, String.Format("**** Close PASystemDetails on {0} [Exit Code: {1}] [{2}]", requestedComp.ToUpper(), exitCode, GetTimerValue()), ref logging, ref logLocation);
            // The enum value becomes the process exit code, so callers can tell a timeout (3) from
            // a partial send (8) or a send failure (4).
            Environment.Exit(Convert.ToInt16(exitCode));
        }

        /// <summary>
        /// Parse the CIM to DateTime
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        private DateTime ParseCIM(string date)
        {
            // DateTime.MinValue is the failure value that callers check for; every rejected format
            // or exception returns it.
            DateTime dt = DateTime.MinValue;
            try
            {
                Constants.Logging("DEB:", null, "Starting ParseCIM", ref bDebugLogging, ref logLocation);
                // The CIM datetime form is 14 digits, a dot, six fraction digits and a signed
                // offset. Text without a dot is rejected at once.
                if (date != null && date.IndexOf('.') != -1)
                {
                    // Keeping the part up to three digits past the dot gives 18 characters for a
                    // well-formed value: 14 digits, the dot and three fraction digits. The UTC
                    // offset is dropped. If fewer than three characters follow the dot, Substring
                    // throws and the catch returns MinValue.
                    var newDate = date.Substring(0, date.IndexOf('.') + 4);
                    if (newDate.Length == 18)
                    {
                        int year = Convert.ToInt32(newDate.Substring(0, 4));
                        int month = Convert.ToInt32(newDate.Substring(4, 2));
                        int day = Convert.ToInt32(newDate.Substring(6, 2));

                        int hour = Convert.ToInt32(newDate.Substring(8, 2));
                        int min = Convert.ToInt32(newDate.Substring(10, 2));
                        int sec = Convert.ToInt32(newDate.Substring(12, 2));
                        // Positions 0-3 give the year, 4-5 the month, 6-7 the day, 8-13 the hour,
                        // minute and second, and 15-17 the milliseconds; position 14 is the dot.
                        int ms = Convert.ToInt32(newDate.Substring(15, 3));

                        // The resulting DateTime has unspecified kind and ignores the offset.
                        // Out-of-range parts, such as month 13, make the constructor throw, and
                        // the catch returns MinValue.
                        dt = new DateTime(year, month, day, hour, min, sec, ms);
                    }
                    else
                    {
                        // Got Invalid WMI date format
                        Constants.Logging("DEB:", null, "ParseCIM newDate length is not 18", ref bDebugLogging, ref logLocation);
                    }
                    Constants.Logging("DEB:", null, "Finished ParseCIM", ref bDebugLogging, ref logLocation);
                }
                else
                {
                    //Got WMI date as NULL or No decimal in date
                    Constants.Logging("DEB:", null, "ParseCIM - WMI date not formated correctly", ref bDebugLogging, ref logLocation);
                }
                
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception ParseCIM", ref logging, ref logLocation);
            }

            return dt;
        }

        /// <summary>
        /// Clean up the string before returning
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string CleanUpString(string text)
        {
            try
            {
                // Null or empty input comes back as "", so callers never pass null on to the
                // section fields from here.
                if (string.IsNullOrEmpty(text)) return "";
                // Every double quote becomes a single quote: say "hi" turns into say 'hi'.
                if (!(-1 == text.IndexOf("\""))) // If \" is found, replace it with '
                {
                    StringBuilder newText = new StringBuilder(text);

                    newText = newText.Replace("\"", "'");
                    text = newText.ToString();
                }
                // Backslashes and line breaks stay as they are: the JSON serializer escapes them.
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception CleanUpString", ref logging, ref logLocation);
            }

            return text;
        }

        /// <summary>
        /// Get the Timer Value
        /// </summary>
        /// <returns></returns>
        private string GetTimerValue()
        {
            string d = null;
            try
            {
                // This measures elapsed time since StartTimers set startDate.
                var ts = DateTime.Now - startDate;
                // Only the hour, minute, second and millisecond components are shown, so 65.25 s
                // prints as "00:01:05.250", and a full day or more wraps past the hours.
                d = String.Format("{0:00}:{1:00}:{2:00}.{3:000}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception GetTimerValue", ref logging, ref logLocation);

            }

            return d;

        }
    }
}
