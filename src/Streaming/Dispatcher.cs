/*
 * Runs the process-wide socket poller and a coarse clock. The static constructor picks epoll,
 * kqueue or a poll loop, allocates an unmanaged copy of the tick count and starts a background
 * thread. Every 200 ms that thread refreshes ticks, lastTime and SharedTicks, then queues the
 * registered timer callbacks on the worker pool, with no more than one run in flight.
 * SetAcceptCallback must come before Accept, and Stop clears the poller, after which reads and
 * writes report false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using App;
using Quarino.Httpd;

namespace Streaming
{
    /// <summary>
    ///     <para>定义 SOCKET 端口</para>
    ///     <para>管理着 SOCEKT 的建立、收发数据</para>
    /// </summary>
    public static partial class Dispatcher
    {
        #region 成员
        /// <summary>
        /// Callbacks invoked on every timer run; the list itself is the lock object for both adding
        /// and running.
        /// </summary>
        private static readonly List<WaitCallback> timerCallbacks;

        private static PollerBase poller;

        /// <summary>
        ///     <para>是否已设置了接收SOCKET的操作函数</para>
        /// </summary>
        private static bool acceptCallbackSet;

        public static List<int> ActiveSockets;

        /// <summary>
        /// Eight bytes of unmanaged memory mirroring ticks, written by UpdateClock once allocated;
        /// UpdateClock skips it while it is still null.
        /// </summary>
        public static readonly unsafe long* SharedTicks;
        
		/// <summary>
		///     <para>定时线程是否已停止</para>
		/// </summary>
		private static bool stopped;
		
		// 定时任务状态
		// 原子操作，非零表示任务正在执行
		private static int timerRunning;

        /// <summary>
        /// Refreshed only on timer ticks, so Ticks and Seconds move in steps of about 200 ms.
        /// </summary>
        private static long ticks;

        private static DateTime lastTime;
        
        /// <summary>
        ///     <para>静态构造函数</para>
        /// </summary>
        static unsafe Dispatcher()
        {
            // 初始化成员变量
            timerCallbacks = new List<WaitCallback>();
            ActiveSockets = new List<int>(32);
            ticks = Helper.GetTickCount();

            if (poller != null) {
                return;
            }
            // On Linux the epoll poller is used when SocketNative.SockStream equals 1, otherwise
            // the poll loop. Elsewhere kqueue is tried, and the poll loop is used if its
            // constructor throws.
            if (Helper.IsLinux()) {           // linux系统
                if (SocketNative.SockStream == 1) {
                    poller = new EpollPoller();
                } else {
                    poller = new PollLoop();
                }
            } else {
                try {
                    poller = new KqueueWatcher();
                } catch {
                    poller = new PollLoop();
                }
            }

            SharedTicks = (long *)(void *) Marshal.AllocHGlobal(8);

            // Runs after the allocation so the shared copy holds a valid value before the timer
            // starts.
            UpdateClock();

            // 我们有一个专门的线程来处理定时工作
            var timerThread = new Thread(TimerLoop);
            // A background thread does not keep the process alive on exit.
            timerThread.IsBackground = true;
            timerThread.Start();
        }

        /// <summary> 定时处理任务 </summary>
        private static void TimerLoop()
        {
            while (!stopped) {
                Thread.Sleep(200);
                Tick();
            }
        }

        /// <summary>
        ///     <para>更新时钟，并在线程池中执行定时任务</para>
        /// </summary>
        private static void Tick()
        {
            UpdateClock();

            // If the previous callback run has not cleared timerRunning, this tick only updates
            // the clock and skips queuing.
            if (Interlocked.CompareExchange(ref timerRunning, 1, 0) == 0) {
                NativeWorkerPool.QueueWorkItem(RunTimerCallbacks, null);
            }
        }
        
		private static void RunTimerCallbacks(object s)
		{
            try {
                try {
                    int pid;
                    // 需要时通知本进程
                    if (NativeWorkerPool.ShouldSpawnWorker())
                    {
                        // When the pool asks for a worker, the process sends SIGUSR1 to itself;
                        // pids of 10 or less are skipped.
                        pid = Mono.Unix.Native.Syscall.getpid();
                        if (pid > 10) {
                            Mono.Unix.Native.Syscall.kill(pid, Mono.Unix.Native.Signum.SIGUSR1);
                        }
                    }

                    List<WaitCallback> list;
                    // The lock is held for the whole run, so QueueWorkItem on another thread waits
                    // until every callback returns. An exception from one callback is swallowed
                    // and the rest still run.
                    Monitor.Enter(list = timerCallbacks);
                    try {
                        if (timerCallbacks.Count < 1) {return;}
                        foreach (var callback in timerCallbacks) {
                            try {
                                callback.Invoke(null);
                            } catch {
                            }
                        }
                    } finally {
                        Monitor.Exit(list);
                    }
                } catch (ThreadAbortException) {
                    Thread.ResetAbort();
                }
            } finally {
                // The flag is cleared in finally so later ticks can queue again even after a
                // failure or thread abort.
                Interlocked.Exchange(ref timerRunning, 0);
            }
		}
		

		/// <summary>
		///     <para>添加定时执行的任务函数</para>
		/// </summary>
		public static void QueueWorkItem(WaitCallback cb)
		{
            List<WaitCallback> list;
            // Takes the same lock as the timer run; callbacks cannot be removed once added.
            Monitor.Enter(list = timerCallbacks);
			try{
				timerCallbacks.Add(cb);
			}finally{
				Monitor.Exit(list);
			}
		}

        /// <summary>
        ///     <para>刷新时钟: 毫秒数、当前时间及共享的毫秒数</para>
        /// </summary>
        private static unsafe void UpdateClock()
        {
            ticks = Helper.GetTickCount();
            lastTime = DateTime.Now;
            if (SharedTicks != null) {
                *SharedTicks = ticks;
            }
        }

        public static long Ticks
        {
            get { return ticks; }
            private set { ticks = value; }
        }

        /// <summary>
        /// Integer division of Ticks by 1000.
        /// </summary>
        public static long Seconds()
        {
            return Ticks / 1000L;
        }

        public static DateTime LastTime()
        {
            return lastTime;
        }

        /// <summary>
        /// Returns the count from IdPool.ActiveCount().
        /// </summary>
        public static int ProcessId()
        {
            return IdPool.ActiveCount();
        }
        #endregion

        #region 停止服务
        /// <summary>
        ///     <para>停止服务</para>
        /// </summary>
        public static void Stop()
        {
            // The timer loop exits after its current 200 ms sleep. With poller null, CanRead and
            // CanWrite return false, while Accept, SetAcceptCallback and Flush need a live poller.
            stopped = true;

            if (poller != null) {
                poller.Close();
                poller = null;
            }
        }

        public static void Flush()
        {
            // Needs a poller, so it must be called before Stop.
            poller.CloseAllConnections();
        }
        #endregion

        #region 设置数据包的处理函数
        /// <summary>
        /// <para>在指定端口上开始接收连接</para>
        /// <para>调用前必须先通过 <see cref="SetAcceptCallback"/> 设置处理函数。</para>
        /// </summary>
        public static void Accept(int descriptor, bool secure)
        {
            // Accept depends on SetAcceptCallback having been called first.
            if (!acceptCallbackSet) {
                throw new Exception("No default accept callback function.");
            }

            poller.AddConnection(descriptor, secure);
        }
        public static void SetAcceptCallback(AcceptCallback func)
        {
            
            // poller must be non-null, so this cannot be called after Stop.
            poller.SetHandler(func);
            acceptCallbackSet = true;
        }
        #endregion
        
        #region 读写数据
        /// <summary>
        /// Read interest is passed to the poller as OperationStatus.Ok.
        /// </summary>
        public static bool CanRead(int clientID, StatusChangedHandler d)
        {
			// Returns false once Stop has cleared poller.
			return poller != null && poller.HandleEvent(clientID, OperationStatus.Ok, d);
        }

        public static bool CanWrite(int clientID, StatusChangedHandler d)
        {
			// Write interest is passed as OperationStatus.Warning; it also returns false once Stop
			// has cleared the poller.
			return poller != null && poller.HandleEvent(clientID, OperationStatus.Warning, d);
        }
        #endregion
    }
}
