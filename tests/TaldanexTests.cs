/*
 * Drives Serverprocessing jobs (registration, feedback, exception reports, configuration, buy-now)
 * against a SharewareServiceStandIn on port 18110 and checks the message of the first event each
 * job raises plus what the service printed. xUnit makes a new instance per test, so every test
 * gets a fresh service and the constructor rewrites the service URL and timer settings, undoing
 * any change an earlier test made to those static Settings. Failure tests point the client
 * elsewhere: a TCP listener that never answers, an HttpListener that returns one SOAP fault, and a
 * port with nothing on it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Client.Properties;
using TALDANEX.TALDANEXClient.ClientStorage;
using TALDANEX.TALDANEXClient.UIHelper;
using WebServiceStandIn;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The client library's jobs through Serverprocessing against the web service stand-in, which
	/// is configured with a 20 s abort timer (a first call builds its XML serializers), 100 ms between polls and 3 polls.
	/// </summary>
	[Collection("web service")]
	public class TaldanexTests : IDisposable
	{
		private const string Url = "http://127.0.0.1:18110/SharewareService.asmx";
		private readonly SharewareServiceStandIn service = new SharewareServiceStandIn(18110, 20000, 100, 3);
		private readonly StringWriter printed = new StringWriter();

		public TaldanexTests()
		{
			service.output = printed;
			service.Start();
			UseWebService(Url);
			// These match the service's own configuration, so client and service agree on the
			// abort time, poll interval and poll count.
			Settings.Default.AbortTimerLength = 20000;
			Settings.Default.PollingTimerLength = 100;
			Settings.Default.BuyNowMaxNumPoll = 3;
		}

		public void Dispose()
		{
			service.Stop();
		}

		static void UseWebService(string url)
		{
			Settings.Default["Client_TaldanexWebService_SharewareService"] = url;
		}

		/// <summary>
		/// Starts the job and returns the message of the first event it raises ("completed: …" or
		/// "failed: …"), or null when none comes within the time given.
		/// </summary>
		static string Run(Serverprocessing processing, Action<Serverprocessing> start, int milliseconds = 10000)
		{
			// Handlers are attached before start so an event raised at once isn't lost; the
			// BlockingCollection passes the message from whatever thread raises it to the waiting
			// test, and TryTake's timeout turns silence into null.
			BlockingCollection<string> events = new BlockingCollection<string>();
			processing.Processingcomplete += (sender, e) => events.Add("completed: " + e.Message);
			// A failure reads "failed (Alert): Message", e.g. "failed (Port): …" for a connection
			// problem.
			processing.Processingfailed += (sender, e) => events.Add(String.Format("failed ({0}): {1}", e.FailureInformation.Alert, e.FailureInformation.Message));
			start(processing);
			string message;
			return events.TryTake(out message, milliseconds) ? message : null;
		}

		static RegisterInfo Registration()
		{
			return new RegisterInfo("Example", "1", "ann@example.com", "Ann", "Lee", "token", "1 Main St", "Springfield", "IL", "62701", "555-0100", "", null);
		}

		[Fact]
		public void RegistrationSucceedsAndIsRecorded()
		{
			// Cleared first so the later check proves this registration set the flag that
			// DataStore reads.
			Settings.Default.UserRegistered = false;
			Assert.Equal("completed: Your registration was successful.", Run(new Serverprocessing(Registration()), p => p.HandleRegistration()));
			Assert.True(new DataStore(null).UserRegistered);
			Assert.Contains("RegisterUser(lastName=Lee, firstName=Ann, address=1 Main St, city=Springfield, state=IL, zipcode=62701", printed.ToString());
		}

		[Fact]
		public void FeedbackIsSubmitted()
		{
			Assert.Equal("completed: Your feedback was successfully submitted.",
				Run(new Serverprocessing(new FeedbackInfo("Example", "1", "ann@example.com", "Ann", "Lee", "Slow reports", "token", null)), p => p.HandleFeedback()));
			Assert.Contains("description=Slow reports", printed.ToString());
		}

		[Fact]
		public void ExceptionReportIsSubmitted()
		{
			Assert.Equal("completed: Your error information was successfully submitted.",
				Run(new Serverprocessing(new ExceptionInfo("Boom", "Example", "at Main()", "Main", "Example", "token", "", "1", null)), p => p.HandleException()));
			Assert.Contains("SubmitException(message=Boom", printed.ToString());
		}

		[Fact]
		public void ConfigurationComesFromTheService()
		{
			DataStoreInfo info = new DataStoreInfo("token", "Example", new DataStore(null).UniqueMachineID, DateTime.Now, null);
			Client.TaldanexWebService.ClientAppConfig config = new Serverprocessing(info).ContactServerForDefaultStorage(info);
			Assert.Equal(new[] { 20000, 100, 3 }, new[] { config.AbortTimerLength, config.PollingTimerLength, config.BuyNowMaxNumPoll });
			// The machine ID is twelve upper-case hex digits.
			Assert.Matches("^[0-9A-F]{12}$", new DataStore(null).UniqueMachineID);
		}

		[Fact]
		public void BuyNowIsRefusedAfterTheAllowedPolls()
		{
			string refused = "failed (None): Sorry, your invoice is not in the database. Please try again later.";
			Assert.Equal(refused, Run(new Serverprocessing(new BuyNowInfo("2", "INV-1", false, null)), p => p.HandleBuyNow()));
			// With three polls allowed, invoice INV-1 is asked for three times before the refusal.
			Assert.Equal(3, Regex.Matches(printed.ToString(), "GetLicense\\(.*invoice=INV-1,").Count);

			// With the third argument true the service is asked once, the refusal is the same, and
			// no license key is stored.
			Assert.Equal(refused, Run(new Serverprocessing(new BuyNowInfo("2", "KEY-1", true, null)), p => p.HandleBuyNow()));
			Assert.Single(Regex.Matches(printed.ToString(), "invoice=KEY-1,"));
			Assert.Equal("", Settings.Default.LicenseKey);
		}

		[Fact]
		public void NoEventAfterCancel()
		{
			// Cancelling right after starting must suppress every event, so Run returns null after
			// its 1.5 s wait.
			Assert.Null(Run(new Serverprocessing(new BuyNowInfo("2", "INV-2", false, null)), p => { p.HandleBuyNow(); p.Cancelprocessing(); }, 1500));
		}

		[Fact]
		public void AbortTimerEndsACallThatTakesTooLong()
		{
			// The listener accepts connections but never replies, so only the abort timer, cut to
			// 300 ms, can end the call, giving the Port alert.
			TcpListener silent = new TcpListener(IPAddress.Loopback, 18111);
			silent.Start();
			try
			{
				UseWebService("http://127.0.0.1:18111/SharewareService.asmx");
				Settings.Default.AbortTimerLength = 300;
				Assert.Equal("failed (Port): An error occurred while contacting the web service. The server did not respond in a timely manner.  Please verify your internet connection and try again.",
					Run(new Serverprocessing(Registration()), p => p.HandleRegistration()));
			}
			finally
			{
				silent.Stop();
			}
		}

		/// <summary>
		/// Registers against a service that answers with a SOAP fault holding this text.
		/// </summary>
		static string RegisterAgainstFault(string faultText)
		{
			HttpListener faulting = new HttpListener();
			faulting.Prefixes.Add("http://127.0.0.1:18113/");
			faulting.Start();
			// Only one request is answered: status 500 with a SOAP fault carrying faultText.
			faulting.BeginGetContext(result =>
			{
				HttpListenerContext context = faulting.EndGetContext(result);
				byte[] fault = Encoding.UTF8.GetBytes(String.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault><faultcode>soap:Server</faultcode><faultstring>{0}</faultstring></soap:Fault></soap:Body></soap:Envelope>", faultText));
				context.Response.StatusCode = 500;
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(fault, 0, fault.Length);
				context.Response.Close();
			}, null);
			try
			{
				UseWebService("http://127.0.0.1:18113/SharewareService.asmx");
				return Run(new Serverprocessing(Registration()), p => p.HandleRegistration());
			}
			finally
			{
				// Closing in finally frees port 18113 for the next call even if Run throws.
				faulting.Close();
			}
		}

		[Fact]
		public void AServiceFaultShowsItsReasonOrElseItsWholeText()
		{
			// A fault text with Reason: '…' shows just the quoted reason; any other text follows a
			// generic message.
			Assert.Equal("failed (None): Invalid token", RegisterAgainstFault("Server error. Reason: 'Invalid token'."));
			Assert.Equal("failed (None): An unknown error occurred while contacting the server.The token isn't valid", RegisterAgainstFault("The token isn't valid"));
		}

		[Fact]
		public void ConnectionFailureNamesTheServiceAddress()
		{
			// Nothing listens on this port, and the failure message ends with the configured
			// service URL.
			UseWebService("http://127.0.0.1:18112/SharewareService.asmx");
			Assert.Equal("failed (Port): There was an error contacting the server.  Please ensure you have internet connectivity or try again later. Please verify the following URL is available using internet explorer: http://127.0.0.1:18112/SharewareService.asmx",
				Run(new Serverprocessing(Registration()), p => p.HandleRegistration()));
		}
	}
}
