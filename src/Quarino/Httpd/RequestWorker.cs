/*
 * Parses each buffered HTTP request on an accepted connection and answers it through one chain of
 * checks: gateway lookup, offline page, directory redirect, address refusal, in-memory caches, URL
 * rewriting, denied prefixes, proxy rules, file resolution, .ism streaming, static files and
 * FastCGI backends. Anything none of these answer goes to AspxRequestDispatcher. RequestParser
 * fills a pooled request from the bytes in an UnmanagedHandle buffer and records header offsets in
 * that buffer so SharedBlock can read header values later. Each branch that answers a request also
 * recycles the pooled request and then releases the handle and shuts the connection, or passes
 * them to another writer. SlotTable hands out generation-tagged slot ids, and GzipCache keeps gzip
 * copies of files on disk.
 */
namespace Quarino.Httpd
{
    using App;
    using Streaming;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Entry point for each accepted connection. It parses the buffered request and routes it
    /// through caches, redirects, blocking, proxying, streaming, static files or FastCGI, falling
    /// through to AspxRequestDispatcher for anything else.
    /// </summary>
    internal static class RequestWorker
    {
        private static readonly AspxRequestDispatcher worker = new AspxRequestDispatcher();

        /// <summary>
        /// 线程工作入口
        /// </summary>
        /// <param name="connection">已经接收到的请求。</param>
        /// <param name="handle">请求会话。</param>
        /// <param name="receive">是否先从套接字接收数据。</param>
        public static void ProcessRequest(SocketConnection connection, UnmanagedHandle handle, bool receive)
        {
            // Any exception that escapes ProcessCore is caught here. The handle is released, the
            // connection is shut down and the error is logged, so the caller of ProcessRequest
            // gets no exception from the request pipeline itself.
            try
            {
                ProcessCore(connection, handle, receive);
            }
            catch (Exception ex)
            {
                handle.Release();
                connection.Shutdown();
                SiteHost.Log("Httpd request worker error:\n" + ex);
            }
        }

        /// <summary>
        /// 工作方法入口
        /// </summary>
        private unsafe static void ProcessCore(SocketConnection connection, UnmanagedHandle handle, bool receive)
        {
            string error = "";
            // A null result has two meanings, told apart by handle.IsClosed. True means the parser
            // wants more bytes, either because the headers are incomplete or because a body is
            // still arriving within its time limit. False means the request failed.
            PooledRequest request = RequestParser.ParseRequest(connection.Descriptor, connection.NativeContext, handle, receive, ref error);
            if (request == null)
            {
                // The parser set IsClosed to ask for more data, so the connection goes back to
                // App.RequestWorker.HandleRequest. EndRequest makes the same call to continue a
                // kept-alive connection.
                if (handle.IsClosed)
                {
                    handle.IsOwned = true;
                    App.RequestWorker.HandleRequest(connection, handle);
                }
                else
                {
                    // The parse failed, either on a receive error, an unknown method, a timeout or
                    // a header exception. An error text is written before the handle is released
                    // and the connection closed.
                    App.RequestWorker.ReportError(connection, "Server error. id: REQUEST-WORKER-001");
                    handle.Release();
                    connection.Shutdown();
                }
            }
            else
            {
                // With no Host header the host falls back to the formatted local address, and a
                // Host without a port leaves port at 0, so the local port is used instead. The
                // gateway lookup and absolute-target stripping both depend on these values.
                if (string.IsNullOrEmpty(request.host))
                {
                    request.host = App.Primitives.FormatAddress(connection.LocalAddress);
                }
                if (request.port == 0)
                {
                    request.port = connection.LocalPort;
                }
                // ParseHeaders stores its keep-alive decision in request.isSecure. IsOwned mirrors
                // that decision here and every cached response below copies it again before
                // writing.
                handle.IsOwned = request.isSecure;
                string remoteAddress = App.Primitives.FormatAddress(connection.RemoteAddress);
                // The gateway is resolved from the request key, host, target and the local port
                // and address together. A null result means no site matched, and the client gets
                // an error response.
                RequestGateway gateway = HandlerCache.ResolveCached(request.Key(), request.host, request.target, (int)connection.LocalPort, (long)connection.LocalAddress);
                if (gateway == null)
                {
                    App.RequestWorker.ReportError(connection, "Server error. id: REQUEST-WORKER-002");
                    handle.Release();
                    EndRequest(connection, handle, false);
                    request.Recycle();
                }
                else
                {
                    // The gateway's enabled flag can only turn an already granted flag off. The
                    // handle and the request are both set from it, so that the two stay equal.
                    if (handle.IsOwned)
                    {
                        handle.IsOwned = gateway.GetEnabled();
                        request.isSecure = gateway.GetEnabled();
                    }
                    // When the gateway has an offline page, that page answers every request with
                    // status text/html, ahead of the caches, redirects and all routing below.
                    byte[] offlinePage = gateway.GetOfflinePage();
                    if (offlinePage != null)
                    {
                        byte[] header = HttpHeaders.FileHeader("text/html", (long)offlinePage.Length, "", DateTime.UtcNow, handle.IsOwned, false);
                        connection.Write(header, offlinePage, handle, App.RequestWorker.Callback());
                        request.Recycle();
                    }
                    else
                    {
                        // Redirects a target that lacks only the trailing slash of the virtual
                        // root. For example, root "/app/" and target "/app" have lengths 5 and 4 +
                        // 1, the strings match, and the client is sent to "/app/". The length test
                        // is a cheap check done before the string comparison.
                        if (gateway.GetVirtualRoot().Length == (request.target.Length + 1) && gateway.GetVirtualRoot() == (request.target + "/"))
                        {
                            byte[] redirect = CannedResponses.RedirectResponse(request.target + "/");
                            Send(connection, redirect, 0, redirect.Length);
                            handle.Release();
                            connection.Shutdown();
                            request.Recycle();
                        }
                        else if (gateway.IsAddressRefused((long)connection.RemoteAddress) || ConnectionThrottle.IsThrottled(connection.RemoteAddress))
                        {
                            Send(connection, CannedResponses.IpRejectedResponse());
                            EndRequest(connection, handle, false);
                            request.Recycle();
                        }
                        else
                        {
                            // The caches are tried only when isKeepAlive is false and the request
                            // needs no body. The parser sets isKeepAlive only when a Range header
                            // is present and requiresBody only for POST, so range requests and
                            // POSTs always skip both caches.
                            if (!request.isKeepAlive && !request.requiresBody)
                            {
                                // FileCache is checked first. ResponseCache is consulted only when
                                // FileCache has no entry for this key.
                                FileCache.CacheEntry entry = FileCache.Get(request.Key());
                                if (entry != null)
                                {
                                    // A matching entity tag (request.etag holds the parsed
                                    // If-None-Match or If-Range tag) or an exact If-Modified-Since
                                    // tick match answers without a body.
                                    if (string.Compare(entry.CacheKey, request.etag, true) == 0 || request.modifiedSince == entry.Version)
                                    {
                                        // The last argument is 128 minus handle.Index, the same
                                        // 128 bound that ParseHeaders uses when it decides whether
                                        // the connection may be kept alive.
                                        byte[] notModified = HttpHeaders.NotModified(entry.CacheKey, entry.StoredAt, request.isSecure, 128 - handle.Index);
                                        handle.IsOwned = request.isSecure;
                                        connection.Write(notModified, handle, App.RequestWorker.Callback());
                                    }
                                    else
                                    {
                                        bool useCompressed = false;
                                        // The precompressed copy is used only if the client
                                        // accepts gzip (request.acceptsGzip), the gateway flag
                                        // allows it, and a compressed body exists.
                                        if (request.acceptsGzip && gateway.GetUseGzip() && entry.Compressed != null)
                                        {
                                            useCompressed = true;
                                        }
                                        // Content-Length is taken from whichever body is sent. The
                                        // entity tag is the entry's CacheKey, which is the value
                                        // that later If-None-Match requests are compared with
                                        // above.
                                        byte[] header = HttpHeaders.FileHeader(entry.ContentType, (long)(useCompressed ? entry.Compressed.Length : entry.Content.Length), entry.CacheKey, entry.StoredAt, request.isSecure, useCompressed);
                                        handle.IsOwned = request.isSecure;
                                        connection.Write(header, useCompressed ? entry.Compressed : entry.Content, handle, App.RequestWorker.Callback());
                                    }
                                    // The cached reply is logged and the pooled request is
                                    // recycled before the early return. After Recycle the request
                                    // object must not be read again.
                                    SiteHost.WriteRequestLog(gateway.GetAppName(), remoteAddress, request.host, request.method, request.target, request.path, request.queryString);
                                    request.Recycle();
                                    return;
                                }
                                else
                                {
                                    long modified = 0L;
                                    string contentType = "";
                                    // ResponseCache returns the body and passes the content type
                                    // and a modified stamp back through the ref arguments. A null
                                    // body means a miss, and processing goes on to rewriting.
                                    byte[] cached = ResponseCache.Fetch(request.Key(), ref contentType, ref modified);
                                    if (cached != null)
                                    {
                                        // The stored stamp is turned into UTC for the
                                        // Last-Modified header. Unlike the FileCache path, the
                                        // header and the body are joined into one array and sent
                                        // in a single write.
                                        byte[] header = HttpHeaders.FileHeader(contentType, cached.Length, "", App.Primitives.FromStamp(modified).ToUniversalTime(), 0, request.isSecure, false);
                                        byte[] response = App.Primitives.Concat(header, cached);
                                        handle.IsOwned = request.isSecure;
                                        connection.Write(response, handle, App.RequestWorker.Callback());
                                        SiteHost.WriteRequestLog(gateway.GetAppName(), remoteAddress, request.host, request.method, request.target, request.path, request.queryString);
                                        request.Recycle();
                                        return;
                                    }
                                }
                            }
                            // Rewriting happens before the prefix check and the proxy rules, so
                            // both of those see the rewritten request.virtualPath.
                            gateway.RewriteUrl(ref request);
                            // A path under a denied prefix is checked after rewriting. It counts a
                            // hit against the remote address for ConnectionThrottle, gets a fixed
                            // text page and has its connection closed.
                            if (gateway.IsUnderDeniedPrefix(request.virtualPath))
                            {
                                ConnectionThrottle.RecordHit(connection.RemoteAddress);
                                byte[] welcome = HttpHeaders.TextResponse("<h2 style=\"color:red\">WELCOME TO QUARINO WEB SERVER.</h2>");
                                Send(connection, welcome);
                                handle.Release();
                                connection.Shutdown();
                                request.Recycle();
                            }
                            else
                            {
                                // TryProxy returns true whenever a path rule matched. In that case
                                // it has already recycled the request and closed or handed off the
                                // connection, so nothing here may touch them.
                                if (!TryProxy(connection, gateway, handle, request))
                                {
                                    bool isDirectory = false;
                                    // TryResolve may replace the file path on the request and sets
                                    // isDirectory when the virtual path names a directory.
                                    // resolved reports whether a file was found.
                                    bool resolved = gateway.TryResolve(ref request, ref isDirectory);
                                    bool isStatic = false;
                                    // A directory hit is answered with a redirect to the same
                                    // virtual path with a slash appended, and the connection is
                                    // closed.
                                    if (isDirectory)
                                    {
                                        byte[] redirect = CannedResponses.RedirectResponse(request.virtualPath + "/");
                                        Send(connection, redirect, 0, redirect.Length);
                                        handle.Release();
                                        connection.Shutdown();
                                        request.Recycle();
                                    }
                                    else
                                    {
                                        // The access result is cached per request key. Denied is
                                        // stored when a request falls through to the dispatcher,
                                        // and Unknown is stored when a request is classified as a
                                        // static file. Later requests with the same key use the
                                        // cached result to skip work.
                                        RequestGateway.AccessResult access = gateway.GetAccessResult(request.Key());
                                        switch (access)
                                        {
                                            // A cached Denied only logs. Control then leaves the
                                            // switch and hands the request to AspxRequestDispatcher.
                                            case RequestGateway.AccessResult.Denied:
                                                SiteHost.WriteRequestLog(gateway.GetAppName(), remoteAddress, request.host, request.method, request.path, request.virtualPath, request.queryString);
                                                break;

                                            default:
                                                {
                                                    // When nothing resolved, the gateway's fallback page
                                                    // is used, if it has one and the site root for the
                                                    // path is known. The original path is appended as an
                                                    // X-Real-Uri header line so the fallback page can
                                                    // still see it.
                                                    if (!resolved)
                                                    {
                                                        string noFile = gateway.GetNoFile();
                                                        if (!string.IsNullOrEmpty(noFile))
                                                        {
                                                            string siteRoot = gateway.ResolveSiteRoot(request.virtualPath);
                                                            if (!string.IsNullOrEmpty(siteRoot))
                                                            {
                                                                request.virtualPath = noFile;
                                                                request.filePath = siteRoot;
                                                                SharedBlock.AppendLine(handle.Buffer, "X-Real-Uri", request.path);
                                                                resolved = true;
                                                            }
                                                        }
                                                    }
                                                    // "/info" is matched without regard to case, and
                                                    // only when no file or fallback resolved. So a real
                                                    // file or a fallback page at that path takes
                                                    // precedence over the welcome response.
                                                    if (!resolved && (request.virtualPath.ToLower() == "/info"))
                                                    {
                                                        byte[] info = CannedResponses.WelcomeResponse();
                                                        Send(connection, info, 0, info.Length);
                                                        connection.Shutdown();
                                                        handle.Release();
                                                        request.Recycle();
                                                        return;
                                                    }
                                                    else
                                                    {
                                                        string extension = App.Primitives.Extension(request.filePath);
                                                        string lowerExtension = extension.ToLower();
                                                        // Files with the .ism extension, compared in
                                                        // lowercase, go to StreamSession, which writes the
                                                        // response itself. Only the "work=manifest" query is
                                                        // logged, so fragment requests stay out of the
                                                        // request log.
                                                        if (lowerExtension == "ism")
                                                        {
                                                            try
                                                            {
                                                                StreamSession session = new StreamSession(connection, handle, request.filePath, request.path, request.queryString, request.acceptsGzip, request.isSecure);
                                                                session.Process();
                                                                if (request.queryString == "work=manifest")
                                                                {
                                                                    SiteHost.WriteRequestLog(gateway.GetAppName(), remoteAddress, request.host, request.method, request.path, request.virtualPath, request.queryString);
                                                                }
                                                                request.Recycle();
                                                            }
                                                            catch (Exception)
                                                            {
                                                                // When streaming fails, the handle is released and
                                                                // the connection closed. The exception itself is not
                                                                // logged.
                                                                EndRequest(connection, handle, false);
                                                                request.Recycle();
                                                            }
                                                            return;
                                                        }
                                                        else
                                                        {
                                                            SiteHost.WriteRequestLog(gateway.GetAppName(), remoteAddress, request.host, request.method, request.path, request.virtualPath, request.queryString);
                                                            if (request.method == "OPTIONS")
                                                            {
                                                                if (request.target == "*" || (request.target == "/*"))
                                                                {
                                                                    byte[] options = HttpHeaders.Options(handle.IsOwned);
                                                                    Send(connection, options);
                                                                    handle.Release();
                                                                    connection.Shutdown();
                                                                    request.Recycle();
                                                                    return;
                                                                }
                                                            }
                                                            ConfigFile.BackendTarget backend = null;
                                                            bool hasBackend = false;
                                                            // An Unknown cached from an earlier request marks
                                                            // the key as static, so the backend mapping and
                                                            // method checks below are skipped.
                                                            if (access == RequestGateway.AccessResult.Unknown)
                                                            {
                                                                isStatic = true;
                                                            }
                                                            if (!isStatic)
                                                            {
                                                                hasBackend = gateway.TryFindMapping(lowerExtension, ref backend);
                                                                // A request is static only when every part holds: a
                                                                // file path exists, no backend is mapped for the
                                                                // extension, the extension is not in the gateway's
                                                                // allowed list, and the method is exactly "GET".
                                                                // ParseHeaders already uppercases the method. The
                                                                // result is then cached as Unknown.
                                                                isStatic = !string.IsNullOrEmpty(request.filePath) && !hasBackend && !gateway.IsExtensionAllowed(lowerExtension) && string.Equals(request.method, "GET");
                                                                if (isStatic)
                                                                {
                                                                    gateway.StoreAccessResult(request.Key(), RequestGateway.AccessResult.Unknown);
                                                                }
                                                            }
                                                            if (isStatic)
                                                            {
                                                                try
                                                                {
                                                                    ResponseWriter writer = new ResponseWriter();
                                                                    // ResponseWriter gets the Range header value, the
                                                                    // entity tag and the If-Modified-Since stamp so it
                                                                    // can answer conditional and partial requests. Gzip
                                                                    // is passed as allowed only when both the client and
                                                                    // the gateway allow it.
                                                                    writer.Prepare(connection, handle, request.filePath, request.virtualPath, request.queryString, request.etag, SharedBlock.ReadValue(handle.Buffer, "Range"), request.Key(), request.isKeepAlive, request.acceptsGzip && gateway.GetUseGzip(), request.isSecure, request.modifiedSince);
                                                                }
                                                                catch (Exception)
                                                                {
                                                                    App.RequestWorker.ReportError(connection, "Server error. id: request-core-003");
                                                                    handle.Release();
                                                                    connection.Shutdown();
                                                                }
                                                                request.Recycle();
                                                                return;
                                                            }
                                                            else
                                                            {
                                                                // The variable is named forbidden. A true result
                                                                // from IsRequestForbidden is handled as a blocked
                                                                // read.
                                                                bool forbidden = gateway.IsRequestForbidden(request.method, request.virtualPath, request.queryString, SharedBlock.ReadValue(handle.Buffer, "X-Forwarded-For"));
                                                                // A forbidden request counts a throttle hit, gets a
                                                                // 404 for the original path, and a log line with the
                                                                // virtual path, the host and any query string.
                                                                if (forbidden)
                                                                {
                                                                    ConnectionThrottle.RecordHit(connection.RemoteAddress);
                                                                    byte[] notFound = CannedResponses.NotFoundResponse(request.path);
                                                                    Send(connection, notFound, 0, notFound.Length);
                                                                    string message = "*[" + remoteAddress + "]: Illegal read! path: " + request.virtualPath + ", Host: " + request.host;
                                                                    if (request.queryString != "")
                                                                    {
                                                                        message = message + ", QueryString: " + request.queryString;
                                                                    }
                                                                    SiteHost.Log(message);
                                                                    handle.Release();
                                                                    connection.Shutdown();
                                                                    request.Recycle();
                                                                    return;
                                                                }
                                                                else
                                                                {
                                                                    if (!string.IsNullOrEmpty(request.filePath))
                                                                    {
                                                                        // HEAD for a resolved file is answered from file
                                                                        // metadata alone. The connection is then closed,
                                                                        // whether or not SendHeadResponse wrote anything.
                                                                        if (request.method == "HEAD")
                                                                        {
                                                                            SendHeadResponse(connection, handle, gateway.GetPhysicalRoot(), gateway.GetVirtualRoot(), request.virtualPath);
                                                                            handle.Release();
                                                                            connection.Shutdown();
                                                                            request.Recycle();
                                                                            return;
                                                                        }
                                                                        if (hasBackend)
                                                                        {
                                                                            try
                                                                            {
                                                                                FastCgiWorker backendWorker;
                                                                                // The backend kind chooses a Unix socket path or a
                                                                                // host and port. Any other kind closes the
                                                                                // connection without a response.
                                                                                switch (backend.Kind)
                                                                                {
                                                                                    case ConfigFile.BackendKind.Socket:
                                                                                        backendWorker = new FastCgiWorker(backend.SocketPath);
                                                                                        break;

                                                                                    case ConfigFile.BackendKind.Tcp:
                                                                                        backendWorker = new FastCgiWorker(backend.Host, backend.Port);
                                                                                        break;

                                                                                    default:
                                                                                        handle.Release();
                                                                                        connection.Shutdown();
                                                                                        request.Recycle();
                                                                                        return;
                                                                                }
                                                                                // After Enqueue the worker pool owns the connection,
                                                                                // the handle and the request, which is why this
                                                                                // branch does not recycle the request on success.
                                                                                WorkerPool.Enqueue(connection, handle, request, gateway.GetPhysicalRoot(), backendWorker);
                                                                            }
                                                                            catch (Exception)
                                                                            {
                                                                                // The error response is sent only while the
                                                                                // connection is open. Descriptors 0 to 2 are
                                                                                // skipped, matching the parser's refusal of fd < 3.
                                                                                if (connection.Descriptor > 2 && connection.IsOpen)
                                                                                {
                                                                                    byte[] errorResponse = HttpHeaders.BadGatewayResponse;
                                                                                    SocketNative.SendArray(connection.Descriptor, errorResponse, 0, errorResponse.Length);
                                                                                }
                                                                                handle.Release();
                                                                                request.Recycle();
                                                                                if (connection.Descriptor > 2)
                                                                                {
                                                                                    connection.Shutdown();
                                                                                }
                                                                            }
                                                                            return;
                                                                        }
                                                                    }
                                                                    // This is reached by a request that is neither
                                                                    // static nor forbidden and that has no file path or
                                                                    // no backend mapping. Caching Denied lets the next
                                                                    // request with the same key skip these checks and go
                                                                    // straight to the dispatcher after logging.
                                                                    gateway.StoreAccessResult(request.Key(), RequestGateway.AccessResult.Denied);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Leaving the switch leads to the dispatch below
                                                    // with the request still live. Every path that
                                                    // recycles the request returns before this point.
                                                    break;
                                                }
                                        }
                                        // Requests that none of the branches above answered are
                                        // handed to AspxRequestDispatcher together with the still-live
                                        // handle and request.
                                        AspxRequestDispatcher.WorkerArgs args = new AspxRequestDispatcher.WorkerArgs();
                                        args.Gateway = gateway;
                                        args.Connection = connection;
                                        args.Request = request;
                                        args.Handle = handle;
                                        AspxRequestDispatcher.Dispatch(args);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every call in ProcessCore passes false, which releases the handle and closes the
        /// connection. The keep-alive branch increments handle.Index, which ParseHeaders compares
        /// with 128, clears IsClosed and hands the connection back for its next request.
        /// </summary>
        private static void EndRequest(SocketConnection connection, UnmanagedHandle handle, bool keepAlive = false)
        {
            if (!keepAlive)
            {
                handle.Release();
                connection.Shutdown();
            }
            else
            {
                handle.Index++;
                handle.IsClosed = false;
                App.RequestWorker.HandleRequest(connection, handle);
            }
        }

        private static void Send(SocketConnection connection, byte[] data)
        {
            Send(connection, data, 0, data.Length);
        }

        /// <summary>
        /// A null native context means a plain socket, so bytes go straight to the descriptor.
        /// Otherwise they go through the context, in the same way RequestParser picks between a
        /// plain receive and ReadSsl.
        /// </summary>
        private unsafe static void Send(SocketConnection connection, byte[] data, int offset, int count)
        {
            int fd = connection.Descriptor;
            void* context = connection.NativeContext;
            if (context == null)
            {
                SocketNative.SendArray(fd, data, offset, count);
            }
            else
            {
                SocketNative.SendManagedRaw(context, data, offset, count);
            }
        }

        /// <summary>
        /// Maps the virtual path onto the physical root and writes 200 headers with the length,
        /// type and modification time. For example, root "/srv/site", virtual root "/app" and path
        /// "/app/a.txt" give "/srv/site/a.txt". Nothing is written when a root or the path is
        /// empty, when the path lies outside the virtual root or equals it, or when any exception
        /// is thrown.
        /// </summary>
        private static void SendHeadResponse(SocketConnection connection, UnmanagedHandle handle, string physicalRoot, string virtualRoot, string path)
        {
            if ((physicalRoot != null) && (physicalRoot != ""))
            {
                if (((virtualRoot == null) || (virtualRoot == "")))
                {
                    virtualRoot = "/";
                }
                if ((path != null) && (path != ""))
                {
                    if (path.StartsWith(virtualRoot))
                    {
                        path = path.Substring(virtualRoot.Length);
                        if (((path != null) && (path != "")))
                        {
                            if (!path.StartsWith("/"))
                            {
                                path = ("/" + path);
                            }
                            string fileName = (physicalRoot + path);
                            // Backslashes become slashes and doubled slashes collapse once, then
                            // every separator is converted to the platform's own, so mixed input
                            // such as "C:\\site" plus "/a.txt" still produces a valid file name.
                            fileName = fileName.Replace("\\", "/");
                            fileName = fileName.Replace("//", "/");
                            char separator = Path.DirectorySeparatorChar;
                            char otherSeparator = ((separator == '/') ? '\\' : '/');
                            fileName = fileName.Replace(otherSeparator, separator);
                            try
                            {
                                FileInfo info = new FileInfo(fileName);
                                byte[] response = null;
                                if (!info.Exists)
                                {
                                    // A missing file gets a 404 that names the path relative to
                                    // the virtual root, not the full physical path.
                                    response = CannedResponses.NotFoundResponse(path);
                                    Send(connection, response);
                                    return;
                                }
                                StringBuilder builder = new StringBuilder();
                                string extension = App.Primitives.Extension(fileName);
                                if (extension == null)
                                {
                                    extension = "";
                                }
                                builder.Append("HTTP/1.1 200 OK\r\n");
                                builder.Append(HttpHeaders.ServerHeader + "\r\n");
                                // Dates use the "r" format of RFC 1123, which HTTP expects in Date
                                // and Last-Modified. Connection: close matches the caller, which
                                // shuts the connection after this response.
                                builder.Append((("Date: " + DateTime.Now.ToUniversalTime().ToString("r")) + "\r\n"));
                                builder.Append((("Content-Length: " + info.Length.ToString()) + "\r\n"));
                                builder.Append("Accept-Ranges: bytes\r\n");
                                builder.Append((("Content-Type: " + HttpHeaders.GetMimeType(extension)) + "\r\n"));
                                builder.Append((("Last-Modified: " + info.LastWriteTime.ToUniversalTime().ToString("r")) + "\r\n"));
                                builder.Append("Connection: close\r\n");
                                builder.Append("\r\n");
                                response = App.Primitives.AsciiBytes(builder.ToString());
                                Send(connection, response, 0, response.Length);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when no path rule matches, and in that case the request is left
        /// untouched. When a rule does match, the forwarding headers are added to the shared buffer
        /// so ProxySession forwards them, and the request is always recycled in the finally block,
        /// whether Start returned or threw.
        /// </summary>
        private unsafe static bool TryProxy(SocketConnection connection, RequestGateway gateway, UnmanagedHandle handle, PooledRequest request)
        {
            RequestGateway.PathRule rule = gateway.FindPathRule(request.virtualPath);
            if (rule == null)
            {
                return false;
            }
            try
            {
                try
                {
                    string remoteAddress = App.Primitives.FormatAddress(connection.RemoteAddress);
                    string forwardedFor = SharedBlock.ReadValue(handle.Buffer, "X-Forwarded-For");
                    // The remote address is appended to any existing X-Forwarded-For chain. For
                    // example, "a" becomes "a,r" for remote address r. X-Real-IP always holds only
                    // the direct peer.
                    if (string.IsNullOrEmpty(forwardedFor))
                    {
                        forwardedFor = remoteAddress;
                    }
                    else
                    {
                        forwardedFor = forwardedFor + "," + remoteAddress;
                    }
                    SharedBlock.AppendLine(handle.Buffer, "X-Forwarded-For", forwardedFor);
                    SharedBlock.AppendLine(handle.Buffer, "X-Real-IP", remoteAddress);
                    ProxySession session = new ProxySession(gateway.GetSettings());
                    session.Start(connection, handle, request, rule);
                }
                catch (Exception)
                {
                    // If starting the proxy fails, the connection is closed and the handle
                    // released. The method still returns true, because the request was consumed.
                    connection.Shutdown();
                    handle.Release();
                }
            }
            finally
            {
                request.Recycle();
            }
            return true;
        }
    }

    /// <summary>
    /// A fixed table of slots where each used slot stores its own id. The id is the 15-bit
    /// generation shifted left 16 bits, combined with the slot index in the low 16 bits. A stale id
    /// whose generation no longer matches is rejected by FindSlot, Contains and Release.
    /// </summary>
    internal sealed class SlotTable
    {
        /// <summary>
        /// 0 marks a free slot. Because generation is never 0 when an id is built, an issued id is
        /// never 0 either.
        /// </summary>
        private volatile int[] slots;
        private volatile int generation;
        private volatile int count;
        /// <summary>
        /// This holds the index that the next Allocate will use, or -1 when the last scan found no
        /// free slot. It starts at 0 by the int default, so the first allocation takes slot 0.
        /// </summary>
        private volatile int nextFree;

        /// <summary>
        /// The capacity is clamped to the range 0 to 65535 so every index fits in the 16-bit low
        /// half of an id. A capacity of 0 makes every Allocate fail.
        /// </summary>
        public SlotTable(int capacity)
        {
            if (capacity < 0)
            {
                capacity = 0;
            }
            if (capacity > 65535)
            {
                capacity = 65535;
            }
            this.slots = new int[capacity];
            Array.Clear(this.slots, 0, this.slots.Length);
        }

        public bool Allocate(ref int index, ref int id)
        {
            // Allocation fails when the table is full or when no free index is known. The count
            // check comes first, so a full table never scans.
            if (this.count >= this.slots.Length)
            {
                return false;
            }
            if (this.nextFree != -1)
            {
                index = this.nextFree;
            }
            else
            {
                return false;
            }
            // Scans forward from the slot after the chosen index, wrapping around, for the next
            // zero slot. For example, with capacity 4 and slot 1 taken, taking index 0 checks slot
            // 1 and then slot 2, and sets nextFree to 2.
            this.nextFree = -1;
            int offset = 0;
            while (offset < this.slots.Length)
            {
                int candidate = ((offset + index) + 1) % this.slots.Length;
                if (this.slots[candidate] == 0)
                {
                    this.nextFree = candidate;
                    break;
                }
                offset++;
            }
            this.generation++;
            // The generation cycles from 1 to 0x7fff and then back to 1. This keeps generation <<
            // 16 within a positive int and never 0. For example, generation 3 and index 2 give id
            // 0x00030002.
            if (this.generation > 0x7fff)
            {
                this.generation = 1;
            }
            index = index & 0xffff;
            id = (this.generation << 0x10) | index;
            this.slots[index] = id;
            this.count++;
            return true;
        }

        public bool Release(int id)
        {
            // FindSlot already rejects ids whose slot no longer holds them. The range check and
            // the second comparison repeat that guard before the slot is cleared.
            int index = this.FindSlot(id);
            if ((index < 0) || (index >= this.slots.Length))
            {
                return false;
            }
            if (this.slots[index] != id)
            {
                return false;
            }
            this.slots[index] = 0;
            this.count--;
            // nextFree moves to the lowest released index, so allocation refills low slots first.
            if (this.nextFree == -1)
            {
                this.nextFree = index;
            }
            else if (this.nextFree > index)
            {
                this.nextFree = index;
            }
            return true;
        }

        /// <summary>
        /// The generation counter is kept, so ids issued after Clear differ from ids issued before
        /// it. nextFree restarts at slot 0.
        /// </summary>
        public void Clear()
        {
            Array.Clear(this.slots, 0, this.slots.Length);
            this.count = 0;
            this.nextFree = 0;
        }

        public int Count()
        {
            return this.count;
        }

        /// <summary>
        /// 取得请求内容的索引。出错时返回-1。
        /// </summary>
        public int FindSlot(int id)
        {
            // The index is the low 16 bits of the id. The whole id must still be stored there. For
            // example, 0x00030002 finds slot 2 only while slot 2 holds exactly 0x00030002.
            int index = id & 0xffff;
            if (index < 0 || index >= this.slots.Length || this.slots[index] != id)
            {
                return -1;
            }
            return index;
        }

        public bool Contains(int id)
        {
            int index = id & 0xffff;
            if (index < 0 || index >= this.slots.Length)
            {
                return false;
            }
            return (this.slots[index] == id);
        }

        /// <summary>
        /// Returns the raw stored id, or 0 for a free slot. There is no range check beyond the
        /// array's own bounds check.
        /// </summary>
        public int GetValue(int index)
        {
            return this.slots[index];
        }
    }

    internal static class GzipCache
    {
        /// <summary>
        /// This maps the hash of a file signature to the path of its compressed copy. All reads and
        /// writes happen under syncRoot.
        /// </summary>
        private static Dictionary<int, string> files;
        private static object syncRoot;

        /// <summary>
        /// Runs once, before the first use. It wipes and recreates the gzip cache directory, so
        /// copies left by an earlier process are never reused. If this fails, the IOException makes
        /// the type unusable, because the runtime rethrows a type initialization failure on every
        /// later access.
        /// </summary>
        static GzipCache()
        {
            files = new Dictionary<int, string>(500);
            syncRoot = new object();
            try
            {
                if (Directory.Exists("/tmp/jwsCache/gzip"))
                {
                    Directory.Delete("/tmp/jwsCache/gzip", true);
                }
                Directory.CreateDirectory("/tmp/jwsCache/gzip");
            }
            catch
            {
                throw new IOException("Update the cache directory failed!");
            }
        }

        /// <summary>
        /// Returns the path of a gzip copy of the file, creating it when needed, or "" when the
        /// file cannot be read or the copy cannot be written. The key covers the path, the last
        /// write time and the length, so editing the file produces a new key and a fresh copy.
        /// </summary>
        internal static string GetCompressedFile(string fileName)
        {
            FileInfo info = null;
            string signature = "";
            try
            {
                info = new FileInfo(fileName);
                signature = fileName + info.LastWriteTime.ToFileTime().ToString() + info.Length.ToString();
            }
            catch
            {
                return "";
            }
            int key = signature.GetHashCode();
            string cachedPath = "";
            bool found;
            lock (syncRoot)
            {
                found = files.TryGetValue(key, out cachedPath);
            }
            // A dictionary hit counts only while its file still exists. An entry whose file
            // vanished keeps its path, which is reused below for the rewrite.
            if (found && File.Exists(cachedPath))
            {
                return cachedPath;
            }
            if (string.IsNullOrEmpty(cachedPath))
            {
                // A new entry gets a random file name under the cache directory, in hex digits
                // without hyphens.
                cachedPath = ("/tmp/jwsCache/gzip/" + Guid.NewGuid().ToString("N"));
            }
            try
            {
                byte[] content = null;
                content = File.ReadAllBytes(fileName);
                // The whole file is read and compressed in memory outside the lock. Only the
                // dictionary update is locked, so two threads can compress the same file at once,
                // and the later update wins.
                byte[] compressed = App.Primitives.Gzip(content);
                File.WriteAllBytes(cachedPath, compressed);
                lock (syncRoot)
                {
                    if (files.ContainsKey(key))
                    {
                        files[key] = cachedPath;
                    }
                    else
                    {
                        files.Add(key, cachedPath);
                    }
                }
                return cachedPath;
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Buffer layout behind handle.Buffer: a header area at the start that SharedBlock reads and
    /// writes, and request bytes starting at HeaderOffset, with up to MaxBufferSize bytes of
    /// request data.
    /// </summary>
    internal static class RequestParser
    {
        /// <summary>
        /// Request bytes start 0x800 bytes into handle.Buffer. The bytes before that hold the
        /// SharedBlock header with the total length, the header offset and the header byte count.
        /// </summary>
        public const int HeaderOffset = 0x800;
        /// <summary>
        /// 0x1800 is the room for request bytes after HeaderOffset. ParseRequest writes the same
        /// value as a literal where it computes free space.
        /// </summary>
        public const int MaxBufferSize = 0x1800;
        private static byte[] continueResponse;

        /// <summary>
        /// 解析用户请求
        /// </summary>
        /// <param name="fd">客户端套接字</param>
        public unsafe static PooledRequest ParseRequest(int fd, void* sslContext, UnmanagedHandle handle, bool receive, ref string error)
        {
            // Descriptors below 3 are refused by throwing, which ProcessRequest turns into a
            // logged error and a closed connection.
            if (fd < 3)
            {
                throw new Exception("socket error. fd is " + fd);
            }
            if (handle.Buffer == null)
            {
                throw new Exception("[request session] buffer is null.");
            }
            int received = 0;
            // Bytes from earlier partial receives are already in the buffer, and their count is
            // read back so that new data is appended after them.
            int buffered = SharedBlock.ReadLength(handle.Buffer);
            if (receive)
            {
                int free = 0x1800 - buffered;
                int count = 0;
                if (sslContext == null)
                {
                    count = SocketNative.ReceivePointer(fd, (handle.Buffer + HeaderOffset) + buffered, 0, free, ref received);
                }
                else
                {
                    count = SocketNative.ReadSsl(sslContext, (handle.Buffer + HeaderOffset) + buffered, 0, free);
                }
                // A negative receive count means the socket failed. IsClosed is cleared so
                // ProcessCore treats this as an error, not as a request to wait.
                if (count < 0)
                {
                    handle.IsClosed = false;
                    return null;
                }
                buffered += count;
                // The new total is recorded, with the offset fields zeroed until ParseHeaders
                // fills them in once the headers are complete.
                SharedBlock.WriteHeader(handle.Buffer, (short)buffered, 0, 0);
            }
            if (!HasKnownMethod(handle))
            {
                error = "jwsHttpd.ParseRequestData/ParseInitialRequest: Request First char error.";
                handle.IsClosed = false;
                return null;
            }
            // A header length of 0 while fewer than 0x1400 bytes are buffered means the headers
            // are still incomplete, and the caller waits for more. A length from 1 to 17, or
            // 0x1400 buffered bytes without complete headers, fails the request.
            int length = App.Primitives.HeaderLength((handle.Buffer + HeaderOffset), buffered, false);
            if (length < 0x12)
            {
                if (((buffered >= 0x1400) || (length != 0)))
                {
                    handle.IsClosed = false;
                    return null;
                }
                // A CreatedTicks of 0 means no wait has started. The first incomplete read stamps
                // the current second, and a later one fails once more than 5 seconds have passed.
                if (handle.CreatedTicks != 0L)
                {
                    if (((Dispatcher.Seconds() - handle.CreatedTicks) > 5L))
                    {
                        handle.IsClosed = false;
                        return null;
                    }
                }
                else
                {
                    handle.CreatedTicks = Dispatcher.Seconds();
                }
                handle.IsClosed = true;
                return null;
            }
            byte* data = handle.Buffer + HeaderOffset;
            // Only methods whose first byte is P or p, with a space after three or four letters,
            // are checked for Expect and Content-Length. Other methods are parsed without waiting
            // for a body.
            if ((((data[0] == 80) || (data[0] == 0x70)) && ((data[4] == 0x20) || (data[3] == 0x20))))
            {
                string expect = App.Primitives.HeaderValue((handle.Buffer + HeaderOffset), "Expect", length);
                if (!string.IsNullOrEmpty(expect) && string.Compare(expect, "100-continue", true) == 0)
                {
                    // An Expect value of 100-continue, compared without regard to case, gets an
                    // interim 100 response, which lets the client send the body.
                    SendContinue(fd, sslContext);
                }
                string contentLengthText = App.Primitives.HeaderValue((handle.Buffer + HeaderOffset), "Content-Length", length);
                if (!string.IsNullOrEmpty(contentLengthText))
                {
                    int contentLength;
                    if (int.TryParse(contentLengthText, out contentLength))
                    {
                        int free = 0x1800 - buffered;
                        int bodyReceived = buffered - length;
                        // The parser waits while body bytes are short of Content-Length and more
                        // than 0x40 bytes of room remain. For example, 600 buffered, 400 header
                        // and a length of 1000 gives 200 < 1000 with 5544 free, so it waits. Once
                        // room drops to 0x40 or less, the request is parsed with a partial body.
                        if ((((contentLength > 0) && (bodyReceived < contentLength)) && (free > 0x40)))
                        {
                            if (handle.CreatedTicks != 0L)
                            {
                                if (((Dispatcher.Seconds() - handle.CreatedTicks) > 10L))
                                {
                                    handle.IsClosed = false;
                                    return null;
                                }
                            }
                            else
                            {
                                handle.CreatedTicks = Dispatcher.Seconds();
                            }
                            handle.IsClosed = true;
                            return null;
                        }
                    }
                }
            }
            // The request is complete. The wait timer is reset so that the next request on a kept
            // connection starts a fresh wait.
            handle.CreatedTicks = 0L;
            handle.IsClosed = false;
            PooledRequest request = PooledRequest.Rent();
            try
            {
                // A header parse error recycles the rented request and clears both flags, which
                // makes ProcessCore report an error and close.
                ParseHeaders(request, (byte*)handle.Buffer, length, handle.Index);
                return request;
            }
            catch
            {
                request.Recycle();
                handle.IsClosed = false;
                handle.IsOwned = false;
                return null;
            }
        }

        /// <summary>
        /// 是否以POST、GET、HEAD、OPTIONS或DELETE开头的请求。
        /// </summary>
        private unsafe static bool HasKnownMethod(UnmanagedHandle handle)
        {
            // Bytes above 0x63 are shifted down by 0x20, which maps lowercase ASCII letters from d
            // onward to uppercase. The lowercase initials of the listed methods therefore match
            // too. Only the first byte is checked, so any request beginning with one of these
            // letters passes here.
            byte first = handle.Buffer[HeaderOffset];
            if (first > 0x63)
            {
                first = (byte)(first - 0x20);
            }
            switch (first)
            {
                case 0x47:
                case 80:
                    return true;
                case 0x48:
                case 0x4f:
                case 0x44:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 分析收到的字节流，获取请求的相关内容。
        /// </summary>
        private unsafe static void ParseHeaders(PooledRequest request, byte* buffer, int length, int index)
        {
            int offset = 0;
            int methodLength = 0;
            // RequestLine returns the first line without its line ending and sets offset to where
            // the header lines begin. Offset stays 0 when the line is not followed by header
            // lines.
            byte[] firstLine = App.Primitives.RequestLine(buffer + HeaderOffset, length, ref offset);
            if (firstLine == null)
            {
                throw new Exception("Http request first line is NULL.");
            }
            methodLength = App.Primitives.MethodLength(ref firstLine);
            if (methodLength == 0)
            {
                string content = Encoding.Default.GetString(firstLine);
                throw new Exception("Errors in the request data, the first line does not meet the standards. content is:" + Environment.NewLine + content);
            }
            // With no header lines, the offset is placed just past the request line and its CRLF,
            // and the header byte count is set to 2.
            int headerBytes = length - offset;
            if (offset == 0)
            {
                offset += firstLine.Length + 2;
                headerBytes = 2;
            }
            int total = SharedBlock.ReadLength(buffer);
            // The offset and header byte count must be written into the buffer header before any
            // SharedBlock.ReadValue call, since those lookups locate the headers through these
            // fields.
            SharedBlock.WriteHeader(buffer, (short)total, (short)offset, (short)headerBytes);
            // Header values are read only when more than 8 header bytes exist. Otherwise host,
            // tag, date and encoding keep whatever the pooled request already holds.
            if (headerBytes > 8)
            {
                string value = SharedBlock.ReadValue(buffer, "Host");
                if (!string.IsNullOrEmpty(value))
                {
                    ParseHostHeader(value, ref request.host, ref request.port);
                }
                value = SharedBlock.ReadValue(buffer, "Range");
                if (!string.IsNullOrEmpty(value))
                {
                    // The isKeepAlive field is set only by the presence of a Range header.
                    // ProcessCore uses it to skip the caches for range requests.
                    request.isKeepAlive = true;
                }
                value = SharedBlock.ReadValue(buffer, "If-None-Match");
                if (!string.IsNullOrEmpty(value))
                {
                    request.etag = ParseEntityTag(value);
                }
                if (request.isKeepAlive && string.IsNullOrEmpty(request.etag))
                {
                    // If-Range is read only for range requests that had no If-None-Match, so
                    // If-None-Match takes precedence as the entity tag.
                    value = SharedBlock.ReadValue(buffer, "If-Range");
                    if (!string.IsNullOrEmpty(value))
                    {
                        request.etag = ParseEntityTag(value);
                    }
                }
                value = SharedBlock.ReadValue(buffer, "If-Modified-Since");
                if (!string.IsNullOrEmpty(value))
                {
                    DateTime modifiedSince;
                    if (DateTime.TryParse(value, out modifiedSince))
                    {
                        // The date is stored as a stamp in UTC, which ProcessCore compares for
                        // exact equality with a cache entry's version.
                        request.modifiedSince = App.Primitives.ToStamp(modifiedSince.ToUniversalTime());
                    }
                }
                value = SharedBlock.ReadValue(buffer, "Accept-Encoding");
                if (!string.IsNullOrEmpty(value))
                {
                    request.acceptsGzip = AcceptsGzip(value);
                }
            }
            string method = "";
            string target = "";
            string version = "";
            method = Encoding.ASCII.GetString(firstLine, 0, methodLength);
            // The target is what lies between the method plus one space and the trailing space
            // plus 8-byte version. For example, "GET /a?b=1 HTTP/1.1" has 19 bytes, and 19 - 4 - 9
            // = 6 bytes give "/a?b=1".
            byte[] targetBytes = new byte[(firstLine.Length - (methodLength + 1)) - 9];
            Buffer.BlockCopy(firstLine, methodLength + 1, targetBytes, 0, targetBytes.Length);
            int queryIndex = IndexOfQuery(targetBytes);
            if (queryIndex < 0)
            {
                target = Encoding.ASCII.GetString(targetBytes);
            }
            else
            {
                // The target is split at the first '?'. For "/a?b=1" the target becomes "/a" and
                // the query "b=1".
                target = Encoding.ASCII.GetString(targetBytes, 0, queryIndex);
                request.body = new byte[(targetBytes.Length - queryIndex) - 1];
                Buffer.BlockCopy(targetBytes, queryIndex + 1, request.body, 0, request.body.Length);
                // The query string after '?' is kept both as raw bytes in request.body and as text
                // in request.queryString.
                request.queryString = Encoding.ASCII.GetString(request.body);
            }
            version = Encoding.ASCII.GetString(firstLine, firstLine.Length - 8, 8);
            if (string.IsNullOrEmpty(target))
            {
                target = "/";
            }
            request.method = method.ToUpper();
            request.version = version.ToUpper();
            // Only POST is marked as needing a body, so only POST skips the caches for that
            // reason.
            request.requiresBody = request.method == "POST";
            string connectionHeader = SharedBlock.ReadValue(buffer, "Connection");
            if (!string.IsNullOrEmpty(connectionHeader))
            {
                connectionHeader = connectionHeader.ToLower();
            }
            // Keep-alive needs the server not to be draining and the Connection header not to be
            // "close". HTTP/1.0 also needs an explicit "keep-alive". The connection index minus
            // one must stay below 0x80, which caps the number of requests on one connection.
            bool keepAlive = !App.RequestWorker.draining && (connectionHeader != "close");
            if (keepAlive && (request.version == "HTTP/1.0") && (connectionHeader != "keep-alive"))
            {
                keepAlive = false;
            }
            if (keepAlive)
            {
                keepAlive = 0x80 > (index - 1);
            }
            // The keep-alive decision is stored in request.isSecure, and ProcessCore copies it
            // into handle.IsOwned.
            request.isSecure = keepAlive;
            if (!string.IsNullOrEmpty(request.queryString))
            {
                // Encoded ampersands in the query are turned back into plain separators, so
                // "a=1&amp;b=2" becomes "a=1&b=2".
                request.queryString = request.queryString.Replace("&amp;", "&");
            }
            request.target = target.Trim();
            if ((request.target.Length >= 12) && ((request.target[4] == ':') || (request.target[5] == ':')))
            {
                string absolute = request.target;
                if (absolute.StartsWith("/"))
                {
                    absolute = absolute.Substring(1);
                }
                string prefix = "http://" + request.host + ((request.port == 0) || (request.port == 80) ? "" : ":" + request.port.ToString());
                if (absolute.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    request.target = absolute.Substring(prefix.Length);
                    if (string.IsNullOrEmpty(request.target))
                    {
                        request.target = "/";
                    }
                }
            }
            // The path and the virtual path start out equal. Rewriting and TryResolve later change
            // the virtual path, while the path keeps the normalized original.
            request.path = CleanPath(request.target);
            request.virtualPath = request.path;
        }

        /// <summary>
        /// 获取参数分隔符的索引。大于等于0时正常，否则为参数分隔符未找到。
        /// </summary>
        private static int IndexOfQuery(IList<byte> bytes)
        {
            // Returns the index of the first question mark byte, or -1 when there is none.
            for (int i = 0; i < bytes.Count; i++)
            {
                if (bytes[i] == 0x3f)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 发送100-continue到客户端。
        /// </summary>
        private unsafe static void SendContinue(int fd, void* sslContext)
        {
            // The 100 Continue bytes are built on first use and reused. They are sent through the
            // TLS context when one is given, otherwise straight to the descriptor.
            if (continueResponse == null)
            {
                continueResponse = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\nServer: Quarino\r\nContent-Length: 0\r\n\r\n");
            }
            if (sslContext == null)
            {
                SocketNative.SendArray(fd, continueResponse, 0, continueResponse.Length);
            }
            else
            {
                SocketNative.SendManagedRaw(sslContext, continueResponse, 0, continueResponse.Length);
            }
        }

        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "/";
            }
            bool trailingSlash = path.EndsWith("/");
            path = path.Replace("\\", "/");
            while (path.IndexOf('\\') != -1)
            {
                path = path.Replace('\\', '/');
            }
            // Splits the path on '/' and drops empty and "." segments. ".." and "..." remove the
            // last kept segment and never go above the root. For example, "/a/./b/../c/" keeps a
            // and c and returns "/a/c/".
            string[] segments = path.Split(new char[] { '/' });
            string[] kept = new string[segments.Length];
            int keptCount = 0;
            int segmentCount = segments.Length;
            for (int i = 0; i < segmentCount; i++)
            {
                string segment = segments[i];
                if ((!string.IsNullOrEmpty(segment) && !(segment == ".")))
                {
                    if (((segment == "..") || (segment == "...")))
                    {
                        if (keptCount > 0)
                        {
                            keptCount--;
                        }
                        continue;
                    }
                    // A segment containing four or more dots makes the whole path collapse to "/".
                    if (segment.IndexOf("....") != -1)
                    {
                        return "/";
                    }
                    kept[keptCount] = segment;
                    keptCount++;
                }
            }
            if (keptCount == 0)
            {
                return "/";
            }
            // One extra leading slot, and a trailing slot when the input ended in '/', stay null.
            // They join as empty strings, which produces the leading and trailing slashes.
            string[] result = trailingSlash ? new string[keptCount + 2] : new string[keptCount + 1];
            Array.Copy(kept, 0, result, 1, keptCount);
            return string.Join("/", result);
        }

        private static void ParseHostHeader(string value, ref string host, ref int port)
        {
            if (!string.IsNullOrEmpty(value))
            {
                value = value.Trim();
            }
            if (!string.IsNullOrEmpty(value))
            {
                // A host with no colon resets the port to 0. "h:8080" gives host h and port 8080.
                // For "h:" or a port that is not numeric, the port is left at its previous value.
                if (value.IndexOf(':') == -1)
                {
                    host = value;
                    port = 0;
                    return;
                }
                string[] parts = value.Split(new char[] { ':' });
                host = parts[0].Trim();
                try
                {
                    int parsedPort = 0;
                    if ((parts[1].Trim() != "") && int.TryParse(parts[1].Trim(), out parsedPort))
                    {
                        port = parsedPort;
                    }
                }
                catch
                {
                }
            }
        }

        private static string CleanPath(string path)
        {
            return NormalizePath(path);
        }

        private static string ParseEntityTag(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            value = value.Trim();
            string tag = value;
            // Everything up to the first '/' is dropped, and then the surrounding quotes are
            // removed. For example, W/"abc" becomes abc, the form compared with cache keys.
            int slash = tag.IndexOf('/');
            if (slash != -1)
            {
                tag = tag.Substring(slash + 1);
            }
            tag = tag.Trim();
            tag = tag.Trim(new char[] { '"' });
            return tag;
        }

        private static bool AcceptsGzip(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            value = value.Trim();
            string[] encodings = value.Split(new char[] { ',' });
            // The first entry named gzip decides the result. "gzip" and "gzip;q=0.5" count as
            // accepted, and "gzip;q=0" does not. Only the exact text "q=0" rejects, so "q=0.0" is
            // still accepted. Without a gzip entry the result is false.
            foreach (string encoding in encodings)
            {
                string trimmed = encoding.Trim();
                string[] parts = trimmed.Split(new char[] { ';' });
                bool isGzip = parts[0].ToLower().Trim() == "gzip";
                bool accepted = (parts.Length < 2) || (parts[1].Trim() != "q=0");
                if (isGzip)
                {
                    return accepted;
                }
            }
            return false;
        }
    }
}
