/*
 * Relays one HTTP request to a FastCGI backend over a TCP or Unix stream socket and streams the
 * reply back to the client. Serve gathers request fields and any body bytes already buffered in
 * the handle. SendRequest then writes the request records, reading the rest of the body from the
 * client, and _SendResponse reads reply records. Category.Sent data goes through _ReceiveBody,
 * which holds bytes until _ReceiveResponse finds the header end and rewrites the headers; later
 * bytes go straight to the SendQueue. When the queue finishes, _OnResponseSent reuses the client
 * connection for keep-alive or closes everything, with _handle.IsOwned as the keep-alive flag that
 * error paths clear.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using App;
using Quarino.Httpd;
using Mono.Unix;

namespace Streaming {

   #region fcgi invoker

   internal sealed class FastCgiWorker {

      #region ~Fields and properties~
      private const string _TAG = "DEBUG: >>>>> ~FastCgiWorker!";

      private Socket _backend;
      private SocketConnection _client;
      private SendQueue _output;
      private int _contentLength;
      /// <summary>
      /// Connection buffer and state. IsOwned set means the reply says Keep-Alive and the
      /// connection may serve another request.
      /// </summary>
      private UnmanagedHandle _handle;
      /// <summary>
      /// Set once the reply headers have been parsed and written; until then Category.Sent bytes
      /// collect in _cachedResponseData.
      /// </summary>
      private bool _dataFinished;
      /// <summary>
      /// Body bytes still owed under the backend's Content-Length; -1 when the length is unknown, 0
      /// when complete.
      /// </summary>
      private int _responseLength;
      private bool _useChunk;
      private byte[] _cachedResponseData;
      private bool _finished;
      /// <summary>
      /// 0 while open. Close sets it to 1, which stops the _SendResponse loop and makes
      /// _OnResponseSent do nothing.
      /// </summary>
      private int _closeFlags;

      private string diskPath = "";
      private string scriptFileName = "";
      private string scriptName = "";
      private string requestQuery = "";
      private string requestMethod = "GET";
      private string serverProtocol = "HTTP/1.1";
      private string pathInfo = "";
      #endregion

      public FastCgiWorker(string host, int port) {
         var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
         socket.SendTimeout = 5000;
         socket.ReceiveTimeout = 12000;
         _backend = socket;
         _backend.Connect(IPAddress.Parse(host), port);
      }

      public FastCgiWorker(string socketPath) {
         var endPoint = new UnixEndPoint(socketPath);
         var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
         socket.ReceiveTimeout = 12000;
         socket.SendTimeout = 5000;
         _backend = socket;
         _backend.Connect(endPoint);
      }

      /// <summary>
      /// Closes a backend socket left open when the worker is collected, then logs the tag.
      /// </summary>
      ~FastCgiWorker() {
         if (_backend != null) {
            try {
               CloseSocket();
               SiteHost.Log(_TAG);
            }
            catch { }
         }
      }

      internal unsafe void Serve(SocketConnection http, UnmanagedHandle handle, PooledRequest request, string rootDir) {
         pathInfo = request.pathInfo;
         scriptName = request.path;
         if (!string.IsNullOrEmpty(pathInfo)) {
            // Example: path /index.php/a/b with pathInfo /a/b gives scriptName /index.php.
            scriptName = scriptName.Substring(0, scriptName.Length - pathInfo.Length);
         }

         _client = http;
         scriptFileName = request.filePath;
         requestQuery = request.queryString;
         requestMethod = request.method;
         serverProtocol = request.version;
         this.diskPath = rootDir.TrimEnd('/');
         // Only POST and PUT read a body length; for other methods _contentLength stays 0 and no
         // body is forwarded.
         if (requestMethod == "POST" || requestMethod == "PUT") {
            var length = 0;

            // get the content length of the POST data
            var contentLengthString = SharedBlock.ReadValue(handle.Buffer, "Content-Length");

            // exit if it is not a valid length
            if (!string.IsNullOrEmpty(contentLengthString) && !int.TryParse(contentLengthString, out length)) {
               length = -1;
            }

            // A missing header leaves length 0 and the request goes on. Text that does not parse,
            // or a negative number, closes the connection without any response.
            if (length < 0) {
               Close();
               return;
            }

            _contentLength = length;
         }

         try {
            // make HTTP headers for CGI environment variables
            var headers = SharedBlock.ReadAllNameValues(handle.Buffer);
            byte[] rawData = null;
            // Body bytes read along with the headers are taken from the buffer and then cleared
            // from it; SendRequest reads the rest from the socket.
            if (_contentLength > 0) {
               rawData = SharedBlock.ReadRemainder(handle.Buffer);
               SharedBlock.ClearBlock(handle.Buffer);
            }

            SendRequest(headers, rawData);
         }
         catch (Exception exception) {
            // The send queue does not exist yet, so the 500 is written straight to the client
            // descriptor.
            var content = Quarino.Httpd.CannedResponses.ServerErrorResponse();
            SocketNative.SendArray(http.Descriptor,
               content,
               0,
               content.Length);
            Close();
            _Log(String.Format("Send request data to FastCgi server failed. host is '{0}'\n{1}",
               request.host,
               exception));
            return;
         }

         // The queue calls _OnResponseSent when the response is finished, which either hands the
         // connection back for keep-alive or closes it.
         _output = new SendQueue(_client,
            new Action<SendQueue>(_OnResponseSent));
         _handle = handle;

         int iRet = 0;
         Priority eStatus = Priority.Low;
         try {
            _SendResponse(ref iRet, ref eStatus);
         }
         catch (Exception) {
            // Clearing IsOwned makes _OnResponseSent choose Close once Finish completes the queue.
            if (_handle != null) _handle.IsOwned = false;
            if (_output != null) _output.Finish();
            return;
         }

         // A nonzero application or protocol status from the end record disables keep-alive. A 500
         // is written only if no headers have gone out yet.
         if (iRet != 0 || ((byte) eStatus) != 0) {
            SiteHost.Log(String.Format("* [FASTCGI ERROR] Status code: application={0}, Protocol={1}", iRet, eStatus));
            _Log(String.Format("FAST-CGI ERROR, Protocol Status: {0}", eStatus));
            _handle.IsOwned = false;
            if (!_dataFinished && _output != null && !_output.Stopped) {
               var content = Quarino.Httpd.CannedResponses.ServerErrorResponse();
               _output.Write(content);
            }
         }

         if (_output != null) _output.Finish();
      }

      #region ~(new)SendRequest~

      /// <summary>
      /// Build a packet suitable for transmission via FastCGI and send it to a FastCGI application server
      /// </summary>
      /// <param name="headers">The HTTP headers for the request</param>
      /// <param name="rawData">The request body already read</param>
      private unsafe void SendRequest(NameValueCollection headers, byte[] rawData) {

         var fastCGIHeaders = new Dictionary<string, string>();

         fastCGIHeaders.Add("SERVER_SOFTWARE", "Quarino_Fcgi/2.0");
         fastCGIHeaders.Add("SERVER_PROTOCOL", this.serverProtocol);
         fastCGIHeaders.Add("SERVER_PORT", _client.LocalPort.ToString());
         fastCGIHeaders.Add("SERVER_ADDR", HeaderHelper.FormatAddress(_client.LocalAddress));
         fastCGIHeaders.Add("SERVER_NAME", "localhost");
         fastCGIHeaders.Add("GATEWAY_INTERFACE", "CGI/1.1");
         fastCGIHeaders.Add("DOCUMENT_ROOT", this.diskPath);
         fastCGIHeaders.Add("SCRIPT_NAME", this.scriptName);
         fastCGIHeaders.Add("SCRIPT_FILENAME", this.scriptFileName);
         fastCGIHeaders.Add("REQUEST_METHOD", this.requestMethod);
         fastCGIHeaders.Add("HTTP_METHOD", this.requestMethod);
         // Example: scriptName /index.php, pathInfo /a and query x=1 give REQUEST_URI
         // /index.php/a?x=1.
         fastCGIHeaders.Add("REQUEST_URI", String.IsNullOrEmpty(this.requestQuery) ? this.scriptName + this.pathInfo : this.scriptName + this.pathInfo + "?" + this.requestQuery);
         if (!string.IsNullOrEmpty(this.requestQuery))
            fastCGIHeaders.Add("QUERY_STRING", this.requestQuery);
         fastCGIHeaders.Add("REMOTE_ADDR", HeaderHelper.FormatAddress(_client.RemoteAddress));
         fastCGIHeaders.Add("REMOTE_PORT", _client.RemotePort.ToString());
         if (!string.IsNullOrEmpty(this.pathInfo))
            fastCGIHeaders.Add("PATH_INFO", this.pathInfo);
         fastCGIHeaders.Add("REDIRECT_STATUS", "200");
         if (headers != null && headers.Count > 0) {
            // Each header becomes HTTP_ plus its name in upper case with '-' turned into '_', so
            // Content-Type becomes HTTP_CONTENT_TYPE. Add throws if two names map to one key, such
            // as X-A and X_A, and Serve then answers 500.
            foreach (string key in headers.Keys) {
               var name = ("HTTP_" + key).Replace('-', '_').ToUpper();
               fastCGIHeaders.Add(name, headers[key]);
            }
         }

         // CONTENT_LENGTH and CONTENT_TYPE are copied from the header forms only when non-empty,
         // through _AddHeader.
         if (fastCGIHeaders.ContainsKey("HTTP_CONTENT_LENGTH"))
            _AddHeader(fastCGIHeaders, "CONTENT_LENGTH", fastCGIHeaders["HTTP_CONTENT_LENGTH"]);

         if (fastCGIHeaders.ContainsKey("HTTP_CONTENT_TYPE"))
            _AddHeader(fastCGIHeaders, "CONTENT_TYPE", fastCGIHeaders["HTTP_CONTENT_TYPE"]);

         if (fastCGIHeaders.ContainsKey("HTTP_HOST")) {
            fastCGIHeaders["SERVER_NAME"] = fastCGIHeaders["HTTP_HOST"];
         }

         // Overrides any Connection header the client sent, for the backend only.
         fastCGIHeaders["HTTP_CONNECTION"] = "close";

         // Record order: an 8-byte Category.Ready record, the parameters as Category.Closed, an
         // empty Category.Closed, body bytes as Category.Opened, then an empty Category.Opened.
         var requestId = CreateRequestId();
         new FastCgiRecord(1, Category.Ready, requestId, new byte[] { 0, 1, 0, 0, 0, 0, 0, 0 })
            .Send(_backend);
         var paramBytes = KeyValueRecord.SerializeDictionary(fastCGIHeaders);
         if (paramBytes == null)
            throw new System.NullReferenceException("jxHost.PhpFastCgiWorker.paramBytes == NULL!");
         new FastCgiRecord(1, Category.Closed, requestId, paramBytes).Send(_backend);
         new FastCgiRecord(1, Category.Closed, requestId, new byte[0])
            .Send(_backend);
         if (requestMethod == "POST" || requestMethod == "PUT") {
            if (rawData != null && rawData.Length > 0) {
               new FastCgiRecord(1, Category.Opened, requestId, rawData, 0, rawData.Length).Send(_backend);
               // From here _contentLength counts the body bytes still waiting on the client
               // socket.
               _contentLength -= rawData.Length;
            }

            if (_contentLength > 0) {
               // Example: Content-Length 100000 with 2000 bytes buffered leaves 98000. They are
               // read in pieces of at most 32768 bytes, and each piece is forwarded as its own
               // record.
               var bytes = new byte[1024 * 32];
               var err = 0;
               while (_contentLength > 0) {
                  // A poll timeout or error throws, and Serve turns that into a 500 response.
                  var next = SocketNative.PollReadable(_client.Descriptor, 9000);
                  if (next <= 0) throw new Exception("wait read error:");
                  if (next > 0) {
                     int length;
                     // A null NativeContext means a plain socket; otherwise the body is read
                     // through the TLS context.
                     if (_client.NativeContext == null) {
                        length = SocketNative.ReceiveArray(_client.Descriptor,
                           bytes,
                           0,
                           _contentLength >= bytes.Length ? bytes.Length : _contentLength,
                           ref err);
                     }
                     else {
                        length = SocketNative.ReadSslArray(_client.NativeContext,
                           bytes,
                           0,
                           _contentLength >= bytes.Length ? bytes.Length : _contentLength);
                     }

                     // A read of zero bytes, such as from a client closing early, also throws; err
                     // holds an errno only for plain reads.
                     if (length <= 0) throw new Exception("recv err: errno:" + err);
                     new FastCgiRecord(1, Category.Opened, requestId, bytes, 0, length).Send(_backend);
                     _contentLength -= length;
                  }
               }
            }
         }

         new FastCgiRecord(1, Category.Opened, requestId, new byte[0])
            .Send(_backend);
      }

      #endregion

      #region ~(new)SendResponse~
      /// <summary>
      /// Reads reply records until the end record, a fully sent body, or Close. number and status
      /// receive the application and protocol status from the end record.
      /// </summary>
      private void _SendResponse(ref int number, ref Priority status) {
         while (_closeFlags == 0) {
            var packet = new FastCgiRecord(_backend);
            // Category.Idle ends the reply. Its status is parsed, and _ReceiveBody with no data
            // then writes the chunk terminator, or a 500 if headers never arrived.
            if (packet.GetRecordType() == Category.Idle) {
               var temp = packet.GetContent();
               _CheckError(temp, ref number, ref status);
               if (number != 0 || ((byte) status) != 0) {
                  _handle.IsOwned = false;
               }
               _ReceiveBody(null, 0);
               return;
            }

            if (packet.GetContentLength() < 1) {
               // An empty stdout or stderr record only closes that stream; end-of-request follows.
               if (packet.GetRecordType() == Category.Sent || packet.GetRecordType() == Category.Received) continue;
               // Any other empty record type counts as a protocol error and propagates to Serve.
               throw new Exception();
            }

            if (packet.GetRecordType() == Category.Sent) {
               var gramSize = _ReceiveBody(packet.GetContent(), (int) packet.GetContentLength());
               // 0 means the declared Content-Length is fully sent or the output has stopped, so
               // the loop ends without waiting for the end record. -1 means headers are still
               // pending or the length is unknown.
               if (gramSize == 0 || gramSize < -1) {
                  if (gramSize < -1) _handle.IsOwned = false;
                  _output.Finish();
                  return;
               }
            }

            if (packet.GetRecordType() == Category.Received && packet.GetContentLength() > 0) {
               // Category.Received content is logged and not sent to the client.
               _Log(String.Format("*** FCGI-ERROR:{0}{1}", Environment.NewLine, Encoding.Default.GetString(packet.GetContent())));
            }
         }
      }
      #endregion

      #region ~(new)ReceiveBody~

      /// <summary>
      /// Called with all Category.Sent bytes gathered so far; it does nothing until the header
      /// block is complete.
      /// </summary>
      private void _ReceiveResponse(byte[] data) {
         if (_output == null) return;

         if (_dataFinished) return;

         // Only the first 12288 bytes are searched, and 0 means no header end was found. Once more
         // than 8192 bytes (32*256) have gathered with no end, the reply is replaced by a 500.
         var iDataLength = HeaderHelper.FindHeaderEnd(data, (data.Length > 12288 ? 12288 : data.Length), false);
         if (iDataLength == 0 && data.Length > (32*256)) {
            var m = Quarino.Httpd.CannedResponses.ServerErrorResponse();
            _output.Write(m);
            _output.Finish();
            _responseLength = 0;
            _dataFinished = true;
            return;
         }

         if (iDataLength == 0) {
            return;
         }

         _dataFinished = true;
         
         byte[] firstPart = null;
         byte[] secondPart = null;

         firstPart = new byte[iDataLength];
         Buffer.BlockCopy(data, 0, firstPart, 0, iDataLength);
         var otherLength = data.Length - iDataLength;
         if (otherLength > 0) {
            secondPart = new byte[otherLength];
            Buffer.BlockCopy(data, iDataLength, secondPart, 0, otherLength);
         }

         var httpHeaders = HeaderHelper.ParseHeaders(firstPart);
         var httpStatus = "";
         // A Status header in any of these three spellings becomes the status line and is removed
         // from the headers.
         if (httpHeaders.AllKeys.Contains("Status")) {
            httpStatus = httpHeaders["Status"].Trim();
            httpHeaders.Remove("Status");
         }
         else if (httpHeaders.AllKeys.Contains("status")) {
            httpStatus = httpHeaders["status"].Trim();
            httpHeaders.Remove("status");
         }
         else if (httpHeaders.AllKeys.Contains("STATUS")) {
            httpStatus = httpHeaders["STATUS"].Trim();
            httpHeaders.Remove("STATUS");
         }

         var httpFirstLine = "HTTP/1.1 200 OK";
         if (!string.IsNullOrEmpty(httpStatus)) {
            // Keep-alive survives only statuses starting with 200, 404 or 500. For example,
            // Status: 302 Found closes the connection after the reply.
            var textOKStatus = httpStatus.StartsWith("200") || httpStatus.StartsWith("404") || httpStatus.StartsWith("500");
            httpFirstLine = "HTTP/1.1 " + httpStatus;
            _handle.IsOwned = _handle.IsOwned && textOKStatus;
         }

         var contentLength = -1;

         // An unparsable or negative Content-Length becomes -1, and the header is dropped, as it
         // is for 0. A positive value takes priority over Transfer-Encoding, which is removed.
         if (httpHeaders.AllKeys.Contains("Content-Length")) {
            var v = httpHeaders["Content-Length"];
            if (!int.TryParse(v, out contentLength)) {
               contentLength = -1;
            }

            if (contentLength < -1) {
               contentLength = -1;
            }

            if (contentLength <= 0) {
               httpHeaders.Remove("Content-Length");
            }
            else if (httpHeaders.AllKeys.Contains("Transfer-Encoding")) {
               httpHeaders.Remove("Transfer-Encoding");
            }
         }

         if (httpHeaders.AllKeys.Contains("Transfer-Encoding")) {
            var v = httpHeaders.GetValues("Transfer-Encoding")[0];
            if (string.Compare(v, "identity", true) != 0) {
               httpHeaders.Remove("Content-Length");
            }
         }
         else if (contentLength == -1) { //Not Content-Length nor Transfer-Encoding
            httpHeaders["Transfer-Encoding"] = "chunked";
            _useChunk = true;
         }

         httpHeaders["Server"] = ServerVersion;
         httpHeaders["Connection"] = _handle.IsOwned ? "Keep-Alive" : "close";
         var line = HeaderHelper.BuildHeaderText(httpHeaders, httpFirstLine);
         firstPart = Encoding.ASCII.GetBytes(line);
         iDataLength = firstPart.Length;
         if (_useChunk && otherLength > 0) {
            secondPart = ChunkEncoder.EncodeChunk(secondPart, 0, secondPart.Length);
         }

         var gram = new byte[iDataLength + (secondPart == null ? 0 : secondPart.Length)];
         Buffer.BlockCopy(firstPart, 0, gram, 0, iDataLength);
         if (otherLength > 0 && secondPart != null) {
            Buffer.BlockCopy(secondPart, 0, gram, iDataLength, secondPart.Length);
         }

         // Remaining body owed: Content-Length 5000 with 1200 body bytes in this buffer leaves
         // 3800. -1 stays -1, and 0 finishes the queue right after this write.
         _responseLength = contentLength;
         if (_responseLength > 0) {
            _responseLength -= otherLength;
            if (_responseLength < 0) {
               _responseLength = 0;
            }
         }

         var result = _output.Write(gram);
         if (_responseLength == 0) _output.Finish();

         // A failed write ends the response and disables keep-alive.
         if (result == false) {
            _handle.IsOwned = false;
            _responseLength = 0;
            _output.Finish();
         }
      }

      #endregion

      #region ~clean~
      /// <summary>
      /// Returns the body bytes still owed: 0 when done or the output has stopped, -1 when the
      /// length is unknown or headers are still pending.
      /// </summary>
      private int _ReceiveBody(byte[] data, int length) {
         if (_output == null || _output.Stopped || _finished) {
            return 0;
         }

         // No data marks the end of the backend's output. Without parsed headers the client gets a
         // 500; otherwise chunked replies get their terminating chunk before the queue finishes.
         if (data == null || data.Length < 1 || length == 0) {
            if (_dataFinished == false) {
               _handle.IsOwned = false;
               var m = Quarino.Httpd.CannedResponses.ServerErrorResponse();
               _output.Write(m);
               _output.Finish();
               return 0;
            }
            if (_useChunk) {
               var typeChunk = ChunkEncoder.GetTerminator();
               _output.Write(typeChunk);
            }
            _output.Finish();
            return 0;
         }

         // Until the headers are parsed, data is appended to _cachedResponseData and the whole
         // buffer is parsed again, because the header end may span records.
         if (_dataFinished == false) {
            if (_cachedResponseData == null) {
               _cachedResponseData = new byte[length];
               Buffer.BlockCopy(data, 0, _cachedResponseData, 0, length);
            }
            else {
               var c = _cachedResponseData.Length;
               Array.Resize(ref _cachedResponseData, length + c);
               Buffer.BlockCopy(data, 0, _cachedResponseData, c, length);
            }

            _ReceiveResponse(_cachedResponseData);
            if (_dataFinished == true) {
               _cachedResponseData = null;
               return _responseLength;
            }

            return -1;
         }
         
         var ret = true;
         // After the headers, each record is written as one chunk when chunking, or as raw bytes
         // otherwise.
         if (_useChunk) {
            data = ChunkEncoder.EncodeChunk(data, 0, length);
            ret = _output.Write(data);
         }
         else {
            ret = _output.WriteRange(data, 0, length);
         }

         if (ret) {
            // Only a known length is counted down. At 0 the queue is finished, which leads to
            // _OnResponseSent.
            if (_responseLength > 0) {
               _responseLength -= length;
               if (_responseLength < 0) {
                  _responseLength = 0;
               }

               if (_responseLength == 0) {
                  _output.Finish();
               }
            }
         }
         else {
            _responseLength = 0;
            _handle.IsOwned = false;
            _output.Finish();
         }

         return _responseLength;
      }
      #endregion

      #region ~response sent~
      private unsafe void _OnResponseSent(SendQueue output) {
         // _finished stops repeat calls, and a connection already closed by Close is left alone;
         // CompareExchange with -1 only reads _closeFlags.
         if (_finished || Interlocked.CompareExchange(ref _closeFlags, 0, -1) == 1) return;
         _finished = true;

         // Keep-alive needs an owned handle with its buffer and a queue that did not stop.
         var keepAlive = _handle != null 
            && _handle.IsOwned 
            && _handle.Buffer != null 
            && output.Stopped == false;
         _responseLength = 0;
         if (keepAlive) {
            // The client connection and handle go back to RequestWorker for the next request; only
            // the backend socket is closed below.
            App.RequestWorker.HandleRequest(output.Connection, _handle);
         }

         if (keepAlive == false) {
            Close();
         }
         else {
            CloseSocket();
         }
      }
      #endregion

      #region ~close~
      internal void Close() {
         // The 0 to 1 exchange lets only the first caller run the teardown, and it also ends the
         // _SendResponse loop.
         if (Interlocked.CompareExchange(ref _closeFlags, 1, 0) == 1) return;
         if (_client != null) _client.Shutdown();
         if (_backend != null) {
            if (_backend.Connected) _backend.Shutdown(SocketShutdown.Both);
            _backend.Close();
         }

         _backend = null;
         _client = null;
         // Releases the handle, unlike CloseSocket, which leaves the client and handle for the
         // next request.
         if (_handle != null) _handle.Release();
         _handle = null;
         _output = null;
      }
      #endregion

      #region ~clean~
      private void CloseSocket() {
         if (_backend == null) return;
         try {
            try {
               // A Shutdown failure, such as on a socket that is already disconnected, is ignored
               // so that Close still runs.
               _backend.Shutdown(SocketShutdown.Both);
            }
            catch { }
            _backend.Close();
            _backend = null;
         }
         catch (Exception e) {
            SiteHost.Log(String.Format("*** Fastcgi socket close error:\n{0}", e));
         }

         _output = null;
      }
      #endregion

      #region ~static methods~
      private static void _CheckError(byte[] buf, ref int number, ref Priority status) {
         // Bytes 0 to 3 form a big-endian application status and byte 4 the protocol status; bytes
         // 00 00 01 F4 00 give 500 and 0. A buffer under 5 bytes throws, which Serve treats as a
         // failed response.
         number = buf[0] << 24;
         number = number + (buf[1] << 16);
         number = number + (buf[2] << 8);
         number = number + buf[3];
         status = (Priority) buf[4];
      }

      private static void _AddHeader(IDictionary<string, string> dic, string key, string value) {
         // Empty values are skipped, so an empty Content-Length header adds no CONTENT_LENGTH.
         if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(key)) return;
         if (dic.ContainsKey(key)) {
            dic[key] = value;
            return;
         }

         dic.Add(key, value);
      }

      private static readonly String ServerVersion = String
         .Format("{0}/{1}", Quarino.Httpd.QuarinoConstants.ProductName, Quarino.Httpd.QuarinoConstants.Version);
      private static ushort _NumberGenSeed = 1;
      private static readonly object _NumberGenLock = new object();
      #endregion

      #region ~utils~
      /// <summary>
      /// Ids run 2, 3, up to 65435 and then wrap to 1, so 0 is never returned. The lock keeps
      /// concurrent workers from reading the same value at once.
      /// </summary>
      private static ushort CreateRequestId() {
         ushort returns;
         lock (_NumberGenLock) {
            _NumberGenSeed++;
            if (_NumberGenSeed > 65435) _NumberGenSeed = 1;
            returns = _NumberGenSeed;
         }

         return returns;
      }

      private static void _Log(String text) {
         SiteHost.Log(text);
      }
      #endregion
   }

   #endregion
}
