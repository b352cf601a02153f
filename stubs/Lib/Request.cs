// Stand-in for the monitoring service's request client (ReqRespDNClient), which is not in this
// repository: it sends each request over HTTP to the service stand-in (stubs/Service) and logs to
// a file, with only the members MiveRex and PASystemDetails call.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ReqRespDNClient
{
	/// <summary>
	/// The request ids the script objects send by name.
	/// </summary>
	public enum EPRORSrvRequestID : uint
	{
		RSR_SendMail = 252,
		RSR_GetInventoryValue = 318,
		RSR_GetCompCustomPropByName = 278,
		RSR_SetCompCustomProp = 325,
		RSR_ActionScriptLog = 350,
	}

	/// <summary>
	/// A monitor's status, numbered as a monitor script's alertState.
	/// </summary>
	public enum eMonitorStatus
	{
		MonStatus_Unknown = 0,
		MonStatus_OK = 1,
		MonStatus_Alert = 2,
		MonStatus_Error = 3,
		MonStatus_Disabled = 6,
	}

	/// <summary>
	/// One request to the monitoring service: POST http://sHostServer:sPort/{id} with the data as
	/// its body and the session ids as headers; the answer is the response body.
	/// </summary>
	public class Request
	{
		public enum rrCode
		{
			RRC_Success = 0,
			RRC_ConnectFailed = 0x101,
			RRC_Refused = 0x102,
		}

		public static string sHostServer = "127.0.0.1";
		public static UInt16 sPort = 0;
		public static string sAlternateAPIHostServer = "";
		public static UInt16 sAlternateAPIHostPort = 0;
		public static string sLogFilePath = "";
		public static Int32 sMaxLogFileSize = 20000000;

		private static string sSessionID = "";
		private static string sAPISessionID = "";
		private static readonly object logLock = new object();

		/// <summary>
		/// Sends one request; false with a failure code, and response untouched, when the service
		/// can't be reached or refuses it. bLogFailure records the failure and its reason in the log.
		/// </summary>
		public bool SendRequest(uint requestID, string data, ref string response, ref rrCode code, bool bLogFailure, string debugSource)
		{
			return Send(String.Format("http://{0}:{1}/{2}", sHostServer, sPort, requestID), data, ref response, ref code, bLogFailure, debugSource);
		}

		/// <summary>
		/// Calls the service's external API command with its "&amp;NAME=value" arguments, on the
		/// alternate API host when one is set.
		/// </summary>
		public bool SendExternalAPIRequest(string apiName, string arguments, ref string response, bool bLogFailure, string debugSource)
		{
			bool bAlternate = 0 != sAlternateAPIHostServer.Length && 0 != sAlternateAPIHostPort;
			string url = String.Format("http://{0}:{1}/api?CMD={2}{3}", bAlternate ? sAlternateAPIHostServer : sHostServer,
				bAlternate ? sAlternateAPIHostPort : sPort, apiName, arguments);
			rrCode code = rrCode.RRC_Success;
			return Send(url, null, ref response, ref code, bLogFailure, debugSource);
		}

		private static bool Send(string url, string data, ref string response, ref rrCode code, bool bLogFailure, string debugSource)
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				request.Headers["SessionID"] = sSessionID;
				request.Headers["APISessionID"] = sAPISessionID;
				if (null != data)
				{
					byte[] body = Encoding.UTF8.GetBytes(data);
					request.Method = "POST";
					request.ContentType = "text/xml; charset=utf-8";
					using (Stream stream = request.GetRequestStream())
						stream.Write(body, 0, body.Length);
				}
				using (HttpWebResponse answer = (HttpWebResponse)request.GetResponse())
					response = ReadBody(answer);
				code = rrCode.RRC_Success;
				return true;
			}
			catch (WebException ex)
			{
				HttpWebResponse answer = ex.Response as HttpWebResponse;
				code = null == answer ? rrCode.RRC_ConnectFailed : rrCode.RRC_Refused;
				if (bLogFailure)
					RecordErrMsg(debugSource, String.Format("Request to {0} failed ({1}): {2}", url, code, null == answer ? ex.Message : ReadBody(answer)));
				return false;
			}
		}

		private static string ReadBody(HttpWebResponse answer)
		{
			using (StreamReader reader = new StreamReader(answer.GetResponseStream(), Encoding.UTF8))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// Later requests carry this session id.
		/// </summary>
		public static void SetSessionID(string sessionID)
		{
			sSessionID = sessionID ?? "";
		}

		/// <summary>
		/// Later external API requests carry this session id.
		/// </summary>
		public static void SetAPISessionID(string sessionID)
		{
			sAPISessionID = sessionID ?? "";
		}

		/// <summary>
		/// Appends a time-stamped line to sLogFilePath, starting the file afresh once it has grown
		/// past sMaxLogFileSize. Does nothing without a log file.
		/// </summary>
		public static void RecordErrMsg(string source, string message)
		{
			if (String.IsNullOrEmpty(sLogFilePath))
				return;
			lock (logLock)
			{
				try
				{
					FileInfo log = new FileInfo(sLogFilePath);
					bool bAppend = !log.Exists || log.Length <= sMaxLogFileSize;
					using (StreamWriter writer = new StreamWriter(sLogFilePath, bAppend))
						writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}", DateTime.Now, source, message);
				}
				catch (IOException)
				{
				}
			}
		}

		/// <summary>
		/// Records any exception that nothing caught before the process ends.
		/// </summary>
		public static void EnableExceptionHandling()
		{
			AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
			{
				RecordErrMsg("Unhandled exception", Convert.ToString(e.ExceptionObject));
			};
		}

		/// <summary>
		/// Trusts the service's own (self-signed) certificate; any other must be valid.
		/// </summary>
		public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			HttpWebRequest request = sender as HttpWebRequest;
			return SslPolicyErrors.None == sslPolicyErrors
				|| (null != request && String.Equals(request.RequestUri.Host, sHostServer, StringComparison.OrdinalIgnoreCase));
		}
	}
}
