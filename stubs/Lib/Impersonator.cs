// Stand-in for the outside Tools.Impersonator: Windows sign-in (impersonation) is not rebuilt
// here, so the run-as user is only recorded and the code inside runs as this process.
using System;
using ReqRespDNClient;

namespace Tools
{
	public class Impersonator : IDisposable
	{
		public Impersonator(string userName, string domainName, string password)
		{
			Request.RecordErrMsg("Impersonator", String.Format("Running as {0}\\{1} is not available here; running as this process", domainName, userName));
		}

		public void Dispose()
		{
		}
	}
}
