/*
 * Hands out fixed 8 KB pages of unmanaged memory, carved from larger blocks, and takes them back
 * for reuse. Rent and Return share one lock over the free-page queue and the set of every page
 * address ever handed out. Rent refills the queue 64 pages at a time only when it is empty. Return
 * re-queues a page only if its address is in that set and not already queued, so foreign or
 * repeated returns are ignored.
 */
using System;
using System.Collections.Generic;
using Quarino.Httpd;

namespace App
{
  static class PagePool
  {
    const int PageSize = 1024 * 8;
    static int allocatedCount = 0;
    static readonly Queue<long> freePages = new Queue<long>();
    static readonly object sync = new object();
    static readonly AvlTree tracked = new AvlTree();    

    /// <summary>
    /// 分配一个指针
    /// </summary>
    /// <returns></returns>
    unsafe static public byte* Rent()
    {
      lock (sync)
      {
        if (freePages.Count < 1)
        {
          // One allocation of 64 * 8192 = 524,288 bytes is split into 64 pages; for example, page
          // 3 starts 24,576 bytes in.
          var address = System.Runtime.InteropServices.Marshal.AllocHGlobal(64 * PageSize);
          var buff = (byte*)address.ToPointer();

          var lng = 8;

          for (int i = 0; i < 64; ++i)
          {
            var pBuff = buff + (PageSize * i);
            try
            {
              // A probe read of the page's first byte; if it throws, that page is neither queued
              // nor recorded.
              System.Runtime.InteropServices.Marshal.ReadByte((IntPtr)pBuff);
            }
            catch
            {
              continue;
            }

            allocatedCount += lng;

            freePages.Enqueue((long)pBuff);
            tracked.Insert((long)pBuff);
          }
        }

        // If every probe failed, the queue is still empty here and Dequeue throws.
        return (byte*)freePages.Dequeue();
      }
    }

    /// <summary>
    /// 释放一个指针
    /// </summary>
    /// <param name="value"></param>
    unsafe static public void Return(byte* value)
    {
      if (value == null || ((ulong)value) == 0)
      {
        return;
      }

      lock (sync)
      {
        var x = (long)value;
        if (PagePool.IsTracked(x))
        {
          // Keeps a page from being queued twice, which would let two Rent calls receive the same
          // page.
          if (!freePages.Contains(x))
          {
            freePages.Enqueue(x);
          }
        }
      }
    }

    /// <summary>
    /// 是否分配过指针内存
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    static public bool IsTracked(long value)
    {
      // Return calls this while holding the sync lock.
      return tracked.Contains(value);
    }
  }
}
