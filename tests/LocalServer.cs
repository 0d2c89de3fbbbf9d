using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace HereTier.Tests
{
	/// <summary>
	/// An HTTP server on 127.0.0.1, on a port it picks, that answers each path with the status,
	/// headers and body the test gives, and counts the requests for each path.
	/// </summary>
	internal sealed class LocalServer : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly Func<string, Reply> _route;
		public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
		public readonly string Root;

		internal sealed class Reply
		{
			public int Status = 200;
			public string Body = "";
			public string[] Headers = new string[0];
		}

		public LocalServer(Func<string, Reply> route)
		{
			_route = route;
			Root = FreeRoot();
			_listener.Prefixes.Add(Root);
			_listener.Start();
			Task.Run(Serve);
		}

		private async Task Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try { context = await _listener.GetContextAsync(); }
				catch (Exception) { return; }
				string path = context.Request.Url.AbsolutePath;
				Hits.AddOrUpdate(path, 1, (p, n) => n + 1);
				Reply reply = _route(path);
				context.Response.StatusCode = reply.Status;
				for (int i = 0; i < reply.Headers.Length; i += 2)
					context.Response.Headers[reply.Headers[i]] = reply.Headers[i + 1];
				byte[] body = Encoding.UTF8.GetBytes(reply.Body);
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		/// <summary>
		/// A root on 127.0.0.1 at a port that was free a moment ago: a server listens there, and
		/// where a test starts none, nothing answers.
		/// </summary>
		public static string FreeRoot()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return "http://127.0.0.1:" + port + "/";
		}

		public int HitsOf(string path)
		{
			int n;
			return Hits.TryGetValue(path, out n) ? n : 0;
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}
}
