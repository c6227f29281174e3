using System;
using System.Collections.Generic;

namespace Quarino.Httpd
{
    /// <summary>
    /// Http task context. You can store something in this class.
    /// </summary>
    sealed class PooledRequest
    {
        #region Constants

        /// <summary>
        /// Number of pool slots, and also the modulus that maps an object's hash to its slot.
        /// </summary>
        private const int Capacity = 1024;

        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether the request carries a body.
        /// </summary>
        public bool requiresBody;

        private int cachedHashCode;

        /// <summary>
        /// Gets or sets body bytes.
        /// </summary>
        public byte[] body;

        public int port;

        /// <summary>
        /// Is ssl connection.
        /// </summary>
        public bool isSecure;

        public bool isKeepAlive;

        public bool acceptsGzip;

        public long modifiedSince;

        #region Properties

        /// <summary>
        /// Gets unique hash code.
        /// </summary>
        public int Key()
        {
            // 0 means "not computed yet". A key that really hashes to 0 is recomputed on every
            // call.
            if (cachedHashCode != 0)
            {
                return cachedHashCode;
            }

            // Only method, target, host, port and queryString feed the key, e.g.
            // "GET-/a-example-80-x=1". Requests differing only in other fields share a key.
            cachedHashCode = string.Format("{0}-{1}-{2}-{3}-{4}", method, target, host, port, queryString).GetHashCode();
            return cachedHashCode;
        }

        public string method = "";
        public string target = "";
        public string path = "";
        public string virtualPath = "";
        public string queryString = "";
        public string version = "";
        public string host = "";
        public string filePath = "";
        public string etag = "";
        public string pathInfo = "";

        #endregion

        #region Pool

        /// <summary>
        /// Http task context cacher.
        /// </summary>
        private static readonly PooledRequest[] ContextPool = new PooledRequest[Capacity];

        /// <summary>
        /// Context pool management.
        /// </summary>
        private static readonly Queue<int> ContextManage = new Queue<int>(Capacity);

        /// <summary>
        /// Get a cached Context.
        /// </summary>
        /// <returns>Returns a new or cached Context.</returns>
        public static PooledRequest Rent()
        {
            int pos;
            PooledRequest ret;
            lock (ContextManage)
            {
                // With an empty queue a new instance is returned, so Rent never returns null.
                if (ContextManage.Count < 1)
                {
                    // No cahced objects. Return the new.
                    return new PooledRequest();
                }

                pos = ContextManage.Dequeue();
                if (ContextPool[pos] == null)
                {
                    // No cached objects. Return the new.
                    return new PooledRequest();
                }

                // Common. Return the cached.
                ret = ContextPool[pos];
                // Emptying the slot lets a later release that maps here store its object.
                ContextPool[pos] = null;
            }

            return ret;
        }

        /// <summary>
        /// Cache the current Context.
        /// </summary>
        /// <param name="context">A context to cache.</param>
        private static void ReleaseContext(PooledRequest context)
        {
            // Hash code.
            var hashCode = context.GetHashCode();
            if (hashCode < 0)
            {
                // Slot example: hash -2050 becomes 2050, and 2050 % 1024 = slot 2.
                hashCode = Math.Abs(hashCode);
            }

            // Bounds checked.
            var posHashCode = hashCode % Capacity;

            lock (ContextManage)
            {
                // If the slot is taken, the context is dropped without being reset and is left to
                // the collector.
                if (ContextPool[posHashCode] != null)
                {
                    // Last is not reused to return.
                    return;
                }

                // Every field must be reset before pooling so a rented object looks new. A field
                // added to the class needs a reset here too. cachedHashCode goes back to 0 so Key
                // is rebuilt.
                context.cachedHashCode = 0;
                context.etag = "";
                context.host = "";
                context.port = 0;
                context.pathInfo = "";
                context.queryString = "";
                context.body = null;
                context.virtualPath = "";
                context.acceptsGzip = false;
                context.filePath = "";
                context.isSecure = false;
                context.requiresBody = false;
                context.isKeepAlive = false;
                context.target = "";
                context.method = "";
                context.path = "";
                context.version = "";
                context.modifiedSince = 0;
                // Update cache
                ContextPool[posHashCode] = context;
                // An index is queued only when its slot was filled, so each queued index points at
                // one stored object.
                ContextManage.Enqueue(posHashCode);
            }
        }

        #endregion

        /// <summary>
        /// Work destructor.
        /// </summary>
        ~PooledRequest()
        {
        }

        /// <summary>
        /// Return this object to the pool.
        /// </summary>
        public void Recycle()
        {
            // After Recycle the caller must not touch this object again, because Rent may already
            // have handed it out.
            ReleaseContext(this);
        }
    }
}
