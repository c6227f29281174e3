/*
 * Accepts sockets from the listeners, screens each new connection, and runs request handling for
 * it through a loop of callbacks. OnAccept sets up the socket and then takes one of three paths:
 * it queues the socket, hands it to AcceptContext for a TLS handshake, or arms OnStatus on a new
 * UnmanagedHandle. OnStatus and OnSendCompleted feed HandleRequest, which either dispatches a
 * parsed request or arms the wait again. The static stopping and draining flags, set by StartJobs
 * and Shutdown, turn away new and pending connections. SendQueue orders the outgoing buffers on
 * one connection, writing at most two segments per Write, and calls its completion delegate at
 * most once after Finish. BufferReader reads a fixed number of bytes over a plain or TLS socket
 * and arms its wait again until the count is filled.
 */
namespace App {
    internal static class RequestWorker {
        /// <summary>
        /// Only StartJobs (false) and Shutdown (true) set this. It is volatile, so callback threads
        /// see the change without a lock. OnAccept and OnStatus both check it.
        /// </summary>
        private static volatile bool stopping;
        /// <summary>
        /// OnAccept refuses new sockets while this is true. Unlike stopping, it is public and not
        /// volatile.
        /// </summary>
        public static bool draining;
        /// <summary>
        /// An eight-byte scratch array shared by every HasPendingData call. Only its first byte is
        /// passed.
        /// </summary>
        private static readonly byte[] peekBuffer;
        /// <summary>
        /// OnAccept closes a new socket when Dispatcher.ProcessId() exceeds this value.
        /// </summary>
        public static readonly long loadThreshold;
        private static CompletionCallback callback;
        static RequestWorker() {
            peekBuffer = new byte[8];
            // The value is MaxConnections minus 128, capped at 9800. For example, 1024 gives 896,
            // and 20000 gives 19872, which the cap lowers to 9800.
            loadThreshold = global::App.HostInfo.MaxConnections() - 128L;
            if (global::App.RequestWorker.loadThreshold > 9800L) {
                global::App.RequestWorker.loadThreshold = 9800L;
            }
            // Both sample stamps start equal, and they stay equal until SampleLoad and Dispatch
            // first run.
            global::App.RequestWorker.NextSampleTicks = global::App.HostInfo.CurrentTicks();
            global::App.RequestWorker.LastSampleTicks = global::App.HostInfo.CurrentTicks();
        }
        public static void StartJobs(System.Collections.Generic.List<global::Quarino.Httpd.QuarinoConstants.ListenerSpec> listeners) {
            // The accept callback is installed before any listener is handed to Dispatcher.Accept.
            global::Streaming.Dispatcher.SetAcceptCallback(new global::Quarino.Httpd.AcceptCallback(global::App.RequestWorker.OnAccept));
            foreach (global::Quarino.Httpd.QuarinoConstants.ListenerSpec listener in listeners) {
                global::Streaming.Dispatcher.Accept(listener.Descriptor, listener.Secure);
            }
            // These flags are cleared only after the listeners are registered, so until this line
            // a flag left set by an earlier Shutdown still makes OnAccept reject sockets.
            global::App.RequestWorker.stopping = false;
            global::App.RequestWorker.draining = false;
            // SampleLoad and ConnectionThrottle.Decay are each queued once here.
            global::Streaming.Dispatcher.QueueWorkItem(new System.Threading.WaitCallback(global::App.RequestWorker.SampleLoad));
            global::Streaming.Dispatcher.QueueWorkItem(new System.Threading.WaitCallback(global::Quarino.Httpd.ConnectionThrottle.Decay));
        }
        public static void Shutdown() {
            // Both flags are raised before the dispatcher stops, so a callback still running turns
            // away new sockets and pending handles.
            global::App.RequestWorker.draining = true;
            global::App.RequestWorker.stopping = true;
            global::Streaming.Dispatcher.Stop();
        }
        /// <summary>
        /// Takes ownership of the handle: every path either passes it on to Dispatch or to the
        /// armed OnStatus callback, or releases it. A closed handle is reopened and armed again
        /// without parsing. An owned handle whose trimmed buffer has at least 18 bytes and passes
        /// ParseRequest is dispatched. Anything else arms the wait again for more data.
        /// </summary>
        public static unsafe void HandleRequest(global::Quarino.Httpd.SocketConnection connection, global::Quarino.Httpd.UnmanagedHandle handle) {
            // If either argument is null, an error page goes out only while the connection is
            // open, and only descriptors above 2 are shut down.
            if (null == connection || null == handle) {
                if (null != connection && connection.IsOpen) {
                    global::App.RequestWorker.ReportError(connection, "Server error. id: request-core-001");
                }
                if (null != connection && connection.Descriptor > 2) {
                    connection.Shutdown();
                }
                if (null != handle) {
                    handle.Release();
                }
                return;
            }
            if (!connection.IsOpen || null == handle.Buffer) {
                handle.Release();
                if (connection.Descriptor > 2) {
                    connection.Shutdown();
                }
                return;
            }
            // A closed handle is reopened and armed for the next OnStatus without its buffer being
            // touched. It is stamped with the dispatcher's seconds only when CreatedTicks is still
            // 0.
            if (handle.IsClosed) {
                handle.IsClosed = false;
                if (0L == handle.CreatedTicks) {
                    handle.CreatedTicks = global::Streaming.Dispatcher.Seconds();
                }
                {
                    if (!connection.BeginSend(new StatusCallback(global::App.RequestWorker.OnStatus), (object)handle)) {
                        global::App.RequestWorker.ReportError(connection, "Server error. id: request-core-002");
                        handle.Release();
                        connection.Shutdown();
                    }
                }
                return;
            }
            // Only an owned handle is parsed; any other handle is dropped along with its
            // connection.
            if (!handle.IsOwned) {
                handle.Release();
                connection.Shutdown();
                return;
            }
            // Index goes up by one on each parse attempt for this handle.
            handle.Index++;
            System.Int32 length = global::Streaming.SharedBlock.TrimBody(handle.Buffer);
            // Fewer than 18 trimmed bytes skip parsing and fall through to arm the wait again. For
            // example, 12 bytes waits for more, while 40 bytes are parsed from HeaderOffset
            // onward, and a positive ParseRequest result dispatches with fromEvent false.
            if (length >= 18) {
                length = global::App.HostInfo.ParseRequest(handle.Buffer + global::Quarino.Httpd.RequestParser.HeaderOffset, length, false);
                if (length > 0) {
                    global::App.RequestWorker.Dispatch(connection, handle, false);
                    return;
                }
            }
            // The socket is put back into non-blocking mode before waiting again, so the later read
            // finds it in the same state OnAccept left it in.
            System.Boolean blocking = false;
            global::Streaming.SocketNative.GetBlocking(connection.Descriptor, ref blocking);
            if (blocking) {
                global::Streaming.SocketNative.SetBlocking(connection.Descriptor, false);
            }
            {
                // On success OnStatus now owns the handle. On failure the handle is released here
                // after the error page is sent.
                if (connection.BeginSend(new StatusCallback(global::App.RequestWorker.OnStatus), (object)handle)) {
                    return;
                }
                global::App.RequestWorker.ReportError(connection, "SERVER ERROR. DEBUG ID=REQUEST-CORE-003");
                handle.Release();
                connection.Shutdown();
            }
        }
        /// <summary>
        /// Resumes a connection after an armed wait. A missing handle or connection, or a set
        /// stopping flag, tears down whichever exists and logs the event. Status Ok dispatches with
        /// fromEvent true. Status Warning sends an error page and then closes. Any other status
        /// just closes the connection and releases the handle.
        /// </summary>
        private static void OnStatus(global::Quarino.Httpd.SocketConnection connection, global::Quarino.Httpd.OperationStatus status, object state) {
            global::Quarino.Httpd.UnmanagedHandle handle = state as global::Quarino.Httpd.UnmanagedHandle;
            if (null == handle || global::App.RequestWorker.stopping || null == connection) {
                if (null != connection) {
                    global::App.RequestWorker.ReportError(connection, "Server error. id: request-core-004");
                    connection.Shutdown();
                }
                if (null != handle) {
                    handle.Release();
                }
                // The log call runs on every early exit, including the stopping case, but
                // LogMessage has an empty body.
                global::App.RequestWorker.LogMessage(string.Format("### RequestWorkCore.OnSocketEvent Error: UserData=null. (socket fd={0}, Event={1}) #####", (null == connection ? 0 : connection.Descriptor), status));
                return;
            }
            if (global::Quarino.Httpd.OperationStatus.Ok == status) {
                global::App.RequestWorker.Dispatch(connection, handle, true);
                return;
            }
            if (global::Quarino.Httpd.OperationStatus.Warning == status) {
                global::App.RequestWorker.ReportError(connection, "Server error. id: request-core-005.");
            }
            connection.Shutdown();
            handle.Release();
        }
        /// <summary>
        /// Runs on NativeWorkerPool for sockets that OnAccept sends straight to the pool. It
        /// supplies an Ok status with a new handle, so OnStatus dispatches the request without an
        /// armed wait.
        /// </summary>
        private static void OnQueuedConnection(System.Object state) {
            global::Quarino.Httpd.SocketConnection connection = state as global::Quarino.Httpd.SocketConnection;
            global::Quarino.Httpd.UnmanagedHandle handle = new global::Quarino.Httpd.UnmanagedHandle();
            global::App.RequestWorker.OnStatus(connection, global::Quarino.Httpd.OperationStatus.Ok, handle);
        }
        private static unsafe void OnAccept(System.Int32 descriptor, System.Boolean secure, System.UInt32 address, System.UInt16 port, System.Boolean dispatchNow) {
            // A rejected socket is shut down in both directions and closed before any
            // SocketConnection is built. A socket is rejected when its address is throttled, when
            // stopping or draining is set, or when ProcessId() is above loadThreshold.
            if (global::Quarino.Httpd.ConnectionThrottle.IsThrottled(address) || global::App.RequestWorker.stopping || global::App.RequestWorker.draining || global::Streaming.Dispatcher.ProcessId() > global::App.RequestWorker.loadThreshold) {
                global::Streaming.SocketNative.Shutdown(descriptor, 2);
                global::Streaming.SocketNative.CloseSocket(descriptor);
                return;
            }
            global::Quarino.Httpd.SocketConnection connection = null;
            global::Quarino.Httpd.UnmanagedHandle handle = null;
            try {
                // Each accepted socket is set to no-delay and non-blocking mode, with a 9000 receive
                // timeout and a 12000 send timeout, before either the secure or the plain path
                // continues.
                global::Streaming.SocketNative.SetNoDelay(descriptor, true);
                // Every accepted socket is set to no-delay and non-blocking mode with a 9000
                // receive timeout and a 12000 send timeout. This happens before either the secure
                // or the plain path continues.
                global::Streaming.SocketNative.SetBlocking(descriptor, false);
                global::Streaming.SocketNative.SetReceiveTimeout(descriptor, 9000L);
                global::Streaming.SocketNative.SetSendTimeout(descriptor, 12000L);
                if (secure) {
                    // A TLS socket waits in AcceptContext until it is readable before the
                    // handshake starts. The address and port are carried in the flags and options
                    // fields.
                    global::App.RequestWorker.AcceptContext context = new global::App.RequestWorker.AcceptContext { descriptor = descriptor, flags = address, options = port };
                    context.Start();
                    return;
                }
                connection = new global::Quarino.Httpd.SocketConnection(descriptor, null, address, port);
                // When the caller asks for immediate dispatch, or HasPendingData reports data, the
                // connection skips the armed wait and goes to the worker pool. Otherwise a new
                // handle is armed for OnStatus.
                if (dispatchNow || global::App.RequestWorker.HasPendingData(descriptor)) {
                    global::App.NativeWorkerPool.QueueWorkItem(new System.Threading.WaitCallback(global::App.RequestWorker.OnQueuedConnection), connection);
                    return;
                }
                handle = new global::Quarino.Httpd.UnmanagedHandle();
                if (!connection.BeginSend(new StatusCallback(global::App.RequestWorker.OnStatus), (object)handle)) {
                    global::App.RequestWorker.ReportError(connection, "Server error. id: request-core-006");
                    handle.Release();
                    connection.Shutdown();
                }
            } catch (System.Exception ex) {
                // If the failure happened before a SocketConnection existed, the raw descriptor is
                // shut down and closed directly. Otherwise an error page and a log entry come
                // before the connection's own Shutdown.
                if (null != handle) {
                    handle.Release();
                }
                if (null != connection) {
                    global::App.RequestWorker.ReportError(connection, "Server error. id: request-core-007");
                    global::Quarino.Httpd.SiteHost.Log("Accept error:\n" + ex);
                    connection.Shutdown();
                    return;
                }
                global::Streaming.SocketNative.Shutdown(descriptor, 2);
                global::Streaming.SocketNative.CloseSocket(descriptor);
            }
        }
        /// <summary>
        /// Returns true only when SendRaw, called with the first byte of peekBuffer, reports a
        /// positive count. A zero or negative result counts as no pending data.
        /// </summary>
        private static System.Boolean HasPendingData(System.Int32 descriptor) {
            System.Boolean pending = global::Streaming.SocketNative.SendRaw(descriptor, global::App.RequestWorker.peekBuffer, 0, 1) > 0;
            return pending;
        }
        public static CompletionCallback Callback() {
            // Builds the OnSendCompleted delegate on the first call and returns the stored
            // instance after that.
            return global::App.RequestWorker.callback ?? (global::App.RequestWorker.callback = new global::App.CompletionCallback(global::App.RequestWorker.OnSendCompleted));
        }
        /// <summary>
        /// Continues after a send completes. A failure or a missing argument tears down the
        /// connection and the handle. An owned handle loops back into HandleRequest with the same
        /// connection, and an unowned one is closed.
        /// </summary>
        private static void OnSendCompleted(global::Quarino.Httpd.SocketConnection connection, System.Object state, System.Boolean failed) {
            global::Quarino.Httpd.UnmanagedHandle handle = state as global::Quarino.Httpd.UnmanagedHandle;
            if (null == handle || failed || null == connection) {
                if (null != connection) {
                    connection.Shutdown();
                }
                if (null != handle) {
                    handle.Release();
                }
                return;
            }
            if (handle.IsOwned) {
                global::App.RequestWorker.HandleRequest(connection, handle);
                return;
            }
            connection.Shutdown();
            handle.Release();
        }
        public static void ReportError(global::Quarino.Httpd.SocketConnection connection, System.String message) {
            System.Exception error = new System.Exception(message);
            global::App.RequestWorker.ReportException(connection, error);
        }
        /// <summary>
        /// Builds a fixed HTTP/1.0 500 response with Connection: close, with the exception's text
        /// inside a pre block. It is written through the TLS context when ssl is non-null and raw
        /// otherwise. Date, Expires and Last-Modified all share one RFC 1123 timestamp from the "r"
        /// format. Exceptions from sending are swallowed, so error reporting does not throw from
        /// here.
        /// </summary>
        public static unsafe void SendErrorResponse(System.Int32 descriptor, void* ssl, System.Exception error) {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            System.String date, server;
            System.Byte[] response;
            System.DateTime now = System.DateTime.Now;
            date = now.ToUniversalTime().ToString("r");
            server = string.Format("{0}/{1} {2}", global::Quarino.Httpd.QuarinoConstants.ProductName, global::Quarino.Httpd.QuarinoConstants.Version, global::App.HostInfo.PlatformName());
            builder.Append("HTTP/1.0 500 Server error\r\n");
            builder.AppendFormat("Date: {0}\r\nExpires: {0}\r\nLast-Modified: {0}\r\n", date);
            builder.Append("Cache-Control: private, must-revalidate, max-age=0\r\n");
            builder.Append("Content-Type: text/html; charset=UTF-8\r\n");
            builder.AppendFormat("Server: {0}\r\n", server);
            builder.Append("Connection: close\r\n\r\n");
            builder.AppendFormat("<html><head><title>Error!</title></head><body><h1>Exception caught.</h1><pre>{0}</pre></body></html>", error);
            response = System.Text.Encoding.UTF8.GetBytes(builder.ToString());
            try {
                if (null == ssl) {
                    global::Streaming.SocketNative.SendArray(descriptor, response, 0, response.Length);
                } else {
                    global::Streaming.SocketNative.SendManagedRaw(ssl, response, 0, response.Length);
                }
            } catch (System.Exception) {
            }
        }
        public static unsafe void ReportException(global::Quarino.Httpd.SocketConnection connection, System.Exception error) {
            // The connection's TLS context, which may be null, decides which send path
            // SendErrorResponse takes.
            global::App.RequestWorker.SendErrorResponse(connection.Descriptor, connection.NativeContext, error);
        }
        private static void Dispatch(global::Quarino.Httpd.SocketConnection connection, global::Quarino.Httpd.UnmanagedHandle handle, System.Boolean fromEvent) {
            // Copies the latest SampleLoad stamp into LastSampleTicks before the request is handed
            // to the Httpd RequestWorker.
            global::App.RequestWorker.LastSampleTicks = global::App.RequestWorker.NextSampleTicks;
            global::Quarino.Httpd.RequestWorker.ProcessRequest(connection, handle, fromEvent);
        }
        public static System.Int64 LastSampleTicks { get; private set; }
        public static System.Int64 NextSampleTicks { get; private set; }
        internal static void LogMessage(System.String message) {
        }
        /// <summary>
        /// StartJobs queues this once. It records the dispatcher's current seconds in
        /// NextSampleTicks and runs the site's periodic check.
        /// </summary>
        private static void SampleLoad(System.Object state) {
            global::App.RequestWorker.NextSampleTicks = global::Streaming.Dispatcher.Seconds();
            global::Quarino.Httpd.SiteHost.RunPeriodicCheck();
        }
        /// <summary>
        /// Holds a TLS socket until it becomes readable. Start passes this.OnReadable, so the
        /// delegate binds a boxed copy of the struct's fields as they are at that moment.
        /// </summary>
        private struct AcceptContext {
            public System.Int32 descriptor;
            public System.UInt32 flags;
            public System.UInt16 options;
            public void Start() {
                global::Streaming.Dispatcher.CanRead(descriptor, new global::Quarino.Httpd.StatusChangedHandler(this.OnReadable));
            }
            private void OnReadable(global::Quarino.Httpd.OperationStatus status) {
                // The default status and Failed both close the socket; any other status starts the
                // handshake.
                if (default(global::Quarino.Httpd.OperationStatus) == status || global::Quarino.Httpd.OperationStatus.Failed == status) {
                    global::Streaming.SocketNative.Shutdown(descriptor, 2);
                    global::Streaming.SocketNative.CloseSocket(descriptor);
                    return;
                }
                global::App.RequestWorker.AcceptContext.BeginSecureSession(descriptor, this.flags, this.options);
            }
            /// <summary>
            /// Runs AcceptSsl and logs any error text, even when a context is returned. A null
            /// context closes the socket. Otherwise a SocketConnection carrying the context is
            /// armed for OnStatus; if arming fails, the handle, the TLS context and the connection
            /// are all freed.
            /// </summary>
            private static unsafe void BeginSecureSession(System.Int32 descriptor, System.UInt32 address, System.UInt16 port) {
                System.String error = "";
                void* ssl = global::App.SslNative.AcceptSsl(descriptor, ref error);
                if (!string.IsNullOrEmpty(error)) {
                    global::Quarino.Httpd.SiteHost.Log(error);
                }
                if (null == ssl) {
                    global::Streaming.SocketNative.Shutdown(descriptor, 2);
                    global::Streaming.SocketNative.CloseSocket(descriptor);
                    return;
                }
                global::Quarino.Httpd.SocketConnection connection = new global::Quarino.Httpd.SocketConnection(descriptor, ssl, address, port);
                global::Quarino.Httpd.UnmanagedHandle handle = new global::Quarino.Httpd.UnmanagedHandle();
                if (connection.BeginSend(new StatusCallback(global::App.RequestWorker.OnStatus), (object)handle)) {
                    return;
                }
                handle.Release();
                global::App.SslNative.FreeSsl(ssl);
                connection.Shutdown();
            }
        }
    }
    /// <summary>
    /// Orders writes on one connection. Callers add segments to the queue, and the sending field (0
    /// idle, 1 in flight) lets only one Connection.Write be outstanding while OnSent drains the
    /// rest. After Finish, the completion delegate runs once the queue is empty or sending has
    /// stopped.
    /// </summary>
    internal sealed class SendQueue {
        private System.Boolean finished;
        private System.Action<global::App.SendQueue> onCompleted;
        private System.Int32 sending;
        /// <summary>
        /// The first Notify sets this to 1, and later calls return at once, so onCompleted fires at
        /// most once.
        /// </summary>
        private System.Int32 notified;
        private readonly System.Collections.Generic.Queue<global::App.SendQueue.Segment> segments = new System.Collections.Generic.Queue<global::App.SendQueue.Segment>();
        public SendQueue(global::Quarino.Httpd.SocketConnection connection, System.Action<global::App.SendQueue> completed) {
            this.Connection = connection;
            onCompleted = completed;
        }
        /// <summary>
        /// When async is true the delegate runs through BeginInvoke. Exceptions from either path
        /// are discarded.
        /// </summary>
        private void Notify(System.Boolean async) {
            if (System.Threading.Interlocked.CompareExchange(ref this.notified, 1, 0) == 1) {
                return;
            }
            try {
                if (async) {
                    onCompleted.BeginInvoke(this, null, null);
                } else {
                    onCompleted.Invoke(this);
                }
            } catch {
            }
        }
        /// <summary>
        /// Runs when a Write finishes. A failure, a closed connection or a descriptor below 3 sets
        /// Stopped, clears sending and, if Finish already ran, notifies. Otherwise up to two more
        /// segments are written under the lock, and an empty queue clears sending instead. For
        /// example, three segments queued during one write go out as a pair, and the third follows
        /// on the next OnSent.
        /// </summary>
        private void OnSent(global::Quarino.Httpd.SocketConnection connection, System.Object state, System.Boolean failed) {
            this.Stopped = failed;
            if (!connection.IsOpen || connection.Descriptor < 3) {
                this.Stopped = true;
            }
            if (Stopped) {
                System.Threading.Interlocked.Exchange(ref this.sending, 0);
                if (this.finished && null != onCompleted) {
                    this.Notify(false);
                }
                return;
            }
            System.Collections.Generic.Queue<global::App.SendQueue.Segment> queue;
            System.Threading.Monitor.Enter(queue = segments);
            try {
                if (segments.Count < 1) {
                    System.Threading.Interlocked.Exchange(ref this.sending, 0);
                    if (this.finished && null != onCompleted) {
                        this.Notify(false);
                    }
                    return;
                }
                global::App.SendQueue.Segment first = segments.Dequeue();
                global::App.SendQueue.Segment second = default(global::App.SendQueue.Segment);
                if (segments.Count > 0) {
                    second = segments.Dequeue();
                }
                this.Connection.Write(first.buffer, first.offset, first.count, second.buffer, second.offset, second.count, null, new global::App.CompletionCallback(this.OnSent));
            } finally {
                System.Threading.Monitor.Exit(queue);
            }
        }
        /// <summary>
        /// Marks the queue finished, only once. If segments remain on an open connection that has
        /// not stopped, it starts a write when none is in flight and leaves notification to OnSent.
        /// Otherwise it notifies asynchronously when sending reads 0.
        /// </summary>
        public void Finish() {
            System.Collections.Generic.Queue<global::App.SendQueue.Segment> queue;
            System.Threading.Monitor.Enter(queue = segments);
            try {
                if (this.finished) {
                    return;
                }
                this.finished = true;
                if (segments.Count > 0 && this.Connection.IsOpen && !Stopped) {
                    if (System.Threading.Interlocked.CompareExchange(ref this.sending, 1, 0) == 0) {
                        // Only one segment is written here, unlike the paired writes elsewhere;
                        // OnSent picks up the rest.
                        global::App.SendQueue.Segment segment = segments.Dequeue();
                        this.Connection.Write(segment.buffer, segment.offset, segment.count, null, new global::App.CompletionCallback(this.OnSent));
                    }
                    return;
                }
            } finally {
                System.Threading.Monitor.Exit(queue);
            }
            if (System.Threading.Interlocked.CompareExchange(ref this.sending, 0, -1) == 0) {
                this.Notify(true);
            }
        }
        /// <summary>
        /// Drops the references and clears any queued segments when the object is collected.
        /// </summary>
        ~SendQueue() {
            this.Connection = null;
            onCompleted = null;
            segments.Clear();
        }
        public System.Boolean Write(System.Byte[] data) {
            return this.WriteRange(data, 0, data.Length);
        }
        public System.Boolean WriteRange(System.Byte[] data, System.Int32 offset, System.Int32 count) {
            return this.WriteWithTrailer(data, offset, count, null, 0, 0);
        }
        /// <summary>
        /// Returns false without queuing once the queue is stopped or finished, or the connection
        /// is closed. Null or empty ranges are skipped, so a call can queue nothing and still
        /// return true. When no write is in flight, the first two queued segments are written
        /// together and OnSent carries on from there.
        /// </summary>
        public System.Boolean WriteWithTrailer(System.Byte[] data, System.Int32 offset, System.Int32 count, System.Byte[] trailer, System.Int32 trailerOffset, System.Int32 trailerCount) {
            if (this.Stopped || this.finished || !this.Connection.IsOpen) {
                return false;
            }
            System.Collections.Generic.Queue<global::App.SendQueue.Segment> k;
            System.Threading.Monitor.Enter(k = segments);
            try {
                if (null != data && count > 0) {
                    segments.Enqueue(new global::App.SendQueue.Segment { buffer = data, offset = offset, count = count });
                }
                if (null != trailer && trailerCount > 0) {
                    segments.Enqueue(new global::App.SendQueue.Segment { buffer = trailer, offset = trailerOffset, count = trailerCount });
                }
                // Moving sending from 0 to 1 with CompareExchange claims the single in-flight
                // write. A caller that finds it already at 1 only adds to the queue.
                if (segments.Count > 0 && System.Threading.Interlocked.CompareExchange(ref this.sending, 1, 0) == 0) {
                    global::App.SendQueue.Segment first = segments.Dequeue();
                    global::App.SendQueue.Segment second = default(global::App.SendQueue.Segment);
                    if (segments.Count > 0) {
                        second = segments.Dequeue();
                    }
                    this.Connection.Write(first.buffer, first.offset, first.count, second.buffer, second.offset, second.count, null, new global::App.CompletionCallback(this.OnSent));
                }
            } finally {
                System.Threading.Monitor.Exit(k);
            }
            return true;
        }
        public System.Boolean IsReleased {
            get {
                return System.Threading.Interlocked.CompareExchange(ref this.sending, 0, -1) == 1;
            }
        }
        public global::Quarino.Httpd.SocketConnection Connection { get; private set; }
        public System.Boolean Stopped { get; private set; }
        /// <summary>
        /// Points at a range of the caller's array. The bytes are stored by reference, so the array
        /// must stay unchanged until the range is written.
        /// </summary>
        private struct Segment {
            public System.Byte[] buffer;
            public System.Int32 offset;
            public System.Int32 count;
        }
    }
    /// <summary>
    /// Reads exactly the requested length from a connection, either plain or through its TLS
    /// context, and reports once through completed. The result is 1 with the filled buffer, 0 when
    /// the wait reports the default or Failed status, or -1 on a read error or when arming the wait
    /// again fails. Reading starts from the constructor.
    /// </summary>
    internal class BufferReader {
        private StatusCallback callback;
        private System.Int32 remaining;
        private System.Int32 offset;
        private global::Quarino.Httpd.SocketConnection connection;
        private System.Action<System.Int32, System.Byte[], System.Object> completed;
        private System.Byte[] buffer;
        private System.Object state;
        private System.Boolean done;
        private unsafe void* ssl = null;
        /// <summary>
        /// If the first wait cannot be armed, completed runs with -1 before the constructor
        /// returns.
        /// </summary>
        public unsafe BufferReader(global::Quarino.Httpd.SocketConnection connection, System.Int32 length, System.Action<System.Int32, System.Byte[], System.Object> completed, System.Object state) {
            this.offset = 0;
            this.remaining = length;
            this.state = state;
            buffer = new byte[length];
            callback = new StatusCallback(this.OnStatus);
            this.connection = connection;
            this.completed = completed;
            this.ssl = connection.NativeContext;
            if (!this.BeginWait()) {
                this.completed(-1, null, this.state);
                this.completed = null;
                done = true;
                buffer = null;
            }
        }
        private unsafe void OnStatus(global::Quarino.Httpd.SocketConnection source, global::Quarino.Httpd.OperationStatus status, System.Object userState) {
            if (done) {
                return;
            }
            if (default(global::Quarino.Httpd.OperationStatus) == status || global::Quarino.Httpd.OperationStatus.Failed == status) {
                if (done) {
                    return;
                }
                done = true;
                completed(0, null, state);
                completed = null;
                buffer = null;
                return;
            }
            System.Int32 errno = 0;
            System.Int32 read = 0;
            // TLS reads use the context captured at construction; plain reads use the descriptor.
            if (null == ssl) {
                read = global::Streaming.SocketNative.ReceiveArray(connection.Descriptor, buffer, offset, remaining, ref errno);
            } else {
                read = global::Streaming.SocketNative.ReadSslArray(ssl, buffer, offset, remaining);
            }
            if (read < 0) {
                done = true;
                completed(-1, null, state);
                completed = null;
                buffer = null;
                return;
            }
            // For example, with length 100, a first read of 60 leaves remaining at 40 and offset
            // at 60, and the wait is armed again. A second read of 40 then completes with 1. A
            // read of 0 also arms the wait again.
            remaining -= read;
            offset += read;
            if (remaining < 1) {
                done = true;
                completed(1, buffer, state);
                completed = null;
                buffer = null;
                return;
            }
            if (!this.BeginWait()) {
                done = true;
                completed(-1, null, state);
                completed = null;
                buffer = null;
            }
        }
        /// <summary>
        /// Arms connection.BeginSend with the reader's cached callback and no state; each later
        /// OnStatus is treated as a cue to read.
        /// </summary>
        private System.Boolean BeginWait() {
            return connection.BeginSend(callback, null);
        }
    }
}
