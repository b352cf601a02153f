using System;

namespace MiveRex
{
	/// <summary>
	/// One command for the thread pool, and the key its return value is kept under.
	/// </summary>
	class CallParam
	{
		public string cmd;
		public UInt32 returnCodeKey;
	}

	/// <summary>
	/// Where a report for one URL and file type is being, or was last, written.
	/// </summary>
	class ReportStatus
	{
		public bool bInProgress;
		public string outputLocation;
		public DateTime finishedTime;
	}
}
