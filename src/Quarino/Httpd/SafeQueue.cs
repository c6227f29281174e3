/*
 * Provides a bounded first-in first-out queue of up to 32000 items in a ring buffer, with every
 * operation under a lock on the instance. Alongside the items it tracks their hash codes, so
 * Contains can test membership without scanning the buffer. The first item with a given hash goes
 * into _hset, and a further item with the same hash goes into one of eight spare slots if one is
 * free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

namespace Quarino.Httpd
{
    internal sealed class SafeQueue<T>
    {
        // Greatest number of items the queue holds.
        private const int SAFE_COUNT = 32000;


        // _count, _rear and _front are aliases for number, position of rear and front in the queue
        private volatile Int32 _count; // _rear - _front
        private volatile Int32 _rear;
        private volatile Int32 _front;

        // _hset and _hash hold the hash codes of the queued items.
        private HashSet<int> _hset = new HashSet<int>();
        /// <summary>
        /// Spare slots for repeated hash codes; 0 marks a free slot.
        /// </summary>
        private int[] _hash = new int[8];

        private T[] _array = new T[SAFE_COUNT];

        public SafeQueue()
        {
        }

        public void Enqueue(T obj)
        {
            lock (this)
            {
                if (_count >= SAFE_COUNT)
                    throw new Exception("SafeQueue is full.");
                var hash = obj.GetHashCode();
                // Add fails when an equal hash is already queued; the repeat is recorded only if a
                // spare slot is free.
                if (!_hset.Add(hash))
                {
                    for (int i = 0; i < _hash.Length; i++)
                    {
                        if (_hash[i] == 0)
                        {
                            _hash[i] = hash;
                            break;
                        }
                    }
                }
                _array[_rear] = obj;
                // Example: a _rear of 31999 wraps to 0.
                _rear = (_rear + 1) % SAFE_COUNT;
                _count++;
            }
        }

        public Boolean TryDequeue(out T obj)
        {
            lock (this)
            {
                if (_count < 1)
                {
                    obj = default(T);
                    return false;
                }

                obj = _array[_front];
                // Clearing the slot drops the queue's reference to the item.
                _array[_front] = default(T);

                _front = (_front + 1) % SAFE_COUNT;

                var hash = obj.GetHashCode();
                // Removes the hash from the set if it is there; otherwise clears one matching
                // spare slot.
                if (_hset.Contains(hash))
                {
                    _hset.Remove(hash);
                }
                else
                {
                    for (int i = 0; i < _hash.Length; i++)
                    {
                        if (_hash[i] == hash)
                        {
                            _hash[i] = 0;
                            break;
                        }
                    }
                }
                _count--;
                return true;
            }
        }
        
        /// <summary>
        /// Compares hash codes only, so a different item with the same hash also reports true.
        /// </summary>
        public bool Contains(T value) 
        {
            var hash = value.GetHashCode();
            lock(this) {
                if (_hset.Contains(hash)) {
                    return true;
                }
                foreach(var n in _hash) {
                    // Empty slots hold 0, so a hash of 0 is never looked for here.
                    if (n == hash && hash != 0) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// queue size.
        /// </summary>
        public int Count
        {
            get { return _count; }
        }
    }
}
