// Stand-in for the monitoring service that MiveRex and PASystemDetails talk to, a server that
// can't be had here. It listens on 127.0.0.1 at the port given on its command line, prints every
// request and answers it from what it was sent, in the wire format of stubs/Lib/Request.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ServiceStandIn
{
	/// <summary>
	/// The service's answers: data-exchange entries, keep-alive, and the computer details it is
	/// sent, kept in memory.
	/// </summary>
	public class MonitoringService
	{
		private readonly HttpListener listener = new HttpListener();
		public readonly Dictionary<string, string> dataExchange = new Dictionary<string, string>();
		public readonly List<string> computerDetails = new List<string>();
		public TextWriter output = Console.Out;

		public MonitoringService(int port)
		{
			listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
		}

		public void Start()
		{
			listener.Start();
			Thread thread = new Thread(Listen);
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		private void Listen()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
			}
		}

		private void Answer(HttpListenerContext context)
		{
			string body;
			using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();
			string id = context.Request.Url.AbsolutePath.Trim('/');
			string answer;
			int status = 200;
			lock (dataExchange)
			{
				output.WriteLine("request {0} {1} session={2} apisession={3}: {4}", id, context.Request.Url.Query,
					context.Request.Headers["SessionID"], context.Request.Headers["APISessionID"], body);
				try
				{
					answer = Handle(id, body);
				}
				catch (Exception ex)
				{
					status = 400;
					answer = ex.Message;
				}
				output.WriteLine("answer {0} {1}: {2}", id, status, answer);
			}
			byte[] bytes = Encoding.UTF8.GetBytes(answer);
			context.Response.StatusCode = status;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		/// <summary>
		/// The answer to one request; an exception refuses it with its message.
		/// </summary>
		private string Handle(string id, string body)
		{
			switch (id)
			{
				case "32":
					return "";
				case "34":
					dataExchange[Element(body, "DEXID")] = Element(body, "DATA");
					return "";
				case "35":
					string entry;
					if (!dataExchange.TryGetValue(Element(body, "DEXID"), out entry))
						throw new ArgumentException(String.Format("No data-exchange entry {0}", Element(body, "DEXID")));
					return entry;
				case "232":
					computerDetails.Add(body);
					return "";
				default:
					throw new ArgumentException(String.Format("Unknown request {0}", id));
			}
		}

		/// <summary>
		/// The text between the first &lt;name&gt; and the last &lt;/name&gt;; an error when
		/// the element isn't there.
		/// </summary>
		public static string Element(string body, string name)
		{
			int start = body.IndexOf("<" + name + ">");
			int end = body.LastIndexOf("</" + name + ">");
			if (start < 0 || end < start)
				throw new ArgumentException(String.Format("No <{0}> in the request", name));
			start += name.Length + 2;
			return body.Substring(start, end - start);
		}
	}

	class Program
	{
		/// <summary>
		/// ServiceStandIn port [data file]: serves the requests, starts MiveRex, then takes lines
		/// from standard input: "STORE id file" saves the file's text as data-exchange entry id,
		/// "SHOW id" prints entry id, any other line is a command sent to MiveRex.
		/// </summary>
		static void Main(string[] args)
		{
			int port = Convert.ToInt32(args[0]);
			MonitoringService service = new MonitoringService(port);
			service.Start();
			Console.WriteLine("Monitoring service stand-in listening on 127.0.0.1:{0}", port);
			MiveRexHost miveRex = new MiveRexHost();
			miveRex.Start(port, Path.GetFullPath("MiveRex.log"));
			Console.WriteLine("MiveRex said GO {0}", miveRex.Pid);
			for (string line; null != (line = Console.ReadLine()); )
			{
				string[] words = line.Split(new[] { ' ' }, 3);
				if ("STORE" == words[0] && 3 == words.Length)
				{
					lock (service.dataExchange)
						service.dataExchange[words[1]] = File.ReadAllText(words[2]);
					Console.WriteLine("stored {0}", words[1]);
				}
				else if ("SHOW" == words[0] && 2 == words.Length)
				{
					string entry;
					lock (service.dataExchange)
						service.dataExchange.TryGetValue(words[1], out entry);
					Console.WriteLine("entry {0}: {1}", words[1], entry ?? "(none)");
				}
				else if (0 < line.Length)
				{
					uint key = miveRex.Send(line);
					Console.WriteLine("key {0}", key);
					uint value = miveRex.ReturnCode(key);
					Console.WriteLine("return value {0} (0x{0:X8})", value);
				}
			}
		}
	}
}
