/*
 * Starts one MonitoringService on port 18100 loaded from database.xml, with its output captured in
 * a StringWriter, then starts MiveRex against it with a log file, and serves a fixed HTML page on
 * port 18101 from a background thread. ServiceCollection makes xUnit create it once for every
 * class in the "service" collection, which also keeps those classes from running in parallel.
 * Store, Entry and Printed all lock dataExchange, so each read or write is atomic with respect to
 * the others.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ServiceStandIn;
using Xunit;

namespace Tests
{
	/// <summary>
	/// One service stand-in for the run, with MiveRex started by it as the service starts it, and
	/// a page for PDF to fetch.
	/// </summary>
	public class ServiceFixture : IDisposable
	{
		public const int Port = 18100;
		public const string PageUrl = "http://127.0.0.1:18101/report.html";
		public readonly MonitoringService Service = new MonitoringService(Port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "database.xml"));
		public readonly MiveRexHost MiveRex = new MiveRexHost();
		public readonly StringWriter Output = new StringWriter();
		public readonly string Log = PASystemDetailsTests.TempFile("miverex-test.log");
		private readonly HttpListener pages = new HttpListener();

		public ServiceFixture()
		{
			Service.output = Output;
			Service.Start();
			MiveRex.Start(Port, Log);
			pages.Prefixes.Add("http://127.0.0.1:18101/");
			pages.Start();
			new Thread(ServePage) { IsBackground = true }.Start();
		}

		private void ServePage()
		{
			// The loop ends when NextRequest returns null, which an HttpListenerException causes,
			// as closing the listener in Dispose can raise.
			for (HttpListenerContext context; null != (context = NextRequest()); )
			{
				byte[] page = Encoding.UTF8.GetBytes("<html><head><title>Status</title></head><body><h1>Server status</h1><p>All 3 servers are up &amp; running.</p></body></html>");
				context.Response.OutputStream.Write(page, 0, page.Length);
				context.Response.Close();
			}
		}

		private HttpListenerContext NextRequest()
		{
			try
			{
				return pages.GetContext();
			}
			catch (HttpListenerException)
			{
				return null;
			}
		}

		/// <summary>
		/// Sends the command to MiveRex and returns its return value once it has finished.
		/// </summary>
		public uint Run(string command)
		{
			return MiveRex.ReturnCode(MiveRex.Send(command));
		}

		public void Store(string dexid, string text)
		{
			lock (Service.dataExchange)
				Service.dataExchange[dexid] = text;
		}

		public string Entry(string dexid)
		{
			lock (Service.dataExchange)
				return Service.dataExchange[dexid];
		}

		public string Printed()
		{
			lock (Service.dataExchange)
				return Output.ToString();
		}

		public void Dispose()
		{
			pages.Close();
			Service.Stop();
		}
	}

	[CollectionDefinition("service")]
	public class ServiceCollection : ICollectionFixture<ServiceFixture>
	{
	}
}
