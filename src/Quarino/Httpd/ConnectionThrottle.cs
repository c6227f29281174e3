/*
 * Keeps a hit counter for each client address so that clients who connect too often can be
 * refused. RecordHit raises an address's count under a write lock. IsThrottled reports whether the
 * count has reached DosCount. Decay lowers every count by 2, at most once per 30 units of
 * RequestWorker.NextSampleTicks. All three share one dictionary guarded by a ReaderWriterLockSlim,
 * and the two writing paths give up when the lock stays busy instead of waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App;
using Thread = System.Threading.Thread;

namespace Quarino.Httpd
{
    /// <summary>
    /// Address blocker base on ip address.
    /// Simple 'DoS' defense.
    /// </summary>
    static class ConnectionThrottle
    {
        #region Constants

        /// <summary>
        /// Hits needed before IsThrottled returns true; because RecordHit only stores counts below
        /// 20, a throttled address sits between 10 and 19.
        /// </summary>
        private const int DosCount = 10;

        #endregion

        /// <summary>
        /// Hit counts keyed by the numeric client address; an entry stays even at zero until a
        /// Decay pass finds every count at zero and clears them all.
        /// </summary>
        private static readonly Dictionary<uint, int> blockIps = new Dictionary<uint, int>(1000);

        private static readonly ReaderWriterLockSlim ipLocker = new ReaderWriterLockSlim();

        /// <summary>
        /// NextSampleTicks value at the last applied decay, starting from its value when the class
        /// is loaded.
        /// </summary>
        private static long time;

        static ConnectionThrottle()
        {
            time = App.RequestWorker.NextSampleTicks;
        }

        /// <summary>
        /// Decay the hit counts.
        /// </summary>
        /// <param name="state">Status.</param>
        public static void Decay(object state)
        {
            var now = App.RequestWorker.NextSampleTicks;
            // Cheap check without the lock, so most calls return before contending with RecordHit.
            if (now - time < 30)
            {
                return;
            }

            // timeout 100ms
            try
            {
                // If the write lock is not free within 100 ms, this round is skipped.
                if (!ipLocker.TryEnterWriteLock(100))
                {
                    return;
                }

                // Double check.
                if (blockIps.Count < 1)
                {
                    return;
                }

                // Repeated under the lock because another thread may have just applied a decay and
                // moved time forward.
                if (now - time < 30)
                {
                    return;
                }

                time = now;
                var nonZeroTarget = 0;
                // Iterates a copy of the keys so counts can be written back without enumerating
                // the dictionary being changed.
                foreach (var ip in new List<uint>(blockIps.Keys))
                {
                    var count = blockIps[ip];
                    // Example: a capped count of 19 drops to 17, 15, 13, 11 and then 9, so the
                    // address stops being throttled after five decay passes.
                    count -= 2;
                    if (count < 0)
                    {
                        count = 0;
                    }

                    if (count > 0)
                    {
                        nonZeroTarget++;
                    }

                    blockIps[ip] = count;
                }

                // When no address has hits left, the whole table is emptied so idle addresses do
                // not accumulate.
                if (nonZeroTarget < 1)
                {
                    blockIps.Clear();
                }
            }
            finally
            {
                // The finally block also runs after a failed TryEnterWriteLock, so the lock is
                // released only when this thread holds it.
                if (ipLocker.IsWriteLockHeld)
                {
                    ipLocker.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Record a hit from an address.
        /// </summary>
        /// <param name="ip">Client address.</param>
        public static void RecordHit(uint ip)
        {
            try
            {
                // On a 200 ms lock timeout the hit is dropped rather than blocking the caller.
                if (!ipLocker.TryEnterWriteLock(200))
                {
                    return;
                }

                int count;
                blockIps.TryGetValue(ip, out count);
                count++;
                // A count that reaches 20 is not stored, so the entry stays at 19; this bounds how
                // many decay passes it takes to release an address.
                if (count < 20)
                {
                    blockIps[ip] = count;
                }
            }
            finally
            {
                if (ipLocker.IsWriteLockHeld)
                {
                    ipLocker.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Get current Ip whether in block list.
        /// </summary>
        /// <param name="ip">Ip address.</param>
        /// <returns>Whether blocked.</returns>
        public static bool IsThrottled(uint ip)
        {
            // Reads Count without the lock as a shortcut for the common case of an empty table.
            if (blockIps.Count < 1)
            {
                return false;
            }

            try
            {
                ipLocker.EnterReadLock();

                int count;
                if (!blockIps.TryGetValue(ip, out count))
                {
                    return false;
                }

                return count >= DosCount;
            }
            finally
            {
                if (ipLocker.IsReadLockHeld)
                {
                    ipLocker.ExitReadLock();
                }
            }
        }
    }
}
