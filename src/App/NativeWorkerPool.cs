/*
 * Runs queued callbacks on a pool of looper threads that block on a native pthread mutex and
 * condition variable from libc. QueueWorkItem enqueues under the mutex, then either relies on a
 * waiting looper being signalled or starts a new thread. The new thread comes from the
 * ThreadPoolHooks delegates when they yield one, and is a managed background thread otherwise.
 * Loopers dequeue under the same mutex, run the callback outside it, and retire when idle above
 * the _ConstantThread floor. The task, thread and waiting counts are shared fields read and
 * changed with Interlocked, and _OnDomainUnload or Shutdown ends the loopers.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using Streaming;

namespace App {

   internal static class NativeWorkerPool {

      private const int _CondSize = 48;
      private const string _Libc = "libc";

      /// <summary>
      /// Queue&lt;T&gt; is not thread-safe, so every enqueue and dequeue happens while _WorkLocker
      /// is held, in QueueWorkItem and in the looper.
      /// </summary>
      private static readonly Queue<WorkItem> _Tasks;
      /// <summary>
      /// Mirrors _Tasks.Count so that other threads can read the count with Interlocked without
      /// touching the queue.
      /// </summary>
      private static int _TaskCount;

      /// <summary>
      /// Get task from task queue.
      /// </summary>
      private static WorkItem _DoDequeue() {
         // CompareExchange with comparand -1 writes only if the count is -1, so here it serves as
         // an atomic read. The caller holds _WorkLocker, so a count of at least 1 means Dequeue
         // will find an item.
         if (Interlocked.CompareExchange(ref _TaskCount, 0, -1) < 1) return null;
         Interlocked.Decrement(ref _TaskCount);
         return _Tasks.Dequeue();
      }

      /// <summary>
      /// Counts started loopers. QueueWorkItem raises it after a thread starts, and each looper
      /// lowers it when it returns.
      /// </summary>
      private static int _ThreadCount;
      /// <summary>
      /// Number of loopers kept alive while idle; _MaxThreadCount caps how many may run at once.
      /// </summary>
      private static readonly int _ConstantThread;
      private static readonly int _MaxThreadCount;
      /// <summary>
      /// Time of the last thread start or retirement, used to space out new threads by 400 ticks.
      /// </summary>
      private static long _LastTicks;
      private static readonly IntPtr _WorkLocker;
      private static readonly IntPtr _NewWork;
      private static volatile bool _OnAppDomainUnload;
      /// <summary>
      /// Loopers blocked in pthread_cond_wait; while it is positive, QueueWorkItem signals one
      /// instead of starting a thread.
      /// </summary>
      private static int _WaitingCount;
      /// <summary>
      /// Time a callback last finished, read by ShouldSpawnWorker.
      /// </summary>
      private static long _LastWorkTicks;

      [DllImport(_Libc, EntryPoint = "pthread_mutex_init", SetLastError = true)]
      private static extern int pthread_mutex_init(IntPtr mutex, IntPtr attr);

      [DllImport(_Libc, EntryPoint = "pthread_mutex_lock", SetLastError = true)]
      [SuppressUnmanagedCodeSecurity]
      private static extern int pthread_mutex_lock(IntPtr mutex);

      [DllImport(_Libc, EntryPoint = "pthread_mutex_unlock", SetLastError = true)]
      [SuppressUnmanagedCodeSecurity]
      private static extern int pthread_mutex_unlock(IntPtr mutex);

      [DllImport(_Libc, EntryPoint = "pthread_mutex_destroy", SetLastError = true)]
      private static extern int pthread_mutex_destroy(IntPtr mutex);

      [DllImport(_Libc, EntryPoint = "pthread_cond_init", SetLastError = true)]
      private static extern int pthread_cond_init(IntPtr cond, IntPtr attr);

      [DllImport(_Libc, EntryPoint = "pthread_cond_wait", SetLastError = true)]
      [SuppressUnmanagedCodeSecurity]
      private static extern int pthread_cond_wait(IntPtr cond, IntPtr mutex);

      [DllImport(_Libc, EntryPoint = "pthread_cond_signal", SetLastError = true)]
      [SuppressUnmanagedCodeSecurity]
      private static extern int pthread_cond_signal(IntPtr cond);

      [DllImport(_Libc, EntryPoint = "pthread_cond_broadcast", SetLastError = true)]
      private static extern int pthread_cond_broadcast(IntPtr cond);

      [DllImport(_Libc, EntryPoint = "pthread_cond_destroy", SetLastError = true)]
      private static extern int pthread_cond_destroy(IntPtr cond);

      static NativeWorkerPool() {
         _Tasks = new Queue<WorkItem>(3000);
         _ConstantThread = 2;
         _MaxThreadCount = 16;
         _LastTicks = _CurrentTicks();
         _WorkLocker = IntPtr.Zero;
         _NewWork = IntPtr.Zero;
         _LastWorkTicks = Dispatcher.Ticks;

         // Example: 4 processors give 5 constant threads, 1 processor gives the floor of 2, and 8
         // give 9, cut to 6.
         var minThreadCount = Environment.ProcessorCount + 1;
         _ConstantThread = minThreadCount > 2 ? minThreadCount : 2;
         if (_ConstantThread > 6) _ConstantThread = 6;

         // Example: 4 processors give 10, 1 gives the floor of 4, and 16 give 34, cut to 18; this
         // replaces the 16 set above.
         var maxThreadCount = Environment.ProcessorCount * 2 + 2;
         if (maxThreadCount < 4) maxThreadCount = 4;
         if (maxThreadCount > 18) maxThreadCount = 18;
         _MaxThreadCount = maxThreadCount;

         // Native mutex and condition memory is allocated once and lives for the whole domain;
         // _OnDomainUnload neither destroys the objects nor frees the memory.
         _WorkLocker = Marshal.AllocHGlobal(_MutexSize());
         _NewWork = Marshal.AllocHGlobal(_CondSize);
         var ret = pthread_mutex_init(_WorkLocker, IntPtr.Zero);
         var ret2 = pthread_cond_init(_NewWork, IntPtr.Zero);

         // A throw from the static constructor makes every later use of the class fail with
         // TypeInitializationException.
         if (ret != 0 || ret2 != 0) {
            throw new Exception("Initial xSocket WorkThreadPool error.");
         }

         AppDomain.CurrentDomain.DomainUnload += _OnDomainUnload;

      }

      /// <summary>
      /// True only when at least two tasks are queued, the thread count has reached
      /// _MaxThreadCount, and no callback has finished for 15000 ticks, so queued work is not
      /// moving.
      /// </summary>
      internal static bool ShouldSpawnWorker() {
         if (Interlocked.CompareExchange(ref _TaskCount, 0, -1) < 2) return false;
         if (Interlocked.CompareExchange(ref _ThreadCount, 0, -1) < _MaxThreadCount) return false;
         if (Dispatcher.Ticks - _LastWorkTicks < 15000) return false;
         return true;
      }

      private static void _OnDomainUnload(object sender, EventArgs e) {
         // A second call, such as DomainUnload after Shutdown, returns here.
         if (_OnAppDomainUnload) return;
         _OnAppDomainUnload = true;
         // Broadcast under the mutex wakes every waiting looper so it can see the flag and leave.
         // The condition and mutex are not destroyed, because woken loopers still relock and
         // unlock them; like their memory, they live for the whole domain.
         if (_NewWork == IntPtr.Zero) return;
         pthread_mutex_lock(_WorkLocker);
         pthread_cond_broadcast(_NewWork);
         pthread_mutex_unlock(_WorkLocker);
      }

      public static void Shutdown() { _OnDomainUnload(null, null); }

      public static unsafe void QueueWorkItem(WaitCallback callback, object state) {
         if (callback == null) return;
         if (pthread_mutex_lock(_WorkLocker) != 0) return;
         try {
            var task = new WorkItem();
            task.Callback = callback;
            task.State = state;
            _Enqueue(task);
            // A looper is already waiting, so no thread is started; the _Signal in the finally
            // block wakes one to take the item.
            if (Interlocked.CompareExchange(ref _WaitingCount, 0, -1) > 0) return;

            var threadCount = Interlocked.CompareExchange(ref _ThreadCount, 0, -1);
            // At the cap the item stays queued for a running looper to pick up.
            if (threadCount >= _MaxThreadCount) return;

            var now = _CurrentTicks();
            // With more than two threads, a new one starts only 400 ticks after the last start or
            // retirement. Example: 5 threads and a start 100 ticks ago means no new thread.
            if (now - _LastTicks < 400 && threadCount > 2) return;

            var thread = IntPtr.Zero;
            if (ThreadPoolHooks.ThreadCreate != null) {
               thread = ThreadPoolHooks.ThreadCreate.Invoke(
                  new ThreadPoolHooks.ThreadFunc(_LooperStart), null, false, null);
            }
            else if (ThreadPoolHooks.ThreadNew != null) {
               thread = ThreadPoolHooks.ThreadNew.Invoke(
                  null, new ThreadPoolHooks.ThreadFunc(_LooperStart), null);
               if (thread != IntPtr.Zero) {
                  ThreadPoolHooks.ThreadUnref.Invoke(thread);
               }
            }

            // Neither hook produced a handle, so a managed background thread runs the same looper
            // through _ThreadEntry.
            if (thread == IntPtr.Zero) {
               var managed = new Thread(new ParameterizedThreadStart(_ThreadEntry));
               managed.IsBackground = true;
               managed.Start(null);
            }

            _LastTicks = now;
            Interlocked.Increment(ref _ThreadCount);
         }
         finally {
            // Runs on every exit from the try, including the early returns, so a queued item gets
            // a signal attempt before the lock is released.
            _Signal();
            pthread_mutex_unlock(_WorkLocker);
         }
      }

      private static unsafe void _ThreadEntry(object state) {
         _LooperStart(null);
      }

      private static unsafe void _LooperStart(void* unused) {
         while (!_OnAppDomainUnload) {
            pthread_mutex_lock(_WorkLocker);
            // Once the flag is set no looper starts a wait, as no broadcast would end it.
            if (Interlocked.CompareExchange(ref _TaskCount, 0, -1) < 1 && !_OnAppDomainUnload) {
               Interlocked.Increment(ref _WaitingCount);
               // pthread_cond_wait releases the mutex while blocked and holds it again on return.
               // A wake can come without work, which the null task check below covers.
               pthread_cond_wait(_NewWork, _WorkLocker);
               if (_OnAppDomainUnload) {
                  pthread_mutex_unlock(_WorkLocker);
                  break;
               }
               Interlocked.Decrement(ref _WaitingCount);
            }
            // May be null after a wake without work, or when another looper took the item first.
            var task = _DoDequeue();
            pthread_mutex_unlock(_WorkLocker);

            if (task == null) {
               var c = Interlocked.CompareExchange(ref _ThreadCount, 0, -1);
               // Idle loopers up to _ConstantThread keep looping; extra ones record the retirement
               // time for the start throttle and exit.
               if (c <= _ConstantThread) continue;
               _LastTicks = _CurrentTicks();
               break;
            }

            if (_OnAppDomainUnload) break;
            // Passes any remaining work to another waiting looper before this one runs its
            // callback.
            _Signal();
            try {
               try {
                  task.Callback.Invoke(task.State);
               }
               catch (ThreadAbortException) {
                  Thread.ResetAbort();
                  break;
               }
               catch { }
            }
            finally {
               _LastWorkTicks = Dispatcher.Ticks;
            }
         }

         // Each break from the loop, and its normal end, reaches this decrement, keeping
         // _ThreadCount in step with the running loopers.
         Interlocked.Decrement(ref _ThreadCount);
      }

      /// <summary>
      /// Insert into task queue.
      /// </summary>
      /// <param name="task"></param>
      private static void _Enqueue(WorkItem task) {
         // Called only with _WorkLocker held.
         _Tasks.Enqueue(task);
         Interlocked.Increment(ref _TaskCount);
      }

      /// <summary>
      /// If there are queued tasks and waiting working threads then one waiting thread is woken up
      /// to work on a task.
      /// </summary>
      private static void _Signal() {
         if (Interlocked.CompareExchange(ref _TaskCount, 0, -1) < 1) return;
         if (Interlocked.CompareExchange(ref _WaitingCount, 0, -1) < 1) return;
         // Called from QueueWorkItem while the mutex is held, and from loopers after they unlock
         // it.
         pthread_cond_signal(_NewWork);
      }

      [System.Runtime.CompilerServices.SpecialName]
      private static long _CurrentTicks() {
         return Dispatcher.Ticks;
      }

      [System.Runtime.CompilerServices.SpecialName]
      private static int _MutexSize() {
         // Byte size of the native mutex storage, chosen by pointer size; _CondSize gives the
         // condition's.
         return IntPtr.Size <= 4 ? 24 : 40;
      }

      /// <summary>
      /// Pairs a callback with the state object passed to it.
      /// </summary>
      private sealed class WorkItem {
         public WaitCallback Callback;
         public object State;
      }

   }

}
