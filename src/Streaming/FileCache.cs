using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App;

namespace Streaming
{
  /// <summary>
  /// Cache of file contents.
  /// </summary>
  static class FileCache
  {
    /// <summary>
    /// 1800 s==30 minutes
    /// </summary>
    const int SweepSeconds = 1800;

    /// <summary>
    /// The maximum
    /// </summary>
    const int MaxEntries = 3000;

    // 3k MAX

    /// <summary>
    /// The maximum number of cached bytes
    /// </summary>
    const int MaxBytes = 1024 * 1024 * 256;

    /// <summary>
    /// The minimum size to compress
    /// </summary>
    internal const int MinCacheableSize = 512;

    /// <summary>
    /// Gets or sets the file caches.
    /// </summary>
    private static readonly Dictionary<int, FileCache.CacheEntry> entries = new Dictionary<int, FileCache.CacheEntry>(MaxEntries);

    /// <summary>
    /// Gets or sets the lock
    /// </summary>
    private static readonly ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();

    /// <summary>
    /// The cached bytes
    /// </summary>
    private static int totalBytes = 0;

    /// <summary>
    /// Gets or sets the cacheable extensions
    /// </summary>
    private static List<string> cacheableExtensions = null;

    #region Cache Env Update
    /// <summary>
    /// Update in progress flag.
    /// </summary>
    private static int updating = 0;

    /// <summary>
    /// Entries waiting for removal.
    /// </summary>
    private static List<int> pendingRemovals = new List<int>();

    /// <summary>
    /// Gets the last update.
    /// </summary>
    private static long lastSweep = 0;
    #endregion

    #region Client Send
    /// <summary>
    /// Add in progress flag.
    /// </summary>
    private static int adding = 0;

    /// <summary>
    /// Initializes the <see cref="FileCache"/> class.
    /// </summary>
    static FileCache()
    {
      // Extensions are lowercase and have no dot. IsCacheable lowercases its argument before the
      // lookup.
      string[] ms = { "txt", "htm", "html", "js", "css", "xml", "c", "cs", "json", "vbs", "ppt", "pdf", "doc", "xls", "htc", "docx", "xsl" };
      FileCache.cacheableExtensions = new List<string>();
      foreach (var m in ms)
      {
        FileCache.cacheableExtensions.Add(m);
      }
    }

    /// <summary>
    /// The pid
    /// </summary>
    /// <param name="pid">The pid.</param>
    /// <returns></returns>
    static public bool Contains(int pid)
    {
      // A read-lock timeout of 100 ms reports the pid as absent.
      if (!cacheLock.TryEnterReadLock(100))
      {
        return false;
      }

      try
      {
        return entries.ContainsKey(pid);
      }
      finally
      {
        cacheLock.ExitReadLock();
      }
    }

    /// <summary>
    /// The pid
    /// </summary>
    /// <param name="pid">The pid.</param>
    /// <param name="k">The key.</param>
    /// <returns></returns>
    static public bool MatchesSignature(int pid, string k)
    {
      // True only when the entry exists and its stored CacheKey equals k. A lock timeout also
      // gives false.
      if (!cacheLock.TryEnterReadLock(100))
      {
        return false;
      }

      try
      {
        FileCache.CacheEntry o;
        if (!entries.TryGetValue(pid, out o))
        {
          return false;
        }

        return o.CacheKey == k;
      }
      finally
      {
        cacheLock.ExitReadLock();
      }
    }

    /// <summary>
    /// Gets the specified entry.
    /// </summary>
    /// <param name="pid">The pid.</param>
    /// <returns>CacheEntry.</returns>
    static public CacheEntry Get(int pid)
    {
      // The wait is only 60 ms. A timeout, a missing entry, null content or any exception all
      // return null, which callers see as a cache miss.
      if (!cacheLock.TryEnterReadLock(60))
      {
        return null;
      }

      try
      {
        if (!entries.Keys.Contains(pid))
        {
          return null;
        }

        var fileItem = entries[pid];
        if (fileItem == null)
        {
          return null;
        }

        if (fileItem.Content == null)
        {
          return null;
        }

        //ts last request
        if ((RequestWorker.NextSampleTicks - fileItem.LastAccessTicks) > 3)
        {
          fileItem.LastAccessTicks = RequestWorker.NextSampleTicks;

          //check file change
          if (Interlocked.CompareExchange(ref updating, 1, 0) == 0)
          {
            long modified = 0, length = 0;
            var changed = false;

            if (Utility.TryGetFileInfo(fileItem.FilePath, ref modified, ref length))
            {
              if (fileItem.Version != modified)
              {
                changed = true;
              }
            }
            else
            {
              // A missing or unreadable file counts as changed.
              changed = true;
            }

            if (changed)
            {
              if (!pendingRemovals.Contains(pid))
              {
                pendingRemovals.Add(pid);
              }
            }

            Interlocked.Exchange(ref updating, 0);
          }
        }

        return fileItem;
      }
      catch
      {
        return null;
      }
      finally
      {
        cacheLock.ExitReadLock();
      }
    }

    /// <summary>
    /// Removes the pending entries.
    /// </summary>
    // Env Update
    static public void FlushPending()
    {
      // This shares the updating flag with Get, so flushing and file checks never overlap. On a
      // write-lock timeout the pending list is kept for the next call.
      if (Interlocked.CompareExchange(ref updating, 1, 0) == 1)
      {
        return;
      }

      if (!cacheLock.TryEnterWriteLock(100))
      {
        Interlocked.Exchange(ref updating, 0);
        return;
      }

      try
      {
        // Returning here still runs the finally block, which clears the flag and releases the
        // lock.
        if (pendingRemovals.Count < 1)
        {
          return;
        }

        foreach (var pid in pendingRemovals)
        {
          try
          {
            Remove(pid);
          }
          catch (Exception)
          {
          }
        }

        pendingRemovals.Clear();
      }
      catch
      {
      }
      finally
      {
        Interlocked.Exchange(ref updating, 0);
        cacheLock.ExitWriteLock();
      }
    }

    /// <summary>
    /// Removes stale entries.
    /// </summary>
    static public void Sweep()
    {
      // Sweeps run at most once every 180 seconds. lastSweep is set before the lock attempt, so a
      // lock timeout also waits a full interval.
      if ((Dispatcher.Seconds() - lastSweep) < 3 * 60)
      {
        return;
      }

      lastSweep = Dispatcher.Seconds();

      if (!cacheLock.TryEnterWriteLock(500))
      {
        return;
      }

      try
      {
        RemoveStale();
      }
      finally
      {
        cacheLock.ExitWriteLock();
      }
    }

    /// <summary>
    /// Removes stale entries.
    /// </summary>
    static private void RemoveStale()
    {
      if (entries.Count < 1)
      {
        return;
      }

      var ts = Dispatcher.Seconds();
      // Keys to drop are collected first, because the dictionary cannot be changed while its keys
      // are enumerated.
      var list = new List<int>();
      var keys = entries.Keys;

      CacheEntry fi;
      long length = 0, modified = 0;
      foreach (var pid in keys)
      {
        if (pid == 0)
        {
          continue;
        }

        fi = entries[pid];

        if (fi == null)
        {
          continue;
        }

        // An entry is dropped when its file is gone, has a new modification time, or has gone
        // unused for SweepSeconds (1800).
        if (!Utility.TryGetFileInfo(fi.FilePath, ref modified, ref length))
        {
          list.Add(pid);
        }
        else if (modified != fi.Version)
        {
          list.Add(pid);
        }
        else if ((ts - fi.LastAccessTicks) >= SweepSeconds)
        {
          list.Add(pid);
        }
      }

      if (list.Count <= 0)
      {
        return;
      }

      foreach (var key in list)
      {
        try
        {
          Remove(key);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Removes the entry by the specified id.
    /// </summary>
    /// <param name="pid">The id.</param>
    static private void Remove(int pid)
    {
      // The indexer throws for an absent pid. Both callers catch that.
      var item = entries[pid];
      if (item == null)
      {
        return;
      }

      var items = item.Content == null ? 0 : item.Content.Length;

      entries[pid] = null;
      entries.Remove(pid);

      // Clamped so the running total never goes below zero.
      totalBytes -= items;
      if (totalBytes < 0)
      {
        totalBytes = 0;
      }
    }

    /// <summary>
    /// Builds the key of a file.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="lng">The LNG.</param>
    /// <param name="time">The time.</param>
    /// <returns>System.String.</returns>
    static public string BuildKey(string path, long lng, long time)
    {
      // Joins the path hash, file length and modification time in hex. For example, hash 1a2b,
      // length 4096 and time 255 give "1a2b-1000-ff".
      var key = string.Format("{0}-{1}-{2}", path.GetHashCode().ToString("x"), lng.ToString("x"), time.ToString("x"));
      return key;
    }

    /// <summary>
    /// Gets the key of the specified file.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>System.String.</returns>
    static public string KeyFor(string path)
    {
      long time = 0, lng = 0;
      if (!Utility.TryGetFileInfo(path, ref time, ref lng))
      {
        // Returns an empty string when file information is unavailable.
        return "";
      }

      return FileCache.BuildKey(path, lng, time);
    }

    /// <summary>
    /// Gets the total caches.
    /// </summary>
    /// <returns>The entry count.</returns>
    static public int GetEntryCount()
    {
      return entries.Keys.Count;
    }

    /// <summary>
    /// is the file chachable
    /// </summary>
    /// <param name="ext"></param>
    /// <returns></returns>
    static public bool IsCacheable(string @ext)
    {
      if (string.IsNullOrEmpty(@ext))
      {
        return false;
      }

      return cacheableExtensions.Contains(@ext.ToLower());
    }

    /// <summary>
    /// Adds a file.
    /// </summary>
    /// <param name="pid">The pid.</param>
    /// <param name="key">The path.</param>
    /// <param name="content">The content.</param>
    /// <param name="tag">The tag.</param>
    static public void Add(int pid, string key, byte[] content, string tag)
    {
      // Only one Add runs at a time. A concurrent call returns at once without caching.
      if (Interlocked.CompareExchange(ref adding, 1, 0) != 0)
      {
        return;
      }

      // This takes the read lock. A timeout there reads as absent, and the method goes on to the
      // write lock.
      if (FileCache.Contains(pid))
      {
        Interlocked.Exchange(ref adding, 0);
        return;
      }

      if (!cacheLock.TryEnterWriteLock(500))
      {
        Interlocked.Exchange(ref adding, 0);
        return;
      }

      try
      {
        // Limits are checked before inserting, so the cache can pass 256 MB by one file and hold
        // up to 3001 entries.
        if (totalBytes > MaxBytes)//keep 256 MB
        {
          return;
        }

        if (entries.Count > MaxEntries)
        {
          return;
        }

        long time = 0, lng = 0;
        // key is the file path. Nothing is cached when its information is unavailable.
        if (!Utility.TryGetFileInfo(key, ref time, ref lng))
        {
          return;
        }

        var k = FileCache.BuildKey(key, lng, time);

        // Null content is read from disk.
        byte[] b = content;
        if (b == null)
        {
          b = File.ReadAllBytes(key);
        }

        var o = new FileCache.CacheEntry();
        o.Content = b;

        var ext = Utility.GetExtension(key);
        if (!string.IsNullOrEmpty(ext))
        {
          ext = ext.ToLower();
        }

        // Only files of at least 512 bytes with a listed extension are compressed. If compression
        // fails, Compressed stays null and the entry is still cached.
        if (b.Length >= FileCache.MinCacheableSize && FileCache.IsCacheable(ext))
        {
          try
          {
            o.Compressed = Utility.Compress(b);
          }
          catch
          {
            o.Compressed = null;
          }
        }

        o.StoredAt = Utility.ToDateTime(time);
        // The modification time is stored as Version. Get and RemoveStale compare against it to
        // detect changes.
        o.Version = time;
        o.LastAccessTicks = RequestWorker.NextSampleTicks;
        o.FilePath = key;
        o.CacheKey = k;
        o.ContentType = HttpHeaders.GetMimeType(ext);
        o.Tag = tag;

        // Every exception, including a duplicate pid, is swallowed, so Add is best-effort.
        entries.Add(pid, o);
        totalBytes += b.Length;
      }
      catch
      {
      }
      finally
      {
        cacheLock.ExitWriteLock();
        Interlocked.Exchange(ref adding, 0);
      }
    }

    /// <summary>
    /// Cached file.
    /// </summary>
    public sealed class CacheEntry
    {
      /// <summary>
      /// Gets or sets the content.
      /// </summary>
      public byte[] Content = null;

      /// <summary>
      /// Gets or sets the compressed content.
      /// </summary>
      public byte[] Compressed = null;

      /// <summary>
      /// Gets or sets the time.
      /// </summary>
      public DateTime StoredAt;
      /// <summary>
      /// Gets or sets the file path.
      /// </summary>
      public string FilePath = "";

      /// <summary>
      /// Gets or sets the key.
      /// </summary>
      public string CacheKey = "";

      /// <summary>
      /// Gets or sets the content type.
      /// </summary>
      public string ContentType = "";

      /// <summary>
      /// Gets or sets the tag.
      /// </summary>
      public string Tag = "";

      /// <summary>
      /// file modification time stamp
      /// </summary>
      public long Version;

      /// <summary>
      /// time stamp when query
      /// </summary>
      public long LastAccessTicks;
    }
    #endregion
  }
}
