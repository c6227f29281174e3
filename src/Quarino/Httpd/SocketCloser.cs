using System;
using System.Collections.Generic;
using System.Threading;
using Thread = System.Threading.Thread;
using Mono.Unix.Native;
using Streaming;

namespace Quarino.Httpd
{
    /// <summary>
    /// Closes sockets in the background.
    /// </summary>
    static class SocketCloser
    {
        /// <summary>
        /// Dead queue.
        /// </summary>
        private static readonly Queue<int> closeQueues = new Queue<int>(5000);

        /// <summary>
        /// Queue lock.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Closer thread start signal.
        /// </summary>
        private static int signal;

        /// <summary>
        /// Starts the closer thread.
        /// </summary>
        static SocketCloser()
        {
            var th = new Thread(Start);
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Add a file to auto close.
        /// </summary>
        /// <param name="file">File id.</param>
        public static void ScheduleClose(int file)
        {
            // Sockets in Dispatcher.ActiveSockets are never closed through this path.
            if (Dispatcher.ActiveSockets != null && Dispatcher.ActiveSockets.Contains(file))
            {
                // Listener.
                return;
            }

            // set linger
            SocketNative.SetLinger(file, true, 5);
            Pollfd[] fds = new Pollfd[1];
            fds[0] = new Pollfd
            {
                fd = file,
                events = PollEvents.POLLIN
            };
            // Poll with a 0 timeout only checks readiness. With nothing readable, both directions
            // are shut (2); otherwise only the write side (1).
            var ret = Syscall.poll(fds, 0);
            // shut down
            SocketNative.Shutdown(file, ret < 1 ? 2 : 1);

            // The actual close is deferred to a background loop.
            lock (SyncRoot)
            {
                closeQueues.Enqueue(file);

                // Async big queues.
                if (closeQueues.Count < 1000)
                {
                    // Below 1000 queued descriptors, the running loop is left to drain the queue.
                    return;
                }
            }

            // signal 1 means an extra closer thread is running, so at most one is started.
            if (Interlocked.CompareExchange(ref signal, 1, 0) != 0)
            {
                // Return.
                return;
            }

            try
            {
                var th = new Thread(Start);
                th.IsBackground = true;
                th.Start();
            }
            catch
            {
                // If the thread cannot start, the signal is reset so a later call can try again.
                Interlocked.Exchange(ref signal, 0);
            }
        }

        /// <summary>
        /// Take the next queued file.
        /// </summary>
        /// <returns>Return file id.</returns>
        private static int Dequeue()
        {
            lock (SyncRoot)
            {
                // 0 stands for "empty", so descriptor 0 is never closed here.
                return closeQueues.Count < 1 ? 0 : closeQueues.Dequeue();
            }
        }

        /// <summary>
        /// Closer thread loop.
        /// </summary>
        private static void Start()
        {
            while (true)
            {
                var file = Dequeue();
                if (file < 1)
                {
                    // On an empty queue, the first loop that sees signal 1 resets it and exits.
                    // That may be the thread started by the static constructor. Loops that see 0
                    // keep polling.
                    if (Interlocked.CompareExchange(ref signal, 0, 1) == 1)
                    {
                        // Return.
                        return;
                    }

                    // Sleep a moment.
                    Thread.Sleep(400);
                    continue;
                }

                SocketNative.CloseSocket(file);
            }
        }
    }
}
