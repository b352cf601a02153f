/*
 * Runs as a helper process for a parent process, taking commands through a named memory-mapped
 * view and three named events. The main loop reads each command and answers at once with a numeric
 * key or a stored result. It queues new commands to the thread pool, where ProcessReq parses them
 * and dispatches to handlers for charts, WMI, PDF/JPEG rendering, sound playback, ESX host
 * queries, PowerShell scripts and session ids. Each handler's return value is stored under its
 * key, and the parent later polls for it with a "RETCODE" command. Shared static maps for results,
 * pooled ESX connections and in-progress renders are only used under a lock on the map itself.
 * Timers and the parent's exit bound the process lifetime.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Web;
using ReqRespDNClient;
using ChartsDN;
using PAWMI;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Cache;
using NAudio.Wave;
using USBLib;
using CommandLine.Utility;
using VMWareClient;
using EvoPdf;
using MiveRex.MMF;

namespace MiveRex
{
	/// <summary>
	/// All members are static and shared by the main loop thread, the timer callbacks and the
	/// thread-pool workers; the three dictionaries are read and written only inside a lock on the
	/// dictionary itself.
	/// </summary>
	class Program
	{
		/// <summary>
		/// Stored as the result of a request whose handler threw inside ProcessReq, so a later
		/// RETCODE poll for that key returns this value instead of the pending marker.
		/// </summary>
		private const UInt32 EXCEPTION_RET_CODE = 0xFFFE1C7B;
		
		/// <summary>
		/// Command numbers passed to Request.SendRequest: the keep-alive is sent on every
		/// keep-alive timer tick, and the save and get commands store and fetch entries keyed by a
		/// DEXID (ESX results are saved this way, chart input is fetched this way).
		/// </summary>
		private const UInt32 CMD_SESSION_KEEP_ALIVE = 32;
		private const UInt32 CMD_SAVE_EXTERNAL_INFO_ENTRY = 34;
		private const UInt32 CMD_GET_EXTERNAL_INFO_ENTRY = 35;
		
		/// <summary>
		/// Created in Main with the size and name given on the command line; the view over it
		/// carries traffic in both directions, and every read and write starts at offset 0.
		/// </summary>
		private static MemoryMappedFile m_mmf = new MemoryMappedFile();
		public static MapViewStream m_dataStream = null;
		/// <summary>
		/// Once false, the main loop refuses new commands but still answers RETCODE polls, and
		/// keeps running while inProgressRequests is above zero.
		/// </summary>
		private static bool bKeepRunning = true;
		/// <summary>
		/// Named event set when shutdown starts, either by StartShutdown or at the end of Main; the
		/// field is nulled after setting so the later path skips it.
		/// </summary>
		private static EventWaitHandle shuttingDownNotification = null;
		/// <summary>
		/// Raised with Interlocked before a request is queued and lowered at the end of ProcessReq;
		/// the main loop does not exit while it is above zero.
		/// </summary>
		private static int inProgressRequests = 0;
		/// <summary>
		/// Keyed by the upper-cased URL plus lower-cased output extension, so concurrent requests
		/// for the same render wait for one run and can copy its output.
		/// </summary>
		private static Dictionary<string, ReportStatus> m_pdfInProgress = new Dictionary<string, ReportStatus>();
		/// <summary>
		/// Maps a result key to its return value; UInt32.MaxValue marks a request that is queued or
		/// still running, and UInt32.MaxValue - 1 is answered for a key that is not in the map.
		/// </summary>
		private static Dictionary<UInt32, UInt32> m_returnValues = new Dictionary<uint, uint>();
		/// <summary>
		/// Pool of logged-in ESX host connections keyed by the caller's CID; a handler removes the
		/// entry while it works so no two threads use one connection, then puts it back.
		/// </summary>
		private static Dictionary<UInt32, VMWareHost> m_esxHostMap = new Dictionary<uint, VMWareHost>();
		/// <summary>
		/// Set only when args[8] is exactly "D"; passed through to the PowerShell handlers.
		/// </summary>
		private static bool bDebugging = false;
		

		/// <summary>
		/// Fires after 900000 ms (15 minutes) and asks for a graceful shutdown: no new commands are
		/// accepted, but queued requests still finish.
		/// </summary>
		static void opTimeout_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			Request.RecordErrMsg("MiveRex", "Timed out -- trying to shut down");
			StartShutdown(false);
		}
		
		/// <summary>
		/// Fires after keepAliveMinutes and ends the process through Environment.Exit even if
		/// requests are still running.
		/// </summary>
		static void forceShutdownTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			Request.RecordErrMsg("MiveRex", "Final time out -- forcing shut down");
			StartShutdown(true);
		}

		/// <summary>
		/// Runs every two minutes; the error message and return code are ignored.
		/// </summary>
		static void sessionKeepAlive_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			Request req = new Request();
			string errMsg = "";
			Request.rrCode retCode = (Request.rrCode)0;
			
			req.SendRequest(CMD_SESSION_KEEP_ALIVE, "", ref errMsg, ref retCode, true, "sessionKeepAlive_Elapsed");
		}

		/// <summary>
		/// Raised because Main sets EnableRaisingEvents on the parent process; the helper exits at
		/// once rather than finishing queued work.
		/// </summary>
		static void parentProcess_Exited(object sender, System.EventArgs e)
		{
			Request.RecordErrMsg("MiveRex", "Parent shutdown -- shutting down NOW");
            StartShutdown(true);
		}

		/// <summary>
		/// Signals the shutdown event before clearing bKeepRunning, so the parent learns of the
		/// shutdown even when the fast path then ends the process with exit code 1.
		/// </summary>
		private static void StartShutdown(bool bFastShutdown)
		{
			// Signal that we're shut down
			if (null != shuttingDownNotification)
				shuttingDownNotification.Set();
			// Clearing the field means the event is set at most once through it, and the check at
			// the end of Main then does nothing.
			shuttingDownNotification = null;
			
			// this will tell us not to process any status requests going forward			
			bKeepRunning = false;

			// Make sure we're actually dead
			if (bFastShutdown)
				Environment.Exit(1);
		}

		
		/// <summary>
		/// Expects at least 15 positional arguments: 0 host, 1 port, 2 mapping size in bytes, 3
		/// mapping name, 4 to 6 the data-written, return-code-read and shutting-down event names, 7
		/// parent pid, 8 debug flag, 9 log path, 10 max log size, 11 max threads, 12 force-shutdown
		/// minutes, 13 and 14 alternate host and port. With fewer arguments indexing throws before
		/// any mapping or event exists.
		/// </summary>
		static void Main(string[] args)
		{
			DateTime startTime = DateTime.Now;
			string sLog = "";
			
			// sLog collects the elapsed seconds after each startup stage and is written into the
			// startup log line.
			sLog += string.Format("TS:{0} ", (DateTime.Now - startTime).Seconds);
			
			Request.EnableExceptionHandling();
			
			sLog += string.Format("EEH:{0} ", (DateTime.Now - startTime).Seconds);
			// An idle time of -1 keeps pooled HTTP connections from being closed for idleness;
			// certificate checks go to Request.ValidateServerCertificate, and requests skip the
			// 100-continue handshake and Nagle buffering.
			ServicePointManager.MaxServicePointIdleTime = -1;
			ServicePointManager.ServerCertificateValidationCallback = Request.ValidateServerCertificate;
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.UseNagleAlgorithm = false;
			sLog += string.Format("SPM:{0} ", (DateTime.Now - startTime).Seconds);
			
			// Set up information for the database
			Request.sHostServer = args[0];
			Request.sPort = Convert.ToUInt16(args[1]);

			// Set up the memory-mapped file
			UInt32 cbMMFileSize = Convert.ToUInt32(args[2]);
			string mmFileName = args[3];
			
			// Create the events for inter-process synchronization
			string sDataWrittenEventName = args[4];
			string sReturnCodeReadEventName = args[5];
			string sShuttingDownEventName = args[6];
			
			// Save process id for the parent process that started us
			int parentProcessID = Convert.ToInt32(args[7]);

			// Report debugging info
			string sReportDebugging = args[8];
			if ("D" == sReportDebugging)
				bDebugging = true;

			// LOGGING
			Request.sLogFilePath = args[9];
			
			// A value that fails to parse leaves 0, which is replaced by the 20,000,000 default
			// just below.
			Int32.TryParse(args[10], out Request.sMaxLogFileSize);
			if (0 == Request.sMaxLogFileSize)
				Request.sMaxLogFileSize = 20000000;

			// Work parameters
			UInt32 maxThreads = Convert.ToUInt32(args[11]);
			UInt32 keepAliveMinutes = Convert.ToUInt32(args[12]);

			// ALTERNATE SERVER
			Request.sAlternateAPIHostServer = args[13];
			Request.sAlternateAPIHostPort = Convert.ToUInt16(args[14]);

			// Zero means "use the default": 20 pool threads and 30 minutes before the forced
			// shutdown.
			if (0 == maxThreads)
				maxThreads = 20;

			if (0 == keepAliveMinutes)
				keepAliveMinutes = 30;
			
			// The same limit applies to worker and I/O completion threads; work queued beyond it
			// waits for a free thread.
			ThreadPool.SetMaxThreads((int)maxThreads, (int)maxThreads);
			sLog += string.Format("maxT:{0} kTM:{1} ", maxThreads, keepAliveMinutes);

			// This way we don't stay here forever
			System.Timers.Timer opTimeout = new System.Timers.Timer(900000);
			opTimeout.Elapsed += new System.Timers.ElapsedEventHandler(opTimeout_Elapsed);
			opTimeout.Start();

			// This way we don't stay here forever
			System.Timers.Timer forceShutdownTimer = new System.Timers.Timer(keepAliveMinutes * 60 * 1000);
			// With the default of 30 minutes the interval is 30 * 60 * 1000 = 1,800,000 ms, after
			// which the process exits whatever it is doing.
			forceShutdownTimer.Elapsed += new System.Timers.ElapsedEventHandler(forceShutdownTimer_Elapsed);
			forceShutdownTimer.Start();
			
			// 2 minutes between keepalives
			System.Timers.Timer sessionKeepAlive = new System.Timers.Timer(120000);
			sessionKeepAlive.Elapsed += new System.Timers.ElapsedEventHandler(sessionKeepAlive_Elapsed);
			sessionKeepAlive.Start();
		
			sLog += string.Format("PCL:{0} ", (DateTime.Now - startTime).Seconds);

			
			// The data-written event name in this line lets log entries be matched to the names
			// the parent passed in.
			Request.RecordErrMsg("Helper", string.Format("Helper starting up - {0}, ver={1}, log={2}", sDataWrittenEventName, Assembly.GetExecutingAssembly().GetName().Version, sLog));

			
			// Create the file mapping and obtain a view of the memory mapped file to pass data
			m_mmf.Create(cbMMFileSize, mmFileName);
			// The view spans the whole mapping from offset 0, which is why every later Seek goes
			// to SeekOrigin.Begin.
			m_dataStream = m_mmf.MapView(MapAccess.FileMapAllAccess, 0, cbMMFileSize);

			// Auto-reset events release one waiter per Set and then reset; because they are named,
			// the parent opens the same kernel objects by name.
			EventWaitHandle dataWritten = new EventWaitHandle(false, EventResetMode.AutoReset, sDataWrittenEventName);
			// Created signalled; if an event with this name already exists, the Windows event API
			// ignores the initial state and opens the existing one.
			EventWaitHandle returnCodeRead = new EventWaitHandle(true, EventResetMode.AutoReset, sReturnCodeReadEventName);
			shuttingDownNotification = new EventWaitHandle(false, EventResetMode.AutoReset, sShuttingDownEventName);
			
			// If no process has this id, GetProcessById throws here, before the "GO" handshake is
			// written.
			Process processById = Process.GetProcessById(parentProcessID);
			processById.EnableRaisingEvents = true;
			processById.Exited += new EventHandler(parentProcess_Exited);

			// Tell the caller that we're up and running and that we have established the Synchronization
			string sGo = string.Format("GO {0}\0\0", Process.GetCurrentProcess().Id);
			// The handshake is "GO <pid>" followed by two NULs, encoded as UTF-16 at offset 0; for
			// pid 4321 that is 9 characters, or 18 bytes. The pid is what RETCODE requests must
			// carry to be answered by this process.
			byte[] buf_o = Encoding.Unicode.GetBytes(sGo);
			m_dataStream.Write(buf_o, 0, buf_o.Length);

			// Lower priority keeps this helper's rendering and polling work behind the parent's
			// threads.
			Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

			string sTimes = "";
			
			// WaitOne times out every 5 seconds, so the loop rechecks both conditions even when
			// the parent sends nothing; after shutdown starts it keeps running until every queued
			// request has finished.
			while (bKeepRunning || inProgressRequests > 0)
			{
				// Wait until data is written. Receives a signal from the DataProducer process.
				if (false == dataWritten.WaitOne(new TimeSpan(0, 0, 5)))
				{

				}
				else
				{
					sTimes = "";
					DateTime startTS = DateTime.Now;
					
					// read data from the shared view
					m_dataStream.Seek(0, SeekOrigin.Begin);
					// The whole mapping is read and decoded as UTF-16, and only trailing NUL
					// characters are trimmed, so the command is everything up to the last non-NUL
					// character.
					byte[] buf_i = new byte[cbMMFileSize];
					m_dataStream.Read(buf_i, 0, (int)cbMMFileSize);
					string cmd = Encoding.Unicode.GetString(buf_i).TrimEnd('\0');

					sTimes += string.Format("Read:{0}ms ", DateTime.Now.Subtract(startTS).TotalMilliseconds);
					// Stays UInt32.MaxValue (pending) if a RETCODE command has no "|key" part.
					UInt32 retVal = UInt32.MaxValue;
					
					// Requires at least one character after "RETCODE". For "RETCODE
					// 1234|777777777", splitting on both space and '|' gives "RETCODE", "1234" and
					// "777777777", so part 1 is the pid.
					if (7 < cmd.Length && ("RETCODE" == cmd.Substring(0, 7)))
					{
						// RETCODE PID|777777777

						string[] retCodeParts = cmd.Split(' ', '|');
						int pidRequested = Convert.ToInt32(retCodeParts[1]);
						if(pidRequested != Process.GetCurrentProcess().Id)
						{
                            Request.RecordErrMsg("Helper", string.Format("Skipping RETCODE request for PID {0}", pidRequested));
                            // Other helpers may wait on the same named event, and each Set wakes
                            // only one waiter; re-signalling passes the poll on without writing a
                            // reply or setting returnCodeRead, and the one-second sleep gives
                            // another process time to take it.
                            dataWritten.Set();
                            Thread.Sleep(1000);
                            continue;
						}

						// Splitting on '|' alone gives "RETCODE 1234" and "777777777", so element
						// 1 is the result key.
						string[] paramArray = cmd.Split('|');
						
						if (1 < paramArray.Length)
						{
							// A known key returns its stored value, which is UInt32.MaxValue while
							// the request is still running; an unknown key returns UInt32.MaxValue
							// - 1.
							UInt32 retValKey = Convert.ToUInt32(paramArray[1]);
							lock (m_returnValues)
							{
								if (m_returnValues.ContainsKey(retValKey))
									retVal = m_returnValues[retValKey];
								else
									retVal = UInt32.MaxValue - 1;
							}
						}

						sTimes += string.Format("GetRetCode:{0}ms ", DateTime.Now.Subtract(startTS).TotalMilliseconds);
					}
					else
					{
						// During shutdown a new command is not queued; it is re-signalled so
						// another helper can take it, while this loop keeps serving RETCODE polls
						// until its own work finishes.
						if (false == bKeepRunning)
						{
							dataWritten.Set();
							Thread.Sleep(1000);
							continue;
						}
						
						// Pick a Unique key to indicate the completion of the process to the requestor
						while (true)
						{
							// Random.Next returns 0 to 2147483646 and the loop rejects 0, so keys
							// range from 1 to 2147483646 and never equal UInt32.MaxValue or
							// UInt32.MaxValue - 1, which are used as status values. A key already
							// in the map just repeats the draw.
							for (retVal = 0; 0 == retVal; retVal = (UInt32)new Random().Next());
							lock (m_returnValues)
							{
								if (false == m_returnValues.ContainsKey(retVal))
								{
									// The key is reserved with the pending marker inside the same
									// lock as the check, so two commands cannot get one key and a
									// RETCODE poll that arrives before the worker starts sees
									// "pending".
									m_returnValues[retVal] = UInt32.MaxValue;
									break;
								}
							}
						}

						sTimes += string.Format("SetRetCode:{0}ms ", DateTime.Now.Subtract(startTS).TotalMilliseconds);
						
						// The counter goes up before the work is queued, so the loop cannot see
						// zero and exit in the gap before the worker starts.
						Interlocked.Increment(ref inProgressRequests);

						CallParam input = new CallParam();
						input.cmd = cmd;
						input.returnCodeKey = retVal;
						
						// Submits a WaitCallback delegate represented by the ProcessReq method to the thread pool for execution.
						ThreadPool.QueueUserWorkItem(ProcessReq, input);

						sTimes += string.Format("Queue:{0}ms ", DateTime.Now.Subtract(startTS).TotalMilliseconds);
					}
					
					// The reply is the four bytes of retVal in the machine's byte order, written
					// over the start of the command at offset 0; it is either the new key or the
					// answer to a RETCODE poll.
					byte[] buf_o_ret = BitConverter.GetBytes(retVal);
					
					// Put some data into the shared view
					m_dataStream.Seek(0, SeekOrigin.Begin);
					m_dataStream.Write(buf_o_ret, 0, sizeof(UInt32));

					sTimes += string.Format("Write:{0}ms ", DateTime.Now.Subtract(startTS).TotalMilliseconds);

					// Signal that the return code is available
					returnCodeRead.Set();
					
					// Only iterations that took more than 5 seconds log their step timings.
					if (5 < DateTime.Now.Subtract(startTS).TotalSeconds)
						Request.RecordErrMsg("SLOW ", sTimes);
				}
			}

			// Reached only after a graceful shutdown once all requests are done; sets the event if
			// StartShutdown has not already done so.
			if (null != shuttingDownNotification)
			{
				shuttingDownNotification.Set();
				shuttingDownNotification = null;
			}
			
			Request.RecordErrMsg("Helper", string.Format("Helper shutting down -- outstanding requests={0}", inProgressRequests));
		}


		/// <summary>
		/// Runs on a pool thread for one queued command of the form "NAME|arguments", stores the
		/// handler's return value under the command's key, and always lowers inProgressRequests at
		/// the end.
		/// </summary>
		private static void ProcessReq(Object stateInfo)
		{
			string callParams = "{not set}";
			
			if (null != stateInfo)
			{
				CallParam reqParams = (CallParam)stateInfo;

				
				try
				{
					string cmd = reqParams.cmd;

					// CHART|<command parameters separated by spaces>
					int pos = cmd.IndexOf('|');
					// The split is at the first '|': "PDF|!URL x !FILEOUT y" gives "PDF" and "!URL
					// x !FILEOUT y". With no '|' at all, pos is -1, Substring throws, and the
					// catch below stores EXCEPTION_RET_CODE.
					string[] paramArray = new string[2];
					
					paramArray[0] = cmd.Substring(0, pos);
					paramArray[1] = cmd.Substring(pos + 1, cmd.Length - (pos + 1));
					
					// The parameters may hold credentials, so only the command name is kept for error logging
					callParams = paramArray[0];
					
					// We will convert to arguments and require caller to pre-append the '!'
					List<string> tokens = new List<string>();
					// Splits the arguments on spaces and tabs that are outside double quotes; runs
					// of separators yield no empty tokens. For example, !SERVER "a b"  !USER x
					// gives !SERVER, "a b", !USER and x.
					string args = paramArray[1];
					
					int from = 0;
					int ix = 0;
					int sentinel = args.Length;
					bool bInBoundary = false;
					
					while (ix != sentinel)
					{
						char thisChar = args[ix];
						switch (thisChar)
						{
						// A quote only toggles whether separators count; the quote characters stay
						// inside the token.
						case '\"':
							bInBoundary = !bInBoundary;
							break;
							
						case '\t':
						case ' ':
							if (!bInBoundary)
							{
								if (ix > from)
									tokens.Add(args.Substring(from, ix - from));
								from = ix + 1;
							}
							break;
							
						// The '!' gets no special handling and stays in the token, so the caller's
						// '!' prefixes reach Arguments unchanged.
						case '!':
							// noop;
							break;
						}
						
						ix++;
					}
					
					// Adds the text after the last separator; a trailing separator leaves nothing
					// to add.
					if (ix > from)
						tokens.Add(args.Substring(from, ix - from));
					
					// Now convert the string array to a command line class for arguments
					Arguments cmdLine = new Arguments(tokens.ToArray());

					Request.RecordErrMsg("Helper.ProcessReq Start", string.Format("{0}, retKey:{1}", paramArray[0], reqParams.returnCodeKey));
					
					UInt32 retVal = 0;
					// SETSSID and SETAPISSID leave the result at 0, ROCKET returns 1 or 0, and an
					// unrecognized name stores UInt32.MaxValue - 1, the same value a RETCODE poll
					// gets for an unknown key.
					switch (paramArray[0])
					{
						case "CHART":
							retVal = HandleChartRequest(cmdLine);
							break;

						case "WMI":
							retVal = HandleWMIRequest(cmdLine);
							break;

						case "PDF":
							retVal = HandlePDFRequest(cmdLine);
							break;

						case "PLAYWAVE":
							retVal = HandlePlayWaveRequest(cmdLine);
							break;

						case "ESX":
							retVal = HandleGetESXInfo(cmdLine);
							break;

						case "FULLESX":
							retVal = HandleGetFullESXInfo(cmdLine);
							break;
							
						case "PSHELL_MON":
							retVal = PowerShell.HandlePowerShellScriptMonitor(cmdLine, bDebugging);
							break;

						case "PSHELL_ACT":
							retVal = PowerShell.HandlePowerShellScriptAction(cmdLine, bDebugging);
							break;

						case "SETSSID":
							// Passes the SESSID argument to Request; the stored result for this
							// command stays 0.
							Request.SetSessionID(cmdLine["SESSID"]);
							break;

						case "SETAPISSID":
							Request.SetAPISessionID(cmdLine["APISESSID"]);
							break;
							
						case "ROCKET":
							RocketLauncher rocket = new RocketLauncher();
							if(true == rocket.Fire())
								retVal = 1;
							else
								retVal = 0;
							break;
							
						default:
							Request.RecordErrMsg("MiveRex:ProcessReq", string.Format("Unrecognized command: {0} from string {1}", paramArray[0], cmd));
							retVal = UInt32.MaxValue - 1;
							break;
					}
					
					Request.RecordErrMsg("Helper.ProcessReq Finished", string.Format("{0}, retKey:{1}, retVal:{2}", paramArray[0], reqParams.returnCodeKey, retVal));

					// Replaces the pending marker, so the next RETCODE poll for this key gets the
					// real result. The thread then sleeps 10 seconds before lowering
					// inProgressRequests, which keeps the main loop and its RETCODE answers alive
					// that long even during shutdown.
					lock (m_returnValues)
					{
						m_returnValues[reqParams.returnCodeKey] = retVal;
					}

					// Give the client a chance to read return code before we destroy the session
					System.Threading.Thread.Sleep(10000);
				}
				catch (Exception ex)
				{
					// callParams holds only the command name, or "{not set}" if the failure came
					// before the split.
					Request.RecordErrMsg("Helper.ProcessReq", string.Format("req={0}\r\nmsg={1}\r\nstack={2}",
						callParams, ex.Message, ex.StackTrace));

					
					lock (m_returnValues)
					{
						// Unlike the success path, this path does not wait 10 seconds before the
						// counter is lowered.
						m_returnValues[reqParams.returnCodeKey] = Program.EXCEPTION_RET_CODE;
					}
				}
			}
			else
				Request.RecordErrMsg("Helper.ProcessReq", "Got NULL params");
			
			// Runs on every path, including the null-state path, so each increment in Main is
			// matched once.
			Interlocked.Decrement(ref inProgressRequests);
		}
		
		/// <summary>
		/// Logs the accumulated text only if there is any, and always empties it so the next step
		/// starts with a fresh log.
		/// </summary>
		static void LogAndClear(string caller, ref string msg)
		{
			if (0 != msg.Length)
				Request.RecordErrMsg(caller, msg);

			msg = "";
		}

		/// <summary>
		/// Reads SERVER, DEXID, CID, USER and PW; reuses or opens an ESX connection, refreshes
		/// cached host data that is older than 30 seconds, writes every host field and health list
		/// into an XML archive, and saves that archive on the server under DEXID.
		/// </summary>
		static UInt32 HandleGetFullESXInfo(Arguments cmdLine)
		{
			// Used when asked to return everything
			XMLArchive respArchive = new XMLArchive(eXMLArchiveMode.XMLArchiveCreate);

			string dataExchangeID = "";
			UInt32 errorCode = 0;
			string serverName = "{not set}";
			string sUser = "{not set}";
			string info = "{not set}";
			string queryLog = "";
			string pos = "";
			VMWareHost esxServer = null;

			try
			{
				// Get the target server
				serverName = cmdLine["SERVER"];
				
				// Using a DataExchange persistent cache location?
				dataExchangeID = cmdLine["DEXID"];

				Request.RecordErrMsg(
					string.Format("HandleGetFullESXInfo - INFO:{0}  SERVER:{1}", info, serverName),
					"");
				
				// Needed for all infotypes
				UInt32 connectionID = Convert.ToUInt32(cmdLine["CID"]);
				sUser = cmdLine["USER"];
				string sPW = cmdLine["PW"];
				
				// Get from the map - Destroy entries we retrieve so that connection isn't in use by multiple threads at once
				lock (m_esxHostMap)
				{
					// Taking the connection out of the map, not just reading it, means a second
					// request with the same CID opens its own connection instead of sharing this
					// one.
					if (m_esxHostMap.ContainsKey(connectionID))
					{
						esxServer = m_esxHostMap[connectionID];
						m_esxHostMap.Remove(connectionID);
						Request.RecordErrMsg("HandleGetESXInfo - using cached connection", "");
					}
				}

				// A pooled connection is used as is; only a new connection goes through Connect
				// and Login here.
				if (null == esxServer)
				{
					esxServer = new VMWareHost(serverName);
					
					// Make sure we drop connections that have been
					// idle long enough to be closed from our side.
					esxServer.AutomaticallyRefreshStaleConnection = true;
					esxServer.IgnoreCertificateErrors = false;
					
					Request.RecordErrMsg("HandleGetESXInfo - creating new connection", "");
					
					try
					{
						esxServer.Connect();
						Request.RecordErrMsg("HandleGetESXInfo - connect", "succeeded");
					}
					catch (Exception ex)
					{
						string errMsg = string.Format("Target: {0}    ", serverName) + ex.Message + "    " + ex.StackTrace;
						Request.RecordErrMsg("HandleGetESXInfo - connect exception", errMsg);
						
						respArchive.WriteToArchive("ERRID", (UInt32)1);
						
						errMsg = string.Format("Failed to make ESX connection to {1}.  {0}", ex.Message, serverName);
						respArchive.WriteToArchive("ERRINFO", errMsg);
						errorCode = 1;
					}

					// Login runs only when USER is non-empty and the connect succeeded; a failure
					// writes ERRID 2 and disconnects the host.
					if (0 != sUser.Length && 0 == errorCode)
					{
						try
						{
							esxServer.Login(sUser, sPW, ref queryLog);
							
							LogAndClear("HandleGetESXInfo", ref queryLog);
							
							Request.RecordErrMsg("HandleGetESXInfo - login", "succeeded");
							pos = "After login";
						}
						catch (Exception ex)
						{
							string errMsg = ex.Message + "    " + ex.StackTrace;
							Request.RecordErrMsg("HandleGetESXInfo - login exception", errMsg);
							
							respArchive.WriteToArchive("ERRID", (UInt32)2);
							errMsg = string.Format("Failed to login to ESX server {1} as {2}. {0}", ex.Message, serverName, sUser);
							respArchive.WriteToArchive("ERRINFO", errMsg);
							
							errorCode = 2;
						}
						
						// Close connecction on failure
						if (0 != errorCode)
							esxServer.Disconnect();
					}
				}
				
				if (0 == errorCode && null != esxServer)
				{
					// Each host object tracks when it was last queried; data under 30 seconds old
					// is reused. A pooled connection queried 12 seconds ago skips these queries
					// and writes its cached values.
					if (30 < esxServer.SecondsSinceLastStaticHostQuery())
					{
						pos = "before static-QueryStaticHostInformation";
						esxServer.QueryStaticHostInformation(ref queryLog);
						pos = "after static-QueryStaticHostInformation";
						
						LogAndClear("HandleGetESXInfo", ref queryLog);
					}
					
					if (30 < esxServer.SecondsSinceLastVariableHostQuery())
					{
						pos = "before dynamic-QueryVariableHostInformation";
						esxServer.QueryVariableHostInformation(ref queryLog);
						pos = "after dynamic-QueryVariableHostInformation";
						
						LogAndClear("HandleGetESXInfo", ref queryLog);
						
						pos = "before dynamic-QueryVirtualMachineInformation";
						esxServer.QueryVirtualMachineInformation(ref queryLog);
						pos = "after dynamic-QueryVirtualMachineInformation";
						
						LogAndClear("HandleGetESXInfo", ref queryLog);
					}
					
					// Missing numeric values are written as -1 and missing strings as "", so every
					// key is present in the archive.
					respArchive.WriteToArchive("_cpuMhz", esxServer.CpuMhz.HasValue ? esxServer.CpuMhz.Value : -1);
					respArchive.WriteToArchive("_cpuModel", esxServer.CpuModel == null ? "" : esxServer.CpuModel);
					respArchive.WriteToArchive("_memoryInstalledMB", esxServer.MemoryInstalledMB.HasValue ? esxServer.MemoryInstalledMB.Value : -1);
					respArchive.WriteToArchive("_cpuCoreCount", !esxServer.NumberOfCpuCores.HasValue ? -1 : esxServer.NumberOfCpuCores.Value);
					respArchive.WriteToArchive("_cpuPackageCount", !esxServer.NumberOfCpuPackages.HasValue ? -1 : esxServer.NumberOfCpuPackages.Value);
					respArchive.WriteToArchive("_cpuThreadCount", !esxServer.CpuThreadCount.HasValue ? -1 : esxServer.CpuThreadCount.Value);
					respArchive.WriteToArchive("_nicCount", esxServer.NicCount.HasValue ? esxServer.NicCount.Value : -1);
					respArchive.WriteToArchive("_biosVersion", esxServer.BiosVersion == null ? "" : esxServer.BiosVersion);
					// Dates are written as zero-padded year-month-day "T" hour:minute:second, or
					// "" when there is no value.
					respArchive.WriteToArchive("_biosRreleaseDate", 
                        esxServer.BiosRreleaseDate.HasValue ? string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}",
                        esxServer.BiosRreleaseDate.Value.Year, 
                        esxServer.BiosRreleaseDate.Value.Month,
                        esxServer.BiosRreleaseDate.Value.Day,
                        esxServer.BiosRreleaseDate.Value.Hour,
                        esxServer.BiosRreleaseDate.Value.Minute,
                        esxServer.BiosRreleaseDate.Value.Second) : "");
					
					respArchive.WriteToArchive("_bootTimeUTC", esxServer.BootTimeUTC.HasValue ? string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}",
						esxServer.BootTimeUTC.Value.Year, 
						esxServer.BootTimeUTC.Value.Month,
						esxServer.BootTimeUTC.Value.Day,
						esxServer.BootTimeUTC.Value.Hour,
						esxServer.BootTimeUTC.Value.Minute,
						esxServer.BootTimeUTC.Value.Second) : "");
					respArchive.WriteToArchive("_powerState", esxServer.PowerState == null ? "" : esxServer.PowerState);

					// CPU Status
					respArchive.WriteToArchive("CPUStatusCount", (UInt32)(esxServer._listCPUStatusInfo == null ? 0 : esxServer._listCPUStatusInfo.Count));
					if (null != esxServer._listCPUStatusInfo)
					{
						foreach (CPUHealthStatus obj in esxServer._listCPUStatusInfo)
						{
							// Each item's fields are written between creating the XMLStartElement
							// and disposing it.
							XMLStartElement stag = new XMLStartElement(respArchive, "Obj-CPUHealth");
							respArchive.WriteToArchive("m_name", obj.m_name == null ? "" : obj.m_name);
							respArchive.WriteToArchive("m_status_key", obj.m_status_key == null ? "" : obj.m_status_key);
							respArchive.WriteToArchive("m_status_summary", obj.m_status_summary == null ? "" : obj.m_status_summary);
							stag.Dispose();
						}
					}

					// Memory Status
					respArchive.WriteToArchive("MemoryStatusCount", (UInt32)(esxServer._listMemoryStatusInfo == null ? 0 : esxServer._listMemoryStatusInfo.Count));
					if (null != esxServer._listMemoryStatusInfo)
					{
						foreach (MemoryHealthStatus obj in esxServer._listMemoryStatusInfo)
						{
							XMLStartElement stag = new XMLStartElement(respArchive, "Obj-MemoryHealth");
							respArchive.WriteToArchive("m_name", obj.m_name == null ? "" : obj.m_name);
							respArchive.WriteToArchive("m_status_key", obj.m_status_key == null ? "" : obj.m_status_key);
							respArchive.WriteToArchive("m_status_summary", obj.m_status_summary == null ? "" : obj.m_status_summary);
							stag.Dispose();
						}
					}

					// Storage Status
					respArchive.WriteToArchive("StorageStatusCount", (UInt32)(esxServer._listStorageStatusInfo == null ? 0 : esxServer._listStorageStatusInfo.Count));
					if (null != esxServer._listStorageStatusInfo)
					{
						foreach (StorageHealthStatus obj in esxServer._listStorageStatusInfo)
						{
							XMLStartElement stag = new XMLStartElement(respArchive, "Obj-StorageHealth");
							respArchive.WriteToArchive("m_name", obj.m_name == null ? "" : obj.m_name);
							respArchive.WriteToArchive("m_status_key", obj.m_status_key == null ? "" : obj.m_status_key);
							respArchive.WriteToArchive("m_status_summary", obj.m_status_summary == null ? "" : obj.m_status_summary);
							stag.Dispose();
						}
					}

					// Fan Sensor direct
					respArchive.WriteToArchive("SensorCount", (UInt32)(esxServer._listNumericSensorStatus == null ? 0 : esxServer._listNumericSensorStatus.Count));
					if (null != esxServer._listNumericSensorStatus)
					{
						foreach (NumericSensorStatus obj in esxServer._listNumericSensorStatus)
						{
							XMLStartElement stag = new XMLStartElement(respArchive, "Obj-Sensor");
							respArchive.WriteToArchive("m_base_units", obj.m_base_units == null ? "" : obj.m_base_units);
							// A missing reading is written as the long -1L, not the int -1.
							respArchive.WriteToArchive("m_curr_reading", obj.m_curr_reading.HasValue ? obj.m_curr_reading.Value : -1L);
							respArchive.WriteToArchive("m_status_key", obj.m_status_key == null ? "" : obj.m_status_key);
							respArchive.WriteToArchive("m_name", obj.m_name == null ? "" : obj.m_name);
							respArchive.WriteToArchive("m_rate_units", obj.m_rate_units == null ? "" : obj.m_rate_units);
							respArchive.WriteToArchive("m_sensor_type", obj.m_sensor_type == null ? "" : obj.m_sensor_type);
							respArchive.WriteToArchive("m_unit_modifier", obj.m_unit_modifier.HasValue ? obj.m_unit_modifier.Value : -1);
							stag.Dispose();
						}
					}

					// Datastore Status
					respArchive.WriteToArchive("DatastoreCount", (UInt32)(esxServer._listDatastores == null ? 0 : esxServer._listDatastores.Count));
					
					if (null != esxServer._listDatastores)
					{
						foreach (VMwareDatastore ds in esxServer._listDatastores)
						{
							XMLStartElement stag = new XMLStartElement(respArchive, "Obj-Datastore");
							respArchive.WriteToArchive("m_host", ds.m_host == null ? "" : ds.m_host);
							respArchive.WriteToArchive("m_name", ds.m_name == null ? "" : ds.m_name);
							respArchive.WriteToArchive("m_freeSpace", ds.m_freeSpace);
							respArchive.WriteToArchive("m_capacity", ds.m_capacity);
							stag.Dispose();
						}
					}
					
					respArchive.WriteToArchive("_cpuUsageMHz", esxServer.CpuUsage.HasValue ? esxServer.CpuUsage.Value : -1);
					respArchive.WriteToArchive("_cpuUsagePercentage", esxServer.CpuUsagePercentage.HasValue ? esxServer.CpuUsagePercentage.Value : -1);
					respArchive.WriteToArchive("_memoryUsageMB", esxServer.MemoryUsageMB.HasValue ? esxServer.MemoryUsageMB.Value : -1);
					respArchive.WriteToArchive("_upTime", esxServer.UpTime.HasValue ? esxServer.UpTime.Value : -1);
					respArchive.WriteToArchive("_memoryUsagePercentage", esxServer.MemoryUsagePercentage.HasValue ? esxServer.MemoryUsagePercentage.Value : -1);
					respArchive.WriteToArchive("_systemModel", esxServer.SystemModel == null ? "" : esxServer.SystemModel);
					respArchive.WriteToArchive("_systemVendor", esxServer.SystemVendor == null ? "" : esxServer.SystemVendor);
					// HostName is written without the null fallback used for the other strings.
					respArchive.WriteToArchive("_name", esxServer.HostName);
					respArchive.WriteToArchive("_virtualMachineCount", esxServer.VirtualMachineCount.HasValue ? esxServer.VirtualMachineCount.Value : -1);
					respArchive.WriteToArchive("_vmWareBuild", esxServer.VMWareBuild.HasValue ? esxServer.VMWareBuild.Value : -1);
					respArchive.WriteToArchive("_vmWareProductName", esxServer.VMWareProductName == null ? "" : esxServer.VMWareProductName);
					respArchive.WriteToArchive("_vmWareVersion", esxServer.VMWareVersion == null ? "" : esxServer.VMWareVersion);
					respArchive.WriteToArchive("_runningVirtualMachineCount", esxServer.RunningVirtualMachineCount.HasValue ? esxServer.RunningVirtualMachineCount.Value : -1);					
					
					// Give server back to pool if still up
					lock (m_esxHostMap)
					{
						pos = "returning host";
						// If another thread has already returned a connection for this CID, this
						// one is disconnected, so the map holds at most one connection per CID.
						if (false == m_esxHostMap.ContainsKey(connectionID))
							m_esxHostMap.Add(connectionID, esxServer);
						else
							esxServer.Disconnect();
					}
				}
			}
			catch (Exception ex)
			{
				// pos names the last step reached; the connection is disconnected and not returned
				// to the pool, the archive gets ERRID 3 and the result becomes 5.
				string errMsg = ex.Message + "    " + ex.StackTrace;
				errMsg += "pos: " + pos;
				Request.RecordErrMsg(string.Format("HandleGetESXInfo - outer catch, InfoType:{0}", info), errMsg);
				if (null != esxServer)
					esxServer.Disconnect();
				respArchive.WriteToArchive("ERRID", (UInt32)3);
				errMsg = string.Format("Failed while querying ESX server {0} for user {1}. {2} {3}", serverName, sUser, info, ex.Message);
				respArchive.WriteToArchive("ERRINFO", errMsg);
				errorCode = 5;
			}

			// Need to store it?
			if (null != dataExchangeID && dataExchangeID.Length > 0)
			{
				// The archive is saved even when it holds only ERRID and ERRINFO, so the DEXID
				// entry always reflects the latest attempt.
				Request req = new Request();
				
				string xResponse = null;
				Request.rrCode xRetCode = (Request.rrCode)0;
	            
				req.SendRequest(CMD_SAVE_EXTERNAL_INFO_ENTRY,
					string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dataExchangeID, respArchive.GetXML()),
					ref xResponse, ref xRetCode, true, "HandleGetFullESXInfo");
			}
			else
				errorCode = 6;
			
			// Returns 0 on success, 1 or 2 for connect or login failure, 5 after the outer catch,
			// and 6 whenever no DEXID was given, which replaces any earlier value.
			return errorCode;
		}
		
		/// <summary>
		/// Handles one INFO mode per call: CONNECT tests reachability, AUTH tests credentials on a
		/// new connection that is then dropped, and STATIC or DYNAMIC write host data from a pooled
		/// or new connection. The archive is saved under DEXID as in HandleGetFullESXInfo.
		/// </summary>
		static UInt32 HandleGetESXInfo(Arguments cmdLine)
		{
			XMLArchive respArchive = new XMLArchive(eXMLArchiveMode.XMLArchiveCreate);

			string dataExchangeID = "";
			UInt32 errorCode = 0;
			string serverName = "{not set}";
			string sUser = "{not set}";
			string info = "{not set}";
			string queryLog = "";
			string pos = "";
			VMWareHost esxServer = null;

			try
			{
				info = cmdLine["INFO"];

				// Get the target server
				serverName = cmdLine["SERVER"];
				
				// Using a DataExchange persistent cache location?
				dataExchangeID = cmdLine["DEXID"];

				Request.RecordErrMsg(
					string.Format("HandleGetESXInfo - INFO:{0}  SERVER:{1}", info, serverName),
					"");
				
				// If we're able to make the connection the reply message back to the
				// caller will have a connection ID which points to a connection.
				if ("CONNECT" == info)
				{
					// The test connection is always disconnected and never pooled; RES is 1 only
					// if the state is Connected, and a failed test still leaves the result at 0.
					esxServer = new VMWareHost(serverName);

					// Make sure we drop connections that have been
					// idle long enough to be closed from our side.
					esxServer.AutomaticallyRefreshStaleConnection = true;
					esxServer.IgnoreCertificateErrors = false;

					bool connectionSucceeded = false;
					try
					{
						esxServer.Connect();
						if (VMWareClient.ConnectionState.Connected == esxServer.ConnectionState)
							connectionSucceeded = true;

						esxServer.Disconnect();
					}
					catch (Exception ex)
					{
						string errMsg = ex.Message + "    " + ex.StackTrace;
						Request.RecordErrMsg("HandleGetESXInfo - test connect", errMsg);

						respArchive.WriteToArchive("ERRID", (UInt32)1);

						errMsg = string.Format("Failed to make ESX connection to {1}.  {0}", ex.Message, serverName);
						respArchive.WriteToArchive("ERRINFO", errMsg);
					}

					respArchive.WriteToArchive("RES", connectionSucceeded ? (UInt32)1 : (UInt32)0);
					
					Request.RecordErrMsg("HandleGetESXInfo - CONNECT result", (connectionSucceeded) ? "Success" : "Failed");
				}
				
				// Any other INFO value writes nothing here, so an empty archive is saved under
				// DEXID.
				if ("AUTH" == info || "DYNAMIC" == info || "STATIC" == info)
				{
					// Needed for all infotypes
					UInt32 connectionID = Convert.ToUInt32(cmdLine["CID"]);
					sUser = cmdLine["USER"];
					string sPW = cmdLine["PW"];

					// AUTH infotypes need a new connection...
					if ("AUTH" != info)
					{
						// Get from the map - Destroy entries we retrieve so that connection isn't in use by multiple threads at once
						lock (m_esxHostMap)
						{
							// Only STATIC and DYNAMIC look in the pool; AUTH always builds a fresh
							// connection in the branch below.
							if (m_esxHostMap.ContainsKey(connectionID))
							{
								esxServer = m_esxHostMap[connectionID];
								m_esxHostMap.Remove(connectionID);
								Request.RecordErrMsg("HandleGetESXInfo - using cached connection", "");
							}
						}
					}
					
					bool bKeepGoing = true;
					if (null == esxServer)
					{
						esxServer = new VMWareHost(serverName);

						// Make sure we drop connections that have been
						// idle long enough to be closed from our side.
						esxServer.AutomaticallyRefreshStaleConnection = true;
						esxServer.IgnoreCertificateErrors = false;

						Request.RecordErrMsg("HandleGetESXInfo - creating new connection", "");
						
						try
						{
							esxServer.Connect();
							Request.RecordErrMsg("HandleGetESXInfo - connect", "succeeded");
						}
						catch (Exception ex)
						{
							string errMsg = string.Format("Target: {0}    ", serverName) + ex.Message + "    " + ex.StackTrace;
							Request.RecordErrMsg("HandleGetESXInfo - connect exception", errMsg);

							respArchive.WriteToArchive("ERRID", (UInt32)1);

							errMsg = string.Format("Failed to make ESX connection to {1}.  {0}", ex.Message, serverName);
							respArchive.WriteToArchive("ERRINFO", errMsg);

							bKeepGoing = false;
						}

						// A failed login writes ERRID 2 and clears bKeepGoing, so the host is
						// disconnected and never pooled.
						if (0 != sUser.Length && bKeepGoing)
						{
							try
							{
								esxServer.Login(sUser, sPW, ref queryLog);

								LogAndClear("HandleGetESXInfo", ref queryLog);

								Request.RecordErrMsg("HandleGetESXInfo - login", "succeeded");
								pos = "After login";
							}
							catch (Exception ex)
							{
								string errMsg = ex.Message + "    " + ex.StackTrace;
								Request.RecordErrMsg("HandleGetESXInfo - login exception", errMsg);

								respArchive.WriteToArchive("ERRID", (UInt32)2);
								errMsg = string.Format("Failed to login to ESX server {1} as {2}. {0}", ex.Message, serverName, sUser);
								respArchive.WriteToArchive("ERRINFO", errMsg);

								bKeepGoing = false;
							}

							// Close connecction on failure
							if (false == bKeepGoing)
								esxServer.Disconnect();
						}

						// AUTH never reaches the pool: on success it writes ERRID 0 and "OK" and
						// logs out, and in every case it disconnects and clears bKeepGoing.
						if ("AUTH" == info)
						{
							// If we made it this far, we're good.
							if (bKeepGoing)
							{
								respArchive.WriteToArchive("ERRID", (UInt32)0);
								respArchive.WriteToArchive("ERRINFO", "OK");
								esxServer.Logout();
							}
							
							esxServer.Disconnect();
							bKeepGoing = false;
						}
					}

					if (bKeepGoing)
					{
						if ("STATIC" == info)
						{
							pos = "in Static";
							
							// Same 30-second reuse of cached host data as in HandleGetFullESXInfo.
							if (30 < esxServer.SecondsSinceLastStaticHostQuery())
							{
								pos = "before static-QueryStaticHostInformation";
								esxServer.QueryStaticHostInformation(ref queryLog);
								pos = "after static-QueryStaticHostInformation";

								LogAndClear("HandleGetESXInfo", ref queryLog);
							}
						
							pos = "before static-writing";

							// Unlike the full handler, these use .Value and casts directly; any
							// missing value throws, which sends control to the outer catch (ERRID
							// 3, result 5) and disconnects the host.
							respArchive.WriteToArchive("PROD", esxServer.VMWareProductName);
							respArchive.WriteToArchive("PRODv", esxServer.VMWareVersion);
							respArchive.WriteToArchive("BOOTUTC", string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}",
							    esxServer.BootTimeUTC.Value.Year, 
							    esxServer.BootTimeUTC.Value.Month,
							    esxServer.BootTimeUTC.Value.Day,
							    esxServer.BootTimeUTC.Value.Hour,
							    esxServer.BootTimeUTC.Value.Minute,
							    esxServer.BootTimeUTC.Value.Second));
							
							respArchive.WriteToArchive("CPUm", esxServer.CpuModel);
							respArchive.WriteToArchive("CPUc", (UInt32)esxServer.NumberOfCpuPackages.Value);
							respArchive.WriteToArchive("CPUs", (UInt32)esxServer.CpuMhz.Value);
							respArchive.WriteToArchive("MEMi", (UInt32)esxServer.MemoryInstalledMB.Value);
							respArchive.WriteToArchive("MBVendor", esxServer.SystemVendor);
							respArchive.WriteToArchive("MBModel", esxServer.SystemModel);
							
							pos = "after static-QueryStaticHostInformation";
						}
						else if ("DYNAMIC" == info)
						{
							pos = "in dynamic";
							
							if (30 < esxServer.SecondsSinceLastVariableHostQuery())
							{
								pos = "before dynamic-QueryVariableHostInformation";
								esxServer.QueryVariableHostInformation(ref queryLog);
								pos = "after dynamic-QueryVariableHostInformation";

								LogAndClear("HandleGetESXInfo", ref queryLog);
							
								pos = "before dynamic-QueryVirtualMachineInformation";
								esxServer.QueryVirtualMachineInformation(ref queryLog);
								pos = "after dynamic-QueryVirtualMachineInformation";

								LogAndClear("HandleGetESXInfo", ref queryLog);
							}

							pos = "before dynamic-write";
							
							// The same direct .Value use applies: a missing value ends in the
							// outer catch.
							respArchive.WriteToArchive("CPUp", (UInt32)esxServer.CpuUsagePercentage.Value);
							respArchive.WriteToArchive("MEMp", (UInt32)esxServer.MemoryUsagePercentage.Value);
							respArchive.WriteToArchive("RVMc", (UInt32)esxServer.RunningVirtualMachineCount.Value);
							respArchive.WriteToArchive("IVMc", (UInt32)esxServer.VirtualMachineCount.Value);
							
							respArchive.WriteToArchive("BOOTUTC", string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}",
								esxServer.BootTimeUTC.Value.Year, 
								esxServer.BootTimeUTC.Value.Month,
								esxServer.BootTimeUTC.Value.Day,
								esxServer.BootTimeUTC.Value.Hour,
								esxServer.BootTimeUTC.Value.Minute,
								esxServer.BootTimeUTC.Value.Second));
							
							// Disks get indexed keys; with two datastores the keys are DISKNAME0,
							// DISKFREE0, DISKCAPACITY0, DISKNAME1, DISKFREE1 and DISKCAPACITY1.
							respArchive.WriteToArchive("DISKCOUNT", (UInt32)esxServer._listDatastores.Count);
							for (int diskCount = 0; diskCount < esxServer._listDatastores.Count; diskCount++)
							{
								respArchive.WriteToArchive(string.Format("DISKNAME{0}", diskCount), esxServer._listDatastores[diskCount].m_name);
								respArchive.WriteToArchive(string.Format("DISKFREE{0}", diskCount), esxServer._listDatastores[diskCount].m_freeSpace);
								respArchive.WriteToArchive(string.Format("DISKCAPACITY{0}", diskCount), esxServer._listDatastores[diskCount].m_capacity);
							}
							
							pos = "after dynamic-QueryVirtualMachineInformation";
						}
						else
						{
							Request.RecordErrMsg("HandleGetESXInfo",
								string.Format("Unrecognized infoType of {0}", info));
						}
						
						// Give server back to pool if still up
						lock (m_esxHostMap)
						{
							pos = "returning host";
							// Returns the connection to the pool unless another thread already
							// returned one for this CID, in which case this one is disconnected.
							if (false == m_esxHostMap.ContainsKey(connectionID))
								m_esxHostMap.Add(connectionID, esxServer);
							else
								esxServer.Disconnect();
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The host was removed from the pool, so disconnecting it here drops that CID's
				// pooled connection until a later request opens a new one.
				string errMsg = ex.Message + "    " + ex.StackTrace;
				errMsg += "pos: " + pos;
				Request.RecordErrMsg(string.Format("HandleGetESXInfo - outer catch, InfoType:{0}", info), errMsg);
				if (null != esxServer)
					esxServer.Disconnect();
				respArchive.WriteToArchive("ERRID", (UInt32)3);
				errMsg = string.Format("Failed while querying ESX server {0} for user {1}. {2} {3}", serverName, sUser, info, ex.Message);
				respArchive.WriteToArchive("ERRINFO", errMsg);
				errorCode = 5;
			}

			// Need to store it?
			if (null != dataExchangeID && dataExchangeID.Length > 0)
			{
				Request req = new Request();
				
				string xResponse = null;
				Request.rrCode xRetCode = (Request.rrCode)0;
	            
				req.SendRequest(CMD_SAVE_EXTERNAL_INFO_ENTRY,
					string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dataExchangeID, respArchive.GetXML()),
					ref xResponse, ref xRetCode, true, "HandleGetESXInfo");
			}
			else
				errorCode = 6;
			
			// Returns 0, 5 after the outer catch, or 6 when no DEXID was given; ERRID values in
			// the archive carry the finer detail.
			return errorCode;
		}

		/// <summary>
		/// Plays the wave file named by FILE, waits up to about a minute for playback to end, then
		/// releases the device and streams; it returns 0 on success or an error value if anything
		/// throws.
		/// </summary>
		static UInt32 HandlePlayWaveRequest(Arguments cmdLine)
		{
			string waveFileName = "";
			NAudio.Wave.IWavePlayer waveOutDevice = null;
			NAudio.Wave.WaveStream mainOutputStream = null;
			
			try
			{
				waveFileName = cmdLine["FILE"];

				int waveDevice = 0;
				try
				{
					// A DEV value that cannot be converted leaves 0, which selects the DirectSound
					// output below.
					waveDevice = Convert.ToInt16(cmdLine["DEV"]);
				}
				catch (Exception) {}
				
				// The window callback is used only by the WaveOut path.
				NAudio.Wave.WaveCallbackInfo callBack = NAudio.Wave.WaveCallbackInfo.NewWindow();
				
				if (0 == waveDevice)
				{
					// DEV 0 uses DirectSound with 300 ms latency; any other DEV value uses WaveOut
					// with the same latency.
					waveOutDevice = new NAudio.Wave.DirectSoundOut(300);
				}
				else
				{
					waveOutDevice = new NAudio.Wave.WaveOut(callBack);
					((NAudio.Wave.WaveOut)waveOutDevice).DesiredLatency = 300;
				}
				
				mainOutputStream = new NAudio.Wave.WaveFileReader(waveFileName);
				// Non-PCM files are decoded to PCM, and the block-align stream wraps the converted
				// stream.
				if (!(mainOutputStream.WaveFormat.Encoding == NAudio.Wave.WaveFormatEncoding.Pcm))
				{
					mainOutputStream = NAudio.Wave.WaveFormatConversionStream.CreatePcmStream(mainOutputStream);
					mainOutputStream = new NAudio.Wave.BlockAlignReductionStream(mainOutputStream);
				}
				
				// Samples that are not 16-bit are converted to 16-bit at the same sample rate and
				// channel count before the WaveChannel32 wrapper.
				if (!(mainOutputStream.WaveFormat.BitsPerSample == 16))
				{
					NAudio.Wave.WaveFormat format16 = new NAudio.Wave.WaveFormat(mainOutputStream.WaveFormat.SampleRate, 16, mainOutputStream.WaveFormat.Channels);
					mainOutputStream = new NAudio.Wave.WaveFormatConversionStream(format16, mainOutputStream);
				}
				
				NAudio.Wave.WaveChannel32 effectiveVolumeStream = new NAudio.Wave.WaveChannel32(mainOutputStream);
				waveOutDevice.Init(effectiveVolumeStream);
				Request.RecordErrMsg("Helper.HandlePlayWaveRequest", waveFileName);
				waveOutDevice.Play();
				
				// The cap is 120 checks of 500 ms, 60 seconds in total; the extra 1.5 seconds
				// after it runs before Stop.
				int waitIterations = 120;
				while(waveOutDevice.PlaybackState == NAudio.Wave.PlaybackState.Playing && waitIterations > 0)
				{
					waitIterations--;
					System.Threading.Thread.Sleep(500);
				}

				System.Threading.Thread.Sleep(1500);
				
				waveOutDevice.Stop();
				
				mainOutputStream.Close();
				effectiveVolumeStream.Close();
				waveOutDevice.Dispose();
				mainOutputStream.Dispose();
				effectiveVolumeStream.Dispose();
				
				return 0;
			}
			catch(Exception e)
			{
				Request.RecordErrMsg("Helper.HandlePlayWaveRequest", 
				                     string.Format("Exception: {0}, Stack={1}, filename={2}",
				                                   e.Message, e.StackTrace, waveFileName));
				// On failure only the device and the main stream are disposed, if they were
				// created.
				if (null != waveOutDevice)
					waveOutDevice.Dispose();
				if (null != mainOutputStream)
					mainOutputStream.Dispose();
				
				return 0x80000008;
			}
		}
		
		/// <summary>
		/// Fetches chart XML saved under DEXID, builds the charts from it, and returns 0 or an
		/// error value when the chart builder reports an error.
		/// </summary>
		static UInt32 HandleChartRequest(Arguments cmdLine)
		{
			string dataExchangeID = cmdLine["DEXID"];
			
			Request req = new Request();
			string xmlString = "";
			Request.rrCode retCode = (Request.rrCode)0;
			// The return code of the fetch is not checked; whatever text comes back is passed to
			// the chart builder.
			req.SendRequest(CMD_GET_EXTERNAL_INFO_ENTRY,
			                string.Format("<DEXID>{0}</DEXID>", dataExchangeID),
			                ref xmlString, ref retCode, true, "HandleChartRequest-GetData");

			CreateChartsClass chartCreator = new CreateChartsClass();
			
			Thread.Sleep(TimeSpan.FromMilliseconds(300));
			
			DateTime start = DateTime.Now;
			
			Request.RecordErrMsg("Helper.HandleChartRequest", "Start");
			
			UInt32 retVal = 0;
			string err = "";
			chartCreator.CreateGraphicForReportFromXML(xmlString, ref err);
			
			TimeSpan ts = DateTime.Now - start;

			// The elapsed time is logged as whole seconds cast to Int16.
			Request.RecordErrMsg("Helper.HandleChartRequest",
			                     string.Format("End - {0} seconds", (Int16)ts.TotalSeconds));
			
			Thread.Sleep(TimeSpan.FromMilliseconds(300));
			
			// Any text in err, even with a completed build, makes the result 0x80000007.
			if (0 != err.Length)
			{
				Request.RecordErrMsg("Helper.HandleChartRequest", err);
				retVal = 0x80000007;
			}

			return retVal;
		}
		
		/// <summary>
		/// Hands DEXID to GetWMI and always returns 0; an exception propagates to ProcessReq, which
		/// stores EXCEPTION_RET_CODE.
		/// </summary>
		static UInt32 HandleWMIRequest(Arguments cmdLine)
		{
			GetWMI w = new GetWMI();
			w.HandleWMIRequest(cmdLine["DEXID"]);

			return 0;
		}
		
		/// <summary>
		/// Fetches a URL with a single uncached GET and returns the body decoded as UTF-8, or null
		/// if anything throws; timeToLoad is set in both cases.
		/// </summary>
		private static string DownloadPage(string url, out System.TimeSpan timeToLoad)
		{
			string  pageContent = null;
			DateTime start = DateTime.Now;
			WebResponse response = null;
			
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(url);
				// Caching is disabled, the connection is not kept alive, and the request gives up
				// after 30,000 ms (30 seconds).
				request.UserAgent = string.Format("Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN)");
				// The client does alter any request header used for caching, however they do obey any caching request header, directive, or policy in the response. 
				request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
				// The concept of a keep-alive for the actual connection between client and FrontEnd when non-persistent connections are being used.
				request.KeepAlive = false;
				// The approximate amount of time, in milliseconds, to wait until the connection times out.
				request.Timeout = 30000;
				// The HTTP method protocol to use (standard: HEAD, OPTIONS, GET, POST, PUT, DELETE, TRACE)
				request.Method = "GET";

				// Screen-scrape the return data...
				response = request.GetResponse();
				Stream stream = response.GetResponseStream();
				StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8);
				pageContent = sr.ReadToEnd();
				sr.Close();
				stream.Close();
				response.Close();
			}
			catch (Exception)
			{
				// Closing the response closes its stream.
				if (null != response)
					response.Close();
			}

			// Measured after the try, so a failed download reports how long it took to fail.
			timeToLoad = DateTime.Now - start;
			
			return pageContent;
		}
		
		/// <summary>
		/// Renders URL to FILEOUT as JPEG or PDF, with two approaches per format. Identical
		/// concurrent requests are coalesced through m_pdfInProgress. Any other extension renders
		/// nothing and returns 0.
		/// </summary>
		static UInt32 HandlePDFRequest(Arguments cmdLine)
		{
			string sURL = cmdLine["URL"];
			string sFileOut = cmdLine["FILEOUT"];
			string sDelay = cmdLine["DELAY"];
			// A DELAY of 0 or less becomes 1.
			int delay = Convert.ToInt32(sDelay);
			if (delay < 1)
				delay = 1;

			int screenWidth = 0;
			// Without DESIRED_WIDTH the converter's default viewer width is kept.
			if (cmdLine.Contains("DESIRED_WIDTH"))
				screenWidth = Convert.ToInt32(cmdLine["DESIRED_WIDTH"]);

			UInt32 retVal = 0; // success
			
			Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)",
			                     string.Format("URL=[{0}] FO=[{1}] DELAY=[{2}]", sURL, sFileOut, sDelay));
			
			// The key ignores case: a URL ending "rpt.asp?ID=5" with output "Out.PDF" becomes
			// "...RPT.ASP?ID=5.PDF", so a JPEG and a PDF of the same page never coalesce.
			string fileExtension = Path.GetExtension(sFileOut).ToLower();
			string reportKey = sURL + fileExtension;
			reportKey = reportKey.ToUpper();
			
			ReportStatus rptStatus;
			
			// Repeats until this thread is registered as the one that renders, or copies a fresh
			// result and returns.
			while (true)
			{
				rptStatus = new ReportStatus();
				bool bFirstAttempt = false;
				
				lock (m_pdfInProgress)
				{
					if (m_pdfInProgress.ContainsKey(reportKey))
						rptStatus = m_pdfInProgress[reportKey];
					
					// Else we're the first to encounter it...
					else
					{
						// The first thread to see the key marks it in progress with its own output
						// path and goes on to render.
						bFirstAttempt = true;
						rptStatus.bInProgress = true;
						rptStatus.outputLocation = sFileOut;
						m_pdfInProgress.Add(reportKey, rptStatus);
					}
				}
				
				if (true == bFirstAttempt)
					break;
				
				// Another thread is rendering the same key; check again every 5 seconds.
				if (rptStatus.bInProgress)
				{
					System.Threading.Thread.Sleep(5000);
					
					continue;
				}
				else
				{
					// If the report was generated < x seconds ago, just copy it
					TimeSpan dur = DateTime.Now - rptStatus.finishedTime;
					// A render that finished 10 seconds ago is copied; one that finished 20
					// seconds ago is rendered again.
					if (dur.TotalSeconds < 15)
					{
						// Try to simply copy the generated output to the new output file
						try
						{
							// A failed copy, for example when the earlier output file does not
							// exist, falls through to rendering.
							File.Copy(rptStatus.outputLocation, sFileOut, true);
							
							Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)",
							                     string.Format("Reusing fresh output for URL=[{0}]", sFileOut));
							
							return retVal;
						}
						catch (Exception) {}
					}
					
					// The finished entry is removed only if it is still finished, so the next pass
					// registers this thread as first; if another thread has registered a new run
					// meanwhile, this thread waits for that run instead.
					lock (m_pdfInProgress)
					{
						// Remove on our way out?
						if (m_pdfInProgress.ContainsKey(reportKey))
						{
							rptStatus = m_pdfInProgress[reportKey];
							if (false == rptStatus.bInProgress)
							{
								m_pdfInProgress.Remove(reportKey);
							}
						}
					}
				}
			}

			// If this is a netmap page, we need to adjust the default delay a bit. Otherwise we get a lot of TIMED OUT
			// WAITING FOR DRAW TO COMPLETE errors. Need at least 50, 60 to be safe.
			if (-1 != sURL.IndexOf("STATUS_NETMAP_("))
				delay = Math.Max(delay, 65);
				
			// Both JPEG extensions take this path; the loop stops at the first success or after
			// two attempts.
			if (".jpg" == fileExtension || ".jpeg" == fileExtension)
			{
				bool success = false;

				// We try twice, but we use different approaches
				for (int tryCount = 0; tryCount < 2 && !success; tryCount++)
				{
					try
					{
						// Reset on every attempt so that a second attempt that succeeds returns 0.
						retVal = 0; // success
						
						var imgConverter = new ImgConverter();
						imgConverter.LicenseKey = "YOUR_EVOPDF_LICENSE_KEY";

						// Give the page a chance to render - certain things take longer than others. If we capture it
						// before it actually completes, it's a bit of a mess. Times out after 60 seconds by default
						imgConverter.ConversionDelay = delay;
						// Page navigation is given 60 seconds before it times out.
						imgConverter.NavigationTimeout = 60;
						imgConverter.JavaScriptEnabled = true;
						
						// Set the size of the jpeg image. Must be a jpeg option
						if (0 != screenWidth)
							imgConverter.HtmlViewerWidth = screenWidth;
						
						// Get the cookies ready to go
						Uri myUri = new Uri(sURL);
						// The URL's SSID query value is sent as the cookie app_sessionid so the
						// page is requested within that session; a missing or empty value adds no
						// cookie.
						string href_sessid_val = HttpUtility.ParseQueryString(myUri.Query).Get("SSID");
						if (null != href_sessid_val && 0 != href_sessid_val.Length)
							imgConverter.HttpRequestCookies.Add("app_sessionid", href_sessid_val);

						Request.RecordErrMsg("Helper.HandlePDFRequest (EVO-JPG)",
						                     string.Format("Starting save of [{0}] from [{1}], try={2}", sFileOut, sURL, tryCount));

						// Attempt 0 has the converter load the URL itself; attempt 1 downloads the
						// HTML here and converts that string.
						switch (tryCount)
						{
							case 0:
								// Use our native stuff
								imgConverter.SaveImageFromUrlToFile(sURL, System.Drawing.Imaging.ImageFormat.Jpeg, sFileOut);
								break;
								
							case 1:
								// Use EvoPDF's web thing
								{
									// The base URL is everything up to and including the last '/',
									// so relative links in the downloaded HTML resolve;
									// "a/b/view.asp" gives "a/b/".
									int offset = sURL.LastIndexOf('/');
									string dirUrl = sURL.Substring(0, offset + 1);
									string htmlContent = DownloadPage(sURL, out System.TimeSpan timeToLoad);
									imgConverter.SaveImageFromHtmlStringToFile(htmlContent,
										System.Drawing.Imaging.ImageFormat.Jpeg, sFileOut, dirUrl);
								}
								break;
						}

						Request.RecordErrMsg("Helper.HandlePDFRequest (EVO-JPG)",
						                     string.Format("Finished save of [{0}] from [{1}]", sFileOut, sURL));
						success = true;

					}
					catch (Exception ex)
					{
						Request.RecordErrMsg("Helper.HandlePDFRequest (JPG)",
						                     string.Format("Exception: {0}, Stack={1}, URL={2}",
						                                   ex.Message, ex.StackTrace, sURL));
						// The page is downloaded only to log its size and load time; if the
						// download returns null, success is set so no second attempt runs, and the
						// result stays 0x80000008.
						retVal = 0x80000008;
						
						TimeSpan timeToLoad;
						string pageContent = DownloadPage(sURL, out timeToLoad);

						long pageLength = -1;
						if (null != pageContent)
							pageLength = pageContent.Length;
						else
							success = true;
						
						Request.RecordErrMsg("Helper.HandlePDFRequest (JPG)",
						                     string.Format("DBG: pageLen={0}, pageLoad={1}ms", pageLength, timeToLoad.TotalMilliseconds));
					}
				}
			}
			
			// We try up to twice, but we use different approaches
			if (".pdf" == fileExtension)
			{
				// Same two-attempt scheme as the JPEG path, in the same order: converter loads the
				// URL, then HTML downloaded here.
				bool success = false;
				
				for (int tryCount = 0; tryCount < 2 && !success; tryCount++)
				{
					try
					{
						retVal = 0; // success
										
						var converter = new PdfConverter();
						converter.LicenseKey = "YOUR_EVOPDF_LICENSE_KEY";

						// I don't know what this is but it was on the EvoPDF sample page
						converter.PdfSecurityOptions.CanCopyContent = true;
						converter.PdfSecurityOptions.CanPrint = true;
						
						// Performance improvements based upon EvoPDF recommendations
						// - JpegCompressionLevel: 1-9 (1=best quality/worst compression, 9=worst quality/best compression)
						// - EmbedFonts: only matters if we are rendering text
						converter.PdfDocumentOptions.JpegCompressionLevel = 8;
						converter.PdfDocumentOptions.EmbedFonts = false;

						converter.PdfDocumentOptions.ShowFooter = false;
						converter.PdfDocumentOptions.ShowHeader = false;
						converter.PdfDocumentOptions.TopMargin = 10;
						converter.PdfDocumentOptions.RightMargin = 10;
						converter.PdfDocumentOptions.LeftMargin = 3;
						converter.PdfDocumentOptions.BottomMargin = 3;
						
						// Set the width of the page viewer
						if (0 != screenWidth)
							converter.HtmlViewerWidth = screenWidth;
												
						converter.PdfDocumentOptions.PdfPageSize = PdfPageSize.Letter;

						converter.PdfDocumentOptions.LiveUrlsEnabled = false;
												
						// Give the page a chance to render - certain things take longer than others. If we capture it
						// before it actually completes, it's a bit of a mess. Times out after 60 seconds by default
						converter.ConversionDelay = delay;
						converter.NavigationTimeout = 60;
						converter.JavaScriptEnabled = true;
						
						// Get the cookies ready to go
						Uri myUri = new Uri(sURL);
						string href_sessid_val = HttpUtility.ParseQueryString(myUri.Query).Get("SSID");
						// Same session cookie forwarding as the JPEG path.
						if (null != href_sessid_val && 0 != href_sessid_val.Length)
							converter.HttpRequestCookies.Add("app_sessionid", href_sessid_val);

						Request.RecordErrMsg("Helper.HandlePDFRequest (EVO-PDF)",
						                     string.Format("Starting save of [{0}] from [{1}], try={2}", sFileOut, sURL, tryCount));

						switch (tryCount)
						{
							case 0:
								// Use EvoPDF's web thing
								converter.SavePdfFromUrlToFile(sURL, sFileOut);
								break;
								
							case 1:
								// Download the page ourselves and convert the HTML
								{
									// Same base-URL derivation as the JPEG path.
									int offset = sURL.LastIndexOf('/');
									string dirUrl = sURL.Substring(0, offset + 1);
									string htmlContent = DownloadPage(sURL, out System.TimeSpan timeToLoad);
									converter.SavePdfFromHtmlStringToFile(htmlContent, sFileOut, dirUrl);
								}
								break;
						}
						
						Request.RecordErrMsg("Helper.HandlePDFRequest (EVO-PDF)",
						                     string.Format("Finished save of [{0}] from [{1}]", sFileOut, sURL));
						success = true;
					}
					catch (Exception ex)
					{
						Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)",
						                     string.Format("Exception: {0}, Stack={1}, URL={2}, Attempt={3}",
						                                   ex.Message, ex.StackTrace, sURL, tryCount));
						// As in the JPEG path, a failed diagnostic download stops further attempts
						// with this error value.
						retVal = 0x80000008;

						TimeSpan timeToLoad;
						string pageContent = DownloadPage(sURL, out timeToLoad);
						
						long pageLength = -1;
						if (null != pageContent)
							pageLength = pageContent.Length;	
						else
							success = true;
						
						Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)",
						                     string.Format("DBG: pageLen={0}, pageLoad={1}ms", pageLength, timeToLoad.TotalMilliseconds));
					}
				}
			}
			
			// The entry is marked finished even after a failed render or an unknown extension; a
			// waiter within 15 seconds then tries to copy, and if the file is not there it renders
			// itself.
			rptStatus.finishedTime = DateTime.Now;
			rptStatus.bInProgress = false;

			lock (m_pdfInProgress)
			{
				m_pdfInProgress[reportKey] = rptStatus;
			}
			
		    return retVal;
		}
	}
}
