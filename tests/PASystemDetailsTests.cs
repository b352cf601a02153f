/*
 * Runs PASystemDetails.exe as a child mono process against an in-process MonitoringService, then
 * checks the exit code, the one message the service received, the output file and the log.
 * TempFile gives paths already deleted, so checks see only this run's writes. The logging test
 * sets RunScripts' static fields directly and switches logging off again at the end. Each
 * networked test uses its own port and stops its service in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PASystemDetails;
using ServiceStandIn;
using Xunit;

namespace Tests
{
	public class PASystemDetailsTests
	{
		/// <summary>
		/// Deleting first means a leftover file from an earlier run can't satisfy a File.Exists or
		/// content assertion.
		/// </summary>
		internal static string TempFile(string name)
		{
			string path = Path.Combine(Path.GetTempPath(), name);
			File.Delete(path);
			return path;
		}

		/// <summary>
		/// Runs PASystemDetails.exe under Mono as the service would and returns its exit code.
		/// </summary>
		static int Run(string arguments)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PASystemDetails.exe");
			using (Process process = Process.Start(new ProcessStartInfo("mono", String.Format("\"{0}\" {1}", exe, arguments)) { UseShellExecute = false, RedirectStandardError = true }))
			{
				// Draining stderr before WaitForExit keeps the child from blocking on a full pipe,
				// which would hang the wait.
				process.StandardError.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		[Fact]
		public void ScriptLogObjectWritesThroughTheRunsLogSettings()
		{
			string log = TempFile("pasd-tracking.log");
			RunScripts.logLocation = log;
			RunScripts.logging = false;
			new LoggingScripts().tracking("pc1", "quiet");
			Assert.False(File.Exists(log));

			RunScripts.logging = true;
			new LoggingScripts().tracking("pc1", "start");
			// The line shows the machine name in upper case: "pc1" is logged as PC1.
			Assert.Contains("DEB: WindowsSystemUpdates Script Logging on PC1, dbgPos=start,", File.ReadAllText(log));
			RunScripts.logging = false;
		}

		[Fact]
		public void SendsWhatItGatheredAndWritesTheOutputFile()
		{
			MonitoringService service = new MonitoringService(18093);
			service.output = TextWriter.Null;
			service.Start();
			try
			{
				string output = TempFile("pasd-output.json"), log = TempFile("pasd-run.log");
				service.dataExchange["5"] = "ann\u0001corp\u0001secret";
				int exitCode = Run(String.Format("-HOST 127.0.0.1 -PORT 18093 -CID 7 -GID 3 -CREDDEXID 5 -OUTPUT {0} -LOG {1}", output, log));

				Assert.Equal((int)RunScripts.ExitCode.EXIT_CODE_GOOD, exitCode);
				string sent = service.computerDetails.Single();
				Assert.StartsWith("{\"properties\": {\"compID\":\"7\",", sent);
				Assert.Contains("\"groupID\":\"3\"", sent);
				Assert.Equal(sent, File.ReadAllText(output));
				string logText = File.ReadAllText(log);
				// One collector's exception is logged while the run still exits good, so a failure
				// there doesn't stop the rest.
				Assert.Contains("Exception in AntiVirusInforamtion", logText);
				Assert.Contains("Finished BIOSInfomation", logText);
				Assert.Contains("Running as corp\\ann", logText);
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void SendsToTheSecondHostAfterThreeFailedTries()
		{
			MonitoringService service = new MonitoringService(18094);
			service.output = TextWriter.Null;
			service.Start();
			try
			{
				int exitCode = Run("-HOST 127.0.0.2 -HOST2 127.0.0.1 -PORT 18094 -CID 8");

				Assert.Equal((int)RunScripts.ExitCode.EXIT_CODE_GOOD, exitCode);
				Assert.Contains("\"compID\":\"8\"", service.computerDetails.Single());
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void ExitCodesForABadCommandLine()
		{
			// Port 0 gives the port error; a missing -HOST or a non-numeric -TO value gives the
			// general error.
			Assert.Equal((int)RunScripts.ExitCode.EXIT_CODE_PORT_NUMBER_ERROR, Run("-HOST 127.0.0.1 -PORT 0 -CID 7"));
			Assert.Equal((int)RunScripts.ExitCode.EXIT_CODE_ERROR, Run("-PORT 18095 -CID 7"));
			Assert.Equal((int)RunScripts.ExitCode.EXIT_CODE_ERROR, Run("-HOST 127.0.0.1 -PORT 18095 -TO soon"));
		}
	}
}
