// Shared by the stand-ins for outside HTTP servers (the WordPress site and the licensing service): a small
// HTTP server on this machine's loopback address.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace QuaviLix.Stubs
{
	public abstract class LoopbackServer : IDisposable
	{
		readonly HttpListener listener = new HttpListener();

		public int Port { get; }
		public string Url => $"http://127.0.0.1:{Port}";

		/// <summary>
		/// Listens on the given port, or on a free one when the port is 0.
		/// </summary>
		protected LoopbackServer(int port)
		{
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			Port = port;
			listener.Prefixes.Add(Url + "/");
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Answers one request: its status and its JSON body.
		/// </summary>
		protected abstract (int Status, string Body) Handle(HttpListenerRequest request, string body, WebHeaderCollection responseHeaders);

		void Serve()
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
				string body;
				using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
				(int Status, string Body) answer;
				var headers = new WebHeaderCollection();
				try
				{
					answer = Handle(context.Request, body, headers);
				}
				catch (Exception e)
				{
					answer = (500, "{\"code\":\"internal_server_error\",\"message\":" + Newtonsoft.Json.JsonConvert.ToString(e.Message) + "}");
				}
				var bytes = Encoding.UTF8.GetBytes(answer.Body ?? "");
				context.Response.StatusCode = answer.Status;
				context.Response.ContentType = "application/json; charset=UTF-8";
				foreach (string name in headers) context.Response.Headers[name] = headers[name];
				context.Response.ContentLength64 = bytes.Length;
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		public void Dispose() => listener.Close();
	}
}
