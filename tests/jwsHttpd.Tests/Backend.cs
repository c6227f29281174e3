/*
 * Listens on a loopback port that the system picks, and serves each accepted connection on its own
 * background thread. That thread parses one request and passes head, body and stream to the test's
 * callback. The callback has to write its full response before it returns, because the connection
 * is disposed right afterwards. Stopping the listener makes the accept loop throw a
 * SocketException, which ends it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JwsHttpd.Tests
{
	/// <summary>
	/// A loopback HTTP backend for the proxy tests: it reads each request (head and
	/// Content-Length body) and lets the test write the raw response bytes.
	/// </summary>
	public sealed class Backend : IDisposable
	{
		public readonly int Port;
		private readonly TcpListener listener;

		public Backend(Action<string, byte[], Stream> answer)
		{
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// Port 0 asked the system for any free port; the chosen one is read back here.
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = listener.AcceptTcpClient();
						new Thread(() => Serve(client, answer)) { IsBackground = true }.Start();
					}
				}
				catch (SocketException)
				{
				}
			}) { IsBackground = true }.Start();
		}

		private static void Serve(TcpClient client, Action<string, byte[], Stream> answer)
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				StringBuilder head = new StringBuilder();
				int length = 0;
				// Stops at the blank line that ends the head, or at end of stream, where ReadLine
				// returns null.
				for (string line; !string.IsNullOrEmpty(line = Http.ReadLine(stream)); )
				{
					head.Append(line).Append("\n");
					// "Content-Length:" is 15 characters, so Substring(15) leaves the value;
					// without the header, length stays 0 and no body is read.
					if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
						length = int.Parse(line.Substring(15).Trim());
				}
				byte[] body = new byte[length];
				// Read may return fewer bytes than asked, so this loops until the whole body is
				// in.
				for (int read = 0; read < length; )
					read += stream.Read(body, read, length - read);
				answer(head.ToString(), body, stream);
			}
		}

		public static void Write(Stream stream, string text)
		{
			byte[] data = Encoding.ASCII.GetBytes(text);
			stream.Write(data, 0, data.Length);
			stream.Flush();
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
