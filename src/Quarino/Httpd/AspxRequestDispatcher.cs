/*
 * Hands a parsed HTTP request to an ASP.NET site host. Execute first makes sure the gateway has an
 * engine, creating the host the first time one is missing. It then registers the connection with
 * SiteHost.aspxHelper to get a channel id, writes the request line and connection details into the
 * handle's buffer, and invokes the gateway's processRequest with that buffer's address. Each
 * failure path reports to the client and releases whatever it holds. Once past the args check, the
 * request is recycled on every path where it is present.
 */
using System;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Web;

using App;

using jxHost;

using Mono.Unix;
using Mono.Unix.Native;

using Streaming;

namespace Quarino.Httpd
{
    internal sealed class AspxRequestDispatcher
    {
        /// <summary>
        /// Bundles what Execute needs; on its failure paths Execute itself shuts down the
        /// connection, releases the handle and recycles the request.
        /// </summary>
        public sealed class WorkerArgs
        {
            public RequestGateway Gateway;

            public PooledRequest Request;

            public SocketConnection Connection;

            public UnmanagedHandle Handle;
        }

        private const string BusyResponseText = "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nConnection: close\r\n\r\nServer Busy...";

        private static readonly byte[] BusyResponse = Encoding.ASCII
            .GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nConnection: close\r\n\r\nServer Busy...");

        // 大部分情况下用于执行web应用程序
        public static void Dispatch(AspxRequestDispatcher.WorkerArgs args)
        {
            // Runs synchronously on the caller's thread; because Execute takes object, any value
            // that is not a WorkerArgs would simply be ignored.
            AspxRequestDispatcher.Execute(args);
        }

        // 大部分情况下用于执行web应用程序
        private static unsafe void Execute(object state)
        {
            WorkerArgs args = state as WorkerArgs;
            if (args == null)
            {
                return;
            }

            RequestGateway gateway = args.Gateway;
            if (gateway == null)
            {
                if (args.Connection != null)
                {
                    App.RequestWorker.ReportError(args.Connection, "Server error, id: jwsHttpd-AspWork-Manager-001");
                    args.Connection.Shutdown();
                }

                if (args.Handle != null)
                {
                    args.Handle.Release();
                }

                if (args.Request != null)
                {
                    args.Request.Recycle();
                }

                return;
            }

            // The site host is created lazily by the first request that finds the gateway without
            // an engine.
            if (gateway.GetEngine() == null)
            {
                try
                {
                    SiteHost.CreateHost(gateway);
                }
                catch (Exception ex)
                {
                    // ResetAbort cancels the pending abort so the cleanup below can run and the
                    // method returns normally, instead of the abort being rethrown at the end of
                    // the catch.
                    if (ex is ThreadAbortException)
                    {
                        Thread.ResetAbort();
                    }

                    // Clears any engine CreateHost attached before failing, so the next request
                    // sees no engine and tries creation again.
                    if (gateway.GetEngine() != null)
                    {
                        gateway.ApplyEngine(null);
                    }

                    App.RequestWorker.ReportException(args.Connection, ex);
                    args.Connection.Shutdown();
                    args.Handle.Release();
                    if (args.Request != null)
                    {
                        args.Request.Recycle();
                    }

                    // The site name ({2}) comes first in the message, followed by a newline and
                    // the exception text.
                    SiteHost.Log(string.Format("[Error, web site: {2}] Create Asp.net Application host error:{0}{1}",
                        Environment.NewLine, ex, gateway.GetAppName()));
                    return;
                }
            }

            PooledRequest request = args.Request;
            SocketConnection connection = args.Connection;
            UnmanagedHandle handle = args.Handle;

            // 向工作线程发送数据
            int channelId = SiteHost.aspxHelper.RegisterRequest(connection, handle, gateway.GetAppName(), gateway.GetPhysicalRoot(), request.Key());
            // A negative id means registration failed; nothing has been written to the buffer yet,
            // so only the held resources are released.
            if (channelId < 0)
            {
                App.RequestWorker.ReportError(connection, "Server error, id: jwsHttpd-Asp-Work-Manager-002");
                handle.Release();
                connection.Shutdown();
                request.Recycle();
            }
            else
            {
                try
                {
                    // 发送HTTP头
                    byte[] buffer = BuildRequestLine(request.method, request.virtualPath + request.pathInfo, request.queryString, request.version);
                    SharedBlock.WritePayload(handle.Buffer, buffer);
                    // Written after the payload, so the buffer holds both before processRequest
                    // receives its address.
                    SharedBlock.WriteConnection(handle.Buffer, channelId, connection.Descriptor, (long)connection.NativeContext, connection.LocalAddress, connection.RemoteAddress, request.port, (int)connection.RemotePort, 128 - handle.Index, request.isSecure);
                    long pointer = (long)handle.Buffer;
                    // The engine receives the shared buffer as a raw address; after a normal
                    // return the channel is left open here, and only the catch blocks close it.
                    gateway.processRequest.Invoke(pointer);
                }
                catch (AppDomainUnloadedException)
                {
                    if (gateway != null)
                    {
                        SiteHost.OnSiteUnloaded(gateway.GetAppName(), gateway.GetHostKey());
                    }

                    // The report names the site through a new exception rather than passing on the
                    // caught one.
                    App.RequestWorker.ReportException(connection, new AppDomainUnloadedException("Site Name: " + gateway.GetAppName()));

                    // 工作域被卸载，释放工作进程接口
                    SiteHost.aspxHelper.Close(channelId, false);
                }
                catch (ThreadAbortException)
                {
                    // 处理在ProcessRequest中Response.End()/HttpContext.Response.End()等方法抛出的异常
                    Thread.ResetAbort();

                    App.RequestWorker.ReportError(connection, "Server error, id: jwsHttpd-AspWork-Manager-003");

                    SiteHost.aspxHelper.Close(channelId, false);
                }
                catch (Exception ex)
                {
                    App.RequestWorker.ReportException(connection, ex);

                    // 异常，释放工作进程接口
                    SiteHost.aspxHelper.Close(channelId, false);
                }
                finally
                {
                    // Runs on success and on every caught failure, so along this branch the
                    // request goes back to the pool exactly once.
                    request.Recycle();
                }
            }
        }

        /// <summary>
        /// Joins method, path and version with spaces and adds ?query only when query is non-empty;
        /// no CRLF is appended, and Encoding.ASCII turns any non-ASCII character into '?'.
        /// </summary>
        private static byte[] BuildRequestLine(string method, string path, string query, string version)
        {
            string s;
            if (string.IsNullOrEmpty(query))
            {
                s = string.Format("{0} {1} {2}", method, path, version);
            }
            else
            {
                s = string.Format("{0} {1}?{2} {3}", method, path, query, version);
            }

            return Encoding.ASCII.GetBytes(s);
        }

        /// <summary>
        /// Pins BusyResponse so the native write gets a stable address, then writes it straight to
        /// the descriptor, bypassing the connection object.
        /// </summary>
        private static unsafe void WriteBusyResponse(int descriptor)
        {
            fixed (byte* pointer = AspxRequestDispatcher.BusyResponse)
            {
                Syscall.write(descriptor, pointer, (ulong)((long)AspxRequestDispatcher.BusyResponse.Length));
            }
        }
    }
}
