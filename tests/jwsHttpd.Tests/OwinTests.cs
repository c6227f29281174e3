/*
 * Runs a site whose owinmain entry points at a class compiled by the test. OwinWorker writes the
 * App source, compiles it into the site's bin folder and only then starts the worker, so the
 * assembly is present at startup. One test checks that GET and POST data reach the OWIN
 * environment and that the status and headers set by the app come back. The other test names a
 * method that does not exist and expects a 500 and a log line.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace JwsHttpd.Tests
{
	/// <summary>Job 23: a site's OWIN entry (owinmain), compiled by the test into the site's bin/.</summary>
	public class OwinTests
	{
		/// <summary>
		/// The app echoes method, path, query, the first Host value and the request body as UTF-8
		/// text. It also sets status 201 and an X-Owin header, so each part of the round trip can
		/// be checked.
		/// </summary>
		private const string App = @"using System.Collections.Generic; using System.IO; using System.Text; using System.Threading.Tasks;
namespace Demo {
	public static class Startup {
		public static Task Invoke(IDictionary<string, object> env) {
			string body = new StreamReader((Stream)env[""owin.RequestBody""]).ReadToEnd();
			string text = env[""owin.RequestMethod""] + "" "" + env[""owin.RequestPath""] + ""?"" + env[""owin.RequestQueryString""] + "" "" + ((IDictionary<string, string[]>)env[""owin.RequestHeaders""])[""Host""][0] + "" body="" + body;
			IDictionary<string, string[]> headers = (IDictionary<string, string[]>)env[""owin.ResponseHeaders""];
			headers[""X-Owin""] = new[] { ""yes"" };
			headers[""Content-Type""] = new[] { ""text/plain"" };
			env[""owin.ResponseStatusCode""] = 201;
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			((Stream)env[""owin.ResponseBody""]).Write(bytes, 0, bytes.Length);
			return Task.FromResult(0);
		}
	}
}";

		private static Worker OwinWorker(string entry)
		{
			Worker worker = new Worker("root=/ {www}\nowinmain=" + entry + "\n");
			string source = worker.File_("App.cs", App);
			Directory.CreateDirectory(Path.Combine(worker.Www, "bin"));
			// Compilation is awaited before Start, so bin/Demo.dll exists when the worker loads
			// the site.
			Process.Start(new ProcessStartInfo("mcs", "-t:library -out:" + Path.Combine(worker.Www, "bin", "Demo.dll") + " " + source) { UseShellExecute = false }).WaitForExit();
			return worker.Start();
		}

		[Fact]
		public void EntryServesGetAndPost()
		{
			using (Worker worker = OwinWorker("Demo.Startup.Invoke"))
			{
				Response get = worker.Get("/any/path.aspx?x=1");
				Assert.Equal(201, get.Status);
				Assert.Equal("yes", get["X-Owin"]);
				// The app writes the "?" itself, so "x=1" shows that owin.RequestQueryString
				// carries the query without its question mark. localhost comes from Get's default
				// Host.
				Assert.Equal("GET /any/path.aspx?x=1 localhost body=", get.Text);
				Response post = Http.Send(worker.Port, "POST /form HTTP/1.1\r\nHost: h\r\nConnection: close\r\nContent-Length: 9\r\n\r\nname=owin");
				// This request has no query, so nothing follows the "?"; the Host value is the "h"
				// sent here.
				Assert.Equal("POST /form? h body=name=owin", post.Text);
			}
		}

		[Fact]
		public void WrongEntryGivesErrorPage()
		{
			using (Worker worker = OwinWorker("Demo.Startup.Missing"))
			{
				Response response = worker.Get("/page.aspx");
				Assert.Equal(500, response.Status);
				// The 500 alone cannot tell a missing entry from other failures; the log line pins
				// down the cause.
				worker.WaitFor("OWIN entry 'Demo.Startup.Missing' was not found");
			}
		}
	}
}
