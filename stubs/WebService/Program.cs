// Stand-in for the shareware SOAP web service the TALDANEX client library calls, a server that
// can't be had here. It listens on 127.0.0.1 at the port given on its command line, prints what
// each call received, answers RegisterUser, SubmitIssue and SubmitException with true and
// GetClientAppConfig with the configuration it was started with. GetLicense stands for the
// licence server: it always refuses, answering no licence whatever it is sent.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Stubs;

namespace WebServiceStandIn
{
	public class SharewareServiceStandIn : HttpStandIn
	{
		private const string serviceNamespace = "http://tempuri.org/";
		private readonly string configuration;
		public TextWriter output = Console.Out;

		public SharewareServiceStandIn(int port, int abortTimerLength, int pollingTimerLength, int buyNowMaxNumPoll)
			: base(port)
		{
			configuration = String.Format("<AbortTimerLength>{0}</AbortTimerLength><PollingTimerLength>{1}</PollingTimerLength><BuyNowMaxNumPoll>{2}</BuyNowMaxNumPoll>",
				abortTimerLength, pollingTimerLength, buyNowMaxNumPoll);
		}

		protected override void Answer(HttpListenerContext context)
		{
			XmlDocument request = new XmlDocument();
			request.Load(context.Request.InputStream);
			XmlElement call = (XmlElement)request.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
			string parameters = String.Join(", ", call.ChildNodes.Cast<XmlNode>().Select(p => p.LocalName + "=" + p.InnerText));
			lock (output)
				output.WriteLine("{0}({1})", call.LocalName, parameters);

			string result;
			switch (call.LocalName)
			{
				case "RegisterUser":
				case "SubmitIssue":
				case "SubmitException":
					result = String.Format("<{0}Result>true</{0}Result>", call.LocalName);
					break;
				case "GetClientAppConfig":
					result = String.Format("<GetClientAppConfigResult>{0}</GetClientAppConfigResult>", configuration);
					break;
				default:
					// GetLicense: no licence, whatever invoice or key it was given.
					result = "";
					break;
			}
			byte[] answer = Encoding.UTF8.GetBytes(String.Format(
				"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><{0}Response xmlns=\"{1}\">{2}</{0}Response></soap:Body></soap:Envelope>",
				call.LocalName, serviceNamespace, result));
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.OutputStream.Write(answer, 0, answer.Length);
			context.Response.Close();
		}
	}

	class Program
	{
		/// <summary>
		/// WebServiceStandIn port abortTimerLength pollingTimerLength buyNowMaxNumPoll
		/// </summary>
		static void Main(string[] args)
		{
			SharewareServiceStandIn service = new SharewareServiceStandIn(Convert.ToInt32(args[0]), Convert.ToInt32(args[1]), Convert.ToInt32(args[2]), Convert.ToInt32(args[3]));
			service.Start();
			Console.WriteLine("Shareware web service stand-in listening on 127.0.0.1:{0}", args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
