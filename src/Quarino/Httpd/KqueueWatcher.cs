/*
 * Registers one-shot kqueue read or write interest for descriptors and, on a background thread,
 * turns each fired event into a status passed to the callback registered for that descriptor.
 * HandleEvent stores a PendingRequest keyed by descriptor before arming the filter; Run looks the
 * entry up and removes it when the event fires, and Call runs the callback on the native worker
 * pool with exceptions swallowed. SignalSendCommand, queued to the dispatcher from the
 * constructor, expires entries that have waited 30000 ticks or more, disarms them and reports
 * Unknown. Close zeroes the kqueue handle, which ends the polling loop, then stops and disposes
 * the acceptors added through AddConnection.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using App;
using Streaming;

namespace Quarino.Httpd
{
	// Watches descriptors through kqueue and passes their state to the registered callbacks
	internal sealed partial class KqueueWatcher : PollerBase
	{
		/// <summary>
		/// Zero means closed: every kevent caller returns early on zero and Run's loop exits.
		/// </summary>
		int kq;
		ArrayList signalManagers;
		[DllImport("libc", EntryPoint = "kqueue", SetLastError = true)]
		static extern int kqueue();
		[DllImport("libc", EntryPoint = "kevent", SetLastError = true)]
		unsafe static extern int kevent(int kq, KEvent* changelist, int nchanges, KEvent* eventlist,
										int nevents, Timespec* timeout);
		[DllImport("libc", EntryPoint = "close", SetLastError = true)]
		static extern int close(int fd);
		/// <summary>
		/// One entry per descriptor: Dictionary.Add throws on a duplicate, so a second HandleEvent
		/// for a descriptor still waiting throws.
		/// </summary>
		private readonly Dictionary<int, PendingRequest> pending = new Dictionary<int, PendingRequest>();
		/// <summary>
		/// Ticks of the last expiry scan; scans are spaced at least 2000 ticks apart.
		/// </summary>
		private long lastSignalCheckUp = Dispatcher.Ticks;

		public KqueueWatcher()
		{
			kq = kqueue();

			// Fire up the polling thread.
			Thread Signals = new Thread(new ThreadStart(Run));
			Signals.IsBackground = true;
			Signals.Start();

			Dispatcher.QueueWorkItem(new WaitCallback(SignalSendCommand));
		}

		internal override void AddConnection(int fd, bool secure)
		{
			if (signalManagers == null)
				signalManagers = new ArrayList();

			SocketAcceptor manager = new SocketAcceptor(fd, secure);
			manager.Start(acceptHandler);

			signalManagers.Add(manager);
		}

		/// <summary>
		/// The entry is added under the lock before the filter is armed, so an event that fires at
		/// once blocks in FindSignalThread until the entry exists; on failed arming it is removed
		/// again and false returned.
		/// </summary>
		internal override bool HandleEvent(int signum, OperationStatus Flags, StatusChangedHandler cb)
		{
			PendingRequest ts = new PendingRequest();
			ts.Callback = cb;

			lock (pending)
			{
				pending.Add(signum, ts);

				if (this.SignalRegister(signum, Flags))
					return true;

				pending.Remove(signum);

				return false;
			}
		}

		// Arms a one-shot read (Ok) or write (Warning) filter for the descriptor.
		private unsafe bool SignalRegister(int fd, OperationStatus status)
		{
			if (kq == 0 || (status != OperationStatus.Ok && status != OperationStatus.Warning))
				return false;

			KEvent kev = new KEvent();
			kev.Ident = (UIntPtr)(uint)fd;
			kev.Filter = (short)(status == OperationStatus.Ok ? KEventFilter.Read : KEventFilter.Write);
			// OneShot makes the kernel drop the filter after one event, so each registration
			// yields at most one callback and must be renewed for the next.
			kev.Flags = (ushort)(KEventFlags.Add | KEventFlags.OneShot);
			return kevent(kq, &kev, 1, null, 0, null) == 0;
		}

		// Removes whatever filter is still armed for the descriptor.
		private unsafe void Stop(int fd)
		{
			if (kq == 0)
				return;

			KEvent kev = new KEvent();
			kev.Ident = (UIntPtr)(uint)fd;
			kev.Flags = (ushort)KEventFlags.Delete;
			kev.Filter = (short)KEventFilter.Read;
			kevent(kq, &kev, 1, null, 0, null);
			kev.Filter = (short)KEventFilter.Write;
			kevent(kq, &kev, 1, null, 0, null);
		}

		internal override void Close()
		{
			if (kq == 0)
				return;

			// The handle is zeroed before close so the loop and the registration methods stop
			// using it.
			int fd = kq;
			kq = 0;
			close(fd);

			this.CloseAllConnections();
		}

		internal override void CloseAllConnections()
		{
			if (signalManagers == null)
				return;

			foreach (SocketAcceptor m in signalManagers)
			{
				m.Stop();
				m.Dispose();
			}

			signalManagers = null;
		}

		// run the thread
		private unsafe void Run()
		{
			KEvent[] kevs = new KEvent[25];
			// A 300 ms timeout makes the loop recheck kq at least that often after Close.
			Timespec timeRange = new Timespec() { Seconds = (IntPtr)0, Nanoseconds = (IntPtr)300000000 };

			while (kq != 0)
			{
				int result;
				fixed (KEvent* kevPtr = kevs)
				{
					result = kevent(kq, null, 0, kevPtr, 25, &timeRange);
				}

				// -1 (error) and 0 (timeout) both skip to the next pass.
				if (result != 0 && result >= 0)
				{
					for (int i = 0; i < result; i++)
					{
						KEvent kev = kevs[i];
						// Removing the entry here means one event gives one callback; events for
						// entries already expired are ignored.
						PendingRequest signalChanel = FindSignalThread((int)(uint)kev.Ident);
						if (signalChanel == null)
							continue;

						// EOF is checked first, so a read or write event at end of file reports
						// Failed.
						if ((kev.Flags & (ushort)KEventFlags.Eof) == (ushort)KEventFlags.Eof)
							signalChanel.Kind = OperationStatus.Failed;
						else if (kev.Filter == (short)KEventFilter.Read)
							signalChanel.Kind = OperationStatus.Ok;
						else if (kev.Filter == (short)KEventFilter.Write)
							signalChanel.Kind = OperationStatus.Warning;
						else
							signalChanel.Kind = OperationStatus.Failed;

						// Callbacks run on the pool so a slow one does not delay the other events
						// in this batch.
						NativeWorkerPool.QueueWorkItem(new WaitCallback(Call), signalChanel);
					}
				}
			}
		}

		/// <summary>
		/// Atomic lookup-and-remove shared by Run and the expiry scan: whichever comes first claims
		/// the entry and the other gets null.
		/// </summary>
		private PendingRequest FindSignalThread(int fd)
		{
			lock (pending)
			{
				PendingRequest sInfo;
				if (!pending.TryGetValue(fd, out sInfo))
					return null;
				if (sInfo != null)
					pending.Remove(fd);

				return sInfo;
			}
		}

		private static void Call(object state)
		{
			PendingRequest parsedSignal = (PendingRequest)state;
			if (parsedSignal.Callback == null)
				return;

			try
			{
				parsedSignal.Callback(parsedSignal.Kind);
			}
			catch
			{
				// Generic error => Ignore Error
			}
		}

		/// <summary>
		/// Expires the entries that have waited 30 seconds or more
		/// </summary>
		private void SignalSendCommand(object inputs)
		{
			if (pending.Count < 1)
				return;

			if (Dispatcher.Ticks - lastSignalCheckUp < 2000)
				return;
			lastSignalCheckUp = Dispatcher.Ticks;

			// Keys are gathered under the lock and handled after it, since removing while
			// enumerating Keys would throw.
			List<int> disposalSignals = new List<int>();
			lock (pending)
			{
				foreach (int ki in pending.Keys)
				{
					PendingRequest tmp = pending[ki];
					// Example: an entry created at tick 10000 expires on a scan at tick 40000
					// (30000 >= 30000).
					if (lastSignalCheckUp - tmp.createdTicks >= 30000) // 30 seconds
					{
						disposalSignals.Add(ki);
					}
				}
			}

			if (disposalSignals.Count < 1)
				return;

			foreach (int ki in disposalSignals)
			{
				// Looked up again so an entry that fired after the scan is not reported twice.
				PendingRequest tmp = FindSignalThread(ki);
				if (tmp != null)
				{
					// Disarming first keeps the stale one-shot filter from firing against a later
					// registration of the same descriptor.
					this.Stop(ki);
					tmp.Kind = OperationStatus.Unknown;
					NativeWorkerPool.QueueWorkItem(new WaitCallback(Call), tmp);
				}
			}
		}

		/// <summary>
		/// Kind stays Failed unless Run or the expiry scan sets it.
		/// </summary>
		private class PendingRequest
		{
			public StatusChangedHandler Callback;
			public readonly long createdTicks = Dispatcher.Ticks;
			public OperationStatus Kind = OperationStatus.Failed;
		}

		/// <summary>
		/// Field order follows the native kevent record: ident, filter, flags, fflags, data, udata.
		/// </summary>
		private struct KEvent
		{
			public UIntPtr Ident;
			public short Filter;
			public ushort Flags;
			public uint FilterFlags;
			public IntPtr Data;
			public unsafe void* UserData;
		}

		/// <summary>
		/// Values are the kqueue EV_ flag constants.
		/// </summary>
		[Flags]
		private enum KEventFlags : ushort
		{
			Add = 1,
			Delete = 2,
			Enable = 4,
			Disable = 8,
			OneShot = 16,
			Clear = 32,
			Eof = 32768,
			Error = 16384,
		}

		private enum KEventFilter : short
		{
			Read = -1,
			Write = -2,
			Aio = -3,
			Process = -4,
		}

		/// <summary>
		/// IntPtr fields match the native word size of time_t and long.
		/// </summary>
		private struct Timespec
		{
			public IntPtr Seconds;
			public IntPtr Nanoseconds;
		}
	}
}
