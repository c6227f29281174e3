/*
 * Checks the reverse proxy against in-process backends. Each backend handler gets the forwarded
 * request head, the body and the stream, and writes a raw HTTP reply. Echo's reply names the
 * backend and repeats the request line and Host. From that the tests check path mapping, Host
 * rewriting, Location rewriting, four body framings, spreading across two backends, and a 502 when
 * a backend cannot be reached.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Xunit;

namespace JwsHttpd.Tests
{
	/// <summary>Job 20: the reverse proxy.</summary>
	public class ProxyTests
	{
		/// <summary>
		/// The name argument tags which backend answered; TwoBackendsAndOneDown reads it back as
		/// the first word of the body.
		/// </summary>
		private static void Echo(string head, byte[] body, System.IO.Stream stream, string name)
		{
			string[] lines = head.Split('\n');
			// When the head has no Host line, "Host: none" goes into the text in its place.
			string host = Array.Find(lines, l => l.StartsWith("Host:")) ?? "Host: none";
			string text = name + " " + lines[0] + " " + host + " body=" + Encoding.ASCII.GetString(body);
			Backend.Write(stream, "HTTP/1.1 200 OK\r\nServer: backend\r\nContent-Length: " + text.Length + "\r\n\r\n" + text);
		}

		[Fact]
		public void GetAndPostReachTheMappedPath()
		{
			using (Backend backend = new Backend((h, b, s) => Echo(h, b, s, "one")))
			using (Worker worker = new Worker("root=/ {www}\nproxy=/p/ 127.0.0.1:" + backend.Port + "/b/\n").Start())
			{
				Response get = worker.Get("/p/x.txt?q=1");
				Assert.Equal(200, get.Status);
				// The /p/ prefix is replaced by /b/ and the query is kept. Host is rewritten to
				// the backend's own address rather than the client's "localhost".
				Assert.Equal("one GET /b/x.txt?q=1 HTTP/1.1 Host: 127.0.0.1:" + backend.Port + " body=", get.Text);
				// The backend sent "Server: backend", so this prefix shows that the proxy puts its
				// own Server header in place of the backend's.
				Assert.StartsWith("Quarino/", get["Server"]);
				Response post = Http.Send(worker.Port, "POST /p/form HTTP/1.1\r\nHost: a\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: 7\r\n\r\na=1&b=2");
				Assert.EndsWith("body=a=1&b=2", post.Text);
			}
		}

		[Fact]
		public void LocationRewrittenToTheClientsView()
		{
			// The closure reads port when a request arrives, not when it is built. It is 0 until
			// set just below, and no request is made before then.
			int port = 0;
			using (Backend backend = new Backend((h, b, s) => Backend.Write(s, "HTTP/1.1 302 Found\r\nLocation: http://127.0.0.1:" + port + "/b/next\r\nContent-Length: 0\r\n\r\n")))
			using (Worker worker = new Worker("root=/ {www}\nproxy=/p/ 127.0.0.1:" + backend.Port + "/b/\n").Start())
			{
				port = backend.Port;
				Response response = Http.Send(worker.Port, "GET /p/old HTTP/1.1\r\nHost: www.site.test\r\nConnection: close\r\n\r\n");
				Assert.Equal(302, response.Status);
				// The backend's host and port are swapped for the client's Host value while the
				// path /b/next stays as sent. The reverse mapping to /p/ is not applied.
				Assert.Equal("http://www.site.test/b/next", response["Location"]);
			}
		}

		[Theory]
		[InlineData("length")]
		[InlineData("chunked")]
		[InlineData("close")]
		[InlineData("split")]
		public void BodyFraming(string framing)
		{
			// The body is 20003 characters, large enough to need more than one read, and it ends
			// in a marker that shows nothing was cut off.
			string body = new string('z', 20000) + "end";
			using (Backend backend = new Backend((h, b, s) =>
			{
				if (framing == "chunked")
				{
					Backend.Write(s, "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n");
					// 4e20 is hexadecimal for 20000, the length of this first chunk; the next
					// chunk is the 3-byte "end", then the zero-length last chunk.
					Backend.Write(s, "4e20\r\n" + body.Substring(0, 20000) + "\r\n");
					Backend.Write(s, "3\r\nend\r\n0\r\n\r\n");
				}
				else if (framing == "close")
				{
					// HTTP/1.0 with no length header: the proxy can only find the body's end when
					// the backend closes the connection.
					Backend.Write(s, "HTTP/1.0 200 OK\r\nConnection: close\r\n\r\n" + body);
				}
				else if (framing == "split")
				{
					// The header block comes in three writes 300 ms apart, so the proxy must
					// gather a partial head before it parses it.
					Backend.Write(s, "HTTP/1.1 200 OK\r\nX-One: 1\r\n");
					Thread.Sleep(300);
					Backend.Write(s, "X-Two: 2\r\nContent-Length: " + body.Length + "\r\n");
					Thread.Sleep(300);
					Backend.Write(s, "\r\n" + body);
				}
				else
				{
					Backend.Write(s, "HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
				}
				// The handler waits 200 ms before it returns.
				Thread.Sleep(200);
			}))
			using (Worker worker = new Worker("root=/ {www}\nproxy=/p/ 127.0.0.1:" + backend.Port + "/\n").Start())
			{
				Response response = worker.Get("/p/x");
				Assert.Equal(200, response.Status);
				Assert.Equal(body, response.Text);
				if (framing == "split")
					Assert.Equal("2", response["X-Two"]);
			}
		}

		[Fact]
		public void TwoBackendsAndOneDown()
		{
			using (Backend one = new Backend((h, b, s) => Echo(h, b, s, "one")))
			using (Backend two = new Backend((h, b, s) => Echo(h, b, s, "two")))
			using (Worker worker = new Worker("root=/ {www}\nproxy=/p/ 127.0.0.1:" + one.Port + "/,127.0.0.1:" + two.Port + "/\nproxy=/down/ 127.0.0.1:" + Worker.FreePort() + "/\n").Start())
			{
				HashSet<string> seen = new HashSet<string>();
				// Up to 30 requests are sent, stopping once both names are seen, so the test does
				// not depend on the order the proxy uses.
				for (int i = 0; i < 30 && seen.Count < 2; i++)
					seen.Add(worker.Get("/p/x").Text.Split(' ')[0]);
				Assert.Equal(new HashSet<string> { "one", "two" }, seen);
				// /down/ points at a port that was free when it was probed and has no listener, so
				// the connect fails and the proxy answers 502.
				Assert.Equal(502, worker.Get("/down/x").Status);
			}
		}
	}
}
