// Stand-in for the PAWMI library: WMI is Windows's. It answers a WQL query stored by the service
// for this machine, for the classes it can read here (Win32_OperatingSystem, Win32_ComputerSystem,
// Win32_Processor).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using ReqRespDNClient;
using Stubs;

namespace PAWMI
{
	public class GetWMI
	{
		/// <summary>
		/// Reads the request stored under dexid (an archive of COMPUTER and QUERY, "SELECT props
		/// FROM Win32_Class") and saves under the same id an archive of ROWCOUNT and one "row" per
		/// instance with the asked properties, or ERRID and ERRINFO naming what it could not answer.
		/// </summary>
		public void HandleWMIRequest(string dexid)
		{
			Request request = new Request();
			string stored = "";
			Request.rrCode code = Request.rrCode.RRC_Success;
			XMLArchive answer = new XMLArchive(eXMLArchiveMode.XMLArchiveCreate);
			try
			{
				if (!request.SendRequest(35, String.Format("<DEXID>{0}</DEXID>", dexid), ref stored, ref code, true, "GetWMI"))
					throw new InvalidOperationException(String.Format("The WMI request {0} could not be read ({1})", dexid, code));
				XMLArchive archive = new XMLArchive(stored);
				string computer = "", query = "";
				archive.ReadFromArchive("COMPUTER", ref computer, "");
				archive.ReadFromArchive("QUERY", ref query, "");
				Match match = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
				if (!match.Success)
					throw new ArgumentException(String.Format("The query \"{0}\" is not SELECT props FROM class", query));
				if (!IsThisMachine(computer))
					throw new ArgumentException(String.Format("Only this machine can be asked, not {0}", computer));
				List<Dictionary<string, object>> instances = Instances(match.Groups[2].Value);
				string[] names = match.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
				// A star here lists only the few properties this stub fills for the class, unlike
				// WMI itself, where SELECT * returns every property the class defines.
				if ("*" == names[0])
					names = instances[0].Keys.ToArray();
				string unknown = names.FirstOrDefault(n => !instances[0].ContainsKey(n));
				if (null != unknown)
					throw new ArgumentException(String.Format("{0} has no property {1} here", match.Groups[2].Value, unknown));
				answer.WriteToArchive("ROWCOUNT", (uint)instances.Count);
				foreach (Dictionary<string, object> instance in instances)
				{
					using (new XMLStartElement(answer, "row"))
					{
						foreach (string name in names)
							answer.WriteToArchive(name, instance[name]);
					}
				}
			}
			catch (Exception ex)
			{
				answer = new XMLArchive(eXMLArchiveMode.XMLArchiveCreate);
				answer.WriteToArchive("ERRID", (uint)1);
				answer.WriteToArchive("ERRINFO", ex.Message);
			}
			request.SendRequest(34, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexid, answer.GetXML()), ref stored, ref code, true, "GetWMI");
		}

		private static bool IsThisMachine(string computer)
		{
			return "" == computer || "." == computer || "localhost" == computer.ToLowerInvariant()
				|| String.Equals(computer, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
		}

		private static List<Dictionary<string, object>> Instances(string className)
		{
			List<Dictionary<string, string>> processors = MachineInfo.Processors();
			switch (className.ToLowerInvariant())
			{
				case "win32_operatingsystem":
					return new List<Dictionary<string, object>> { new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
						{ "CSName", Dns.GetHostName() },
						{ "Caption", MachineInfo.OSName() },
						{ "Version", MachineInfo.KernelVersion() },
						{ "LastBootUpTime", MachineInfo.BootTimeUTC().ToString("yyyyMMddHHmmss.ffffff+000") },
						{ "TotalVisibleMemorySize", MachineInfo.MemoryKB("MemTotal") },
						{ "FreePhysicalMemory", MachineInfo.MemoryKB("MemAvailable") } } };
				case "win32_computersystem":
					return new List<Dictionary<string, object>> { new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
						{ "Name", Dns.GetHostName() },
						{ "NumberOfProcessors", MachineInfo.PackageCount(processors) },
						{ "NumberOfLogicalProcessors", processors.Count },
						{ "TotalPhysicalMemory", MachineInfo.MemoryKB("MemTotal") * 1024 } } };
				case "win32_processor":
					// This stub gives one instance per logical processor listed in /proc/cpuinfo,
					// unlike WMI, whose Win32_Processor gives one instance per processor socket. A
					// machine with one package of eight threads thus yields eight rows here rather
					// than one.
					return processors.Select(p => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
						{ "DeviceID", "CPU" + MachineInfo.Value(p, "processor") },
						{ "Name", MachineInfo.Model(p) },
						{ "MaxClockSpeed", MachineInfo.CpuMhz(p) } }).ToList();
				default:
					throw new ArgumentException(String.Format("{0} can't be read here", className));
			}
		}
	}
}
