/*
 * Runs a background poll loop over a dense array of up to 10,240 descriptors, each paired with a
 * one-shot callback in a dictionary keyed by descriptor. HandleEvent adds a read or write
 * interest. When poll reports an event, Run removes both the array entry and the handler, then
 * queues the callback on the worker pool with Ok for readable, Warning for writable or Failed
 * otherwise, so callers must register again for each event. About once per 1000 Dispatcher ticks,
 * Run also scans quiet entries: those with no handler are closed, and those registered 30,000
 * ticks ago or more are handed to their callback with Unknown. One lock on descriptors guards the
 * array and count, and another on handlers guards the dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mono.Unix.Native;

using Quarino.Httpd;
using Streaming;

namespace App
{
  /// <summary>
  /// Poll based event loop.
  /// Implements the <see cref="App.PollerBase" />
  /// </summary>
  /// <seealso cref="App.PollerBase" />
  internal sealed class PollLoop : PollerBase
  {
    #region Fields

    private const int MaxDescriptors = 10240;

    private const PollEvents ReadEvents = (PollEvents)(PollEvents.POLLIN | PollEvents.POLLRDNORM);

    private const PollEvents WriteEvents = PollEvents.POLLOUT;

    private bool stopped;

    /// <summary>
    /// Number of live entries at the front of descriptors; changed only under the descriptors lock.
    /// </summary>
    private volatile uint count;

    private ArrayList acceptors;

    /// <summary>
    /// Live entries occupy indexes 0 to count-1; RemoveAt keeps them contiguous.
    /// </summary>
    private Pollfd[] descriptors = new Pollfd[MaxDescriptors];

    private readonly Dictionary<int, HandlerState> handlers = new Dictionary<int, HandlerState>();

    private const int IdleTimeoutMs = 30 * 1000;
    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="PollLoop"/> class.
    /// </summary>
    public PollLoop()
    {
      stopped = false;
      Thread thread = new Thread(Run);
      thread.IsBackground = true;
      thread.Start();
    }
    #endregion

    #region Methods
    /// <summary>
    /// polling
    /// </summary>
    void Run()
    {
      long lastSample = Dispatcher.Ticks;
      while (!stopped)
      {
        uint length;

        lock (descriptors)
        {
          // Snapshot of count; entries appended after this point are polled on the next pass.
          length = count;
        }

        if (length < 1)
        {
          // With nothing registered, the loop sleeps instead of spinning.
          Thread.Sleep(25);
          continue;
        }

        var readyCount = Syscall.poll(descriptors, length, 35);
        // A sample pass forces the scan below even when poll returned zero or an error, so idle
        // entries still expire.
        var sampled = (Dispatcher.Ticks - lastSample) >= 1000;
        if (sampled)
        {
          lastSample = Dispatcher.Ticks;
        }

        // Any error other than EINTR is also retried at once; EINTR first waits 15 ms.
        if (readyCount < 0 && !sampled)
        {
          var error = Stdlib.GetLastError();
          if (error == Errno.EINTR)
          {
            Thread.Sleep(15);
            continue;
          }

          continue;
        }

        if (readyCount == 0 && !sampled)
        {
          continue;
        }

        // Walks downward because RemoveAt moves the last entry into slot i, and that entry has
        // either been visited already or was added after the snapshot.
        for (int i = (int)length - 1; i >= 0; i--)
        {
          var item = descriptors[i];
          var fd = (ushort)item.fd;

          if (item.revents == 0 && sampled != false)
          {
            HandlerState current;
            bool found;
            lock (handlers)
            {
              found = handlers.TryGetValue((int)fd, out current);
            }
            // A quiet descriptor with no handler is dropped and its socket is shut down in both
            // directions and closed.
            if (!found || current == null)
            {
              RemoveAt(i);
              SocketNative.Shutdown((int)fd, 2);
              SocketNative.CloseSocket(fd);
              continue;
            }

            // Example: registered at 5,000 with lastSample 20,000 gives 15,000, so it stays; at
            // 36,000 the difference is 31,000 and it expires.
            if ((lastSample - current.CreatedTicks) < IdleTimeoutMs)
            {
              continue;
            }

            RemoveAt(i);
            var expired = TakeHandler((int)fd);
            // Unknown tells the callback that the registration timed out rather than became ready.
            expired.Mode = OperationStatus.Unknown;

            NativeWorkerPool.QueueWorkItem(new WaitCallback(InvokeHandler), expired);
            continue;
          }

          if (item.revents == 0)
          {
            continue;
          }

          // Taking the handler out of the dictionary makes each registration fire at most once.
          var ready = TakeHandler((int)fd);
          RemoveAt(i);

          if (ready == null)
          {
            SocketNative.Shutdown((int)fd, 2);
            SocketNative.CloseSocket(fd);
            continue;
          }

          // When both readable and writable are reported, readable wins; hang-up or error alone
          // gives Failed.
          if ((((short)item.revents & (short)PollEvents.POLLIN)) == (short)PollEvents.POLLIN
            || (((short)item.revents & (short)PollEvents.POLLRDNORM)) == (short)PollEvents.POLLRDNORM)
          {
            ready.Mode = OperationStatus.Ok;
          }
          else if (((short)item.revents & (short)PollEvents.POLLOUT) == (short)PollEvents.POLLOUT)
          {
            ready.Mode = OperationStatus.Warning;
          }
          else
          {
            ready.Mode = OperationStatus.Failed;
          }

          NativeWorkerPool.QueueWorkItem(new WaitCallback(InvokeHandler), ready);
        }
      }
    }

    /// <summary>
    /// Invokes the handler of the specified state.
    /// </summary>
    /// <param name="state">The state.</param>
    static void InvokeHandler(object state)
    {
      // Runs on a worker thread; callback exceptions are logged and do not reach the pool.
      var handlerState = (HandlerState)state;
      var callback = handlerState.Callback;
      if (callback == null)
      {
        return;
      }

      try
      {
        callback(handlerState.Mode);
      }
      catch (Exception ex)
      {
        SiteHost.Log("Connection handler error:\n" + ex);
      }
    }

    /// <summary>
    /// Removes the specified index.
    /// </summary>
    /// <param name="index">The index.</param>
    void RemoveAt(int index)
    {
      // Example: with count 5, removing index 1 sets count to 4, copies slot 4 into slot 1 and
      // zeroes slot 4; an index at or past count is ignored.
      lock (descriptors)
      {
        if (count < 1 || index >= count)
        {
          return;
        }

        --count;

        if (index < count)
        {
          descriptors[index] = descriptors[count];
        }

        descriptors[count] = new Pollfd();
      }
    }

    /// <summary>
    /// Adds a listening connection.
    /// </summary>
    /// <param name="fd">The descriptor.</param>
    /// <param name="flag">The flag.</param>
    internal override void AddConnection(int fd, bool secure)
    {
      if (acceptors == null)
      {
        acceptors = new ArrayList();
      }

      var item = new SocketAcceptor(fd, secure);
      item.Start(acceptHandler);
      acceptors.Add(item);
    }

    /// <summary>
    /// Registers the specified descriptor.
    /// </summary>
    /// <param name="fd">The descriptor.</param>
    /// <param name="mode">The mode.</param>
    /// <param name="callback">The callback.</param>
    internal override bool HandleEvent(int fd, OperationStatus mode, StatusChangedHandler callback)
    {
      if (count >= MaxDescriptors)
      {
        return false;
      }

      // Descriptors 0 to 2 are the standard streams and are never polled.
      if (fd < 3)
      {
        return false;
      }

      // Warning selects write interest, the default value or Failed is rejected, and any other
      // mode means read interest.
      var events = ReadEvents;
      if (mode == OperationStatus.Warning)
      {
        events = WriteEvents;
      }
      else if (mode == default(OperationStatus) || mode == OperationStatus.Failed)
      {
        return false;
      }

      HandlerState state;
      lock (handlers)
      {
        // CreatedTicks is stamped here, so the idle timeout counts from registration, not from the
        // last activity.
        state = new HandlerState();
        state.Callback = callback;

        // A new registration replaces the entry left from an earlier one.
        handlers[fd] = state;
      }

      var pfd = new Pollfd()
      {
        events = events,
        revents = 0,
        fd = fd
      };

      lock (descriptors)
      {
        // Checked again under the lock, since another registration may have filled the array.
        if (count >= MaxDescriptors)
        {
          lock (handlers)
          {
            handlers.Remove(fd);
          }
          return false;
        }
        descriptors[count] = pfd;
        ++count;
      }

      return true;
    }

    /// <summary>
    /// stop the event template.
    /// </summary>
    internal override void Close()
    {
      // Stopping ends Run after its current pass and disposes every acceptor; descriptors already
      // registered are left open.
      stopped = true;

      if (acceptors == null)
      {
        return;
      }

      foreach (SocketAcceptor item in acceptors)
      {
        item.Stop();
        item.Dispose();
      }

      acceptors = null;
    }

    /// <summary>
    /// stop the event template.
    /// </summary>
    internal override void CloseAllConnections()
    {
      stopped = true;

      if (acceptors == null)
      {
        return;
      }

      foreach (SocketAcceptor item in acceptors)
      {
        item.Stop();
        item.Dispose();
      }

      acceptors = null;
    }

    /// <summary>
    /// Removes and returns the handler under the lock, or returns null when none is registered.
    /// </summary>
    private HandlerState TakeHandler(int fd)
    {
      HandlerState state;
      lock (handlers)
      {
        if (!handlers.TryGetValue(fd, out state))
        {
          return null;
        }

        handlers.Remove(fd);
      }
      return state;
    }
    #endregion

    /// <summary>
    /// Handler state of a descriptor.
    /// </summary>
    private class HandlerState
    {
      #region Properties

      /// <summary>
      /// The callback.
      /// </summary>
      public StatusChangedHandler Callback;

      /// <summary>
      /// Gets the time stamp when created.
      /// </summary>
      public readonly long CreatedTicks = Dispatcher.Ticks;

      /// <summary>
      /// The mode.
      /// </summary>
      public OperationStatus Mode = OperationStatus.Failed;
      #endregion
    }
  }
}
