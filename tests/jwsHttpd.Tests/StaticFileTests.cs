/*
 * Checks static file serving through one shared fixture. StaticSite writes a large random binary,
 * two copies of a repeated text, an empty file, a dot file and a .wmv, then starts a worker. Each
 * StaticFileTests test reuses that worker. The tests cover keep-alive reuse, large files, hidden
 * and empty files, conditional GETs, ranges, gzip, HEAD and OPTIONS, pipelining and 100-continue.
 * KeepAliveOffTests starts its own worker with keep-alive turned off.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace JwsHttpd.Tests
{
	/// <summary>Jobs 5-9, 19 and 27: static files through ProcessCore, the caches and ResponseWriter.</summary>
	public sealed class StaticSite : IDisposable
	{
		public readonly Worker Worker = new Worker("root=/ {www}\n");
		/// <summary>
		/// 300000 random bytes from seed 5, so the content is the same on every run.
		/// </summary>
		public readonly byte[] Large = new byte[300000];
		/// <summary>
		/// 100 lines of 13 characters make 1300 bytes, the size in the Content-Range checks. Each
		/// "line of text" starts at a multiple of 13.
		/// </summary>
		public readonly string Text = string.Concat(Enumerable.Repeat("line of text\n", 100));

		public StaticSite()
		{
			new Random(5).NextBytes(Large);
			Worker.File_("big.bin", Large);
			Worker.File_("t.txt", Text);
			// c.txt has the same content as t.txt but a separate name, so ConditionalGet's caching
			// does not depend on requests to t.txt.
			Worker.File_("c.txt", Text);
			Worker.File_("empty.txt", "");
			Worker.File_(".secret", "hidden");
			Worker.File_("v.wmv", "not really a video");
			Worker.Start();
		}

		public void Dispose()
		{
			Worker.Dispose();
		}
	}

	public class StaticFileTests : IClassFixture<StaticSite>
	{
		private readonly Worker worker;
		private readonly byte[] large;
		private readonly string text;

		public StaticFileTests(StaticSite site)
		{
			worker = site.Worker;
			large = site.Large;
			text = site.Text;
		}

		[Fact]
		public void SmallFileTwiceOnOneConnection()
		{
			using (TcpClient client = Http.Connect(worker.Port))
			{
				Stream stream = client.GetStream();
				Http.Write(stream, "GET /t.txt HTTP/1.1\r\nHost: a\r\n\r\n");
				Response first = Http.Read(stream);
				Http.Write(stream, "GET /t.txt HTTP/1.1\r\nHost: a\r\n\r\n");
				Response second = Http.Read(stream);
				Assert.Equal(text, first.Text);
				Assert.Equal(text, second.Text);
				// Both responses on one connection carry the same ETag, and the connection stays
				// open between them.
				Assert.Equal(first["ETag"], second["ETag"]);
				Assert.NotNull(first["Last-Modified"]);
				Assert.Equal("Keep-Alive", first["Connection"]);
			}
		}

		[Fact]
		public void LargeFileThroughSendfile()
		{
			Response response = worker.Get("/big.bin");
			Assert.Equal(200, response.Status);
			Assert.Equal("300000", response["Content-Length"]);
			Assert.Equal(large, response.Body);
			// The .wmv holds no real video; its Content-Type comes from the file extension alone.
			Assert.Equal("video/x-ms-wmv", worker.Get("/v.wmv")["Content-Type"]);
		}

		[Fact]
		public void DotFileAndZeroByteFile()
		{
			Assert.Equal(404, worker.Get("/.secret").Status);
			using (TcpClient client = Http.Connect(worker.Port))
			{
				// No Connection: close is sent. Reading to end of stream only finishes because the
				// server itself closes after an empty file, which the exact bytes below require.
				Http.Write(client.GetStream(), "GET /empty.txt HTTP/1.1\r\nHost: a\r\n\r\n");
				MemoryStream all = new MemoryStream();
				client.GetStream().CopyTo(all);
				Assert.Equal("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", Encoding.ASCII.GetString(all.ToArray()));
			}
		}

		[Fact]
		public void ConditionalGet()
		{
			Response full = worker.Get("/c.txt");
			// FileCache.Add runs once the response is under way; give it that moment.
			System.Threading.Thread.Sleep(300);
			// Each validator gives 304 on its own: the Last-Modified date, then the ETag in
			// quotes.
			Assert.Equal(304, worker.Get("/c.txt", "If-Modified-Since: " + full["Last-Modified"] + "\r\n").Status);
			Assert.Equal(304, worker.Get("/c.txt", "If-None-Match: \"" + full["ETag"] + "\"\r\n").Status);
			// An ETag that does not match brings back the full 200.
			Assert.Equal(200, worker.Get("/c.txt", "If-None-Match: \"other\"\r\n").Status);
		}

		[Fact]
		public void Ranges()
		{
			// 13-24 is inclusive, so 12 bytes are returned: the second "line of text" without its
			// newline.
			Response small = worker.Get("/t.txt", "Range: bytes=13-24\r\n");
			Assert.Equal(206, small.Status);
			Assert.Equal("bytes 13-24/1300", small["Content-Range"]);
			Assert.Equal("line of text", small.Text);
			Response big = worker.Get("/big.bin", "Range: bytes=1000-1999\r\n");
			Assert.Equal(206, big.Status);
			Assert.Equal("bytes 1000-1999/300000", big["Content-Range"]);
			Assert.Equal(large.Skip(1000).Take(1000).ToArray(), big.Body);
			// The end, 9999, is past the file, so it is cut to 1299: 1250-1299 is 50 bytes.
			Response smallTail = worker.Get("/t.txt", "Range: bytes=1250-9999\r\n");
			Assert.Equal("bytes 1250-1299/1300", smallTail["Content-Range"]);
			Assert.Equal("50", smallTail["Content-Length"]);
			Assert.Equal(text.Substring(1250), smallTail.Text);
			// The same clamping for the large file: 299000-999999 becomes 299000-299999, which is
			// 1000 bytes.
			Response bigTail = worker.Get("/big.bin", "Range: bytes=299000-999999\r\n");
			Assert.Equal("bytes 299000-299999/300000", bigTail["Content-Range"]);
			Assert.Equal("1000", bigTail["Content-Length"]);
			Assert.Equal(large.Skip(299000).ToArray(), bigTail.Body);
			// A trailing empty item in the range list is ignored, and the single range is served.
			Response trailingComma = worker.Get("/t.txt", "Range: bytes=13-24,\r\n");
			Assert.Equal("bytes 13-24/1300", trailingComma["Content-Range"]);
			Assert.Equal("line of text", trailingComma.Text);
		}

		[Fact]
		public void GzipOfText()
		{
			// Given both gzip and deflate, the server picks gzip; the body must decompress to the
			// original text.
			Response response = worker.Get("/t.txt", "Accept-Encoding: gzip, deflate\r\n");
			Assert.Equal("gzip", response["Content-Encoding"]);
			using (GZipStream zip = new GZipStream(new MemoryStream(response.Body), CompressionMode.Decompress))
				Assert.Equal(text, new StreamReader(zip).ReadToEnd());
		}

		[Fact]
		public void HeadAndOptions()
		{
			// HEAD reports the full length but sends no body.
			Response head = Http.Send(worker.Port, "HEAD /big.bin HTTP/1.1\r\nHost: a\r\n\r\n");
			Assert.Equal(200, head.Status);
			Assert.Equal("300000", head["Content-Length"]);
			using (TcpClient client = Http.Connect(worker.Port))
			{
				// HEAD on a connection without Connection: close must still be followed by the
				// server closing it.
				Http.Write(client.GetStream(), "HEAD /t.txt HTTP/1.1\r\nHost: a\r\n\r\n");
				Http.Read(client.GetStream(), true);
				Assert.True(Http.Closed(client));
			}
			// OPTIONS * asks about the server rather than a file; the Allow header must list GET.
			Response options = Http.Send(worker.Port, "OPTIONS * HTTP/1.1\r\nHost: a\r\n\r\n");
			Assert.Equal(200, options.Status);
			Assert.Contains("GET", options["Allow"]);
		}

		[Fact]
		public void PipelinedRequests()
		{
			using (TcpClient client = Http.Connect(worker.Port))
			{
				Stream stream = client.GetStream();
				// Both requests go in one write. The responses must come back in order, and the
				// second request's close ends the connection.
				Http.Write(stream, "GET /t.txt HTTP/1.1\r\nHost: a\r\n\r\nGET /big.bin HTTP/1.1\r\nHost: a\r\nConnection: close\r\n\r\n");
				Assert.Equal(text, Http.Read(stream).Text);
				Assert.Equal(large, Http.Read(stream).Body);
				Assert.True(Http.Closed(client));
			}
		}

		[Fact]
		public void ExpectContinue()
		{
			using (TcpClient client = Http.Connect(worker.Port))
			{
				Stream stream = client.GetStream();
				// Only the head is sent at first. The interim 100 must come back before the body
				// is written.
				Http.Write(stream, "POST /t.txt HTTP/1.1\r\nHost: a\r\nContent-Length: 3\r\nExpect: 100-continue\r\n\r\n");
				Assert.Equal(100, Http.Read(stream).Status);
				Http.Write(stream, "a=1");
				// Any final response is accepted, because a POST to a static file is only expected
				// to answer.
				Assert.NotNull(Http.Read(stream));
			}
		}
	}

	public class KeepAliveOffTests
	{
		[Fact]
		public void KeepAliveFalseClosesAfterOne()
		{
			// keep_alive=false must force Connection: close even though the request did not ask
			// for it.
			using (Worker worker = new Worker("root=/ {www}\nkeep_alive=false\n"))
			{
				worker.File_("t.txt", "text file");
				worker.Start();
				using (TcpClient client = Http.Connect(worker.Port))
				{
					Http.Write(client.GetStream(), "GET /t.txt HTTP/1.1\r\nHost: a\r\n\r\n");
					Response response = Http.Read(client.GetStream());
					Assert.Equal("close", response["Connection"]);
					Assert.True(Http.Closed(client));
				}
			}
		}
	}
}
