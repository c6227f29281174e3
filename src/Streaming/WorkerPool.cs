/*
 * Runs FastCGI work items on background threads. Enqueue queues each item and, unless the pool is
 * at its limits, starts a thread for the head of the queue. Each thread serves its item, then
 * dequeues the next, until the queue is empty. activeWorkers counts running threads through
 * Interlocked, and the pending queue is guarded by its own lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App;
using Quarino.Httpd;

namespace Streaming
{
	internal static class WorkerPool
	{
		private static int activeWorkers;
		private static long lastStartTicks;
		private static readonly Queue<WorkItem> pending = new Queue<WorkItem>();

		private static void Run(object state)
		{
			WorkItem item = (WorkItem)state;
			while (item.Connection != null)
			{
				try
				{
					item.Connection.Serve(item.Context, item.Handler, item.Request, item.Query);
				}
				catch (Exception ex)
				{
					// The client gets a Bad Gateway response only when a descriptor is set. A
					// thread abort is cancelled and ends this thread, leaving any queued items to
					// the other threads.
					if (item.Context.Descriptor > 0)
					{
						byte[] response = HttpHeaders.BadGatewayResponse;
						SocketNative.SendArray(item.Context.Descriptor, response, 0, response.Length);
					}
					SiteHost.Log(" ***** FAST-CGI Worker.RealProcess Eeror:\r\n" + ex);
					item.Connection.Close();
					if (ex is ThreadAbortException)
					{
						Thread.ResetAbort();
						break;
					}
				}
				lock (pending)
				{
					if (pending.Count < 1)
					{
						break;
					}
					item = pending.Dequeue();
				}
			}
			int num = Interlocked.Decrement(ref activeWorkers);
			if (num < 0)
			{
				activeWorkers = 0;
			}
		}

		public static void Enqueue(SocketConnection connection, UnmanagedHandle handle, PooledRequest request, string query, FastCgiWorker worker)
		{
			WorkItem item = new WorkItem
			{
				Context = connection,
				Handler = handle,
				Request = request,
				Query = query,
				Connection = worker
			};
			lock (pending)
			{
				pending.Enqueue(item);
				// No thread is started at 64 active, nor when the last start was under 300 ticks
				// ago and more than WorkerThreadCount are running. The item then waits for a
				// running thread to dequeue it. A new thread takes the head of the queue, which
				// may be an older item.
				if (activeWorkers >= 64 || Dispatcher.Ticks - lastStartTicks < 300L && activeWorkers > Utils.WorkerThreadCount())
				{
					return;
				}
				lastStartTicks = Dispatcher.Ticks;
				item = pending.Dequeue();
				Thread thread = new Thread(Run)
				{
					IsBackground = true
				};
				try
				{
					// Counted before Start, since the thread may end and uncount itself at once.
					Interlocked.Increment(ref activeWorkers);
					thread.Start(item);
				}
				catch (Exception ex)
				{
					Interlocked.Decrement(ref activeWorkers);
					if (activeWorkers < 0)
					{
						activeWorkers = 0;
					}
					// The dequeued item is not queued again; only its worker is closed.
					if (item.Connection != null)
					{
						item.Connection.Close();
					}
					SiteHost.Log("***** FastCgi Thread Start Error:\n" + ex);
					if (ex is ThreadAbortException)
					{
						Thread.ResetAbort();
					}
				}
			}
		}

		private struct WorkItem
		{
			public FastCgiWorker Connection;
			public SocketConnection Context;
			public UnmanagedHandle Handler;
			public PooledRequest Request;
			public string Query;
		}
	}
}
