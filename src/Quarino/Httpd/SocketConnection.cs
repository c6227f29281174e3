/*
 * Wraps an accepted client socket descriptor, with an optional native SSL handle, and drives
 * non-blocking reads and writes through Dispatcher readiness callbacks. BeginSend and BeginReceive
 * store one callback, register a readable or writable wait, and ReadFinish passes the resulting
 * status to that callback. Each Write overload builds a single WriteRequest of up to two buffers,
 * or a buffer plus a file range. WriterCheck asks WriteDispatcher to send what it can, re-arming a
 * writable wait through WriteFinish until the request is done or fails, and then calls the
 * completion callback with an error flag. Close frees the SSL handle and passes the descriptor to
 * SocketCloser; the IdPool id is returned by Shutdown or the finalizer.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using App;
using Streaming;
using Mono.Unix.Native;
using Thread = System.Threading.Thread;
using System.Collections.Concurrent;

namespace Quarino.Httpd
{
    public sealed class SocketConnection
    {
        /// <summary>
        /// Callback and state for the single outstanding readiness wait; a new Begin call replaces
        /// them, and ReadFinish clears them before calling.
        /// </summary>
        private StatusCallback readCallback;
        private object readState;
        /// <summary>
        /// Delegates created once in SockAccept and reused for every Dispatcher registration.
        /// </summary>
        private StatusChangedHandler readHandler;
        private StatusChangedHandler writeHandler;
        /// <summary>
        /// Id from IdPool.Allocate; 0 once released, which stops the finalizer from releasing it
        /// again.
        /// </summary>
        private int connectionId;
        /// <summary>
        /// The one write in progress, or null when idle; it owns any file descriptor it holds,
        /// which is closed when the write ends or the connection closes.
        /// </summary>
        private WriteRequest pendingWrite;
        private bool isOpen;
        /// <summary>
        /// Socket file descriptor; 0 after Close.
        /// </summary>
        private int descriptor;
        /// <summary>
        /// Native SSL handle, or null for a plain connection; when non-null, WriteDispatcher uses
        /// the native-context send functions.
        /// </summary>
        private unsafe void* nativeContext;
        private uint remoteAddress;

        /// <summary>
        /// Accept connection by file model.
        /// </summary>
        /// <param name="clientFd">Client socket file descriptor.</param>
        public unsafe SocketConnection(int clientFd)
            : this(clientFd, null, 0, 0)
        {
        }

        /// <summary>
        /// Accept connection by file model.
        /// </summary>
        /// <param name="clientFd">Client socket file descriptor.</param>
        /// <param name="ssl">Native SSL handle, or null.</param>
        /// <param name="remoteIp">User IP address.</param>
        /// <param name="port">User port.</param>
        public unsafe SocketConnection(int clientFd, void* ssl, uint remoteIp, ushort port)
        {
            // Addresses and handlers are set up before an id is taken, so an IOException from
            // SockAccept leaves no id to release.
            SockAccept(clientFd, ssl, remoteIp, port);

            connectionId = IdPool.Allocate(remoteIp);
        }

        /// <summary>
        /// Connection is open.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return isOpen;
            }

            private set
            {
                isOpen = value;
            }
        }

        /// <summary>
        /// This class file handle.
        /// </summary>
        public int Descriptor
        {
            get
            {
                return descriptor;
            }

            private set
            {
                descriptor = value;
            }
        }

        public unsafe void* NativeContext
        {
            get
            {
                return nativeContext;
            }

            private set
            {
                nativeContext = value;
            }
        }

        public uint RemoteAddress
        {
            get
            {
                return remoteAddress;
            }

            private set
            {
                remoteAddress = value;
            }
        }

        public uint LocalAddress { get; private set; }
        public ushort RemotePort { get; private set; }
        public ushort LocalPort { get; private set; }

        private unsafe void SockAccept(int clientFd, void* ssl, uint remoteIp, ushort port)
        {
            // The local remoteAddress hides the field of the same name; the property setter below
            // stores it.
            uint localIp = 0, remoteAddress = 0;
            ushort localPort = 0, remotePort = 0;
            int errno = 0;
            if (!SocketNative.GetLocalAddress(clientFd, ref localIp, ref localPort, ref errno))
            {
                throw new IOException("Can't read local ip address or port, errno=" + errno);
            }

            // A remoteIp of 0 means no peer was supplied, so the peer address is read from the
            // socket; otherwise the given address and port are used as they are.
            if (remoteIp == 0)
            {
                if (!SocketNative.GetRemoteAddress(clientFd, ref remoteAddress, ref remotePort, ref errno))
                {
                    throw new IOException("Can't read remote ip address or port, errno=" + errno);
                }
            }
            else
            {
                remoteAddress = remoteIp;
                remotePort = port;
            }

            RemoteAddress = remoteAddress;
            LocalAddress = localIp;
            RemotePort = remotePort;
            LocalPort = localPort;

            Descriptor = clientFd;
            NativeContext = ssl;
            readHandler = ReadFinish;
            writeHandler = WriteFinish;
            IsOpen = true;
        }

        /// <summary>
        /// Releases the connection when collected.
        /// </summary>
        ~SocketConnection()
        {
            // Close this connection
            if (Descriptor != 0)
            {
                try
                {
                    Close();
                }
                catch (Exception)
                {
                    // Don't care
                }
            }

            // Release this connection's id.
            if (connectionId != 0)
            {
                // 减少一次链接计数
                try
                {
                    // Shutdown zeroes connectionId after releasing it, so a connection that was
                    // shut down is not released a second time here.
                    IdPool.Release(connectionId);
                }
                catch
                {
                }

                connectionId = 0;
            }

            pendingWrite = null;
            readCallback = null;
            readState = null;
        }

        /// <summary>
        /// Equals the specified obj.
        /// </summary>
        /// <param name="obj">Object.</param>
        /// <returns>True mean equals.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var other = obj as SocketConnection;
            if (other == null)
            {
                return false;
            }

            // Connections are equal only when they share a nonzero descriptor; closed connections
            // (descriptor 0) never compare equal.
            if (other.Descriptor == Descriptor && Descriptor != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the default hash code.
        /// </summary>
        /// <returns>The description hash code.</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Close the socket.
        /// </summary>
        private unsafe void Close()
        {
            // Locked so that two callers cannot both free the SSL handle or schedule the
            // descriptor for closing.
            lock (this)
            {
                // IsOpen goes false even when the descriptor is already 0, so later Begin and
                // Write calls see the connection as closed.
                IsOpen = false; // 要注意状态

                if (Descriptor == 0)
                {
                    return;
                }

                if (NativeContext != null)
                {
                    // The SSL handle is freed before the descriptor is queued for closing.
                    SslNative.FreeSsl(NativeContext);
                }

                NativeContext = null;
                // SocketCloser sets linger, shuts the socket down and closes it later on its own
                // thread; listener descriptors in Dispatcher.ActiveSockets are left alone.
                SocketCloser.ScheduleClose(Descriptor);
                Descriptor = 0;
                if (pendingWrite != null && pendingWrite.fileDescriptor != 0)
                {
                    // A file descriptor still held by an unfinished write is closed together with
                    // the connection.
                    CloseHandle(pendingWrite.fileDescriptor);
                    pendingWrite.fileDescriptor = 0;
                }

                pendingWrite = null;
            }
        }

        /// <summary>
        /// Close this host.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                Close();
            }
            catch (ThreadAbortException)
            {
                // ResetAbort cancels a thread abort raised during Close, so the id is still
                // released and the thread continues.
                Thread.ResetAbort();
            }
            catch
            {
                // Don't care.
            }
            finally
            {
                // 减少一次链接计数
                IdPool.Release(connectionId);
                // Zeroing the id lets the finalizer skip its own release.
                connectionId = 0;
            }
        }

        /// <summary>
        /// Waits for the connection to become readable.
        /// </summary>
        /// <param name="func">Readed action.</param>
        /// <param name="userState">Additional data.</param>
        /// <returns>True mean successed and start read operation.</returns>
        public bool BeginSend(StatusCallback func, object userState)
        {
            if (!IsOpen)
            {
                return false;
            }

            // Stored before registering, so the callback is already in place if the dispatcher
            // reports readiness at once.
            readCallback = func;
            readState = userState;

            // Waits for readability and completes through ReadFinish. BeginReceive uses the same
            // handler but waits for writability.
            return Dispatcher.CanRead(Descriptor, readHandler);
        }

        /// <summary>
        /// Waits for the connection to become writable.
        /// </summary>
        /// <param name="func">Finished action.</param>
        /// <param name="userState">Additional data.</param>
        /// <returns>True mean successed and start the operation.</returns>
        public bool BeginReceive(StatusCallback func, object userState)
        {
            if (!IsOpen)
            {
                return false;
            }

            readCallback = func;
            readState = userState;

            return Dispatcher.CanWrite(Descriptor, readHandler);
        }

        private void ReadFinish(OperationStatus state)
        {
            // A failed wait marks the connection closed before the callback sees the status.
            if (state == OperationStatus.Failed)
            {
                IsOpen = false;
            }

            var callback = readCallback;
            object retState = readState;
            // Cleared before the call, so the callback can register a new wait without its values
            // being wiped afterwards.
            readCallback = null;
            readState = null;
            if (callback != null)
            {
                callback(this, state, retState);
            }
        }

        /// <summary>
        /// Write the data to File file.
        /// </summary>
        /// <param name="buf1">First buffer.</param>
        /// <param name="offset1">First buffer's start offset.</param>
        /// <param name="length1">First buffer's length.</param>
        /// <param name="buf2">Second buffer.</param>
        /// <param name="offset2">Second buffer's start offset.</param>
        /// <param name="length2">Second buffer's length.</param>
        /// <param name="userState">Additional data.</param>
        /// <param name="func">Write finished event handler.</param>
        public void Write(byte[] buf1, int offset1, int length1,
            byte[] buf2, int offset2, int length2,
            object userState, CompletionCallback func)
        {
            // A write started while another is still pending is logged and then replaces it.
            if (pendingWrite != null)
            {
                SiteHost.Log("DEBUG: JWS-SOCKET-WRITE-0001-0. user ip: " + (RemoteAddress == 0 ? "" : HttpHelper.FormatIpAddress(RemoteAddress)));
            }

            if (!IsOpen)
            {
                SiteHost.Log("DEBUG: JWS-SOCKET-WRITE-0001-1. user ip: " + (RemoteAddress == 0 ? "" : HttpHelper.FormatIpAddress(RemoteAddress)));
                // On a closed connection the callback is still invoked, asynchronously through
                // BeginInvoke and with the error flag true; without a callback, a SocketException
                // is thrown.
                if (func != null)
                {
                    func.BeginInvoke(this, userState, true, null, null);
                    return;
                }
                else
                {
                    throw new SocketException((int)SocketError.NotConnected);
                }
            }

            // The native send calls advance the offsets and counts in this request in place as
            // data goes out.
            pendingWrite = new WriteRequest
                {
                    buffer = buf1,
                    count = length1,
                    offset = offset1,
                    secondBuffer = buf2,
                    secondCount = length2,
                    secondOffset = offset2,
                    state = userState,
                    onComplete = func
                };

            WriterCheck();
        }

        /// <summary>
        /// Write the header and body to File file.
        /// </summary>
        /// <param name="header">Header bytes.</param>
        /// <param name="body">Body bytes.</param>
        /// <param name="userState">Additional data.</param>
        /// <param name="func">Write finished event handler.</param>
        public void Write(byte[] header, byte[] body,
            object userState, CompletionCallback func)
        {
            // A null header or body is sent as a zero-length segment.
            var headerLen = header == null ? 0 : header.Length;
            var bodyLen = body == null ? 0 : body.Length;
            Write(header, 0, headerLen, body, 0, bodyLen, userState, func);
        }

        /// <summary>
        /// Write the header to File file.
        /// </summary>
        /// <param name="buf1">Header bytes.</param>
        /// <param name="userState">Additional data.</param>
        /// <param name="func">Write finished event handler.</param>
        public void Write(byte[] buf1,
            object userState, CompletionCallback func)
        {
            // buf1 must not be null, since its Length is read here.
            Write(buf1, 0, buf1.Length, null, 0, 0, userState, func);
        }

        /// <summary>
        /// Write the header and body to File file.
        /// </summary>
        /// <param name="header">Header bytes.</param>
        /// <param name="userState">Additional data.</param>
        /// <param name="func">Body finished event handler.</param>
        public void Write(byte[] header, int offset, int length,
            object userState, CompletionCallback func)
        {
            Write(header, offset, length, null, 0, 0, userState, func);
        }

        /// <summary>
        /// Write a file's all content.
        /// </summary>
        /// <param name="buf1">Header.</param>
        /// <param name="offset1">Header's start position.</param>
        /// <param name="length1">Header length.</param>
        /// <param name="file">File to open</param>
        /// <param name="offset">Start offset.</param>
        /// <param name="length">Length</param>
        /// <param name="userState">Additional data.</param>
        /// <param name="func">Write finished event handler.</param>
        public void Write(byte[] buf1, int offset1, int length1,
            int file, long offset, long length,
            object userState, CompletionCallback func)
        {
            if (pendingWrite != null)
            {
                SiteHost.Log("DEBUG: JWS-SOCKET-WRITE-0002-0. user ip: " + (RemoteAddress == 0 ? "" : HttpHelper.FormatIpAddress(RemoteAddress)));
            }

            if (!IsOpen)
            {
                SiteHost.Log("DEBUG: JWS-SOCKET-WRITE-0002-1. user ip: " + (RemoteAddress == 0 ? "" : HttpHelper.FormatIpAddress(RemoteAddress)));
                // The file descriptor belongs to the connection from this call on: it is closed
                // here when the write cannot start, and by the write path otherwise.
                if (file != 0)
                {
                    CloseHandle(file);
                }

                if (func != null)
                {
                    func.BeginInvoke(this, userState, true, null, null);
                }
                else
                {
                    throw new SocketException((int)SocketError.NotConnected);
                }

                return;
            }

            // No second buffer is set, so WriteDispatcher pairs the header with the file range of
            // length bytes starting at offset.
            pendingWrite = new WriteRequest
                {
                    buffer = buf1,
                    offset = offset1,
                    count = length1,
                    fileDescriptor = file,
                    fileOffset = offset,
                    remaining = length,
                    state = userState,
                    onComplete = func
                };
        
            WriterCheck();
        }

        // 写结束
        private void WriteFinish(OperationStatus state)
        {
            // Both Failed and the enum's default value end the write as an error.
            if (state == OperationStatus.Failed ||
                state == default(OperationStatus))
            {
                IsOpen = false; // 要注意状态

                if (pendingWrite == null)
                {
                    return;
                }

                var userState = pendingWrite.state;
                var callback = pendingWrite.onComplete;
                if (pendingWrite.fileDescriptor != 0)
                {
                    CloseHandle(pendingWrite.fileDescriptor);
                    pendingWrite.fileDescriptor = 0;
                }

                // pendingWrite is cleared before the callback so that the callback can start
                // another write.
                pendingWrite = null;
                if (callback != null)
                {
                    callback(this, userState, true);
                }

                return;
            }

            // Any other status means the socket became writable, so sending resumes where the
            // request's offsets left off.
            WriterCheck();
        }

        private void WriterCheck()
        {
            // Dispatch returns 1 when the request is fully sent, 0 when data remains, and -1 on
            // error.
            var ret = WriteDispatcher.Dispatch(this);

            if (ret == 0)
            {
                // With data left, a writable wait is registered and WriteFinish resumes the write
                // later; failing to register is handled as an error.
                if (!Dispatcher.CanWrite(Descriptor, writeHandler))
                {
                    ret = -1;
                }
                else
                {
                    return;
                }
            }

            // Only an error closes the connection; a finished write leaves it open.
            IsOpen = ret == -1 ? false : true;

            // The file is closed on both success and error, so a caller never closes it after
            // handing it to Write.
            if (pendingWrite.fileDescriptor != 0)
            {
                CloseHandle(pendingWrite.fileDescriptor);
            }

            pendingWrite.fileDescriptor = 0;

            var userState = pendingWrite.state;
            var callback = pendingWrite.onComplete;
            // Cleared before the callback so that a new Write from inside the callback is not
            // overwritten.
            pendingWrite = null;

            if (callback != null)
            {
                // The callback's bool is true only on error.
                callback(this, userState, ret == -1);
            }
        }

        /// <summary>
        /// Closes a file descriptor.
        /// </summary>
        /// <param name="fd"></param>
        private static void CloseHandle(int fd)
        {
            // Descriptors 0 to 2 are standard input, output and error and are never closed here;
            // this also makes 0, the "no file" marker, a no-op.
            if (fd < 3)
            {
                return;
            }

            MonoIOError error = MonoIOError.ERROR_SUCCESS;
            bool ok;
            try
            {
                ok = MonoIO.Close((IntPtr)fd, out error);
            }
            catch (Exception)
            {
                ok = false;
            }

            // Falls back to Syscall.close when MonoIO.Close throws or reports an error.
            if (ok && error == MonoIOError.ERROR_SUCCESS)
            {
                return;
            }

            // Fall back to the system call.
            Syscall.close(fd);
        }

        private static class WriteDispatcher
        {
            /// <summary>
            /// Writes the pending data.
            /// </summary>
            /// <returns>Returns 1 finished, '0' more data remains, '-1' error.</returns>
            public static int Dispatch(SocketConnection connection)
            {
                // Example: a 200-byte header with a 5000-byte file has count 200, secondCount 0
                // and remaining 5000, so WriteVFile is chosen; two non-empty buffers always go to
                // WriteV.
                WriteRequest w = connection.pendingWrite;

                if (w.count > 0 && w.secondCount > 0)
                {
                    return WriteV(connection);
                }
                else if (w.count + w.secondCount > 0)
                {
                    // One non-empty buffer with no file range is a plain gathered write.
                    if (w.remaining <= 0L)
                    {
                        return WriteV(connection);
                    }

                    return WriteVFile(connection);
                }
                else if (w.remaining >= 1L)
                {
                    // A request holding only a file range goes to WriteFile.
                    return WriteFile(connection);
                }

                // A request with nothing left to send counts as finished.
                return 1;
            }

            unsafe private static int WriteVFile(SocketConnection connection)
            {
                int ret;
                WriteRequest w = connection.pendingWrite;
                // The non-empty buffer is paired with the file: the first buffer if it has bytes,
                // otherwise the second.
                if (w.count > 0)
                {
                    // Plain sockets write through the descriptor; SSL connections write through
                    // the native context.
                    if (connection.NativeContext == null)
                    {
                        ret = SocketNative.WriteAllWithRetry(connection.Descriptor,
                            w.buffer, ref w.offset, ref w.count,
                            w.fileDescriptor, ref w.fileOffset, ref w.remaining);
                    }
                    else
                    {
                        ret = SocketNative.WriteChunked(connection.NativeContext,
                            w.buffer, ref w.offset, ref w.count,
                            w.fileDescriptor, ref w.fileOffset, ref w.remaining);
                    }

                    if (ret < 0)
                    {
                        return -1;
                    }

                    // A result of 0 means no progress, so the caller waits for writability.
                    if (ret == 0)
                    {
                        return 0;
                    }

                    // Done only when both the buffer and the file range are drained; partial
                    // progress returns 0 to wait again.
                    if (w.count + w.remaining <= 0)
                    {
                        return 1;
                    }

                    return 0;
                }

                if (connection.NativeContext == null)
                {
                    ret = SocketNative.WriteAllWithRetry(connection.Descriptor,
                        w.secondBuffer, ref w.secondOffset, ref w.secondCount,
                        w.fileDescriptor, ref w.fileOffset, ref w.remaining);
                }
                else
                {
                    ret = SocketNative.WriteChunked(connection.NativeContext,
                        w.secondBuffer, ref w.secondOffset, ref w.secondCount,
                        w.fileDescriptor, ref w.fileOffset, ref w.remaining);
                }

                if (ret < 0)
                {
                    return -1;
                }

                if (ret == 0)
                {
                    return 0;
                }

                if (w.secondCount + w.remaining <= 0)
                {
                    return 1;
                }

                return 0;
            }

            unsafe private static int WriteFile(SocketConnection connection)
            {
                var w = connection.pendingWrite;
                // An empty range or invalid descriptor counts as finished; any positive descriptor
                // is still closed.
                if (w.remaining < 1 || w.fileDescriptor < 1)
                {
                    // Prevent other state, fix it.
                    if (w.fileDescriptor > 0)
                    {
                        SocketConnection.CloseHandle(w.fileDescriptor);
                    }

                    w.fileDescriptor = 0;
                    return 1;
                }

                int ret;
                if (connection.NativeContext == null)
                {
                    // The native call advances fileOffset itself; remaining is reduced here from
                    // the returned byte count.
                    ret = SocketNative.SendFileChecked(connection.Descriptor, w.fileDescriptor, ref w.fileOffset, w.remaining);
                }
                else
                {
                    ret = SocketNative.SendFileUser(connection.NativeContext, w.fileDescriptor, ref w.fileOffset, w.remaining);
                }

                if (ret < 0)
                {
                    return -1;
                }

                // Example: remaining 5000 and ret 3000 leave 2000, which returns 0 to wait for the
                // next writable event.
                w.remaining -= ret;
                if (w.remaining > 0)
                {
                    return 0;
                }
                else
                {
                    // The file is closed as soon as its range is fully sent.
                    SocketConnection.CloseHandle(w.fileDescriptor);
                    w.fileDescriptor = 0;
                    return 1;
                }
            }

            unsafe private static int WriteV(SocketConnection connection)
            {
                var w = connection.pendingWrite;
                if (w.secondCount + w.count < 1)
                {
                    return 1;
                }

                int ret;
                if (connection.NativeContext == null)
                {
                    // Both segments go out in one gathered call, which advances offsets and counts
                    // by reference.
                    ret = SocketNative.SendGatherFixed(connection.Descriptor,
                        w.buffer, ref w.offset, ref w.count,
                        w.secondBuffer, ref w.secondOffset, ref w.secondCount);
                }
                else
                {
                    ret = SocketNative.SendGather(connection.NativeContext,
                        w.buffer, ref w.offset, ref w.count,
                        w.secondBuffer, ref w.secondOffset, ref w.secondCount);
                }

                if (ret < 0)
                {
                    return -1;
                }

                // remaining is included, so a request that still holds a file range is not
                // reported as finished.
                if (w.count + w.secondCount + w.remaining <= 0)
                {
                    return 1;
                }

                return 0;
            }
        }

        /// <summary>
        /// One send job: up to two buffer segments and an optional file range, each tracked by an
        /// offset and a count that shrink as data is written.
        /// </summary>
        private sealed class WriteRequest
        {
            public byte[] buffer;
            public int count;
            public int offset;
            public byte[] secondBuffer;
            public int secondCount;
            public int secondOffset;
            /// <summary>
            /// 0 means no file; otherwise the connection closes the descriptor when the write ends.
            /// </summary>
            public int fileDescriptor;
            public long remaining;
            public long fileOffset;
            public CompletionCallback onComplete;
            public object state;
        }
    } // end of SocketConnection
}
