using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Concurrent;
using Streaming;

namespace Quarino.Httpd
{
    /// <summary>
    /// Hands out connection ids as (slot &lt;&lt; 16) | (key % SLOT_COUNT), and counts live ids per
    /// key bucket.
    /// </summary>
    internal static class IdPool
    {
        private const UInt16 SLOT_COUNT = 20000;
        private const int CleanTime = 30000;

        private static volatile int _count;
        public static int ActiveCount() {
            return _count;
        }

        /// <summary>
        /// Holds the full id issued for each slot, so Release can ignore stale or forged values
        /// that no longer match.
        /// </summary>
        private static int[] _ids = new int[SLOT_COUNT];
        private static Queue<Int16> _freeQueue = new Queue<Int16>();
        private static Int16 _lastIndex;
        private static int[] _hash = new int[SLOT_COUNT];
        private static object _sync = new object ();
        private static int _cleanFlag = 0;
        private static long _lastClean = Dispatcher.Ticks;

        private static Int16 GetNextIndex()
        {
            if (_freeQueue.Count > 0)
            {
                return _freeQueue.Dequeue();
            }
            // Once slots 1 to 19999 have all been issued and none has been freed, the pool reports
            // exhaustion with -1, and the counter stays where it is.
            if (_lastIndex >= (SLOT_COUNT - 1))
            {
                return -1;
            }
            // Slot 0 is never issued because _lastIndex starts at 0 and is incremented first, so a
            // valid id is never 0.
            _lastIndex++;
            return _lastIndex;
        }

        private static void FreeIndex(Int16 index)
        {
            _freeQueue.Enqueue(index);
        }

        public static int Allocate(uint idKey)
        {
            Int16 id;
            UInt16 bucket;
            int ret;

            lock (_sync)
            {
                id = GetNextIndex();
                if (id == -1)
                {
                    // A return of 0 means no slot was free.
                    return 0;
                }
                // Example: idKey 123456 gives bucket 3456, and slot 5 then gives (5 << 16) | 3456
                // = 331136.
                bucket = (UInt16)(idKey % SLOT_COUNT);
                ret = (id << 16) | bucket;

                _ids[id] = ret;
                _hash[bucket]++;
                
                _count++;
            }

            return ret;
        }

        public static void Release(int value)
        {
            Int16 id;
            int bucket;

            lock (_sync)
            {
                id = (Int16)((value >> 16) & 0xFFFF);
                // The slot field is cast to Int16, so a value with the top bit set reads as
                // negative and is rejected here, as is slot 0, which is never issued.
                if (id <= 0 || id >= SLOT_COUNT)
                {
                    return;
                }

                if (_ids[id] == value)
                {
                    _ids[id] = 0;
                    _count--;
                    bucket = (value & 0xFFFF);
                    if (bucket > -1 && bucket < SLOT_COUNT)
                    {
                        _hash[bucket] = _hash[bucket] - 1;
                        if (_hash[bucket] < 0)
                        {
                            _hash[bucket] = 0;
                        }
                    }
                    FreeIndex(id);
                }
                // Clean runs even when the value did not match, so every call may reset the bucket
                // counts.
                Clean();
            }
        }
        
        /// <summary>
        /// Reads the bucket without taking the lock. After each periodic clear the count restarts
        /// from zero.
        /// </summary>
        public static int UsageCount(uint idKey)
        {
            var bucket = (UInt16)(idKey % SLOT_COUNT);
            var count = _hash[bucket];
            if (count >= 0)
            {
                return count;
            }
            return 0;
        }

        /// <summary>
        /// At most once every CleanTime ticks, this zeroes every bucket count. Live ids then go
        /// uncounted until they are reallocated.
        /// </summary>
        private static void Clean()
        {
            if (Dispatcher.Ticks - _lastClean < CleanTime) {
                return;
            }
            // Callers already hold _sync; the flag also stops a second clear from running at the
            // same time.
            if (Interlocked.CompareExchange(ref _cleanFlag, 1, 0) != 0) {
                return;
            }
            _lastClean = Dispatcher.Ticks;
            try {
                Array.Clear(_hash, 0, _hash.Length);
            } catch {
                
            } finally {
                Interlocked.Exchange(ref _cleanFlag, 0);
            }
        }

    }
}
