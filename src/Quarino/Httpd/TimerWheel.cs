using System;
using System.Collections.Generic;

namespace Quarino.Httpd
{
    /// <summary>
    /// Auto close helper.
    /// </summary>
    class TimerWheel
    {
        #region Constants

        /// <summary>
        /// 60 slots, and Advance moves one slot per call. Timeouts wrap, e.g. index 58 with timeout
        /// 5 lands in slot 3.
        /// </summary>
        private const int Capacity = 60;

        #endregion

        /// <summary>
        /// Current slot.
        /// </summary>
        private int index;

        /// <summary>
        /// Lock.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Queues.
        /// </summary>
        private readonly IList<int>[] buckets = new List<int>[Capacity];

        /// <summary>
        /// Initializes a new instance of the <see cref="TimerWheel"/> class. 
        /// </summary>
        public TimerWheel()
        {
            for (var i = 0; i < buckets.Length; i++)
            {
                buckets[i] = new List<int>();
            }
        }

        /// <summary>
        /// Add a id to queue.
        /// </summary>
        /// <param name="id">An id.</param>
        /// <param name="timeout">A timeout in slots.</param>
        /// <returns>A position.</returns>
        public int Schedule(int id, int timeout)
        {
            lock (syncRoot)
            {
                // timeout must not be negative, because % keeps the sign. A timeout of 0 or 60
                // lands in the current slot and is returned by the next Advance.
                var position = (index + timeout) % Capacity;
                buckets[position].Add(id);
                return position;
            }
        }

        /// <summary>
        /// Get a queue.
        /// </summary>
        /// <returns>An id list.</returns>
        public IList<int> Advance()
        {
            lock (syncRoot)
            {
                // Every call moves to the next slot. An empty slot returns null.
                if (buckets[index].Count < 1)
                {
                    index = (index + 1) % Capacity;
                    return null;
                }

                var ret = buckets[index];
                // A fresh list replaces the returned one, so the caller owns the returned list.
                buckets[index] = new List<int>();
                index = (index + 1) % Capacity;
                return ret;
            }
        }

        /// <summary>
        /// Remove an id.
        /// </summary>
        /// <param name="position">Position.</param>
        /// <param name="id">An id.</param>
        public void Cancel(int position, int id)
        {
            lock (syncRoot)
            {
                // position must come from Schedule. After that slot has been advanced, the id is
                // no longer in it.
                buckets[position].Remove(id);
            }
        }
    }
}
