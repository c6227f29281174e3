/*
 * Serves one streaming request on a connection. The query picks the work type, bitrate, time and
 * media type: a manifest request sends the client manifest, either as a precompressed gzip file
 * straight from disk or from memory (gzipped or raw), while a play request sends the fragment for
 * the matching track with a header built here. Each response hands the request handle to the
 * connection's write together with OnWriteCompleted and then clears the field. IsOwned, set from
 * keepAlive before the write, decides whether the connection serves another request or is shut
 * down.
 */
using System;
using Mono.Unix.Native;
using System.IO;
using System.Text;
using Streaming;
using Quarino.Httpd;
using App;
namespace Streaming
{
	internal class StreamSession
	{
		private UnmanagedHandle handle;
		private bool compress = false;
		private bool keepAlive = false;
		private SocketConnection connection;
		private long bitrate;
		private long time;
		private string path = "";
		private string url = "";
		private string query = "";
		private string workType = "";
		private string mediaType = "";

		public StreamSession(SocketConnection connection, UnmanagedHandle handle, string path, string url, string query, bool compress, bool keepAlive)
		{
			this.path = path;
			this.handle = handle;
			this.query = query;
			this.compress = compress;
			this.keepAlive = keepAlive;
			this.url = url;
			this.connection = connection;
		}

		/// <summary>
		/// When the handle is still owned and the write succeeded, the connection goes back to
		/// RequestWorker for its next request; otherwise it is shut down.
		/// </summary>
		private void OnWriteCompleted(SocketConnection socket, object state, bool failed)
		{
			UnmanagedHandle requestHandle = (UnmanagedHandle)state;
			if (requestHandle.IsOwned && !failed)
			{
				App.RequestWorker.HandleRequest(socket, requestHandle);
				return;
			}
			socket.Shutdown();
		}

		/// <summary>
		/// An unparsable query gets a 404 with ownership cleared, so the connection closes after
		/// it.
		/// </summary>
		public void Process()
		{
			try
			{
				this.ParseQuery();
			}
			catch (Exception)
			{
				byte[] response = Quarino.Httpd.CannedResponses.NotFoundResponse(this.url);
				this.handle.IsOwned = false;
				this.connection.Write(response, this.handle, new CompletionCallback(this.OnWriteCompleted));
				this.handle = null;
				return;
			}
			if (this.workType == "manifest")
			{
				string manifestPath = MediaCache.GetClientManifestPath(this.path);
				// An empty path means there is no manifest, and the connection closes without a
				// response.
				if (string.IsNullOrEmpty(manifestPath))
				{
					this.connection.Shutdown();
					return;
				}
				bool gzip = this.IsCompressionAllowed();
				if (gzip)
				{
					// A precompressed file, when GzipCache has one, is sent from disk after the
					// header; if opening it fails, an IOException leaves Process.
					string compressed = GzipCache.GetCompressedFile(manifestPath);
					if (!string.IsNullOrEmpty(compressed) && System.IO.File.Exists(compressed))
					{
						long length = new System.IO.FileInfo(compressed).Length;
						byte[] fileHeader = HttpHeaders.FileHeader(HttpHeaders.GetMimeType("ismc"), length, "", System.DateTime.Now, this.keepAlive, true);
						int file = Mono.Unix.Native.Syscall.open(compressed, OpenFlags.O_RDONLY);
						if (file < 0)
						{
							throw new System.IO.IOException();
						}
						this.handle.IsOwned = this.keepAlive;
						this.connection.Write(fileHeader, 0, fileHeader.Length, file, 0L, (int)length, this.handle, new CompletionCallback(this.OnWriteCompleted));
						this.handle = null;
						return;
					}
				}
				// Otherwise the manifest is read into memory and gzipped here when compression is
				// allowed.
				byte[] content = System.IO.File.ReadAllBytes(manifestPath);
				byte[] compressedContent = null;
				byte[] response = null;
				if (gzip)
				{
					try
					{
						compressedContent = App.Primitives.Gzip(content);
					}
					catch
					{
						// If compression throws, the uncompressed bytes are sent and the header
						// says so, since gzip feeds both the length and the header.
						gzip = false;
					}
				}
				int bodyLength = 0;
				if (gzip)
				{
					bodyLength = compressedContent.Length;
				}
				else
				{
					bodyLength = content.Length;
				}
				byte[] header = HttpHeaders.FileHeader(HttpHeaders.GetMimeType("ismc"), (long)bodyLength, "", System.DateTime.Now, this.keepAlive, gzip);
				if (gzip)
				{
					response = App.Primitives.Concat(header, compressedContent);
				}
				else
				{
					response = App.Primitives.Concat(header, content);
				}
				this.handle.IsOwned = this.keepAlive;
				this.connection.Write(response, this.handle, new CompletionCallback(this.OnWriteCompleted));
				this.handle = null;
				return;
			}
			else
			{
				if (this.workType == "play")
				{
					this.SendMediaResponse();
					return;
				}
				// A query without a work key leaves workType empty and ends here.
				this.connection.Shutdown();
				this.handle = null;
				this.connection = null;
				return;
			}
		}

		/// <summary>
		/// Picks the track matching bitrate for the requested type, reads its fragment at time and
		/// sends it after a header built here. A missing track throws on its Url and lands in the
		/// catch, and a null fragment also closes the connection. Example: type video gives
		/// Content-Type video/mp4.
		/// </summary>
		public void SendMediaResponse()
		{
			string trackUrl = "";
			int trackBitrate = 0;
			try
			{
				if (this.mediaType == "video")
				{
					VideoTrackInfo video = MediaCache.GetVideoInfo(this.path, this.bitrate);
					trackUrl = video.Url;
					trackBitrate = video.Bitrate;
				}
				else if (this.mediaType == "audio")
				{
					AudioTrackInfo audio = MediaCache.GetAudioInfo(this.path, this.bitrate);
					trackUrl = audio.Url;
					trackBitrate = audio.Bitrate;
				}
			}
			catch (Exception)
			{
				this.connection.Shutdown();
				return;
			}
			byte[] array = MediaCache.ReadMediaBytes(trackUrl, trackBitrate, this.time);
			if (array == null)
			{
				this.connection.Shutdown();
				return;
			}
			Encoding encoding = Encoding.ASCII;
			string format = "HTTP/1.1 200 OK\r\n{0}\r\nContent-Length: {1}\r\nContent-Type: {2}/mp4\r\nDate: {3}\r\nConnection: {4}\r\n\r\n";
			// The date is formatted in UTC with the RFC 1123 "r" pattern.
			string header = string.Format(format, HttpHeaders.ServerHeader, array.Length, this.mediaType, System.DateTime.Now.ToUniversalTime().ToString("r"), this.keepAlive ? "Keep-Alive" : "close");
			byte[] headerBytes = encoding.GetBytes(header);
			byte[] response = App.Primitives.Concat(headerBytes, array);
			this.handle.IsOwned = this.keepAlive;
			this.connection.Write(response, 0, response.Length, this.handle, new CompletionCallback(this.OnWriteCompleted));
			this.handle = null;
		}

		/// <summary>
		/// Splits on '&amp;', then trims and lower-cases keys and values; pairs without '=' or with
		/// an empty key are skipped. work=manifest returns at once, leaving later pairs unread. An
		/// unknown work or type value, or a bitrate or time that long.Parse rejects, throws and
		/// Process answers 404. Example: "work=play&amp;type=video&amp;bitrate=1500000&amp;time=0"
		/// sets all four fields.
		/// </summary>
		public void ParseQuery()
		{
			if (string.IsNullOrEmpty(this.query))
			{
				return;
			}
			string[] pairs = this.query.Split(new char[] { '&' });
			if (pairs == null || pairs.Length < 1)
			{
				return;
			}
			foreach (string pair in pairs)
			{
				int index = pair.IndexOf("=");
				if (index > 0)
				{
					string key = pair.Substring(0, index);
					string value = pair.Substring(index + 1);
					key = key.Trim().ToLower();
					value = value.Trim().ToLower();
					if (key == "work")
					{
						this.workType = value;
						if ("manifest" == this.workType)
						{
							return;
						}
						if (this.workType != "manifest" && this.workType != "play")
						{
							throw new Exception("worktype error. this is" + this.workType);
						}
					}
					if (key == "bitrate")
					{
						this.bitrate = long.Parse(value);
					}
					if (key == "time")
					{
						this.time = long.Parse(value);
					}
					if (key == "type")
					{
						this.mediaType = value;
						if (this.mediaType.ToLower() != "video" && this.mediaType != "audio")
						{
							throw new Exception();
						}
					}
				}
			}
		}

		private bool IsCompressionAllowed()
		{
			return this.compress;
		}
	}
}
