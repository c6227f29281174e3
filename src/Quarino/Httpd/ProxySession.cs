/*
 * Forwards one client request to a backend and relays the backend's response back to the client.
 * Start checks the request, reads any body bytes still in flight through BufferReader, then opens
 * a BackendConnection and sends the request. Response bytes arrive through ReceiveData, where Add
 * buffers them until ProcessBody finds the end of the headers, rewrites them and writes them to a
 * SendQueue; after that, body bytes stream straight through. The task's IsOwned flag carries the
 * keep-alive decision: ProcessBody clears it for statuses or length framing that rule out reuse.
 * OnPipeFinished then either hands the connection back to RequestWorker or lets Dispose shut it
 * down.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using App;
using Streaming;
using Thread = System.Threading.Thread;

namespace Quarino.Httpd
{
    sealed partial class ProxySession
    {
        /// <summary>
        /// Request parts kept while the rest of a request body is read asynchronously, so that
        /// ReadBodyFinishFunctor can send the same request Start would have sent.
        /// </summary>
        private struct PendingForward
        {
            public RequestGateway.PathRule route;
            public string method;
            public string path;
            public byte[] body;
            public string version;
            public NameValueCollection headers;
            public string hostHeader;
            public byte[] prefix;
        }

        private readonly ConfigFile settings;

        /// <summary>
        /// Gets or sets current client task.
        /// </summary>
        private UnmanagedHandle task;

        /// <summary>
        /// Gets or sets current client socket.
        /// </summary>
        private SocketConnection socket;

        /// <summary>
        /// Gets or sets current connected server node.
        /// </summary>
        private App.BackendConnection backend;

        /// <summary>
        /// Gets or sets current pipe.
        /// </summary>
        private SendQueue pipe;

        /// <summary>
        /// Gets or sets a value indicating whether has wrote data to client.
        /// </summary>
        private bool hasProcessData;

        /// <summary>
        /// Response bytes gathered from the backend until the header block is complete; dropped
        /// once the headers have been sent.
        /// </summary>
        private byte[] cache;

        /// <summary>
        /// Gets or sets a value indicating whether sended data to client.
        /// </summary>
        private bool hasReturnData;

        /// <summary>
        /// Set when the response is chunked; the end of the body is then found by HasChunkedData
        /// rather than by counting bytes.
        /// </summary>
        private bool isChunked;

        /// <summary>
        /// Response body bytes still expected from the backend. -1 means the length is unknown
        /// (chunked, no usable Content-Length, or headers not yet parsed), and 0 means the body is
        /// complete.
        /// </summary>
        private int bodyBytes = -1; 

        /// <summary>
        /// Gets or sets a value indicating whether stopped.
        /// </summary>
        private bool stopped;

        /// <summary>
        /// Gets or sets a value indicating whether disposed.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// 0 until OnPipeFinished first runs and 1 afterwards, so that callback's work happens only
        /// once.
        /// </summary>
        private int finishDisposing;

        public ProxySession(ConfigFile settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// True destructor.
        /// </summary>
        ~ProxySession()
        {
            // Passes true when the task is still owned, which shuts the socket and releases the
            // task; otherwise Dispose first tries to finish the pipe.
            if (!disposed)
            {
                Dispose(task != null && task.IsOwned);
            }
        }

        /// <summary>
        /// The local bodyBytes below holds request body bytes that are already buffered, and it
        /// hides the response-counting field of the same name.
        /// </summary>
        public unsafe void Start(SocketConnection socket, UnmanagedHandle task, PooledRequest context, RequestGateway.PathRule node)
        {
            this.socket = socket;

            // Paths shorter than RootUrl are rejected by closing the connection and releasing the
            // task, before any pipe exists.
            if (context.path.Length < settings.RootUrl().Length)
            {
                socket.Shutdown();
                task.Release();
                return;
            }

            // A rule with no Hosts list is rejected the same way.
            if (node.Hosts == null)
            {
                task.Release();
                socket.Shutdown();
                return;
            }

            // The send queue reports completion through OnPipeFinished, which decides whether the
            // connection is reused.
            pipe = new SendQueue(socket, OnPipeFinished);
            this.task = task;
            // Host value passed to the backend: the local address, with the port appended unless
            // it is 80, for example address:8080.
            var ip = HttpHelper.FormatIpAddress(socket.LocalAddress);
            if (socket.LocalPort != 80)
            {
                ip = string.Format("{0}:{1}", ip, socket.LocalPort);
            }

            // Header name/value pairs are read from the task buffer before any body bytes are
            // taken from it.
            var headers = SharedBlock.ReadAllNameValues(task.Buffer);
            byte[] bodyBytes = null;
            // PUT is treated as carrying a body even when requiresBody is not set.
            if (context.requiresBody || context.method == "PUT")
            {
                bodyBytes = SharedBlock.ReadRemainder(task.Buffer);
                SharedBlock.ClearBlock(task.Buffer);
                int length;
                var value = headers["Content-Length"];
                if (!int.TryParse(value, out length))
                {
                    length = -1;
                }

                // A missing, unparsable or negative Content-Length ends the connection; this.task
                // is cleared so that no later Dispose releases it again.
                if (length < 0)
                {
                    socket.Shutdown();
                    task.Release();
                    this.task = null;
                    return;
                }

                // Example: Content-Length 1000 with 300 bytes already buffered leaves 700 bytes to
                // read before forwarding.
                var received = bodyBytes == null ? 0 : bodyBytes.Length;
                if (received < length)
                {
                    var pending = new PendingForward
                        {
                            version = context.version,
                            method = context.method,
                            path = context.virtualPath,
                            body = context.body,
                            route = node,
                            headers = headers,
                            hostHeader = ip,
                            prefix = bodyBytes
                        };

                    // The reader is constructed only to read the missing bytes; the request
                    // continues in ReadBodyFinishFunctor, with pending as its state.
                    new BufferReader(socket, length - received, ReadBodyFinishFunctor, pending);
                    return;
                }
            }

            try
            {
                // Init rethrows connection failures, and a null backend is turned into an
                // exception, so both cases end in the catch block below.
                Init(node);
                if (backend == null)
                {
                    throw new NullReferenceException("Can't connection to server.");
                }

                backend.Send(context.method,
                    context.virtualPath,
                    context.body,
                    context.version,
                    headers,
                    bodyBytes,
                    ip);
            }
            catch (Exception)
            {
                // Clearing IsOwned stops OnPipeFinished from reusing the connection after the bad
                // gateway response.
                if (this.task != null)
                {
                    this.task.IsOwned = false;
                }

                SendErrorResponse();
                Dispose(true);
            }
        }

        private void ReadBodyFinishFunctor(int result, byte[] data, object state)
        {
            // A reader result of 0 or -1 ends the session without sending any response, because
            // Dispose(true) skips flushing the pipe.
            if (result == 0 || result == -1)
            {
                Dispose(true);
                return;
            }

            var pending = (PendingForward)state;
            try
            {
                var body = data;
                // Bytes buffered in Start come first, then the bytes just read; example: a
                // 300-byte prefix and 700 read bytes give a 1000-byte body.
                if (pending.prefix != null)
                {
                    body = new byte[data.Length + pending.prefix.Length];
                    Buffer.BlockCopy(pending.prefix, 0, body, 0, pending.prefix.Length);
                    Buffer.BlockCopy(data, 0, body, pending.prefix.Length, data.Length);
                }

                Init(pending.route);
                if (backend == null)
                {
                    throw new NullReferenceException("Can't connection to server.");
                }

                backend.Send(pending.method,
                    pending.path,
                    pending.body,
                    pending.version,
                    pending.headers,
                    body,
                    pending.hostHeader);
            }
            catch (Exception)
            {
                if (task != null)
                {
                    task.IsOwned = false;
                }

                SendErrorResponse();
                Dispose(true);
            }
        }

        /// <summary>
        /// Stops the session and finishes the client response.
        /// </summary>
        public void Close()
        {
            // Runs when the backend side ends; repeat calls and calls after Dispose are ignored.
            if (stopped || disposed)
            {
                return;
            }

            stopped = true;
            // Together with stopped, clearing backend keeps Dispose from cancelling a backend that
            // has already finished.
            backend = null;
            // If the headers never completed, ProcessBody gets one more try on the cached bytes
            // before the pipe is finished.
            if (!hasReturnData)
            {
                ProcessBody();
            }

            pipe.Finish();
        }

        public void SendErrorResponse()
        {
            if (disposed)
            {
                return;
            }

            // The bad gateway response is written only when no response has started, so it never
            // mixes with headers already sent.
            if (!hasReturnData && pipe != null)
            {
                hasReturnData = true;
                var buf = HttpHeaders.BadGatewayResponse;
                pipe.Write(buf);
            }

            if (pipe != null)
            {
                pipe.Finish();
            }
        }

        // Called when the send queue completes.
        private void OnPipeFinished(SendQueue queue)
        {
            // Interlocked lock.
            if (Interlocked.CompareExchange(ref finishDisposing, 1, 0) == 1)
            {
                // 1 mean locked.
                return;
            }

            var userTask = task;
            // The connection is reused only when the task is still owned (keep-alive kept) and the
            // queue has not stopped.
            var ret = userTask != null && userTask.IsOwned && !queue.Stopped;
            if (ret)
            {
                App.RequestWorker.HandleRequest(queue.Connection, userTask);
            }

            hasReturnData = true;
            // After a hand-off, Dispose(false) leaves the socket and task alone; Dispose(true)
            // shuts the socket and releases the task.
            Dispose(!ret);
        }

        public int ReceiveData(byte[] buffer, int length)
        {
            // Returns 0 once the session is disposed or never created its pipe. Otherwise it
            // returns Add's result: the remaining body count, -1 while the length is unknown, or 0
            // when no more should be read.
            if (disposed || pipe == null)
            {
                return 0;
            }

            return Add(buffer, length);
        }

        private int Add(byte[] buffer, int length)
        {
            // Header phase: nothing has been sent to the client yet, so bytes are appended to
            // cache until ProcessBody can parse the headers.
            if (!hasReturnData)
            {
                if (cache == null)
                {
                    cache = new byte[length];
                    Buffer.BlockCopy(buffer, 0, cache, 0, length);
                }
                else
                {
                    var oldLength = cache.Length;
                    // Growing by exactly the new length keeps cache equal to all bytes received so
                    // far, which ProcessBody relies on when it splits header from body.
                    Array.Resize(ref cache, oldLength + length);
                    Buffer.BlockCopy(buffer, 0, cache, oldLength, length);
                }

                ProcessBody();
                // ProcessBody sets hasProcessData when it wrote an error response or the pipe
                // stopped, so no more reading is wanted.
                if (hasProcessData)
                {
                    return 0;
                }

                // Headers not yet complete stay cached for the next read.
                if (hasReturnData)
                {
                    cache = null;
                }

                // Returns the count ProcessBody set, or -1 while the headers are incomplete or the
                // body length is unknown.
                return bodyBytes;
            }

            // Body phase: a count of 0 means the whole body has already been relayed.
            if (bodyBytes == 0)
            {
                return 0;
            }

            // Checked before writing, on this buffer alone: does it end a chunked body?
            var isFinished = isChunked && HasChunkedData(buffer);
            var closed = pipe.WriteRange(buffer, 0, length);
            // Example: with 500 bytes expected, a 200-byte write leaves 300; a later 300-byte
            // write reaches 0 and finishes the pipe.
            if (closed && bodyBytes != -1)
            {
                bodyBytes -= length;
                if (bodyBytes < 0)
                {
                    bodyBytes = 0;
                }

                if (bodyBytes == 0)
                {
                    pipe.Finish();
                }
            }

            // A false WriteRange result with a stopped pipe drops keep-alive and tears the session
            // down.
            if (!closed && pipe.Stopped)
            {
                task.IsOwned = false;
                // Dispose clears the pipe, so nothing is left to finish.
                Dispose(true);
                return 0;
            }

            // The last chunk of a chunked body finishes the pipe and marks the body complete.
            if (isFinished)
            {
                pipe.Finish();
                bodyBytes = 0;
            }

            // A false WriteRange result without a stopped pipe also stops reading, by returning 0.
            if (!closed)
            {
                return 0;
            }

            return bodyBytes;
        }

        /// <summary>
        /// Whether the data ends with the last chunk of a chunked body ("0" CRLF CRLF).
        /// </summary>
        private static bool HasChunkedData(byte[] data)
        {
            var n = data.Length;
            // The '\n' check before the '0' keeps a size line such as "10" followed by an empty
            // line from matching; exactly five bytes match on their own.
            return n >= 5 && data[n - 5] == '0' && data[n - 4] == '\r' && data[n - 3] == '\n' && data[n - 2] == '\r' && data[n - 1] == '\n'
                && (n == 5 || data[n - 6] == '\n');
        }

        private void ProcessBody()
        {
            if (hasReturnData || cache == null)
            {
                return;
            }

            // The header end is the offset where the body starts; values under 19 are treated as
            // incomplete, and the bytes stay cached.
            var headerEnd = HttpHelper.FindHeaderEnd(cache, false);
            if (headerEnd < 19)
            {
                return;
            }

            // Set before validation so that a malformed response is also answered only once.
            hasReturnData = true;
            int bytes = 0;
            // bytes receives how many bytes the status line takes; header fields are copied from
            // that offset.
            var statusLine = HttpHelper.ReadStatusLine(cache, 0, headerEnd, ref bytes);
            // Get http result status code.
            string temp;
            // The response must start with "HTTP/1." (in any case) and have a status line of at
            // least 15 characters; anything else becomes a bad gateway response with keep-alive
            // off.
            if (statusLine == null ||
                statusLine.Length < 15 ||
                Encoding.ASCII.GetString(cache, 0, 7).ToUpperInvariant() != "HTTP/1.")
            {
                task.IsOwned = false;
                hasProcessData = true;
                var empty = HttpHeaders.BadGatewayResponse;
                pipe.Write(empty);
                pipe.Finish();
                return;
            }

            // Disable client KeepAlive based on http server protocol version.
            if (statusLine[7] != '1')
            {
                // The status line is indexed as "HTTP/1.x NNN ...": index 7 is the minor version
                // digit, so any version other than 1.1 turns keep-alive off.
                task.IsOwned = false;
            }

            // Guess backend whether support keepalive.
            if (task.IsOwned)
            {
                // Index 9 is the first status digit and index 11 the last. Keep-alive stays for
                // 1xx, 2xx, 3x4, 4x4 and 5x0 codes; any other code, for example 302, ends it.
                if (statusLine[9] == '1')
                {
                    task.IsOwned = true;
                }
                else if (statusLine[9] == '2')
                {
                    task.IsOwned = true;
                }
                else if (statusLine[9] == '3' && statusLine[11] == '4')
                {
                    task.IsOwned = true;
                }
                else if (statusLine[9] == '4' && statusLine[11] == '4')
                {
                    task.IsOwned = true;
                }
                else if (statusLine[9] == '5' && statusLine[11] == '0')
                {
                    task.IsOwned = true;
                }
                else
                {
                    task.IsOwned = false;
                }
            }

            var totalLength = cache.Length;
            // Header fields only, from just after the status line up to the header end; left holds
            // any body bytes that arrived together with the headers.
            var processed = new byte[headerEnd - bytes];
            Buffer.BlockCopy(cache, bytes, processed, 0, processed.Length);
            byte[] left;
            if (headerEnd >= totalLength)
            {
                left = null;
            }
            else
            {
                left = new byte[totalLength - headerEnd];
                Buffer.BlockCopy(cache, headerEnd, left, 0, left.Length);
            }

            var headers = HttpHelper.ParseHeaders(processed);

            #region Gets body bytes.

            // Process header.
            if (headers.AllKeys.Contains("Transfer-Encoding"))
            {
                var temps = headers.GetValues("Transfer-Encoding");
                if (temps != null)
                {
                    temp = temps[0];
                    if (string.Compare(temp, "chunked", true) == 0)
                    {
                        // Content-Length is removed because the chunked body's length is not known
                        // in advance.
                        isChunked = true;
                        bodyBytes = -1;
                        headers.Remove("Content-Length");
                    }
                    else
                    {
                        // Any other transfer coding leaves bodyBytes at -1 and turns keep-alive
                        // off, so the body is relayed until Close.
                        task.IsOwned = false;
                    }
                }
            }
            else if (headers.AllKeys.Contains("Content-Length"))
            {
                var temps = headers.GetValues("Content-Length");
                if (temps != null && temps.Length > 0)
                {
                    temp = temps[0];
                    int len;
                    // An unparsable or negative length is removed from the headers and keep-alive
                    // is turned off, leaving bodyBytes at -1.
                    if (!int.TryParse(temp, out len) || len < 0)
                    {
                        headers.Remove("Content-Length");
                        task.IsOwned = false;
                    }
                    else
                    {
                        bodyBytes = len;
                    }
                }
                else
                {
                    headers.Remove("Content-Length");
                    task.IsOwned = false;
                }
            }
            else
            {
                // Without either header the body length is unknown, so the client connection is
                // not reused.
                task.IsOwned = false;
            }

            #endregion

            // The Server header is replaced with this product's name, version and platform.
            headers["Server"] = string.Format("{0}/{1} {2}", QuarinoConstants.ProductName, QuarinoConstants.Version, HttpHelper.GetPlatformName());
            // Updates header "HOST" value.
            var host = headers["Host"];
            if (!string.IsNullOrEmpty(host))
            {
                // A Host header in the response is rewritten to the backend's GetRealHost value,
                // or removed when that value is empty.
                host = backend.GetRealHost();
                if (!string.IsNullOrEmpty(host))
                {
                    headers["Host"] = host;
                }
                else
                {
                    headers.Remove("Host");
                }
            }

            host = headers["Location"];
            if (!string.IsNullOrEmpty(host))
            {
                // Occurrences of the backend host inside Location are replaced with the real host.
                host = host.Replace(backend.GetBackendHost(), backend.GetRealHost());
                headers["Location"] = host;
            }

            // Connection: close is sent whenever keep-alive was turned off; otherwise any
            // Connection header from the backend is dropped.
            if (!task.IsOwned)
            {
                headers["Connection"] = "close";
            }
            else if (headers.AllKeys.Contains("Connection"))
            {
                headers.Remove("Connection");
            }

            processed = HttpHelper.BuildHeader(headers, statusLine);
            int leftLength;
            if (bodyBytes != -1)
            {
                // Should cacluate size.
                leftLength = left == null ? 0 : left.Length;
                // Body bytes already received count against the length; example: Content-Length
                // 1000 with 400 bytes after the headers leaves 600.
                bodyBytes -= leftLength;
                if (bodyBytes < 0)
                {
                    bodyBytes = 0;
                }
            }

            // Headers and the leftover body bytes go out in one write.
            var ret = pipe.WriteWithTrailer(processed, 0, processed.Length, left, 0, left == null ? 0 : left.Length);
            if (isChunked && left != null && HasChunkedData(left))
            {
                bodyBytes = 0;
            }

            // A body that was already complete in the first read, or is empty, finishes the pipe
            // right away.
            if (bodyBytes == 0)
            {
                pipe.Finish();
            }

            // When the write failed on a stopped pipe, hasProcessData makes Add return 0 so no
            // more backend data is relayed.
            if (!ret && pipe.Stopped)
            {
                task.IsOwned = false;
                bodyBytes = 0;
                hasProcessData = true;
            }
        }

        /// <summary>
        /// noBackEnd true means: shut down the client socket and release the task. False first
        /// flushes the pipe, and keeps both unless the pipe turns out to be stopped.
        /// </summary>
        private void Dispose(bool noBackEnd)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            if (pipe != null && !noBackEnd)
            {
                // Sends whatever headers are cached before the pipe is finished.
                if (!hasReturnData && !hasProcessData)
                {
                    ProcessBody();
                }

                pipe.Finish();
                // Check last zerobuffer result.
                if (pipe.Stopped)
                {
                    // A pipe that stopped while finishing cannot carry another request, so it is
                    // treated like noBackEnd.
                    noBackEnd = true;
                }
            }

            if (backend != null)
            {
                // The backend is cancelled only if Close has not already ended it.
                if (!stopped)
                {
                    backend.Cancel();
                }

                backend = null;
            }

            if (socket != null)
            {
                // Release client connection.
                if (noBackEnd)
                {
                    socket.Shutdown();
                }

                socket = null;
            }

            // The task is released only on the path that shuts the socket; otherwise the reference
            // is simply dropped.
            if (noBackEnd && task != null)
            {
                task.Release();
            }

            task = null;
            socket = null;
            pipe = null;
        }

        private void Init(RequestGateway.PathRule node)
        {
            try
            {
                // A constructor failure leaves backend null and is rethrown to the caller's catch
                // block.
                backend = new App.BackendConnection(this, node);
            }
            catch (Exception)
            {
                backend = null;
                throw;
            }
        }

        public void Log(string content)
        {
            SiteHost.Log(content);
        }
    }
}
