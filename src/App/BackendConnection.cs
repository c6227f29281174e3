using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using Quarino.Httpd;
using Streaming;

namespace App
{
    /// <summary>
    /// Reverse proxy connection to a backend server
    /// </summary>
    internal sealed class BackendConnection
    {
        /// <summary>
        /// Random generator
        /// </summary>
        private static readonly Random Balancer = new Random();

        /// <summary>
        /// Client session
        /// </summary>
        private ProxySession session;

        /// <summary>
        /// Remote port
        /// </summary>
        private readonly int backendPort;

        /// <summary>
        /// 要连接的后端的套接字的代号
        /// Backend socket
        /// </summary>
        private SocketConnection connection;

        /// <summary>
        /// Glue of server response to client
        /// </summary>
        private readonly StatusCallback readCallback;

        /// <summary>
        /// Is request to server finished
        /// </summary>
        private bool finished;

        /// <summary>
        /// Is disposed or not
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Backend receive buffer
        /// </summary>
        private byte[] buffer;

        /// <summary>
        /// Host requested by the client
        /// </summary>
        private string realHost;

        /// <summary>
        /// Backend path
        /// </summary>
        private readonly string backendPath = "";

        /// <summary>
        /// Remote host
        /// </summary>
        private readonly string backendHost = "";

        /// <summary>
        /// Mapped local url prefix
        /// </summary>
        private readonly string localPrefix = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="BackendConnection" /> class.
        /// </summary>
        /// <param name="clientSession">Client session</param>
        /// <param name="rule">Config</param>
        public BackendConnection(ProxySession clientSession, RequestGateway.PathRule rule)
        {
            // 从服务器返回的缓存
            buffer = new byte[32768];

            // 客户端请求的socket
            session = clientSession;

            // 回调
            readCallback = new StatusCallback(OnSent);
            // One more attempt than there are hosts allows a retry after a failed DNS lookup or
            // connection.
            int attempts = rule.Hosts.Length + 1;
            int index = 0;
            int descriptor = 0;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                // With more than one port a backend is picked at random on every attempt, so the
                // same host can be chosen again. Hosts, Ports and Aliases are indexed together and
                // must have the same length.
                if (rule.Ports.Length > 1)
                {
                    // With a single port the index stays at 0, so all attempts go to the first
                    // host.
                    index = Balancer.Next(rule.Ports.Length);
                }

                // 遍历后端服务器的域名，然后解析成ip地址列表，后面连接后端列表连接上就break，退出循环
                System.Net.IPAddress address;
                try
                {
                    string hostName = rule.Hosts[index];
                    address = DnsCache.Lookup(hostName);
                    if (address == null)
                    {
                        // When the DNS cache misses, only the first resolved address is used and
                        // cached. An empty result throws and is handled like a lookup failure.
                        address = System.Net.Dns.GetHostAddresses(rule.Hosts[index])[0];
                        if (address == null)
                        {
                            continue;
                        }

                        DnsCache.Add(rule.Hosts[index], address);
                    }
                }
                catch
                {
                    continue;
                }

                // 连接后端服务器
                descriptor = ConnectBackend(address.ToString(), rule.Ports[index]);
                // The loop stops at the first descriptor of 1 or more, but the check below
                // requires at least 3, so descriptors 1 and 2 are closed and end in an exception.
                if (descriptor >= 1)
                {
                    backendPath = rule.Aliases[index];
                    backendPort = rule.Ports[index];
                    backendHost = rule.Hosts[index];
                    localPrefix = rule.PathPrefix;
                    break;
                }
            }

            if (descriptor < 3)
            {
                if (descriptor > 0)
                {
                    SocketNative.CloseSocket(descriptor);
                }
                throw new Exception("Connection to server failed.");
            }

            try
            {
                // Register backend socket
                connection = new SocketConnection(descriptor);
            }
            catch (Exception ex)
            {
                // If registration fails, the raw descriptor is shut down and closed here, because
                // nothing else owns it yet.
                SocketNative.Shutdown(descriptor, 2);
                SocketNative.CloseSocket(descriptor);
                throw new Exception("Registration  reproxy socket failed:" + Environment.NewLine + ex);
            }
        }

        /// <summary>
        /// Host requested by the client
        /// </summary>
        /// <returns>Host</returns>
        public string GetRealHost()
        {
            return realHost;
        }

        /// <summary>
        /// Set host requested by the client
        /// </summary>
        /// <param name="value">Value</param>
        private void SetRealHost(string value)
        {
            realHost = value;
        }

        /// <summary>
        /// Backend host with port
        /// </summary>
        /// <returns>Host</returns>
        public string GetBackendHost()
        {
            // Port 80 is left out so the value matches a standard Host header.
            if (backendPort != 80)
            {
                return backendHost + ":" + backendPort;
            }

            return backendHost;
        }

        ~BackendConnection()
        {
            buffer = null;
        }

        /// <summary>
        /// 替换URL
        /// </summary>
        /// <param name="url">req URL</param>
        /// <returns>URL with mapped place holder</returns>
        private string MapUrl(string url)
        {
            // When the backend path equals the local prefix, starts with it, or there is no
            // prefix, the URL is forwarded unchanged.
            if (string.Compare(backendPath, localPrefix, true) == 0 || string.IsNullOrEmpty(localPrefix) || backendPath.StartsWith(localPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            // This assumes the URL starts with localPrefix; a shorter URL makes Substring throw.
            string rest = url.Substring(localPrefix.Length);
            if (!string.IsNullOrEmpty(rest) && rest[0] == '/')
            {
                rest = rest.Substring(1);
            }

            // The remainder is joined to the backend path with exactly one '/', so "/app" + "x"
            // gives "/app/x".
            if (backendPath.EndsWith("/"))
            {
                return backendPath + rest;
            }

            return backendPath + "/" + rest;
        }

        /// <summary>
        /// Map referer mapped URL into before request URL
        /// </summary>
        /// <param name="referer">Referer</param>
        /// <param name="host">Host</param>
        /// <returns>Referer prepared</returns>
        private string MapReferer(string referer, string host)
        {
            if (string.IsNullOrEmpty(referer))
            {
                return referer;
            }

            if (string.IsNullOrEmpty(host))
            {
                return referer;
            }

            string localBase = "http://" + host + localPrefix;
            if (!localBase.EndsWith("/"))
            {
                localBase += "/";
            }

            // Only referers that point into this server's mapped prefix are rewritten; any other
            // referer is passed through unchanged.
            if (!referer.StartsWith(localBase, StringComparison.CurrentCultureIgnoreCase))
            {
                return referer;
            }

            // Port 80 is omitted from the rewritten referer, matching GetBackendHost.
            string remoteBase = "http://" + backendHost + (backendPort != 80 ? ":" + backendPort : "") + backendPath;
            if (!remoteBase.EndsWith("/"))
            {
                remoteBase += "/";
            }

            string rest = referer.Substring(localBase.Length);
            if (!string.IsNullOrEmpty(rest) && rest[0] == '/')
            {
                rest = rest.Substring(1);
            }

            return remoteBase + rest;
        }

        /// <summary>
        /// Package request line
        /// </summary>
        /// <param name="method">Request type</param>
        /// <param name="version">Request http version</param>
        /// <param name="url">Request URL</param>
        /// <param name="query">Query string</param>
        /// <returns>Request line packaged</returns>
        private static byte[] BuildRequestLine(string method, string version, string url, byte[] query)
        {
            // The query is written as raw bytes, so its original encoding is kept.
            bool hasQuery = query != null && query.Length > 0;

            // Head -> GET | Url + ?
            var head = Encoding.ASCII.GetBytes(method + " " + (hasQuery ? url + "?" : url));

            // Tail -> Version
            var tail = Encoding.ASCII.GetBytes(" " + version + "\r\n");
            var line = new byte[head.Length + tail.Length + (hasQuery ? query.Length : 0)];
            int offset = 0;

            // Copy head + url
            Buffer.BlockCopy(head, 0, line, 0, head.Length);
            offset += head.Length;
            if (hasQuery)
            {
                // Copy query
                Buffer.BlockCopy(query, 0, line, offset, query.Length);
                offset += query.Length;
            }

            // Copy version
            Buffer.BlockCopy(tail, 0, line, offset, tail.Length);
            return line;
        }

        /// <summary>
        /// Send request to server
        /// </summary>
        /// <param name="method">Request type</param>
        /// <param name="url">Request URL</param>
        /// <param name="query">Query string</param>
        /// <param name="version">Request Http version</param>
        /// <param name="headers">Http headers</param>
        /// <param name="body">HTTP body</param>
        /// <param name="host">Host</param>
        public void Send(string method, string url, byte[] query, string version, NameValueCollection headers, byte[] body, string host)
        {
            if (headers == null)
            {
                headers = new NameValueCollection();
            }

            string mappedUrl = MapUrl(url);
            byte[] requestLine = BuildRequestLine(method, version, mappedUrl, query);
            var value = "";

            // The client's Host header, or the host argument if there is none, is recorded before
            // the Host header is replaced with the backend's.
            SetRealHost(headers.AllKeys.Contains("Host") ? headers["Host"] : host);
            if (!string.IsNullOrEmpty(GetRealHost()))
            {
                headers["X-Real-Host"] = GetRealHost();
            }

            // 替换Refere里面的关键字，替换成后端应用服务器的
            if (headers.AllKeys.Contains("Referer") && !string.IsNullOrEmpty(headers["Referer"]))
            {
                // The referer is rewritten from the public URL to the backend URL, using the host
                // the client asked for.
                headers["Referer"] = MapReferer(headers["Referer"], GetRealHost());
            }

            // 设host
            if (headers.AllKeys.Contains("Host"))
            {
                value = backendHost;
                if (backendPort != 80)
                {
                    value = backendHost + ":" + backendPort;
                }

                headers["Host"] = value;
            }

            int contentLength = 0;
            value = headers.AllKeys.Contains("Content-Length") ? headers["Content-Length"] : "";
            // An unparsable Content-Length becomes -1, which is rejected for POST and treated as 0
            // for other methods.
            if (!string.IsNullOrEmpty(value) && !int.TryParse(value, out contentLength))
            {
                contentLength = -1;
            }

            if (contentLength < 0)
            {
                // A POST without a valid length cannot be forwarded
                if (method == "POST")
                {
                    Close();
                    return;
                }

                contentLength = 0;
            }

            // The backend is asked to close after the response, so the end of its stream marks the
            // end of the reply.
            headers["Connection"] = "close";

            byte[] request = Utility.BuildRequest(headers, requestLine);
            if (contentLength == 0)
            {
                // If no content, we send only headers
                SendToBackend(request);
                return;
            }

            // The request is forwarded only when the whole body has already arrived; a partial
            // body closes the proxy and throws.
            if (body != null && body.Length >= contentLength)
            {
                // 如果只需要一次请求响应就搞定的话，这里发送
                byte[] fullRequest = Utility.Concat(request, body);
                SendToBackend(fullRequest);
                return;
            }

            Close();
            throw new Exception();
        }

        private void ReceiveFromBackend()
        {
            if (finished || session == null)
            {
                Close();
                return;
            }

            // Receive data from the backend and pass it to the client
            int size = buffer.Length;
            int error = 0;
            // The received byte count goes to the client session. A result of 0 or less closes
            // both sides.
            int received = SocketNative.ReceiveArray(connection.Descriptor, buffer, 0, size, ref error);
            if (received <= 0)
            {
                Close();
                return;
            }

            byte[] chunk;
            int result;
            try
            {
                chunk = new byte[received];
                Buffer.BlockCopy(buffer, 0, chunk, 0, received);
                result = session.ReceiveData(chunk, received);

                // A result of 0 means the client side has finished normally, and a result below -1
                // is treated as an error; -1 lets the relay continue.
                if (result == 0 || result < -1)
                {
                    if (result == 0)
                    {
                        finished = true;
                    }

                    Close();
                    return;
                }
            }
            catch (Exception)
            {
                Close();
                return;
            }

            // The next read is armed only after this chunk has been handed to the client, so
            // chunks keep their order.
            bool pending = connection.BeginSend(readCallback, null);
            if (!pending)
            {
                Close();
            }
        }

        private void OnReadable(SocketConnection source, object state, bool failed)
        {
            if (failed)
            {
                // When the backend fails, an error response is sent to the client before both
                // connections are closed.
                session.SendErrorResponse();
                Close();
                return;
            }

            if (!connection.BeginSend(readCallback, null))
            {
                Close();
            }
        }

        private void SendToBackend(byte[] data)
        {
            if (finished)
            {
                Close();
                return;
            }

            // Send to remote
            connection.Write(data, null, new CompletionCallback(OnReadable));
        }

        private void OnSent(SocketConnection source, OperationStatus status, object state)
        {
            if (disposed)
            {
                return;
            }

            if (finished)
            {
                Close();
                return;
            }

            if (status == OperationStatus.Ok)
            {
                ReceiveFromBackend();
                return;
            }

            Close();
        }

        /// <summary>
        /// The disposed flag makes Close idempotent, because callbacks from both sides can reach
        /// it.
        /// </summary>
        private void Close()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;

            // Failed to read or complete, close client's request
            if (session != null)
            {
                // A finished session belongs to its caller, so only an unfinished relay closes the
                // client session.
                if (!finished)
                {
                    session.Close();
                }
                session = null;
            }
            if (connection != null)
            {
                connection.Shutdown();
                connection = null;
            }
        }

        /// <summary>
        /// Marks the request as finished and releases the backend connection
        /// </summary>
        public void Cancel()
        {
            finished = true;
            Close();
        }

        private static int ConnectBackend(string address, int port)
        {
            // The timeout passed to ConnectTcp is 3000.
            return SocketNative.ConnectTcp(address, port, 3000);
        }
    }
}
