// Stand-in for the VMWareClient library: an ESX server, which commands other machines, is not
// rebuilt. VMWareHost reports the machine it runs on as the host: its processors, memory, boot
// time, network adapters and one datastore per fixed drive, with no virtual machines. Sign-in is
// not rebuilt either: Login and Logout only record the user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Stubs;

namespace VMWareClient
{
	public enum ConnectionState
	{
		Disconnected,
		Connected,
	}

	public class CPUHealthStatus
	{
		public string m_name;
		public string m_status_key;
		public string m_status_summary;
	}

	public class MemoryHealthStatus
	{
		public string m_name;
		public string m_status_key;
		public string m_status_summary;
	}

	public class StorageHealthStatus
	{
		public string m_name;
		public string m_status_key;
		public string m_status_summary;
	}

	public class NumericSensorStatus
	{
		public string m_name;
		public string m_base_units;
		public long? m_curr_reading;
		public string m_status_key;
		public string m_rate_units;
		public string m_sensor_type;
		public int? m_unit_modifier;
	}

	public class VMwareDatastore
	{
		public string m_host;
		public string m_name;
		public long m_freeSpace;
		public long m_capacity;
	}

	public class VMWareHost
	{
		public bool AutomaticallyRefreshStaleConnection;
		public bool IgnoreCertificateErrors;
		public ConnectionState ConnectionState = ConnectionState.Disconnected;
		public string HostName;

		public string CpuModel, BiosVersion, PowerState, SystemModel, SystemVendor, VMWareProductName, VMWareVersion;
		public int? CpuMhz, NumberOfCpuCores, NumberOfCpuPackages, CpuThreadCount, NicCount, CpuUsage, VMWareBuild, VirtualMachineCount, RunningVirtualMachineCount;
		public long? MemoryInstalledMB, MemoryUsageMB, UpTime;
		public double? CpuUsagePercentage, MemoryUsagePercentage;
		public DateTime? BiosRreleaseDate, BootTimeUTC;

		public List<CPUHealthStatus> _listCPUStatusInfo = new List<CPUHealthStatus>();
		public List<MemoryHealthStatus> _listMemoryStatusInfo = new List<MemoryHealthStatus>();
		public List<StorageHealthStatus> _listStorageStatusInfo = new List<StorageHealthStatus>();
		public List<NumericSensorStatus> _listNumericSensorStatus = new List<NumericSensorStatus>();
		public List<VMwareDatastore> _listDatastores = new List<VMwareDatastore>();

		private DateTime? lastStaticQuery, lastVariableQuery;

		public VMWareHost(string serverName)
		{
			HostName = serverName;
		}

		/// <summary>
		/// Resolves the server's name; an exception when it can't.
		/// </summary>
		public void Connect()
		{
			Dns.GetHostAddresses(HostName);
			ConnectionState = ConnectionState.Connected;
		}

		public void Disconnect()
		{
			ConnectionState = ConnectionState.Disconnected;
		}

		public void Login(string user, string password, ref string log)
		{
			log += String.Format("Logged in to {0} as {1}. ", HostName, user);
		}

		public void Logout()
		{
		}

		public double SecondsSinceLastStaticHostQuery()
		{
			return lastStaticQuery.HasValue ? (DateTime.Now - lastStaticQuery.Value).TotalSeconds : Double.MaxValue;
		}

		public double SecondsSinceLastVariableHostQuery()
		{
			return lastVariableQuery.HasValue ? (DateTime.Now - lastVariableQuery.Value).TotalSeconds : Double.MaxValue;
		}

		public void QueryStaticHostInformation(ref string log)
		{
			List<Dictionary<string, string>> processors = MachineInfo.Processors();
			CpuModel = MachineInfo.Model(processors[0]);
			CpuMhz = MachineInfo.CpuMhz(processors[0]);
			CpuThreadCount = processors.Count;
			NumberOfCpuPackages = MachineInfo.PackageCount(processors);
			string cores = MachineInfo.Value(processors[0], "cpu cores");
			NumberOfCpuCores = null == cores ? processors.Count : Convert.ToInt32(cores) * NumberOfCpuPackages;
			MemoryInstalledMB = MachineInfo.MemoryKB("MemTotal") / 1024;
			NicCount = NetworkInterface.GetAllNetworkInterfaces().Count(n => NetworkInterfaceType.Loopback != n.NetworkInterfaceType);
			BiosVersion = Dmi("bios_version");
			string biosDate = Dmi("bios_date");
			BiosRreleaseDate = null == biosDate ? (DateTime?)null : DateTime.ParseExact(biosDate, "MM/dd/yyyy", null);
			SystemVendor = Dmi("sys_vendor");
			SystemModel = Dmi("product_name");
			VMWareProductName = MachineInfo.OSName();
			VMWareVersion = MachineInfo.KernelVersion();
			BootTimeUTC = MachineInfo.BootTimeUTC();
			PowerState = "poweredOn";
			lastStaticQuery = DateTime.Now;
			log += String.Format("Static information of {0} read. ", HostName);
		}

		public void QueryVariableHostInformation(ref string log)
		{
			if (!CpuMhz.HasValue)
				QueryStaticHostInformation(ref log);
			CpuUsagePercentage = MachineInfo.CpuUsagePercentage();
			CpuUsage = (int)(CpuUsagePercentage.Value * CpuMhz.Value * CpuThreadCount.Value / 100);
			long totalKB = MachineInfo.MemoryKB("MemTotal");
			MemoryUsageMB = (totalKB - MachineInfo.MemoryKB("MemAvailable")) / 1024;
			MemoryUsagePercentage = Math.Round(100.0 * MemoryUsageMB.Value * 1024 / totalKB, 1);
			UpTime = (long)MachineInfo.UpTimeSeconds();
			BootTimeUTC = MachineInfo.BootTimeUTC();
			_listDatastores = DriveInfo.GetDrives().Where(d => DriveType.Fixed == d.DriveType && d.IsReady)
				.Select(d => new VMwareDatastore { m_host = HostName, m_name = d.Name, m_freeSpace = d.AvailableFreeSpace, m_capacity = d.TotalSize }).ToList();
			_listNumericSensorStatus = Directory.Exists("/sys/class/thermal") ? Directory.GetDirectories("/sys/class/thermal", "thermal_zone*")
				.Where(z => File.Exists(Path.Combine(z, "temp")))
				.Select(z => new NumericSensorStatus { m_name = File.ReadAllText(Path.Combine(z, "type")).Trim(), m_sensor_type = "temperature", m_base_units = "Degrees C",
					m_curr_reading = Convert.ToInt64(File.ReadAllText(Path.Combine(z, "temp")).Trim()), m_unit_modifier = -3 }).ToList()
				: new List<NumericSensorStatus>();
			lastVariableQuery = DateTime.Now;
			log += String.Format("Variable information of {0} read. ", HostName);
		}

		/// <summary>
		/// This machine runs no virtual machines.
		/// </summary>
		public void QueryVirtualMachineInformation(ref string log)
		{
			VirtualMachineCount = 0;
			RunningVirtualMachineCount = 0;
		}

		private static string Dmi(string name)
		{
			string path = Path.Combine("/sys/class/dmi/id", name);
			return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
		}
	}
}
