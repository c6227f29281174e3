/*
 * Waits on a Linux epoll set for one-shot readiness of single socket descriptors and runs a
 * per-descriptor callback on a worker pool with the result. HandleEvent stores a PendingConnection
 * in the pending array at the descriptor's index, schedules a timer and arms read or write
 * interest. The background EventLoop thread, or CheckTimeouts when the timer wheel expires a
 * descriptor, then calls Dispatch, which removes the entry atomically so each callback runs once.
 * The poller also owns the listening SocketAcceptors and requests a program shutdown when one
 * reports a stall.
 */
using System;
using Mono.Unix.Native;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using Quarino.Httpd;
using App;
using Streaming;
namespace App
{
	internal sealed partial class EpollPoller : PollerBase
	{
		/// <summary>
		/// Mirrors the kernel's epoll_event: a 32-bit event mask followed by 8 bytes of user data
		/// at offset 4 with no padding between them, the packed layout Linux uses on x86-64.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct EpollEventEntry
		{
			[FieldOffset(0)]
			public uint Events;
			[FieldOffset(4)]
			public EpollPoller.EpollData Data;
		}

		private enum EpollOperation
		{
			Add = 1,
			Modify,
			Delete
		}

		/// <summary>
		/// Bit values match the kernel's EPOLL constants, so a reported mask can be compared
		/// directly with these names.
		/// </summary>
		[Flags]
		private enum EpollEventFlags : uint
		{
			ReadReady = 1u,
			PriorityReady = 2u,
			WriteReady = 4u,
			ReadNormal = 64u,
			ReadBand = 128u,
			WriteNormal = 256u,
			WriteBand = 512u,
			Message = 1024u,
			ErrorReady = 8u,
			HangupReady = 16u,
			PeerHangup = 8192u,
			OneShot = 1073741824u,
			EdgeTriggered = 2147483648u
		}

		/// <summary>
		/// One armed wait: the descriptor, the callback to run, the timer generation needed to
		/// cancel its timeout, and the status that Dispatch fills in before the callback runs.
		/// </summary>
		private sealed class PendingConnection
		{
			public int Fd;
			public StatusChangedHandler Handler;
			public int Generation;
			public OperationStatus State = OperationStatus.Failed;
		}

		/// <summary>
		/// 8-byte union matching epoll_data; only Fd is written and read here, so the descriptor
		/// comes back in the low 4 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
		private struct EpollData
		{
			[FieldOffset(0)]
			public IntPtr Ptr;
			[FieldOffset(0)]
			public int Fd;
			[FieldOffset(0)]
			public uint U32;
			[FieldOffset(0)]
			public ulong U64;
			[FieldOffset(0)]
			public long I64;
		}

		private delegate int EpollCreateFn(int size);

		private unsafe delegate int EpollWaitFn(int epfd, EpollPoller.EpollEventEntry* events, int maxEvents, int timeout);

		private unsafe delegate int EpollCtlFn(int epfd, EpollPoller.EpollOperation op, int fd, EpollPoller.EpollEventEntry* ev);

		/// <summary>
		/// ReadInterest and WriteInterest add peer hangup, one-shot and edge-triggered mode.
		/// </summary>
		private const uint ReadInterest = (uint)(EpollEventFlags.ReadReady | EpollEventFlags.PeerHangup | EpollEventFlags.OneShot | EpollEventFlags.EdgeTriggered);
		private const uint WriteInterest = (uint)(EpollEventFlags.WriteReady | EpollEventFlags.PeerHangup | EpollEventFlags.OneShot | EpollEventFlags.EdgeTriggered);
		/// <summary>
		/// Close sets this to 0, and EventLoop treats 0 as its signal to stop.
		/// </summary>
		private int epollFd;
		private long lastTimeoutCheck = Dispatcher.Ticks;
		private readonly TimerWheel timers = new TimerWheel();
		private ArrayList acceptors;
		private long lastStallCheck = Dispatcher.Seconds();
		/// <summary>
		/// Indexed directly by descriptor number; a slot is non-null only while a wait is armed for
		/// that descriptor.
		/// </summary>
		private readonly EpollPoller.PendingConnection[] pending;
		/// <summary>
		/// Number of non-null slots, kept with Interlocked so CheckTimeouts can skip its work when
		/// nothing is pending.
		/// </summary>
		private volatile int pendingCount;
		private static EpollPoller.EpollCreateFn epollCreate;
		private static EpollPoller.EpollCtlFn epollCtl;
		private static EpollPoller.EpollWaitFn epollWait;

		static EpollPoller()
		{
			EpollPoller.LoadFunctions();
		}

		public EpollPoller()
		{
			// The argument is only a size hint for epoll_create; any result below 1 is treated as
			// failure.
			this.epollFd = EpollPoller.epollCreate(5120);
			if (this.epollFd < 1)
			{
				throw new Exception("create epoll error!");
			}
			long slots = Primitives.MaxDescriptors() + 10L;
			// Slot count follows Primitives.MaxDescriptors() plus 10, capped at 50000.
			if (slots > 50000L)
			{
				slots = 50000L;
			}
			// Example: 1024 descriptors gives 1034 slots; HandleEvent refuses any descriptor at or
			// beyond the array length.
			this.pending = new EpollPoller.PendingConnection[slots];
			// A background thread, so EventLoop does not keep the process alive on exit.
			System.Threading.Thread thread = new Thread(new ParameterizedThreadStart(this.EventLoop))
			{
				IsBackground = true,
				Priority = ThreadPriority.Highest
			};
			thread.Start(0);
			Dispatcher.QueueWorkItem(new WaitCallback(this.CheckTimeouts));
			Dispatcher.QueueWorkItem(new WaitCallback(this.CheckStalledAcceptors));
		}

		~EpollPoller()
		{
			try
			{
				this.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Blocks in epoll_wait with no timeout and maps each reported mask to a status for
		/// Dispatch. At most 128 events are taken per wake-up; any others stay queued in the kernel
		/// for the next call.
		/// </summary>
		private unsafe void EventLoop(object state)
		{
			EpollPoller.EpollEventEntry[] array = new EpollPoller.EpollEventEntry[128];
			while (this.epollFd != 0)
			{
				int num;
				fixed (EpollPoller.EpollEventEntry* ptr = array)
				{
					num = EpollPoller.epollWait(this.epollFd, ptr, 128, -1);
				}
				if (num < 0)
				{
					Errno errno = NativeLibrary.LastErrno();
					// Close makes a blocked wait fail by closing the descriptor; this check ends
					// the loop in that case instead of sleeping.
					if (this.epollFd == 0)
					{
						break;
					}
					// EINTR retries after 30 ms; any other error waits 500 ms before retrying.
					if (Errno.EINTR == errno)
					{
						Thread.Sleep(30);
					}
					else
					{
						Thread.Sleep(500);
					}
				}
				else if (num != 0)
				{
					for (int i = 0; i < num; i++)
					{
						EpollPoller.EpollEventFlags result = (EpollPoller.EpollEventFlags)array[i].Events;
						int fd = array[i].Data.Fd;
						// Only an exact flag set of read, write or read plus peer hangup counts as ready;
						// any combination including error or hangup is reported as failed.
						switch (result)
						{
						case EpollPoller.EpollEventFlags.ReadReady:
							this.Dispatch(fd, OperationStatus.Ok);
							break;
						case EpollPoller.EpollEventFlags.WriteReady:
							this.Dispatch(fd, OperationStatus.Warning);
							break;
						default:
							// Example: a mask of 8193 (ReadReady plus PeerHangup) still counts as
							// readable, while 17 (ReadReady plus HangupReady) is reported as
							// Failed.
							if (result == (EpollPoller.EpollEventFlags.ReadReady | EpollPoller.EpollEventFlags.PeerHangup))
							{
								this.Dispatch(fd, OperationStatus.Ok);
							}
							else
							{
								this.Dispatch(fd, OperationStatus.Failed);
							}
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Starts the new acceptor with the handler given to SetHandler, so SetHandler must be
		/// called first.
		/// </summary>
		internal override void AddConnection(int fd, bool secure)
		{
			if (this.acceptors == null)
			{
				this.acceptors = new ArrayList();
			}
			SocketAcceptor acceptor = new SocketAcceptor(fd, secure);
			acceptor.Start(this.acceptHandler);
			this.acceptors.Add(acceptor);
		}

		/// <summary>
		/// Runs at most once every 2 seconds; one stalled acceptor is enough to request a shutdown
		/// of the whole program.
		/// </summary>
		private void CheckStalledAcceptors(object state)
		{
			// A local copy, because CloseAllConnections may set the field to null meanwhile.
			ArrayList list = this.acceptors;
			if (list == null || list.Count < 1)
			{
				return;
			}
			if (Dispatcher.Seconds() - this.lastStallCheck < 2L)
			{
				return;
			}
			this.lastStallCheck = Dispatcher.Seconds();
			foreach (object current in list.ToArray())
			{
				if (current != null)
				{
					bool flag = ((SocketAcceptor)current).IsStalled();
					if (flag)
					{
						Program.RequestShutdown();
					}
				}
			}
		}

		/// <summary>
		/// Closing the epoll descriptor first ends EventLoop; the acceptors are stopped and
		/// disposed after that.
		/// </summary>
		internal override void Close()
		{
			if (this.epollFd != 0)
			{
				Syscall.close(this.epollFd);
				this.epollFd = 0;
			}
			this.CloseAllConnections();
		}

		internal override void CloseAllConnections()
		{
			if (this.acceptors == null || this.acceptors.Count < 1)
			{
				return;
			}
			// The field is cleared before stopping, so other callers see no acceptors meanwhile
			// and a second call returns at once.
			ArrayList arrayList = this.acceptors;
			this.acceptors = null;
			foreach (SocketAcceptor current in arrayList)
			{
				current.Stop();
				current.Dispose();
			}
		}

		/// <summary>
		/// Arms a one-shot wait for fd: Ok asks for readability, Warning for writability, and any
		/// other status is refused. The entry and its timer (scheduled with 30) are in place before
		/// epoll_ctl, because the event can fire as soon as the descriptor is armed. Returns false
		/// for descriptors 0 to 2, for out-of-range descriptors, or when both epoll_ctl calls fail,
		/// in which case the entry is taken back out and its timer cancelled.
		/// </summary>
		internal override unsafe bool HandleEvent(int fd, OperationStatus status, StatusChangedHandler handler)
		{
			if (fd < 3 || fd >= this.pending.Length || (status != OperationStatus.Ok && status != OperationStatus.Warning))
			{
				return false;
			}
			EpollPoller.PendingConnection connection = new EpollPoller.PendingConnection
			{
				Fd = fd,
				Handler = handler,
				Generation = this.timers.Schedule(fd, 30)
			};
			this.pending[fd] = connection;
			Interlocked.Increment(ref this.pendingCount);
			EpollPoller.EpollEventEntry entry = default(EpollPoller.EpollEventEntry);
			entry.Events = (status == OperationStatus.Ok) ? ReadInterest : WriteInterest;
			entry.Data.Fd = fd;
			// Delete (3) is EPOLL_CTL_MOD in Linux's numbering. A descriptor not yet in the set
			// (ENOENT) is added; errno is not read, since the runtime may overwrite it first.
			int result = EpollPoller.epollCtl(this.epollFd, EpollPoller.EpollOperation.Delete, fd, &entry);
			if (result < 0)
			{
				result = EpollPoller.epollCtl(this.epollFd, EpollPoller.EpollOperation.Add, fd, &entry);
			}
			if (result < 0)
			{
				this.TakePending(fd);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Atomically removes and returns the entry for fd, or null if there is none. Only the
		/// caller that gets a non-null entry cancels the timer and lowers the count, so an event
		/// and a timeout racing for one descriptor produce a single callback.
		/// </summary>
		private EpollPoller.PendingConnection TakePending(int fd)
		{
			EpollPoller.PendingConnection result = Interlocked.Exchange<EpollPoller.PendingConnection>(ref this.pending[fd], null);
			if (result != null)
			{
				this.timers.Cancel(result.Generation, fd);
				Interlocked.Decrement(ref this.pendingCount);
			}
			return result;
		}

		/// <summary>
		/// Returns early when nothing is pending or fewer than 1000 ticks have passed since the
		/// previous run; otherwise advances the timer wheel and reports each expired descriptor
		/// with status Unknown.
		/// </summary>
		private unsafe void CheckTimeouts(object state)
		{
			if (this.pendingCount < 1)
			{
				return;
			}
			long num = Dispatcher.Ticks;
			if (num - this.lastTimeoutCheck < 1000L)
			{
				return;
			}
			this.lastTimeoutCheck = num;
			IList<int> list = this.timers.Advance();
			foreach (int fd in list)
			{
				// Modify (2) is EPOLL_CTL_DEL in Linux's numbering, which takes no event; it clears
				// interest in the fd before it is reported as timed out.
				EpollPoller.epollCtl(this.epollFd, EpollPoller.EpollOperation.Modify, fd, null);
				this.Dispatch(fd, OperationStatus.Unknown);
			}
		}

		/// <summary>
		/// Keeps handler work off the epoll thread by queuing it on NativeWorkerPool. A descriptor
		/// without an entry, such as one that has already timed out, is ignored.
		/// </summary>
		private void Dispatch(int fd, OperationStatus status)
		{
			EpollPoller.PendingConnection connection = this.TakePending(fd);
			if (connection == null)
			{
				return;
			}
			connection.State = status;
			NativeWorkerPool.QueueWorkItem(new WaitCallback(EpollPoller.InvokeHandler), connection);
		}

		/// <summary>
		/// Thread aborts are reset so the pool thread survives; any other exception is logged and
		/// swallowed.
		/// </summary>
		private static void InvokeHandler(object state)
		{
			EpollPoller.PendingConnection connection = state as EpollPoller.PendingConnection;
			if (connection == null)
			{
				return;
			}
			try
			{
				connection.Handler(connection.State);
			}
			catch (ThreadAbortException)
			{
				Thread.ResetAbort();
			}
			catch (Exception ex)
			{
				SiteHost.Log("Connection handler error:\n" + ex);
			}
		}

		/// <summary>
		/// If any of the three functions fails to bind, the static constructor throws and the type
		/// cannot be used.
		/// </summary>
		private static void LoadFunctions()
		{
			EpollPoller.epollCreate = NativeLibrary.LoadDelegate<EpollPoller.EpollCreateFn>("libc.so.6|libc.so|libc|libc.so.7", "epoll_create");
			EpollPoller.epollCtl = NativeLibrary.LoadDelegate<EpollPoller.EpollCtlFn>("libc.so.6|libc.so|libc|libc.so.7", "epoll_ctl");
			EpollPoller.epollWait = NativeLibrary.LoadDelegate<EpollPoller.EpollWaitFn>("libc.so.6|libc.so|libc|libc.so.7", "epoll_wait");
			if (EpollPoller.epollWait == null || EpollPoller.epollCtl == null || EpollPoller.epollCreate == null)
			{
				throw new Exception("Error: load epoll functions from libc.so.6");
			}
		}
	}
}
