/*
 * Tests ASP.NET page handling end to end by speaking raw HTTP to a running worker and checking
 * status, headers and body text. A shared fixture writes an inline page, a redirect, a throwing
 * page, a handler, an output-cached page and a code-behind page, then starts one worker that every
 * test in the class reuses. The reload test builds its own worker, so stopping and starting its
 * site does not disturb the shared one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace JwsHttpd.Tests
{
	public sealed class AspNetSite : IDisposable
	{
		public readonly Worker Worker = new Worker("root=/ {www}\n");

		public AspNetSite()
		{
			// The page echoes the query name, the method, form field a and the length of form
			// field big, so one page covers GET, small POST and large POST; a GET with no form
			// renders "a= big=0".
			Worker.File_("hello.aspx", "<%@ Page Language=\"C#\" %>Hello <%= Request.QueryString[\"name\"] %> <%= Request.HttpMethod %> a=<%= Request.Form[\"a\"] %> big=<%= (Request.Form[\"big\"] ?? \"\").Length %>");
			Worker.File_("code.aspx", "<%@ Page Language=\"C#\" Inherits=\"Demo.CodePage\" %>");
			Worker.File_("redirect.aspx", "<% Response.Redirect(\"/hello.aspx?name=moved\"); %>");
			Worker.File_("error.aspx", "<% throw new InvalidOperationException(\"boom\"); %>");
			Worker.File_("h.ashx", "<%@ WebHandler Language=\"C#\" Class=\"H\" %>\npublic class H : System.Web.IHttpHandler { public bool IsReusable { get { return true; } } public void ProcessRequest(System.Web.HttpContext c) { c.Response.ContentType = \"text/plain\"; c.Response.Write(\"handler \" + c.Request.Path); } }");
			Worker.File_("cached.aspx", "<%@ Page Language=\"C#\" %><%@ OutputCache Duration=\"60\" VaryByParam=\"none\" Location=\"Any\" %>cached page rendered at ticks=<%= DateTime.Now.Ticks %>");
			string source = Worker.File_("Demo.cs", "namespace Demo { public class CodePage : System.Web.UI.Page { protected override void OnLoad(System.EventArgs e) { Response.Write(\"from code-behind\"); } } }");
			Directory.CreateDirectory(Path.Combine(Worker.Www, "bin"));
			// Compiles Demo.cs into bin/Demo.dll and waits for the compiler before Start, so the
			// assembly that code.aspx inherits from already exists when the site loads.
			Process.Start(new ProcessStartInfo("mcs", "-t:library -r:System.Web.dll -out:" + Path.Combine(Worker.Www, "bin", "Demo.dll") + " " + source) { UseShellExecute = false }).WaitForExit();
			Worker.Start();
		}

		public void Dispose()
		{
			Worker.Dispose();
		}
	}

	/// <summary>Job 22: ASP.NET pages in the site's application domain.</summary>
	public class AspNetTests : IClassFixture<AspNetSite>
	{
		private readonly Worker worker;

		public AspNetTests(AspNetSite site)
		{
			worker = site.Worker;
		}

		/// <summary>
		/// Both requests share one TcpClient, so the second answer shows that the connection stayed
		/// open after the first response and that the page ran again with the new query.
		/// </summary>
		[Fact]
		public void InlinePageTwiceOnOneConnection()
		{
			using (TcpClient client = Http.Connect(worker.Port))
			{
				Stream stream = client.GetStream();
				Http.Write(stream, "GET /hello.aspx?name=Ann HTTP/1.1\r\nHost: a\r\n\r\n");
				Response first = Http.Read(stream);
				Assert.Equal(200, first.Status);
				Assert.Equal("Hello Ann GET a= big=0", first.Text);
				Http.Write(stream, "GET /hello.aspx?name=Bob HTTP/1.1\r\nHost: a\r\n\r\n");
				Assert.Equal("Hello Bob GET a= big=0", Http.Read(stream).Text);
			}
		}

		[Fact]
		public void CodeBehindFromBin()
		{
			Assert.Equal("from code-behind", worker.Get("/code.aspx").Text);
		}

		[Fact]
		public void PostForms()
		{
			string small = "a=1";
			Assert.Equal("Hello  POST a=1 big=0", Post(small).Text);
			// The 20000-character field makes the body far larger than in the first case; the page
			// reports the field's length back, so big=20000 shows the whole body reached the page.
			string big = "a=2&big=" + new string('x', 20000);
			Assert.Equal("Hello  POST a=2 big=20000", Post(big).Text);
		}

		private Response Post(string form)
		{
			// form.Length serves as the byte count only because the form is plain ASCII.
			return Http.Send(worker.Port, "POST /hello.aspx HTTP/1.1\r\nHost: a\r\nConnection: close\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + form.Length + "\r\n\r\n" + form);
		}

		[Fact]
		public void RedirectErrorAndHandler()
		{
			Response redirect = worker.Get("/redirect.aspx");
			Assert.Equal(302, redirect.Status);
			// EndsWith accepts the target whether Location is written absolute or relative.
			Assert.EndsWith("/hello.aspx?name=moved", redirect["Location"]);
			Response error = worker.Get("/error.aspx");
			Assert.Equal(500, error.Status);
			Assert.Contains("boom", error.Text);
			Assert.Equal("handler /h.ashx", worker.Get("/h.ashx").Text);
			Assert.Equal(404, worker.Get("/missing.aspx").Status);
		}

		[Fact]
		public void OutputCacheServedFromResponseCache()
		{
			Response first = worker.Get("/cached.aspx");
			// X-AspNet-Version comes from a page that actually ran, so its absence on the second
			// response marks a copy served from the cache.
			Assert.NotNull(first["X-AspNet-Version"]);
			// The server stores the response when the request is handed back, after it was sent.
			System.Threading.Thread.Sleep(300);
			Response second = worker.Get("/cached.aspx");
			Assert.Equal(first.Text, second.Text);
			Assert.Null(second["X-AspNet-Version"]);
		}
	}

	public class AspNetReloadTests
	{
		[Fact]
		public void StopAndStartRecreateTheDomain()
		{
			using (Worker worker = new Worker("root=/ {www}\n"))
			{
				// The page prints its application domain's friendly name; a different name after
				// stop and start shows that a new domain was created rather than the old one
				// reused.
				worker.File_("hello.aspx", "<%@ Page Language=\"C#\" %>domain <%= AppDomain.CurrentDomain.FriendlyName %>");
				worker.Start();
				string before = worker.Get("/hello.aspx").Text;
				worker.Command("stop site0");
				worker.WaitFor("Asp.net application domain unloaded");
				worker.Command("start site0");
				worker.WaitFor("Load or reload site: site0");
				string after = worker.Get("/hello.aspx").Text;
				Assert.StartsWith("domain ", after);
				Assert.NotEqual(before, after);
				// Ending with exit and a zero exit code checks that the worker still shuts down
				// cleanly after the domain was reloaded.
				worker.Command("exit");
				Assert.Equal(0, worker.WaitExit());
			}
		}
	}
}
