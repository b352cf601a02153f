// The monitoring service's part for MiveRex, done in this process (named events are shared only
// inside one process under Mono): the shared view and the three events, MiveRex's Main on a
// thread, and the command / RETCODE exchange.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ServiceStandIn
{
	public class MiveRexHost
	{
		public const uint StillRunning = UInt32.MaxValue;
		private const int viewSize = 4096;
		private readonly string name = "MiveRex" + Guid.NewGuid().ToString("N");
		private readonly object exchangeLock = new object();
		private MemoryMappedFile map;
		private MemoryMappedViewStream view;
		private EventWaitHandle dataWritten, returnCodeRead;
		public int Pid;

		/// <summary>
		/// Starts MiveRex with the service's 15 arguments and waits for its "GO pid".
		/// </summary>
		public void Start(int servicePort, string logFile)
		{
			map = MemoryMappedFile.CreateOrOpen(name, viewSize);
			view = map.CreateViewStream(0, viewSize);
			dataWritten = new EventWaitHandle(false, EventResetMode.AutoReset, name + "Written");
			returnCodeRead = new EventWaitHandle(true, EventResetMode.AutoReset, name + "Read");
			int ownPid = Process.GetCurrentProcess().Id;
			string[] args = { "127.0.0.1", servicePort.ToString(), viewSize.ToString(), name, name + "Written", name + "Read", name + "Down",
				ownPid.ToString(), "D", logFile, "0", "50", "600", "", "0" };
			MethodInfo main = Assembly.Load("MiveRex").GetType("MiveRex.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
			Thread thread = new Thread(() => main.Invoke(null, new object[] { args }));
			thread.IsBackground = true;
			thread.Start();
			for (DateTime start = DateTime.Now; !ReadText().StartsWith("GO "); Thread.Sleep(50))
			{
				if (DateTime.Now - start > TimeSpan.FromSeconds(30))
					throw new TimeoutException("MiveRex did not say GO");
			}
			Pid = Convert.ToInt32(ReadText().Substring(3));
		}

		private string ReadText()
		{
			byte[] buffer = new byte[viewSize];
			view.Seek(0, SeekOrigin.Begin);
			view.Read(buffer, 0, viewSize);
			return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
		}

		/// <summary>
		/// Writes one line into the view, signals it and returns the number MiveRex answers.
		/// </summary>
		private uint Exchange(string text)
		{
			lock (exchangeLock)
			{
				returnCodeRead.WaitOne();
				byte[] buffer = new byte[viewSize];
				Encoding.Unicode.GetBytes(text, 0, text.Length, buffer, 0);
				view.Seek(0, SeekOrigin.Begin);
				view.Write(buffer, 0, viewSize);
				dataWritten.Set();
				returnCodeRead.WaitOne();
				byte[] answer = new byte[4];
				view.Seek(0, SeekOrigin.Begin);
				view.Read(answer, 0, 4);
				returnCodeRead.Set();
				return BitConverter.ToUInt32(answer, 0);
			}
		}

		/// <summary>
		/// Sends "NAME|arguments" and returns the key of its return value.
		/// </summary>
		public uint Send(string command)
		{
			return Exchange(command);
		}

		/// <summary>
		/// Asks RETCODE for the key until the command has finished, and returns its value.
		/// </summary>
		public uint ReturnCode(uint key)
		{
			for (DateTime start = DateTime.Now; ; Thread.Sleep(200))
			{
				uint value = Exchange(String.Format("RETCODE {0}|{1}", Pid, key));
				if (StillRunning != value || DateTime.Now - start > TimeSpan.FromMinutes(3))
					return value;
			}
		}
	}
}
