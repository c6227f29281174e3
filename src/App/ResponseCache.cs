/*
 * Keeps response bodies in memory, keyed by an int, with a per-entry age limit and a running byte
 * total that stops new stores at 128 MiB. Store and Fetch share one ReaderWriterLockSlim, and
 * lookups run under the read lock. An expired entry is removed by releasing the read lock and
 * taking the write lock, because the lock allows neither recursion nor upgrades. _Clean runs on
 * the thread pool and sweeps all expired entries; Store queues it when the cap is reached or more
 * than 300 seconds have passed.
 */
using System.Collections.Generic;
using System.Threading;
using Streaming;

namespace App {

   internal static class ResponseCache {

      /// <summary>
      /// Sum of the Data lengths of stored entries; changed only under the write lock.
      /// </summary>
      private static int _cacheBytes;

      [System.Runtime.CompilerServices.SpecialName]
      public static int CurrentCacheBytes() {
         return _cacheBytes;
      }

      [System.Runtime.CompilerServices.SpecialName]
      private static void SetCacheBytes(int value) {
         _cacheBytes = value;
      }

      private static readonly Dictionary<int, CacheEntry> _Cache = new Dictionary<int, CacheEntry>();
      private static readonly ReaderWriterLockSlim _Locker =
         new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

      /// <summary>
      /// Time of the last sweep, in the units of Dispatcher.Seconds.
      /// </summary>
      private static long _Ticks = Dispatcher.Seconds();

      public static void Store(int key, string contentType, byte[] data, int timeoutSeconds) {
         const int _MaxCache = 128 * 1024 * 1024;
         // At the cap the new entry is dropped, and a sweep is queued instead.
         if (CurrentCacheBytes() >= _MaxCache) {
            ThreadPool.QueueUserWorkItem(_Clean);
            return;
         }
         _Locker.EnterWriteLock();
         try {
            // An existing key keeps its entry, and the new data is discarded.
            if (_Cache.ContainsKey(key)) return;
            var item = new CacheEntry {
               Data = data,
               StoredTicks = Dispatcher.Ticks,
               MaxAgeSeconds = timeoutSeconds,
               ContentType = contentType
            };
            _Cache.Add(key, item);
            SetCacheBytes(CurrentCacheBytes() + data.Length);
         }
         finally {
            _Locker.ExitWriteLock();
            if (Dispatcher.Seconds() - _Ticks > 300) {
               ThreadPool.QueueUserWorkItem(_Clean);
            }
         }
      }

      public static byte[] Fetch(int key, ref string contentType, ref long time) {
         _Locker.EnterReadLock();
         CacheEntry item;
         try {
            if (!_Cache.TryGetValue(key, out item)) return null;
            // Ages are Dispatcher tick differences compared against seconds times 1000. With
            // MaxAgeSeconds 60, an entry stays fresh while fewer than 60000 ticks have passed.
            if (Dispatcher.Ticks - item.StoredTicks < item.MaxAgeSeconds*1000) {
               contentType = item.ContentType;
               // StoredTicks divided by 1000, giving the same units that MaxAgeSeconds uses.
               time = item.StoredTicks/1000;
               return item.Data;
            }
         }
         finally {
            _Locker.ExitReadLock();
         }

         // Waits up to 1000 ms for the write lock. On timeout the expired entry stays and the miss
         // is still reported.
         if (!_Locker.TryEnterWriteLock(1000)) return null;
         try {
            // The key and its expiry are checked again because another thread may have removed
            // or replaced it between the two locks.
            if (_Cache.TryGetValue(key, out item) && Dispatcher.Ticks - item.StoredTicks >= item.MaxAgeSeconds*1000) {
               var dataLength = item.Data.Length;
               if (_Cache.Remove(key)) {
                  SetCacheBytes(CurrentCacheBytes() - dataLength);
               }
            }
         }
         catch (System.Exception) {}
         finally {
            _Locker.ExitWriteLock();
         }

         return null;
      }

      private static int _isCleaning;

      private static void _Clean(object state) {
         // Only one sweep runs at a time; sweeps queued meanwhile return at once.
         if (Interlocked.CompareExchange(ref _isCleaning, 1, 0) != 0) return;
         _Locker.EnterWriteLock();
         try {
            if (_Cache.Keys.Count < 1) return;
            // Keys are copied first, because removing from the dictionary while enumerating its
            // Keys would throw.
            var keys = new int[_Cache.Keys.Count];
            _Cache.Keys.CopyTo(keys, 0);
            var now = Dispatcher.Ticks;
            foreach (var key in keys) {
               var item = _Cache[key];
               if (now - item.StoredTicks >= item.MaxAgeSeconds*1000) {
                  var dataLength = item.Data.Length;
                  if (_Cache.Remove(key)) {
                     SetCacheBytes(CurrentCacheBytes() - dataLength);
                  }
               }
            }
            _Ticks = Dispatcher.Seconds();
         }
         catch { /*ignore*/ }
         finally {
            _Locker.ExitWriteLock();
            Interlocked.Exchange(ref _isCleaning, 0);
         }
      }

      sealed class CacheEntry {
         public byte[] Data;
         public int MaxAgeSeconds;
         public long StoredTicks;
         public string ContentType;
      }

   }
}
