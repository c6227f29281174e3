/*
 * Serves one request for ASP.NET or an OWIN application from the shared block the server filled.
 * The constructor reads the connection facts, splits the request line, parses the header lines,
 * takes the body bytes already in the block and rewrites the block header. The rest of the body
 * comes from the socket or TLS session through ReadEntityBody. Status and headers are collected
 * until the first FlushResponse writes the head, and body bytes are buffered and sent on each
 * flush. EndOfRequest hands the request back once, offering keep-alive only when the body was
 * fully read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using App;
using Streaming;

namespace jxAspx
{
	/// <summary>
	/// One request as ASP.NET sees it: read from the connection's shared block (request line,
	/// counters, header lines, the part of the body already read) and from the socket, answered
	/// straight to the socket (or the TLS session), and handed back to the server exactly once.
	/// </summary>
	internal sealed unsafe class AspxWorkerRequest : HttpWorkerRequest
	{
		private readonly AspxEngine engine;
		private readonly int requestId;
		private readonly int descriptor;
		/// <summary>
		/// Taken from the block's context value. Null means a plain socket, and it decides
		/// GetProtocol, IsSecure and whether reads and sends use the TLS calls.
		/// </summary>
		private readonly void* ssl;
		private readonly uint localAddress;
		private readonly uint remoteAddress;
		private readonly int localPort;
		private readonly int remotePort;
		private bool keepAlive;
		private readonly string verb;
		private readonly string rawUrl;
		private readonly string path;
		private readonly string filePath;
		private readonly string pathInfo;
		private readonly string query;
		private readonly string version;
		private readonly NameValueCollection headers;
		private readonly byte[] preloaded;
		/// <summary>
		/// Body bytes not yet read: Content-Length minus what was in the block, lowered by each
		/// successful ReadEntityBody read.
		/// </summary>
		private int remaining;
		private int status = 200;
		private string statusText = "OK";
		/// <summary>
		/// Filled by the Send...Header calls and written only by BuildHead on the first flush.
		/// </summary>
		private readonly List<KeyValuePair<string, string>> responseHeaders = new List<KeyValuePair<string, string>>();
		/// <summary>
		/// Body bytes waiting for the next FlushResponse, which sends them and empties the stream.
		/// </summary>
		private readonly MemoryStream output = new MemoryStream();
		private bool headersSent;
		private bool cacheable;
		private int closed;

		public AspxWorkerRequest(AspxEngine engine, byte* block)
		{
			this.engine = engine;
			int fd = 0, port = 0, peerPort = 0, limit = 0;
			long context = 0;
			uint local = 0, remote = 0;
			SharedBlock.ReadConnection(block, ref requestId, ref fd, ref context, ref local, ref remote, ref port, ref peerPort, ref limit, ref keepAlive);
			descriptor = fd;
			ssl = (void*)context;
			localAddress = local;
			remoteAddress = remote;
			localPort = port;
			remotePort = peerPort;

			// "METHOD /path?query HTTP/1.1"
			string line = Encoding.ASCII.GetString(SharedBlock.ReadPayload(block));
			// The verb is the first part and the version the last; the parts between are joined
			// back, so spaces in the target survive. Example: "GET /app/page.aspx/extra?a=1
			// HTTP/1.1" gives rawUrl "/app/page.aspx/extra?a=1", path "/app/page.aspx/extra" and
			// query "a=1". With fewer than three parts, string.Join gets a negative count and
			// throws.
			string[] parts = line.Split(' ');
			verb = parts[0];
			version = parts[parts.Length - 1];
			rawUrl = string.Join(" ", parts, 1, parts.Length - 2);
			int mark = rawUrl.IndexOf('?');
			// Only the path is URL-decoded; the query stays raw.
			path = HttpUtility.UrlDecode(mark < 0 ? rawUrl : rawUrl.Substring(0, mark));
			query = mark < 0 ? "" : rawUrl.Substring(mark + 1);
			filePath = FindFilePath(path);
			pathInfo = path.Substring(filePath.Length);

			int start = SharedBlock.ReadStart(block);
			int span = SharedBlock.ReadSpan(block);
			// The header lines lie span bytes long at start past the data offset. A missing or
			// non-numeric Content-Length leaves remaining at 0.
			headers = Utility.ParseNameValues(block + SharedBlock.DataOffset + start, span, Encoding.ASCII);
			int.TryParse(headers["Content-Length"], out remaining);
			byte[] rest = SharedBlock.ReadRemainder(block);
			// Only this body's share of the bytes after the headers is taken. Example:
			// Content-Length 1000 with 300 bytes in the block gives preloaded 300 and remaining
			// 700.
			int inBlock = rest == null ? 0 : Math.Min(rest.Length, remaining);
			preloaded = new byte[inBlock];
			if (inBlock > 0)
				Buffer.BlockCopy(rest, 0, preloaded, 0, inBlock);
			remaining -= inBlock;
			// For keep-alive the block keeps only what follows this request's body.
			SharedBlock.WriteHeader(block, (short)SharedBlock.ReadLength(block), (short)start, (short)(span + inBlock));
		}

		internal int RequestId
		{
			get { return requestId; }
		}

		/// <summary>The longest leading part of the path that names a file of the site (the rest is path info).</summary>
		private string FindFilePath(string url)
		{
			// Tests, shortest first, each prefix ending before a slash whose last segment has a
			// dot. For "/app/page.aspx/extra", "/app" is passed over and "/app/page.aspx" is
			// returned when that file exists, leaving "/extra" as path info. The full path is only
			// the fallback.
			for (int slash = url.IndexOf('/', 1); slash > 0; slash = url.IndexOf('/', slash + 1))
			{
				string candidate = url.Substring(0, slash);
				if (candidate.LastIndexOf('.') > candidate.LastIndexOf('/') && File.Exists(MapPath(candidate)))
					return candidate;
			}
			return url;
		}

		public override string GetUriPath()
		{
			return path;
		}

		public override string GetFilePath()
		{
			return filePath;
		}

		public override string GetFilePathTranslated()
		{
			return MapPath(filePath);
		}

		public override string GetPathInfo()
		{
			return pathInfo;
		}

		public override string GetQueryString()
		{
			return query;
		}

		public override byte[] GetQueryStringRawBytes()
		{
			return Encoding.ASCII.GetBytes(query);
		}

		public override string GetRawUrl()
		{
			return rawUrl;
		}

		public override string GetHttpVerbName()
		{
			return verb;
		}

		public override string GetHttpVersion()
		{
			return version;
		}

		public override string GetProtocol()
		{
			return ssl == null ? "http" : "https";
		}

		public override bool IsSecure()
		{
			return ssl != null;
		}

		public override string GetRemoteAddress()
		{
			return Primitives.FormatAddress(remoteAddress);
		}

		public override int GetRemotePort()
		{
			return remotePort;
		}

		public override string GetLocalAddress()
		{
			return Primitives.FormatAddress(localAddress);
		}

		public override int GetLocalPort()
		{
			return localPort;
		}

		public override string GetServerName()
		{
			// The Host header without its port, so "site:8080" gives "site". With no Host header
			// the local address is used.
			string host = headers["Host"];
			return string.IsNullOrEmpty(host) ? GetLocalAddress() : host.Split(':')[0];
		}

		public override string GetAppPath()
		{
			return engine.VirtualPath;
		}

		public override string GetAppPathTranslated()
		{
			return engine.PhysicalPath;
		}

		public override string MapPath(string virtualPath)
		{
			string relative = virtualPath;
			// The application's virtual prefix is cut off, ignoring case, before joining. Example:
			// virtual "/app" with physical "/srv/site/" maps "/app/img/a.png" to
			// "/srv/site/img/a.png".
			if (relative.StartsWith(engine.VirtualPath, StringComparison.OrdinalIgnoreCase))
				relative = relative.Substring(engine.VirtualPath.Length);
			return Path.Combine(engine.PhysicalPath, relative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// Only SERVER_SOFTWARE has a value, which is HttpHeaders.ServerHeader without its first
		/// eight characters.
		/// </summary>
		public override string GetServerVariable(string name)
		{
			// Left empty, GATEWAY_INTERFACE lets ASP.NET chunk a streamed HTTP/1.1 response itself.
			return name == "SERVER_SOFTWARE" ? HttpHeaders.ServerHeader.Substring(8) : null;
		}

		public override string GetKnownRequestHeader(int index)
		{
			return headers[GetKnownRequestHeaderName(index)];
		}

		public override string GetUnknownRequestHeader(string name)
		{
			return headers[name];
		}

		public override string[][] GetUnknownRequestHeaders()
		{
			List<string[]> list = new List<string[]>();
			// Known headers are left out, since ASP.NET reads those by index. Several values under
			// one name come back comma-joined from the collection's indexer.
			foreach (string name in headers.AllKeys)
			{
				if (GetKnownRequestHeaderIndex(name) < 0)
					list.Add(new string[] { name, headers[name] });
			}
			return list.ToArray();
		}

		public override byte[] GetPreloadedEntityBody()
		{
			return preloaded;
		}

		public override bool IsEntireEntityBodyIsPreloaded()
		{
			return remaining <= 0;
		}

		public override int GetTotalEntityBodyLength()
		{
			return preloaded.Length + remaining;
		}

		/// <summary>Reads the rest of the body from the socket (or the TLS session).</summary>
		public override int ReadEntityBody(byte[] buffer, int size)
		{
			// Reads never go past this request's body. A read of 0 followed by a readable poll
			// tries again. When nothing remains, the read fails or the poll fails, keep-alive is
			// dropped and 0 is returned.
			size = Math.Min(size, remaining);
			while (size > 0)
			{
				int error = 0;
				int read = ssl == null ? SocketNative.ReceiveArray(descriptor, buffer, 0, size, ref error) : SocketNative.ReadSslArray(ssl, buffer, 0, size);
				if (read > 0)
				{
					remaining -= read;
					return read;
				}
				if (read < 0 || SocketNative.PollReadable(descriptor, 15000) != 1)
					break;
			}
			keepAlive = false;
			return 0;
		}

		public override void SendStatus(int statusCode, string statusDescription)
		{
			status = statusCode;
			statusText = statusDescription;
		}

		public override void SendKnownResponseHeader(int index, string value)
		{
			SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
		}

		public override void SendUnknownResponseHeader(string name, string value)
		{
			// Headers given after the first flush are dropped, because the head has already been
			// sent.
			if (!headersSent)
				responseHeaders.Add(new KeyValuePair<string, string>(name, value));
		}

		public override void SendResponseFromMemory(byte[] data, int length)
		{
			output.Write(data, 0, length);
		}

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (FileStream file = File.OpenRead(filename))
				Copy(file, offset, length);
		}

		public override void SendResponseFromFile(IntPtr handle, long offset, long length)
		{
			// ownsHandle false means disposing the stream leaves the caller's handle open.
			using (FileStream file = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read))
				Copy(file, offset, length);
		}

		private void Copy(FileStream file, long offset, long length)
		{
			// Copies up to length bytes from offset in 64 KB pieces, stopping early at the end of
			// the file.
			file.Position = offset;
			byte[] buffer = new byte[65536];
			for (int read; length > 0 && (read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, length))) > 0; length -= read)
				output.Write(buffer, 0, read);
		}

		public override void FlushResponse(bool finalFlush)
		{
			byte[] body = output.ToArray();
			output.SetLength(0);
			if (!headersSent)
			{
				headersSent = true;
				// BuildHead must run first, because it is what sets cacheable. Only a final first
				// flush of a GET is cached, so the copy holds the whole body.
				byte[] head = BuildHead(finalFlush, body.Length);
				if (cacheable && finalFlush && verb == "GET")
					AddCacheData(head, body);
				Send(head);
			}
			Send(body);
		}

		/// <summary>
		/// The status line and headers; the response is delimited by its Content-Length (given, or
		/// known at the final flush) or by chunks, else the connection closes after it.
		/// </summary>
		private byte[] BuildHead(bool finalFlush, int length)
		{
			bool delimited = false;
			StringBuilder head = new StringBuilder("HTTP/1.1 " + status + " " + statusText + "\r\n");
			foreach (KeyValuePair<string, string> header in responseHeaders)
			{
				// The application's Connection header is dropped; the one written below follows
				// keepAlive.
				if (string.Equals(header.Key, "Connection", StringComparison.OrdinalIgnoreCase))
					continue;
				delimited |= string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase) || string.Equals(header.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase);
				cacheable |= status == 200 && string.Equals(header.Key, "Cache-Control", StringComparison.OrdinalIgnoreCase) && header.Value.Contains("public");
				head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
			}
			// Without a length or transfer encoding, the final flush's buffer is the whole body,
			// so its length is written. An earlier flush cannot know the length, so keep-alive is
			// dropped and closing the connection ends the response. HEAD responses get neither
			// change.
			if (!delimited && finalFlush && verb != "HEAD")
				head.Append("Content-Length: ").Append(length).Append("\r\n");
			else if (!delimited && verb != "HEAD")
				keepAlive = false;
			head.Append("Connection: ").Append(keepAlive ? "keep-alive" : "close").Append("\r\n\r\n");
			return Encoding.ASCII.GetBytes(head.ToString());
		}

		/// <summary>A public response is kept by the server for its max-age (passed as the status).</summary>
		private void AddCacheData(byte[] head, byte[] body)
		{
			foreach (KeyValuePair<string, string> header in responseHeaders)
			{
				// Example: "public, max-age=60" gives 60 seconds. A zero, negative or unparsable
				// max-age is skipped, and each Cache-Control header carrying a max-age is offered.
				int at = header.Key.Equals("Cache-Control", StringComparison.OrdinalIgnoreCase) ? header.Value.IndexOf("max-age=") : -1;
				int seconds;
				if (at >= 0 && int.TryParse(header.Value.Substring(at + 8).Split(',')[0].Trim(), out seconds) && seconds > 0)
					engine.Broker.AddCacheData(requestId, seconds, Primitives.Concat(head, body));
			}
		}

		private void Send(byte[] data)
		{
			for (int offset = 0; offset < data.Length; )
			{
				// Loops until every byte is out. A negative result, or 0 followed by a failed
				// poll, gives up the rest of the data and keep-alive.
				int sent = ssl == null ? SocketNative.SendArray(descriptor, data, offset, data.Length - offset) : SocketNative.SendManagedRaw(ssl, data, offset, data.Length - offset);
				if (sent < 0 || (sent == 0 && SocketNative.PollReadablePoll(descriptor, 12000) != 1))
				{
					keepAlive = false;
					return;
				}
				offset += sent;
			}
		}

		public override void EndOfRequest()
		{
			// The exchange lets only the first caller hand the request back, whether that is
			// EndOfRequest, CloseConnection or RunOwin.
			if (System.Threading.Interlocked.Exchange(ref closed, 1) == 0)
				engine.Close(requestId, keepAlive && remaining <= 0);
		}

		public override void CloseConnection()
		{
			keepAlive = false;
			EndOfRequest();
		}

		/// <summary>
		/// Runs the request through an OWIN application: the OWIN 1.0 environment carries the
		/// request and takes the response, which is then written and closed like ASP.NET's.
		/// </summary>
		internal void RunOwin(Func<IDictionary<string, object>, Task> app)
		{
			// The whole body is read into memory before the application runs.
			MemoryStream body = new MemoryStream();
			body.Write(preloaded, 0, preloaded.Length);
			byte[] buffer = new byte[65536];
			for (int read; remaining > 0 && (read = ReadEntityBody(buffer, buffer.Length)) > 0; )
				body.Write(buffer, 0, read);
			body.Position = 0;
			Dictionary<string, string[]> requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
			foreach (string name in headers.AllKeys)
				requestHeaders[name] = headers.GetValues(name);
			Dictionary<string, string[]> owinHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
			MemoryStream response = new MemoryStream();
			Dictionary<string, object> environment = new Dictionary<string, object>(StringComparer.Ordinal);
			environment["owin.Version"] = "1.0";
			environment["owin.CallCancelled"] = CancellationToken.None;
			environment["owin.RequestMethod"] = verb;
			environment["owin.RequestScheme"] = GetProtocol();
			// At the root the base is empty and the path is whole. Example: "/app/api/x" under
			// "/app" gives base "/app" and path "/api/x".
			environment["owin.RequestPathBase"] = engine.VirtualPath == "/" ? "" : engine.VirtualPath;
			environment["owin.RequestPath"] = engine.VirtualPath == "/" ? path : path.Substring(engine.VirtualPath.Length);
			environment["owin.RequestQueryString"] = query;
			environment["owin.RequestProtocol"] = version;
			environment["owin.RequestHeaders"] = requestHeaders;
			environment["owin.RequestBody"] = body;
			environment["owin.ResponseHeaders"] = owinHeaders;
			environment["owin.ResponseBody"] = response;
			try
			{
				app(environment).Wait();
				object code, reason;
				// The status defaults to 200 and the reason phrase to ASP.NET's text for the code.
				// A status code not stored as an int makes the cast throw into the 500 path.
				int statusCode = environment.TryGetValue("owin.ResponseStatusCode", out code) ? (int)code : 200;
				SendStatus(statusCode, environment.TryGetValue("owin.ResponseReasonPhrase", out reason) ? (string)reason : GetStatusDescription(statusCode));
				foreach (KeyValuePair<string, string[]> header in owinHeaders)
				{
					foreach (string value in header.Value)
						SendUnknownResponseHeader(header.Key, value);
				}
				SendResponseFromMemory(response.GetBuffer(), (int)response.Length);
			}
			catch (Exception ex)
			{
				// Everything collected before the failure is discarded, and a 500 carrying the
				// exception text replaces it.
				responseHeaders.Clear();
				output.SetLength(0);
				SendStatus(500, "Internal Server Error");
				byte[] text = Encoding.UTF8.GetBytes(ex.ToString());
				SendResponseFromMemory(text, text.Length);
			}
			// Both paths end with one final flush and the hand-back.
			FlushResponse(true);
			EndOfRequest();
		}

		public override bool IsClientConnected()
		{
			// Reports connected until the request has been handed back; the socket is not checked.
			return closed == 0;
		}
	}
}
