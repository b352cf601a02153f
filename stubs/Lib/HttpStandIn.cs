// What the server stand-ins (stubs/Service, stubs/WebService) share: listening on 127.0.0.1 at
// a port and answering each request on the thread pool.
using System;
using System.Net;
using System.Threading;

namespace Stubs
{
	public abstract class HttpStandIn
	{
		private readonly HttpListener listener = new HttpListener();

		protected HttpStandIn(int port)
		{
			listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
		}

		public void Start()
		{
			listener.Start();
			new Thread(Listen) { IsBackground = true }.Start();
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

		protected abstract void Answer(HttpListenerContext context);
	}
}
