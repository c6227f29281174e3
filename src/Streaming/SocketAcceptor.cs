/*
 * Wraps a listening descriptor and runs a dedicated background thread that blocks in accept,
 * passing each new descriptor with the client address, port and the defer-accept flag to the
 * callback. The loop records when it last tried to accept and when the current callback began, so
 * IsStalled can report a callback running longer than 6 seconds or no accept attempt for 15. The
 * descriptor sits in Dispatcher.ActiveSockets from construction until the loop ends or Stop runs.
 * Stop and Dispose close the descriptor, which makes the blocked accept fail and ends the loop.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Mono.Unix.Native;
using Quarino.Httpd;
using App;
namespace Streaming
{
	internal sealed class SocketAcceptor : IDisposable
	{
		private int listenFd;
		private readonly bool secure;
		private Thread acceptThread;
		private bool running;
		private readonly bool hasDeferAccept;
		private long handlingSince;
		private long lastAcceptAttempt;
		private bool disposed;

		public SocketAcceptor(int fd, bool secure)
		{
			SocketNative.SetReceiveTimeout(fd, 5000L);
			this.listenFd = fd;
			this.secure = secure;
			Dispatcher.ActiveSockets.Add(fd);
			// True only when RaiseDeferAccept returns a positive value; the flag is passed to
			// every callback.
			this.hasDeferAccept = SocketNative.RaiseDeferAccept(this.listenFd, 3) > 0;
		}

		/// <summary>
		/// Passes the handler to AcceptLoop as the thread argument; calling Start while already
		/// running throws.
		/// </summary>
		public void Start(AcceptCallback handler)
		{
			if (this.listenFd < 1)
			{
				throw new SocketException(10038);
			}
			if (this.running)
			{
				throw new Exception("AsyncAccept is runing.");
			}
			this.running = true;
			Thread thread = new Thread(new ParameterizedThreadStart(this.AcceptLoop))
			{
				IsBackground = true,
				Priority = ThreadPriority.Highest
			};
			thread.Start(handler);
			this.acceptThread = thread;
		}

		/// <summary>
		/// Example: a callback that began 7 seconds ago makes this return true. The 864000 upper
		/// bound excludes the case where a timestamp is still 0 and elapsed equals
		/// Dispatcher.Seconds() itself, as long as that value exceeds 864000.
		/// </summary>
		public bool IsStalled()
		{
			long elapsed = Dispatcher.Seconds() - this.handlingSince;
			if (elapsed > 6L && elapsed < 864000L)
			{
				return true;
			}
			elapsed = Dispatcher.Seconds() - this.lastAcceptAttempt;
			if (elapsed > 15L && elapsed < 864000L)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Each handler call runs on this thread, so a slow handler delays the next accept;
		/// handlingSince lets IsStalled see that.
		/// </summary>
		private unsafe void AcceptLoop(object state)
		{
			AcceptCallback handler = state as AcceptCallback;
			if (handler == null)
			{
				throw new ArgumentNullException();
			}
			void* address = (void*)Marshal.AllocHGlobal(SocketNative.AddressFamilyLength());
			int length = SocketNative.AddressFamilyLength();
			// Stop sets the field to 0, so the descriptor is kept for its removal below.
			int listening = this.listenFd;
			while (this.running && this.listenFd > 0)
			{
				*(long*)address = 0L;
				this.lastAcceptAttempt = Dispatcher.Seconds();
				int fd = SocketNative.Accept(this.listenFd, address, &length);
				if (fd < 0)
				{
					Errno errno = Stdlib.GetLastError();
					// These errors end the loop, as happens once Stop has closed the descriptor.
					if (errno == Errno.EINVAL || errno == Errno.EBADF)
					{
						break;
					}
					// EMFILE is retried after a 3-second pause, EINTR and EAGAIN are retried at
					// once, and any other error ends the loop.
					if (errno == Errno.EMFILE)
					{
						SiteHost.Log("* Warning: socket accept failed: EMFILE (Too many open files).");
						Thread.Sleep(3000);
					}
					else
					{
						if (errno == Errno.EINTR || errno == Errno.EAGAIN)
						{
							continue;
						}
						break;
					}
				}
				else
				{
					try
					{
						try
						{
							byte* bytes = (byte*)address;
							// The port is at bytes 2 and 3 and the IPv4 address at bytes 4 to 7,
							// as in sockaddr_in; the port is swapped out of network byte order.
							ushort port = *(ushort*)(bytes + 2);
							port = SocketNative.SwapBytes16(port);
							uint ip = *(uint*)(bytes + 4);
							ip = SocketNative.ToNetworkOrder32(ip);
							this.handlingSince = Dispatcher.Seconds();
							handler(fd, this.secure, ip, port, this.hasDeferAccept);
							this.handlingSince = 0L;
						}
						catch (ThreadAbortException)
						{
							Thread.ResetAbort();
							break;
						}
						catch
						{
							// A handler that throws leaves the new descriptor shut down and closed
							// here.
							SocketNative.Shutdown(fd, 2);
							SocketNative.CloseSocket(fd);
						}
					}
					finally
					{
						this.handlingSince = 0L;
					}
				}
			}
			Marshal.FreeHGlobal((IntPtr)address);
			if (listening > 2 && Dispatcher.ActiveSockets.Contains(listening))
			{
				Dispatcher.ActiveSockets.Remove(listening);
			}
			// Still running means the loop ended on an error rather than through Stop, so the
			// program is asked to shut down.
			if (this.running)
			{
				Program.RequestShutdown();
			}
			this.running = false;
		}

		/// <summary>
		/// Clearing running first keeps the ending loop from requesting a shutdown. A failed close
		/// is retried up to three more times.
		/// </summary>
		public void Stop()
		{
			this.running = false;
			lock (this)
			{
				// Descriptors 0 to 2 are never closed; a stopped acceptor's descriptor is 0. One
				// that was never started is closed too.
				if (this.listenFd < 3)
				{
					return;
				}
				// Without an accept loop, nothing else unregisters the descriptor.
				if (this.acceptThread == null)
				{
					Dispatcher.ActiveSockets.Remove(this.listenFd);
				}
				int result = SocketNative.CloseSocket(this.listenFd);
				for (int i = 0; result < 0 && i < 3; i++)
				{
					result = SocketNative.CloseSocket(this.listenFd);
				}
				this.acceptThread = null;
				this.listenFd = 0;
			}
		}

		~SocketAcceptor()
		{
			this.Dispose(false);
		}

		/// <summary>
		/// The disposed flag makes repeated calls do nothing; Stop runs only while a descriptor is
		/// held.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (this.disposed)
			{
				return;
			}
			this.disposed = true;
			if (this.listenFd != 0)
			{
				this.Stop();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
