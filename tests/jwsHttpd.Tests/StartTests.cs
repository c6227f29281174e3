/*
 * Checks a basic start: serving two static files with their content types, a clean exit on the
 * exit command, and a 500 with connection close for a malformed request line. It also checks that
 * a config with no site makes the process end with exit code 1 and an error message.
 */
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace JwsHttpd.Tests
{
	/// <summary>Job 1 and the start issue: start, serve files, malformed requests, exit.</summary>
	public class StartTests
	{
		[Fact]
		public void ServesFilesAndExitsCleanly()
		{
			using (Worker worker = new Worker("root=/ {www}\n"))
			{
				worker.File_("a.txt", "hello world");
				worker.File_("b.css", "body { color: red; }");
				worker.Start();
				Response a = worker.Get("/a.txt");
				Response b = worker.Get("/b.css");
				Assert.Equal(200, a.Status);
				Assert.Equal("hello world", a.Text);
				Assert.Equal("text/plain", a["Content-Type"]);
				Assert.Equal("body { color: red; }", b.Text);
				Assert.Equal("text/css", b["Content-Type"]);
				// exit is typed on the master's standard input. The master must then end with code
				// 0, and no crash text may appear in the combined output.
				worker.Command("exit");
				Assert.Equal(0, worker.WaitExit());
				Assert.DoesNotContain("Native Crash", worker.Output());
			}
		}

		[Fact]
		public void MalformedRequestGetsErrorPageAndClose()
		{
			using (Worker worker = new Worker("root=/ {www}\n").Start())
			using (TcpClient client = Http.Connect(worker.Port))
			{
				// The request line has no HTTP version and there is no Host, which makes it
				// malformed.
				Http.Write(client.GetStream(), "GET /\r\n\r\n");
				Response response = Http.Read(client.GetStream());
				Assert.Equal(500, response.Status);
				Assert.Equal("close", response["Connection"]);
				Assert.True(Http.Closed(client));
			}
		}

		[Fact]
		public void WithoutSiteExitsWithOne()
		{
			// new Worker() writes no site file, so startup has nothing to serve and must fail.
			using (Worker worker = new Worker().Start())
			{
				Assert.Equal(1, worker.WaitExit());
				Assert.Contains("Can't found site in the configuration Directory", worker.Output());
			}
		}
	}
}
