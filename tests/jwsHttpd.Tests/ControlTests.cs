/*
 * Drives a worker through control commands, Unix signals and request logging, and checks each
 * effect over HTTP or in the worker's output. Tests that reconfigure sites pick a port first and
 * pass it to both the site text and Start, so later site definitions can share that port. Signals
 * go through the kill command, aimed at the worker's or the master's process id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace JwsHttpd.Tests
{
	/// <summary>Jobs 2-4: control channel, signals, logs.</summary>
	public class ControlTests
	{
		[Fact]
		public void StopStartAndNewSite()
		{
			int port = Worker.FreePort();
			using (Worker worker = new Worker("port=" + port + "\nroot=/ {www}/one\n"))
			{
				worker.File_("one/a.txt", "one");
				worker.File_("two/a.txt", "two");
				worker.Start(port);
				Response first = worker.Get("/a.txt");
				Assert.True("one" == first.Text, first.Text + worker.Output());
				worker.Command("stop site0");
				worker.WaitFor("Stop site: site0");
				// A stopped site is still answered on its port, but with status 500.
				Assert.Equal(500, worker.Get("/a.txt").Status);
				// The site definition is rewritten before start, so the restart serves the new
				// root.
				worker.Site("site0", "port=" + port + "\nroot=/ {www}/two\n");
				worker.Command("start site0");
				worker.WaitFor("Load or reload site: site0");
				Assert.Equal("two", worker.Get("/a.txt").Text);
				// The second site shares the port and is told apart by hosts=, so its request must
				// carry Host: added.test.
				worker.Site("added", "port=" + port + "\nroot=/ {www}/one\nhosts=added.test\n");
				worker.Command("start added");
				worker.WaitFor("Load or reload site: added");
				Assert.Equal("one", worker.Get("/a.txt", host: "added.test").Text);
			}
		}

		[Fact]
		public void StatusReply()
		{
			using (Worker worker = new Worker("root=/ {www}\n").Start())
			{
				// Sent while the worker still starts: the frame waits until the channel is armed.
				worker.Command("status");
				Assert.Matches(@"status: memory=\d+ MB cpu=\d+ s", worker.WaitFor("status:"));
			}
		}

		[Theory]
		[InlineData("exit")]
		[InlineData("TERM")]
		[InlineData("INT")]
		[InlineData("USR1")]
		public void StopsWithExitCodeZero(string how)
		{
			using (Worker worker = new Worker("root=/ {www}\n").Start())
			{
				// The 404 proves the worker is serving requests before it is told to stop.
				Assert.Equal(404, worker.Get("/.x").Status);
				if (how == "exit")
					worker.Command("exit");
				else
					Signal(how, worker.WorkerPid());
				Assert.Equal(0, worker.WaitExit());
			}
		}

		[Fact]
		public void Usr2WaitsForOpenRequest()
		{
			using (Worker worker = new Worker("root=/ {www}\n"))
			{
				worker.File_("a.txt", "answered");
				worker.Start();
				using (TcpClient client = Http.Connect(worker.Port))
				{
					// Only the request line is sent, so USR2 arrives while a request is still
					// open; the answer that follows the rest of the head, and the zero exit code,
					// show the worker finished that request before leaving.
					Http.Write(client.GetStream(), "GET /a.txt HTTP/1.1\r\n");
					Thread.Sleep(500);
					Signal("USR2", worker.WorkerPid());
					Thread.Sleep(1000);
					Http.Write(client.GetStream(), "Host: a\r\n\r\n");
					Assert.Equal("answered", Http.Read(client.GetStream()).Text);
				}
				Assert.Equal(0, worker.WaitExit());
			}
		}

		[Fact]
		public void WorkerEndsWhenMasterDies()
		{
			using (Worker worker = new Worker("root=/ {www}\n").Start())
			{
				int pid = worker.WorkerPid();
				// The "master pid" line's third space-separated word is the pid; afterwards /proc
				// is polled up to 100 times 100 ms, that is 10 s, for the worker to vanish.
				Signal("KILL", int.Parse(worker.WaitFor("master pid").Split(' ')[2]));
				for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid); i++)
					Thread.Sleep(100);
				Assert.False(Directory.Exists("/proc/" + pid));
			}
		}

		[Fact]
		public void RequestLogsReachTheMaster()
		{
			int port = Worker.FreePort();
			using (Worker worker = new Worker())
			{
				worker.Site("logged", "port=" + port + "\nroot=/ {www}\nhosts=logged.test\n");
				worker.Site("quiet", "port=" + port + "\nroot=/ {www}\nhosts=quiet.test\nnolog=true\n");
				worker.File_("a.txt", "a");
				worker.Start(port);
				// A 4000-character query makes each log line long; the assertion then looks for
				// the logged site's first request, n=0.
				string query = new string('q', 4000);
				for (int i = 0; i < 9; i++)
				{
					worker.Get("/a.txt?n=" + i + query, host: "quiet.test");
					worker.Get("/a.txt?n=" + i + query, host: "logged.test");
				}
				Assert.Contains("/a.txt n=0qqq", worker.WaitFor("[site logged]"));
				// Waits for late log lines before checking that the nolog site wrote none.
				Thread.Sleep(500);
				Assert.DoesNotContain("[site quiet]", worker.Output());
			}
		}

		[Fact]
		public void WithoutMasterAsksForIt()
		{
			// Starts the server executable directly, with no master, and expects the message and
			// exit code 0.
			Process mono = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "jwsHttpd.exe"))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			});
			Assert.Contains("Please run jws.exe!", mono.StandardOutput.ReadToEnd());
			mono.WaitForExit();
			Assert.Equal(0, mono.ExitCode);
		}

		private static void Signal(string name, int pid)
		{
			Process.Start("kill", "-" + name + " " + pid).WaitForExit();
		}
	}
}
