// Reads this (Linux) machine's processor, memory and uptime figures for the VMWareClient and
// PAWMI stand-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Stubs
{
	internal static class MachineInfo
	{
		/// <summary>
		/// The "name : value" lines of /proc/cpuinfo, one dictionary per logical processor.
		/// </summary>
		internal static List<Dictionary<string, string>> Processors()
		{
			List<Dictionary<string, string>> processors = new List<Dictionary<string, string>>();
			foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
			{
				int colon = line.IndexOf(':');
				if (colon < 0)
					continue;
				string name = line.Substring(0, colon).Trim();
				if ("processor" == name)
					processors.Add(new Dictionary<string, string>());
				if (0 < processors.Count)
					processors[processors.Count - 1][name] = line.Substring(colon + 1).Trim();
			}
			return processors;
		}

		/// <summary>
		/// The processor's model name, or its implementer and part where cpuinfo gives no name.
		/// </summary>
		internal static string Model(Dictionary<string, string> processor)
		{
			return Value(processor, "model name") ?? String.Format("CPU implementer {0} part {1}", Value(processor, "CPU implementer"), Value(processor, "CPU part"));
		}

		/// <summary>
		/// The number of processor packages: the distinct physical ids, at least one.
		/// </summary>
		internal static int PackageCount(List<Dictionary<string, string>> processors)
		{
			return Math.Max(1, processors.Select(p => Value(p, "physical id")).Distinct().Count(id => null != id));
		}

		/// <summary>
		/// The operating system's name, from /etc/os-release.
		/// </summary>
		internal static string OSName()
		{
			return File.ReadAllLines("/etc/os-release").Where(l => l.StartsWith("PRETTY_NAME=")).Select(l => l.Substring(12).Trim('"')).FirstOrDefault();
		}

		internal static string KernelVersion()
		{
			return File.ReadAllText("/proc/sys/kernel/osrelease").Trim();
		}

		internal static string Value(Dictionary<string, string> values, string name)
		{
			string value;
			return values.TryGetValue(name, out value) ? value : null;
		}

		/// <summary>
		/// The processor's speed in MHz: its maximum from cpufreq, else cpuinfo's current one,
		/// else (on processors that report no speed there) cpuinfo's BogoMIPS.
		/// </summary>
		internal static int? CpuMhz(Dictionary<string, string> processor)
		{
			string maxFreq = "/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq";
			if (File.Exists(maxFreq))
				return (int)(Convert.ToInt64(File.ReadAllText(maxFreq).Trim()) / 1000);
			string mhz = Value(processor, "cpu MHz") ?? Value(processor, "BogoMIPS");
			return null == mhz ? (int?)null : (int)Double.Parse(mhz, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A /proc/meminfo figure in kB.
		/// </summary>
		internal static long MemoryKB(string name)
		{
			string line = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith(name + ":"));
			return Convert.ToInt64(line.Substring(name.Length + 1).Trim().Split(' ')[0]);
		}

		internal static double UpTimeSeconds()
		{
			return Double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
		}

		internal static DateTime BootTimeUTC()
		{
			return DateTime.UtcNow.AddSeconds(-UpTimeSeconds()).AddTicks(-DateTime.UtcNow.Ticks % TimeSpan.TicksPerSecond);
		}

		/// <summary>
		/// The share of time the processors were busy over a tenth of a second, in percent.
		/// </summary>
		internal static double CpuUsagePercentage()
		{
			long[] first = CpuTimes();
			Thread.Sleep(100);
			long[] second = CpuTimes();
			double total = second.Sum() - first.Sum();
			double idle = second[3] + second[4] - first[3] - first[4];
			return 0 == total ? 0 : Math.Round(100 * (total - idle) / total, 1);
		}

		private static long[] CpuTimes()
		{
			string line = File.ReadAllLines("/proc/stat")[0];
			return line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(v => Convert.ToInt64(v)).ToArray();
		}
	}
}
