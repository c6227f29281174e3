/*
 * Keeps the registered RequestGateway objects and chooses the one that serves a request.
 * ResolveCached skips all matching when zero or one gateway is registered. With more, it looks in
 * a dictionary keyed by the caller's int key, falls back to MatchGateway to score every gateway,
 * and stores the result. The dictionary is guarded by the cacheBusy flag, taken with
 * Interlocked.CompareExchange instead of a lock. Registering or removing a gateway clears it, and
 * _clear prunes entries older than 300 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Web;

using jxHost;
using jxAspx;
using App;

namespace Streaming
{
	/// <summary>
	///     <para>管理 Aspx 类</para>
	/// </summary>
	internal static class HandlerCache
	{
		/// <summary>
		/// Tracks the gateway count through RegisterHandler, UnregisterHandler and ClearHandlers,
		/// and drives the switch in ResolveCached.
		/// </summary>
		private static int count;

		// 加载的引擎
		private static readonly ArrayList engineList = new ArrayList();

		// 用于操作 cache 的原子锁
		private static int cacheBusy = 0;

		// 缓存读取过的url的正确引擎
		private static readonly Dictionary<int, CachedResult> cache = new Dictionary<int, CachedResult>();
		/// <summary>
		/// Second count of the last prune; the first reading is taken when the class initializes.
		/// </summary>
		private static long cacheTime = Dispatcher.Ticks / 1000L;

		#region 静态属性

		/// <summary>
		/// Returns the live list, not a copy.
		/// </summary>
		public static ArrayList Handlers()
		{
			return engineList;
		}

		public static int HandlerCount
		{
			get { return count; }
			private set { count = value; }
		}

		#endregion

		#region 静态方法
		#region internal static IAspxEngine FindEngine(string fileName)

		/// <summary>
		/// Null when no gateway has a matching app name; otherwise the gateway's engine.
		/// </summary>
		internal static IAspxEngine FindEngine(string fileName)
		{
			// 查找该文件被哪个引擎托管
			var engine = FindHandler(fileName);
			if (engine == null) {
				return null;
			}

			return engine.GetEngine();
		}

		#endregion

		#region internal static RequestGateway FindHandler(string fileName)

		/// <summary>
		/// Case-insensitive comparison through ToLower; the first match wins and null entries are
		/// skipped.
		/// </summary>
		internal static RequestGateway FindHandler(string fileName)
		{
			RequestGateway rv = null;
			foreach (RequestGateway e in engineList) {
				if (e != null && e.GetAppName().ToLower() == fileName.ToLower()) {
					rv = e;
					break;
				}
			}

			return rv;
		}

		#endregion

		#region public static bool HasHandler(string fileName)

		public static bool HasHandler(string fileName)
		{
			bool rv = false;

			foreach (RequestGateway e in engineList) {
				if (e.GetAppName().ToLower() == fileName.ToLower()) {
					rv = true;
					break;
				}
			}

			return rv;
		}

		#endregion

		#region RegisterHandler

		/// <summary>
		///     <para>添加脚本执行引擎</para>
		/// </summary>
		/// <param name="conf">虚拟目录配置</param>
		public static void RegisterHandler(RequestGateway conf)
		{
			// 避免重复添加
			if (HasHandler(conf.GetAppName())) {
				return;
			}

			// A new gateway can outscore cached choices, so the resolve cache is emptied before
			// the count rises.
			engineList.Add(conf);
            _reset();
            HandlerCount = HandlerCount + 1;
		}

		#endregion

		#region UnregisterHandler

		/// <summary>
		///     <para>卸载 Aspx 脚本执行引擎</para>
		/// </summary>
		/// <param name="fileName">要卸载引擎的物理路径</param>
		public static void UnregisterHandler(string fileName)
		{
			// 查找该文件被哪个引擎托管
			var engine = FindHandler(fileName);
			if (engine == null) {
				return;
			}

			// 从列表中删除该引擎
			engineList.Remove(engine);
            // Clearing keeps cached entries from still returning the removed gateway.
            _reset();
            HandlerCount = HandlerCount - 1;
        }

        #endregion

        #region _reset

        /// <summary>
        ///     <para>清空引擎缓存</para>
        /// </summary>
        private static void _reset()
        {
            // Spins, yielding with Sleep(0), until this thread owns the flag; unlike ResolveCached
            // it never gives up.
            for (int i = 0; i < int.MaxValue; i++)
            {
                if (Interlocked.CompareExchange(ref cacheBusy, 1, 0) == 0)
                {
                    break;
                }
                Thread.Sleep(0);
            }

            try
            {
                cache.Clear();
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref cacheBusy, 0);
            }
        }

        #endregion

        #region ClearHandlers

        /// <summary>
        ///     <para>卸载所有已加载的引擎</para>
        /// </summary>
        public static void ClearHandlers()
        {
            // GetEngine is called on each non-null gateway before the list is emptied; with the
            // count at zero, ResolveCached then returns null.
            foreach (RequestGateway engine in engineList)
            {
                if (engine != null)
                {
                    engine.GetEngine();
                }
            }

            // 清空列表
            engineList.Clear();
            HandlerCount = 0;
        }

        #endregion

        #region MatchGateway
        /// <summary>
        /// Returns the gateway with the highest MatchBinding score, which must be at least 1. Ties
        /// go to the later gateway because of &gt;=. Example: scores 2, 3, 3 pick the third; all
        /// scores 0 give null.
        /// </summary>
        private static RequestGateway MatchGateway(string host, string url, int port, long address)
        {
            if (engineList == null || engineList.Count < 1)
                return null;
            
            RequestGateway ret = null;
            int max = 1;
            foreach (RequestGateway gateway in engineList)
            {
                int score = gateway.MatchBinding(host, url, port, address);
                if (score >= max)
                {
                    ret = gateway;
                    max = score;
                }
            }

            return ret;
        }
        #endregion

        #region ResolveCached method
        /// <summary>
        /// With one engine the cache is skipped and that engine is always returned; with none the
        /// result is null. Only with two or more is the key cache used.
        /// </summary>
        public static RequestGateway ResolveCached(int key, string host, string url, int port, long address)
        {
            // With exactly one gateway it is returned without scoring, whatever its bindings.
            switch (HandlerCount)
            {
                case 1:        // only one engine
                    return engineList[0] as RequestGateway;

                case 0:        // no engine
                    return null;

                default:
                    // The lookup holds the flag. When another thread holds it (value 1) the cache
                    // is bypassed and a full match is done.
                    if (Interlocked.CompareExchange(ref HandlerCache.cacheBusy, 1, 0) == 1) { // cache is busy
                        // While another thread holds the flag, a full match is done and its result
                        // is not stored.
                        return HandlerCache.MatchGateway(host, url, port, address);
                    }
                    
                    // quick cache get
                    CachedResult entry;
                    bool hit;
                    try {
                        hit = HandlerCache.cache.TryGetValue(key, out entry);
                    } finally {
                        // The flag is released before the slow match so scoring never blocks other
                        // lookups.
                        Interlocked.Exchange(ref HandlerCache.cacheBusy, 0);
                    }
                    // Entries holding null are not served, so a key that matches no gateway is
                    // scored again on every call.
                    if (hit == true && entry.Handler != null) {
                        return entry.Handler;
                    }

                    // slow match with engines
                    RequestGateway handler = HandlerCache.MatchGateway(host, url, port, address);
                    
                    // create a new cache instance
                    entry = new CachedResult();
                    entry.Key = key;
                    entry.Handler = handler;
                    entry.Timestamp = Dispatcher.Ticks / 1000L;

                    // try set client cache
                    for (int i = 0; i < 200; i++) {
                        // Up to 200 attempts with 1 ms sleeps; if the flag stays busy, the result
                        // is returned without being stored.
                        if (Interlocked.CompareExchange(ref HandlerCache.cacheBusy, 1, 0) == 0) {
                            HandlerCache.cache[key] = entry;
                            Interlocked.Exchange(ref HandlerCache.cacheBusy, 0);
                            break;                            
                        }
                        Thread.Sleep(1);
                    }
                    
                    // clear old client cache timeout over 5min or count over 10000
                    if (((entry.Timestamp - HandlerCache.cacheTime) > 300L) || (HandlerCache.cache.Count > 10000)) {
                        // Runs when more than 300 seconds have passed since the last prune or the
                        // map holds over 10000 entries; any exception is ignored.
                        try {
                            _clear(null);
                        } catch { }
                    }
                    
                    return handler;
            }
        }
        #endregion

        #region _clear method
        /// <summary>
        /// Skips the prune if the map is empty or another thread holds the flag. Otherwise it
        /// records the time, copies the keys so the map can be changed while looping, and removes
        /// entries older than 300 seconds. If the size limit caused the call but no entry is that
        /// old, nothing is removed.
        /// </summary>
        private static void _clear(object o)
        {
            if (HandlerCache.cache == null || HandlerCache.cache.Keys.Count < 1) {
                return;
            }

            // other thread work
            if (Interlocked.CompareExchange(ref HandlerCache.cacheBusy, 1, 0) == 1) {
                return;
            }

            long tk = Dispatcher.Ticks / 1000L;
            HandlerCache.cacheTime = tk;
            int timeout = 300;
            
            // clear expired cache.
            int[] keys = new int[HandlerCache.cache.Keys.Count];
            HandlerCache.cache.Keys.CopyTo(keys, 0);
            try
            {
                foreach (int k in keys)
                {
                    if (((tk - HandlerCache.cache[k].Timestamp) > timeout))
                        HandlerCache.cache.Remove(k);
                }
            }
            catch {
            } finally {
                Interlocked.Exchange(ref HandlerCache.cacheBusy, 0);
            }
        }
        #endregion

        #endregion

        #region 私有实例
        /// <summary>
        /// Timestamp is in seconds (Ticks/1000) and is compared by _clear against 300.
        /// </summary>
        private struct CachedResult
        {
            #region 成员变量
            public int Key;
            public RequestGateway Handler;
            public long Timestamp;
            #endregion
        }
        #endregion
    }
}
