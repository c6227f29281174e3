/*
 * Checks site rules: default documents, folder redirects, the request filter, the root guard,
 * rewrites, the info page, nofile, denied folders and blocking by address, IP allow and deny,
 * choosing a site by port, address, host and prefix, and app_offline.htm. RuleSite is a shared
 * xUnit class fixture. It writes the files and starts one worker that every SiteRuleTests test
 * reuses. The other classes each start their own worker, because their configs or their side
 * effects, such as refusing the client address, would disturb the shared one.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace JwsHttpd.Tests
{
	public sealed class RuleSite : IDisposable
	{
		/// <summary>
		/// indexes sets the order of default documents. rewrite rules take a regex, a target and an
		/// optional /i for case-insensitive matching.
		/// </summary>
		public readonly Worker Worker = new Worker(
			"root=/ {www}\n" +
			"indexes=home.htm,index.html\n" +
			"denydirs=private\n" +
			"checkquery=true\n" +
			"rewrite=^/old/(.*)$ /new/$1\n" +
			"rewrite=^/OLD/(.*)$/i /first-only/$1\n");

		public RuleSite()
		{
			Worker.File_("sub/home.htm", "home page");
			Worker.File_("sub/index.html", "index page");
			Worker.File_("plain/index.html", "built-in index");
			Worker.File_("bin/x.txt", "code");
			Worker.File_("private/x.txt", "private");
			Worker.File_("new/page.txt", "rewritten");
			// Start comes last, so every file exists before the worker begins serving.
			Worker.Start();
		}

		public void Dispose()
		{
			Worker.Dispose();
		}
	}

	/// <summary>Jobs 10, 12, 13, 17, 18: default documents, request filter, rewrite, /info, nofile.</summary>
	public class SiteRuleTests : IClassFixture<RuleSite>
	{
		/// <summary>
		/// The decoy page's text is asserted here and in DeniedFolderTests as proof that a denied
		/// path was answered with the decoy rather than the file.
		/// </summary>
		private const string Decoy = "WELCOME TO QUARINO WEB SERVER.";
		private readonly Worker worker;

		public SiteRuleTests(RuleSite site)
		{
			worker = site.Worker;
		}

		[Fact]
		public void DefaultDocumentAndFolderRedirect()
		{
			// sub/ holds both index files, and home.htm comes first in indexes, so it wins.
			Assert.Equal("home page", worker.Get("/sub/").Text);
			// A folder requested without its trailing slash gets a 302 to the slashed path instead
			// of its content.
			Response redirect = worker.Get("/sub");
			Assert.Equal(302, redirect.Status);
			Assert.Equal("/sub/", redirect["Location"]);
		}

		[Fact]
		public void RequestFilter()
		{
			// The three paths are a .git file, a config file, and a query that looks like SQL
			// injection; the last one is caught only because checkquery=true.
			foreach (string path in new[] { "/x/.git/config", "/web.config", "/a.php?id=1'%20or%20'1'='1" })
			{
				Assert.Equal(404, worker.Get(path).Status);
				// The log line carries only the path, so the query is cut off before matching.
				worker.WaitFor("Illegal read! path: " + path.Split('?')[0]);
			}
		}

		[Fact]
		public void RootGuard()
		{
			// Encoded dot-dot segments try to climb out of the root. The test only requires that
			// the answer is not a 200 and holds no passwd content.
			Response response = worker.Get("/%2e%2e/%2e%2e/%2e%2e/%2e%2e/%2e%2e/etc/passwd");
			Assert.NotEqual(200, response.Status);
			Assert.DoesNotContain("root:", response.Text);
		}

		[Fact]
		public void RewriteFirstMatchWins()
		{
			// "/old/" matches the first rule and also the second, case-insensitive one. The
			// rewritten/new/page.txt body shows that the first rule applied and the second did
			// not.
			Assert.Equal("rewritten", worker.Get("/old/page.txt").Text);
		}

		[Fact]
		public void InfoPage()
		{
			// The fixture's worker started moments earlier, so its uptime must read zero days.
			Assert.Contains("server uptime: 0 days", worker.Get("/info").Text);
		}
	}

	public class BuiltInIndexTests
	{
		[Fact]
		public void NoFileFallback()
		{
			using (Worker worker = new Worker("root=/ {www}\nnofile=/missing.aspx\n"))
			{
				// The page prints the X-Real-Uri request header; the expected text shows that the
				// server fills it with the path that was missing.
				worker.File_("missing.aspx", "<%@ Page Language=\"C#\" %>nofile page for <%= Request.Headers[\"X-Real-Uri\"] %>");
				worker.Start();
				Response response = worker.Get("/nothing/here.html");
				Assert.Equal(200, response.Status);
				Assert.Equal("nofile page for /nothing/here.html", response.Text);
			}
		}

		[Fact]
		public void BuiltInIndexList()
		{
			using (Worker worker = new Worker("root=/ {www}\n"))
			{
				// No indexes key is set, yet Default.htm is served, so it must come from a
				// built-in list of default documents.
				worker.File_("d/Default.htm", "default htm");
				worker.Start();
				Assert.Equal("default htm", worker.Get("/d/").Text);
			}
		}
	}

	/// <summary>Job 11: denied folders answer the decoy, counted until the address is refused.</summary>
	public class DeniedFolderTests
	{
		[Fact]
		public void DecoyThenRefused()
		{
			using (Worker worker = new Worker("root=/ {www}\ndenydirs=private\n"))
			{
				worker.File_("bin/x.txt", "code");
				worker.File_("a.txt", "a");
				worker.Start();
				// %62 is the percent-encoding of "b", so the encoded path must also be matched
				// after decoding. App_Data is not in denydirs, so it is denied by default.
				Assert.Contains(Decoy, worker.Get("/bin/x.txt").Text);
				Assert.Contains(Decoy, worker.Get("/%62in/x.txt").Text);
				Assert.Contains(Decoy, worker.Get("/App_Data/db.mdf").Text);
				Assert.Contains(Decoy, worker.Get("/private/x.txt").Text);
				// This connection is opened and used before the further strikes, so later on it
				// shows how an already open connection is treated.
				using (TcpClient open = Http.Connect(worker.Port))
				{
					Http.Write(open.GetStream(), "GET /a.txt HTTP/1.1\r\nHost: a\r\n\r\n");
					Assert.Equal("a", Http.Read(open.GetStream()).Text);
					// With the four denied requests above, this makes ten; after that the address
					// is blocked.
					for (int i = 0; i < 6; i++)
						worker.Get("/app_code/x.cs");
					Http.Write(open.GetStream(), "GET /a.txt HTTP/1.1\r\nHost: a\r\n\r\n");
					// The connection opened earlier gets 403 rather than being dropped.
					Assert.Equal(403, Http.Read(open.GetStream()).Status);
				}
				// A new connection from the same address is closed without an answer.
				using (TcpClient refused = Http.Connect(worker.Port))
				{
					Http.Write(refused.GetStream(), "GET /a.txt HTTP/1.1\r\nHost: a\r\n\r\n");
					Assert.True(Http.Closed(refused));
				}
			}
		}

		private const string Decoy = "WELCOME TO QUARINO WEB SERVER.";
	}

	/// <summary>Job 14: ip.allow / ip.deny.</summary>
	public class IpRuleTests
	{
		/// <summary>
		/// The client is 127.0.0.1. Cases one and two deny it by list and by wildcard. In case
		/// three it lies outside the only allowed range. In case four it is allowed, and the deny
		/// entry does not apply to it.
		/// </summary>
		[Theory]
		[InlineData("ip.deny=10.0.0.1,127.0.0.1\n", 403)]
		[InlineData("ip.deny=127.0.0.*\n", 403)]
		[InlineData("ip.allow=10.0.0.0-10.255.255.255\n", 403)]
		[InlineData("ip.allow=127.0.0.1\nip.deny=10.0.0.1\n", 200)]
		public void AllowAndDeny(string rules, int status)
		{
			using (Worker worker = new Worker("root=/ {www}\n" + rules))
			{
				worker.File_("a.txt", "a");
				worker.Start();
				Assert.Equal(status, worker.Get("/a.txt").Status);
			}
		}
	}

	/// <summary>Job 15: several sites picked by port, addr, hosts and root prefix.</summary>
	public class SeveralSitesTests
	{
		[Fact]
		public void SitesByPortAddressHostAndPrefix()
		{
			// Two ports are used: one is shared by four sites told apart by Host and prefix, the
			// other by two sites told apart by bound address.
			int one = Worker.FreePort(), two = Worker.FreePort();
			using (Worker worker = new Worker())
			{
				// Each folder's a.txt holds the folder's name, so a response body names the site
				// that served it.
				foreach (string name in new[] { "main", "host", "wild", "app", "local", "other" })
					worker.File_(name + "/a.txt", name);
				worker.Site("main", "port=" + one + "\nroot=/ {www}/main\n");
				worker.Site("host", "port=" + one + "\nhosts=www.example.com\nroot=/ {www}/host\n");
				worker.Site("wild", "port=" + one + "\nhosts=*.example.org\nroot=/ {www}/wild\n");
				worker.Site("app", "port=" + one + "\nroot=/app {www}/app\n");
				worker.Site("local", "port=" + two + "\naddr=127.0.0.1\nroot=/ {www}/local\n");
				worker.Site("other", "port=" + two + "\naddr=127.0.0.2\nroot=/ {www}/other\n");
				// Port is taken from the first listener, so Get without port: goes to one.
				worker.StartOn("127.0.0.1:" + one, "127.0.0.1:" + two, "127.0.0.2:" + two);
				Assert.Equal("main", worker.Get("/a.txt").Text);
				Assert.Equal("host", worker.Get("/a.txt", host: "www.example.com").Text);
				// cdn.example.org matches the *.example.org wildcard.
				Assert.Equal("wild", worker.Get("/a.txt", host: "cdn.example.org").Text);
				Assert.Equal("app", worker.Get("/app/a.txt").Text);
				Assert.Equal("local", worker.Get("/a.txt", port: two).Text);
				Assert.Equal("other", Http.Send(two, "GET /a.txt HTTP/1.1\r\nHost: x\r\n\r\n", null, "127.0.0.2").Text);
			}
		}
	}

	/// <summary>Job 16: app_offline.htm answers every request of its site.</summary>
	public class OfflineTests
	{
		[Fact]
		public void OfflinePageWhileFilePresent()
		{
			using (Worker worker = new Worker("root=/ {www}\n"))
			{
				worker.File_("a.txt", "online");
				worker.Start();
				Assert.Equal("online", worker.Get("/a.txt").Text);
				string offline = worker.File_("app_offline.htm", "down for maintenance");
				// The 1.3-second pause gives the server time to notice the new app_offline.htm.
				Thread.Sleep(1300);
				Assert.Equal("down for maintenance", worker.Get("/a.txt").Text);
				// Deleting the file must bring the site back after the server notices again.
				File.Delete(offline);
				Thread.Sleep(1300);
				Assert.Equal("online", worker.Get("/a.txt").Text);
			}
		}
	}
}
