/*
 * Gives the tests a minimal HTTP/1.1 client over TcpClient. Send opens a connection, writes one
 * request and reads one response, while Connect, Write and Read let a test reuse one connection
 * for several exchanges. Read parses the status line and headers into a Response, then takes the
 * body by Content-Length, by chunks or up to the close. Lines are read a byte at a time, so
 * nothing past one response is consumed before the next Read on the same stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace JwsHttpd.Tests
{
	public sealed class Response
	{
		public int Status;
		public string StatusLine = "";
		public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public byte[] Body = new byte[0];

		public string Text
		{
			get { return Encoding.UTF8.GetString(Body); }
		}

		public string this[string header]
		{
			// Lookup ignores case and gives null for a header that was not sent.
			get { return Headers.TryGetValue(header, out string value) ? value : null; }
		}
	}

	/// <summary>Raw HTTP/1.1 over a loopback socket, so every byte the worker sends is seen.</summary>
	public static class Http
	{
		public static Response Send(int port, string request, byte[] body = null, string address = "127.0.0.1")
		{
			using (TcpClient client = Connect(port, address))
			{
				NetworkStream stream = client.GetStream();
				Write(stream, request, body);
				// A HEAD response has no body, so reading stops after the headers.
				return Read(stream, request.StartsWith("HEAD"));
			}
		}

		public static TcpClient Connect(int port, string address = "127.0.0.1")
		{
			TcpClient client = new TcpClient(address, port);
			// The 15 s timeout makes a silent worker fail the test with an IOException instead of
			// hanging it.
			client.ReceiveTimeout = 15000;
			return client;
		}

		public static void Write(Stream stream, string request, byte[] body = null)
		{
			byte[] head = Encoding.ASCII.GetBytes(request);
			stream.Write(head, 0, head.Length);
			if (body != null)
				stream.Write(body, 0, body.Length);
			stream.Flush();
		}

		/// <summary>Reads one response: by Content-Length, chunked, or up to the close.</summary>
		public static Response Read(Stream stream, bool headOnly = false)
		{
			Response response = new Response();
			string line = ReadLine(stream);
			// Null means the peer closed before sending any status line.
			if (line == null)
				return null;
			response.StatusLine = line;
			string[] parts = line.Split(' ');
			response.Status = int.Parse(parts[1].Split('.')[0]);
			while (!string.IsNullOrEmpty(line = ReadLine(stream)))
			{
				int colon = line.IndexOf(':');
				// Lines without a colon are skipped, and a repeated header keeps its last value.
				if (colon > 0)
					response.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
			}
			// These statuses carry no body.
			if (headOnly || response.Status == 304 || response.Status == 100)
				return response;
			MemoryStream body = new MemoryStream();
			if (response["Content-Length"] != null)
			{
				Copy(stream, body, long.Parse(response["Content-Length"]));
			}
			else if (string.Equals(response["Transfer-Encoding"], "chunked", StringComparison.OrdinalIgnoreCase))
			{
				// Each size line is hex, possibly followed by ";extensions", so "1a" copies 26
				// bytes; the trailing ReadLine eats the CRLF after the data, and size 0 ends the
				// loop.
				for (long size; (size = Convert.ToInt64(ReadLine(stream).Split(';')[0].Trim(), 16)) > 0; ReadLine(stream))
					Copy(stream, body, size);
				// Skips trailer lines up to the blank line that ends the message.
				while (!string.IsNullOrEmpty(ReadLine(stream)))
				{
				}
			}
			else
			{
				// With neither a length nor chunking, the body runs until the peer closes.
				Copy(stream, body, long.MaxValue);
			}
			response.Body = body.ToArray();
			return response;
		}

		private static void Copy(Stream from, Stream to, long count)
		{
			byte[] buffer = new byte[65536];
			while (count > 0)
			{
				// Math.Min keeps the cast to int safe even when count is long.MaxValue.
				int read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
				if (read <= 0)
					break;
				to.Write(buffer, 0, read);
				count -= read;
			}
		}

		public static string ReadLine(Stream stream)
		{
			StringBuilder line = new StringBuilder();
			// Each byte becomes one char, so only single-byte heads read correctly; at end of
			// stream a partial line is returned, or null if nothing was read, and a trailing CR is
			// trimmed.
			for (int b; (b = stream.ReadByte()) != '\n'; )
			{
				if (b < 0)
					return line.Length > 0 ? line.ToString() : null;
				line.Append((char)b);
			}
			return line.ToString().TrimEnd('\r');
		}

		/// <summary>True when the peer closed the connection (read returns 0 or fails).</summary>
		public static bool Closed(TcpClient client)
		{
			try
			{
				return client.GetStream().Read(new byte[1], 0, 1) <= 0;
			}
			catch (IOException)
			{
				return true;
			}
		}
	}
}
