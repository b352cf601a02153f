using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using CommandLine.Utility;
using ReqRespDNClient;

namespace MiveRex
{
	/// <summary>
	/// Runs the monitor and action scripts the service stores under a data-exchange id (!DEXID),
	/// each with its script object as the script's parameter.
	/// </summary>
	class PowerShell
	{
		private const UInt32 CMD_SAVE_EXTERNAL_INFO_ENTRY = 34;
		private const UInt32 CMD_GET_EXTERNAL_INFO_ENTRY = 35;

		private const UInt32 SCRIPT_FAILED = 1;
		private const UInt32 NO_SCRIPT = 2;

		/// <summary>
		/// The entry holds SCRIPT, COMPNAME, COMPID, MONID and GROUPPATH. The outcome is saved
		/// under the same id: alertState, resultCount, then Details and FireActions of each
		/// ReportResults call (or of the object itself when the script reported none).
		/// </summary>
		public static UInt32 HandlePowerShellScriptMonitor(Arguments cmdLine, bool bDebugging)
		{
			string dataExchangeID = cmdLine["DEXID"];
			XMLArchive archive = ReadEntry(dataExchangeID, "HandlePowerShellScriptMonitor");
			if (null == archive)
				return NO_SCRIPT;

			string script = "", compName = "", groupPath = "";
			uint compID = 0, monID = 0;
			archive.ReadFromArchive("SCRIPT", ref script, "");
			archive.ReadFromArchive("COMPNAME", ref compName, "");
			archive.ReadFromArchive("COMPID", ref compID, 0);
			archive.ReadFromArchive("MONID", ref monID, 0);
			archive.ReadFromArchive("GROUPPATH", ref groupPath, "");
			PSMonScriptObj monitor = new PSMonScriptObj(compName, compID, monID, groupPath, bDebugging);

			UInt32 retVal = RunScript(script, monitor, "HandlePowerShellScriptMonitor");

			List<KeyValuePair<string, bool>> results = monitor.multiResults;
			if (0 == results.Count)
				results = new List<KeyValuePair<string, bool>> { new KeyValuePair<string, bool>(monitor.Details, monitor.FireActions) };
			XMLArchive outcome = new XMLArchive(eXMLArchiveMode.XMLArchiveCreate);
			outcome.WriteToArchive("alertState", monitor.alertState);
			outcome.WriteToArchive("resultCount", (UInt32)results.Count);
			foreach (KeyValuePair<string, bool> result in results)
			{
				outcome.WriteToArchive("Details", result.Key);
				outcome.WriteToArchive("FireActions", result.Value ? 1 : 0);
			}

			Request req = new Request();
			string response = "";
			Request.rrCode retCode = (Request.rrCode)0;
			req.SendRequest(CMD_SAVE_EXTERNAL_INFO_ENTRY,
				string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dataExchangeID, outcome.GetXML()),
				ref response, ref retCode, true, "HandlePowerShellScriptMonitor");
			return retVal;
		}

		/// <summary>
		/// The entry holds SCRIPT, then the action's details in the order PSActScriptObj.Serialize
		/// reads them.
		/// </summary>
		public static UInt32 HandlePowerShellScriptAction(Arguments cmdLine, bool bDebugging)
		{
			XMLArchive archive = ReadEntry(cmdLine["DEXID"], "HandlePowerShellScriptAction");
			if (null == archive)
				return NO_SCRIPT;

			string script = "";
			archive.ReadFromArchive("SCRIPT", ref script, "");
			PSActScriptObj action = new PSActScriptObj(bDebugging);
			action.Serialize(archive);

			return RunScript(script, action, "HandlePowerShellScriptAction");
		}

		private static XMLArchive ReadEntry(string dataExchangeID, string caller)
		{
			Request req = new Request();
			string entry = "";
			Request.rrCode retCode = (Request.rrCode)0;
			if (!req.SendRequest(CMD_GET_EXTERNAL_INFO_ENTRY, string.Format("<DEXID>{0}</DEXID>", dataExchangeID),
				ref entry, ref retCode, true, caller))
			{
				Request.RecordErrMsg(caller, string.Format("No script under DEXID {0} ({1})", dataExchangeID, retCode));
				return null;
			}
			return new XMLArchive(entry);
		}

		/// <summary>
		/// Runs the script in a runspace of its own with the object as its parameter; errors go to
		/// the log and make the result SCRIPT_FAILED.
		/// </summary>
		private static UInt32 RunScript(string script, object scriptObject, string caller)
		{
			try
			{
				using (Runspace runspace = RunspaceFactory.CreateRunspace())
				{
					runspace.Open();
					using (System.Management.Automation.PowerShell shell = System.Management.Automation.PowerShell.Create())
					{
						shell.Runspace = runspace;
						shell.AddScript(script).AddArgument(scriptObject);
						shell.Invoke();
						if (0 == shell.Streams.Error.Count)
							return 0;
						foreach (ErrorRecord error in shell.Streams.Error)
							Request.RecordErrMsg(caller, string.Format("Script error: {0} {1}", error, error.InvocationInfo == null ? "" : error.InvocationInfo.PositionMessage));
					}
				}
			}
			catch (Exception ex)
			{
				Request.RecordErrMsg(caller, string.Format("Script failed: {0}", ex));
			}
			return SCRIPT_FAILED;
		}
	}
}
