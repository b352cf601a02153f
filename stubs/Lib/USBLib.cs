// Stand-in for USBLib: the USB missile launcher is a device; firing only records the shot.
using ReqRespDNClient;

namespace USBLib
{
	public class RocketLauncher
	{
		public bool Fire()
		{
			Request.RecordErrMsg("RocketLauncher", "Fired");
			return true;
		}
	}
}
