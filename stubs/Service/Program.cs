// Stand-in for the monitoring service that MiveRex and PASystemDetails talk to, a server that
// can't be had here. It listens on 127.0.0.1 at the port given on its command line, prints every
// request and answers it from what it was sent, in the wire format of stubs/Lib/Request.cs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Stubs;

namespace ServiceStandIn
{
	/// <summary>
	/// The service's answers: data-exchange entries, keep-alive, and the computer details it is
	/// sent, kept in memory.
	/// </summary>
	public class MonitoringService : HttpStandIn
	{
		public readonly Dictionary<string, string> dataExchange = new Dictionary<string, string>();
		public readonly List<string> computerDetails = new List<string>();
		private readonly Dictionary<string, string> statIDs = new Dictionary<string, string>();
		public readonly Dictionary<string, List<string>> statValues = new Dictionary<string, List<string>>();
		private readonly Dictionary<string, string> storedValues = new Dictionary<string, string>();
		private readonly Dictionary<string, string> customProperties = new Dictionary<string, string>();
		/// <summary>
		/// What nothing here sends, read from the data file: &lt;server&gt; (ID, name, group),
		/// &lt;group&gt; (ID, parent), &lt;monitor&gt; (ID, computer, title, status),
		/// &lt;inventory&gt; (computer, property, value), &lt;property&gt; (type, id, name, value),
		/// &lt;alert&gt; (ERRID).
		/// </summary>
		public readonly XmlDocument database = new XmlDocument();
		public TextWriter output = Console.Out;

		public MonitoringService(int port, string dataFile = null)
			: base(port)
		{
			if (null == dataFile)
				database.LoadXml("<database/>");
			else
				database.Load(dataFile);
		}

		protected override void Answer(HttpListenerContext context)
		{
			string body;
			using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();
			string id = context.Request.Url.AbsolutePath.Trim('/');
			if ("api" == id)
			{
				body = context.Request.QueryString["CMD"];
				id = "api " + body;
			}
			string answer;
			int status = 200;
			lock (dataExchange)
			{
				output.WriteLine("request {0} {1} session={2} apisession={3}: {4}", id, context.Request.Url.Query,
					context.Request.Headers["SessionID"], context.Request.Headers["APISessionID"], body);
				try
				{
					answer = "api " + body == id ? HandleAPI(body, context.Request.QueryString) : Handle(id, body);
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
				case "248":
					string statKey = Element(body, "MONID") + "/" + Element(body, "STATNAME");
					if (!statIDs.ContainsKey(statKey))
						statIDs[statKey] = (statIDs.Count + 1).ToString();
					return statIDs[statKey];
				case "249":
					if (!statIDs.ContainsValue(Element(body, "STATID")))
						throw new ArgumentException(String.Format("No stat {0}", Element(body, "STATID")));
					if (!statValues.ContainsKey(Element(body, "STATID")))
						statValues[Element(body, "STATID")] = new List<string>();
					statValues[Element(body, "STATID")].Add(Element(body, "VAL"));
					return "";
				case "250":
					string stored;
					return storedValues.TryGetValue(Element(body, "MONID") + "/" + Element(body, "NAME"), out stored) ? stored : "";
				case "251":
					storedValues[Element(body, "MONID") + "/" + Element(body, "NAME")] = Element(body, "VAL");
					return "";
				case "325":
					customProperties[Element(body, "TYPE") + "/" + Element(body, "ID") + "/" + Element(body, "NAME")] = Element(body, "VAL");
					return "";
				case "278":
					string property;
					string propertyKey = Element(body, "OT") + "/" + Element(body, "OID") + "/" + Element(body, "NAME");
					if (customProperties.TryGetValue(propertyKey, out property))
						return property;
					return Find(String.Format("property[@type='{0}' and @id='{1}' and @name='{2}']", Element(body, "OT"), Element(body, "OID"), Element(body, "NAME"))).GetAttribute("value");
				case "318":
					return Find(String.Format("inventory[@computer='{0}' and @property='{1}']", Element(body, "CID"), Element(body, "PID"))).GetAttribute("value");
				case "202":
					XmlElement computer = Find(String.Format("server[@name='{0}']", Element(body, "OC")));
					return String.Format("<STAT>{0}</STAT>", Find(String.Format("monitor[@computer='{0}' and @title='{1}']", computer.GetAttribute("ID"), Element(body, "MT"))).GetAttribute("status"));
				case "252":
					output.WriteLine("mail to {0} from {1}: {2}\n{3}", Element(body, "TO"), Element(body, "FROM"), Element(body, "SUBJECT"), Element(body, "BODY"));
					return "";
				case "350":
					output.WriteLine("script log: {0}", Element(body, "MSG"));
					return "";
				default:
					throw new ArgumentException(String.Format("Unknown request {0}", id));
			}
		}

		/// <summary>
		/// The external API: the servers of a group (and its child groups), the monitors of a
		/// computer, and acknowledging an alert.
		/// </summary>
		private string HandleAPI(string command, NameValueCollection arguments)
		{
			switch (command)
			{
				case "GET_SERVER_LIST":
					List<string> groups = new List<string> { arguments["GID"] };
					for (int i = 0; "1" == arguments["ALL"] && i < groups.Count; i++)
						groups.AddRange(database.DocumentElement.SelectNodes(String.Format("group[@parent='{0}']", groups[i])).Cast<XmlElement>().Select(g => g.GetAttribute("ID")));
					return "<servers>" + String.Concat(database.DocumentElement.SelectNodes("server").Cast<XmlElement>()
						.Where(server => "0" == arguments["GID"] || groups.Contains(server.GetAttribute("group"))).Select(server => server.OuterXml)) + "</servers>";
				case "GET_MONITOR_INFO":
					return "<monitors>" + String.Concat(database.DocumentElement.SelectNodes(String.Format("monitor[@computer='{0}']", arguments["CID"])).Cast<XmlElement>().Select(monitor => monitor.OuterXml)) + "</monitors>";
				case "ACK_ALERT":
					XmlElement alert = Find(String.Format("alert[@ERRID='{0}']", arguments["ERRID"]));
					alert.SetAttribute("ackedBy", arguments["ACKBY"]);
					alert.SetAttribute("acked", arguments["ACKALERTS"]);
					return "OK";
				default:
					throw new ArgumentException(String.Format("Unknown API command {0}", command));
			}
		}

		/// <summary>
		/// The database's element at that path; an error when there is none.
		/// </summary>
		private XmlElement Find(string path)
		{
			XmlElement element = (XmlElement)database.DocumentElement.SelectSingleNode(path);
			if (null == element)
				throw new ArgumentException(String.Format("No {0}", path));
			return element;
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
			MonitoringService service = new MonitoringService(port, 1 < args.Length ? args[1] : null);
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
