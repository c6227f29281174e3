/*
 * Runs PHP pages through a FastCGI backend. That backend is either a real php-cgi bound to a TCP
 * port or a Unix socket, or a fake loopback server that replies with hand-built records. The
 * shared page prints request variables, so one body shows method, query, client address, script
 * path, posted length and X-Real-URI. The fake-server tests cover a final empty stdout record, a
 * reply cut off mid-header and an unreachable backend, and check whether the worker answers,
 * closes the connection, or both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace JwsHttpd.Tests
{
	/// <summary>Job 21: PHP pages through Debian's php-cgi as the FastCGI server.</summary>
	public class FastCgiTests
	{
		/// <summary>
		/// Missing values print as empty through ??, so real= stays empty when no X-Real-URI header
		/// reaches PHP.
		/// </summary>
		private const string Page = "<?php header('X-Test: yes'); echo 'method=', $_SERVER['REQUEST_METHOD'], ' q=', $_SERVER['QUERY_STRING'] ?? '', ' remote=', $_SERVER['REMOTE_ADDR'], ' script=', $_SERVER['SCRIPT_FILENAME'], ' post=', strlen($_POST['a'] ?? ''), ' real=', $_SERVER['HTTP_X_REAL_URI'] ?? '';";

		private static Process Php(string bind)
		{
			Process php = Process.Start(new ProcessStartInfo("php-cgi", "-b " + bind) { UseShellExecute = false });
			for (int i = 0; i < 50 && !(bind.StartsWith("/") ? File.Exists(bind) : CanConnect(int.Parse(bind.Split(':')[1]))); i++)
				Thread.Sleep(100);
			return php;
		}

		private static bool CanConnect(int port)
		{
			try
			{
				using (new TcpClient("127.0.0.1", port))
					return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		[Fact]
		public void PhpPageOverTcp()
		{
			int port = Worker.FreePort();
			Process php = Php("127.0.0.1:" + port);
			try
			{
				using (Worker worker = new Worker("root=/ {www}\nfastcgi=.php, php5|tcp:127.0.0.1:" + port + "\n"))
				{
					string script = worker.File_("i.php", Page);
					worker.Start();
					Response response = worker.Get("/i.php?x=1");
					Assert.Equal(200, response.Status);
					Assert.Equal("yes", response["X-Test"]);
					// The FastCGI reply carries no length, so the worker relays it chunked.
					Assert.Equal("chunked", response["Transfer-Encoding"]);
					Assert.Equal("method=GET q=x=1 remote=127.0.0.1 script=" + script + " post=0 real=", response.Text);
				}
			}
			finally
			{
				php.Kill();
			}
		}

		[Fact]
		public void PostStatusStderrAndUnixSocket()
		{
			string path = Path.Combine(Path.GetTempPath(), "php-" + Guid.NewGuid().ToString("N") + ".sock");
			Process php = Php(path);
			try
			{
				using (Worker worker = new Worker("root=/ {www}\nfastcgi=php|socket:" + path + "\n"))
				{
					worker.File_("i.php", Page);
					// The Status header sets the 404, and error_log writes to PHP's stderr, which
					// the test later expects in the worker's output.
					worker.File_("s.php", "<?php header('Status: 404 Not Found'); error_log('php says hello'); echo 'missing';");
					worker.Start();
					// Both sizes must arrive whole; post= followed by the size shows the full body
					// passed through to PHP.
					foreach (int size in new[] { 10, 20000 })
					{
						string form = "a=" + new string('v', size);
						Response post = Http.Send(worker.Port, "POST /i.php HTTP/1.1\r\nHost: a\r\nConnection: close\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + form.Length + "\r\n\r\n" + form);
						Assert.Contains("method=POST q= remote=127.0.0.1", post.Text);
						Assert.Contains(" post=" + size + " ", post.Text);
					}
					Response status = worker.Get("/s.php");
					Assert.Equal(404, status.Status);
					Assert.Equal("missing", status.Text);
					worker.WaitFor("php says hello");
				}
			}
			finally
			{
				php.Kill();
				File.Delete(path);
			}
		}

		/// <summary>A FastCGI server that reads the request until it pauses, then writes reply and closes.</summary>
		private static TcpListener FakeServer(byte[] reply)
		{
			TcpListener fake = new TcpListener(System.Net.IPAddress.Loopback, 0);
			fake.Start();
			new Thread(() =>
			{
				using (TcpClient backend = fake.AcceptTcpClient())
				{
					// The 500 ms timeout turns a pause in the request into an IOException, which
					// ends the read loop so the reply can be written.
					backend.ReceiveTimeout = 500;
					try
					{
						while (backend.GetStream().Read(new byte[4096], 0, 4096) > 0)
						{
						}
					}
					catch (IOException)
					{
					}
					backend.GetStream().Write(reply, 0, reply.Length);
					// Shutting down only the sending side gives the worker an orderly end of
					// stream, and the sleep keeps the socket from being disposed at once.
					backend.Client.Shutdown(SocketShutdown.Send);
					Thread.Sleep(3000);
				}
			}) { IsBackground = true }.Start();
			return fake;
		}

		private static byte[] Record(byte type, string content)
		{
			byte[] data = System.Text.Encoding.ASCII.GetBytes(content);
			// Builds a FastCGI record header: version 1, the type, request id 1 in two bytes, the
			// content length big-endian in two bytes, then zero padding and a reserved byte; 30
			// bytes of content give length bytes 0 and 30.
			return new byte[] { 1, type, 0, 1, (byte)(data.Length >> 8), (byte)data.Length, 0, 0 }.Concat(data).ToArray();
		}

		[Fact]
		public void EmptyStdoutRecordBeforeTheEndOfRequest()
		{
			// Type 6 is stdout and type 3 is end-request with its 8-byte body; the empty stdout
			// record before the end must not cut off "hi".
			byte[] reply = Record(6, "Content-Type: text/plain\r\n\r\nhi").Concat(Record(6, "")).Concat(Record(3, "\0\0\0\0\0\0\0\0")).ToArray();
			TcpListener fake = FakeServer(reply);
			using (Worker worker = new Worker("root=/ {www}\nfastcgi=php|tcp:127.0.0.1:" + ((System.Net.IPEndPoint)fake.LocalEndpoint).Port + "\n"))
			{
				worker.File_("i.php", Page);
				worker.Start();
				Response response = worker.Get("/i.php");
				Assert.Equal("chunked", response["Transfer-Encoding"]);
				Assert.Equal("hi", response.Text);
			}
			fake.Stop();
		}

		[Fact]
		public void ServerClosingMidReplyEndsTheRequest()
		{
			// Half a record header, then an orderly close.
			TcpListener fake = FakeServer(new byte[] { 1, 6, 0 });
			using (Worker worker = new Worker("root=/ {www}\nfastcgi=php|tcp:127.0.0.1:" + ((System.Net.IPEndPoint)fake.LocalEndpoint).Port + "\n"))
			{
				worker.File_("i.php", Page);
				worker.Start();
				using (TcpClient client = Http.Connect(worker.Port))
				{
					Http.Write(client.GetStream(), "GET /i.php HTTP/1.1\r\nHost: a\r\n\r\n");
					// The request ends: closed, at most after an error page.
					Response response = Http.Read(client.GetStream());
					// Either the connection closes with no response at all (null) or a 500 page
					// comes first.
					Assert.True(response == null || response.Status == 500);
					Assert.True(Http.Closed(client));
				}
			}
			fake.Stop();
		}

		[Fact]
		public void ServerDownGivesErrorAndClose()
		{
			// FreePort gives a port with nothing listening, so connecting to the backend fails and
			// the worker must answer 502 and close.
			using (Worker worker = new Worker("root=/ {www}\nfastcgi=php|tcp:127.0.0.1:" + Worker.FreePort() + "\n"))
			{
				worker.File_("i.php", Page);
				worker.Start();
				using (TcpClient client = Http.Connect(worker.Port))
				{
					Http.Write(client.GetStream(), "GET /i.php HTTP/1.1\r\nHost: a\r\n\r\n");
					Assert.Equal(502, Http.Read(client.GetStream()).Status);
					Assert.True(Http.Closed(client));
				}
			}
		}
	}
}
