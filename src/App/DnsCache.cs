/*
 * Keeps one process-wide map from host name to a single IP address, guarded by a lock on the map
 * itself. Add stores the first address seen for a host and never refreshes it. Lookup returns null
 * for an unknown host. For an entry older than 9000 units of Dispatcher.Ticks, Lookup removes it
 * and returns null, so expiry happens only when a lookup touches the entry.
 */
using System.Collections.Generic;
using System.Net;
using Streaming;

namespace App
{
    /// <summary>
    ///     <para>DNS异步解析。</para>
    /// </summary>
    internal static class DnsCache 
    {
        #region 结构体
        /// <summary>
        ///     <para>缓存项</para>
        /// </summary>
        private struct DnsEntry
        {
            /// <summary>
            ///     <para>IP地址</para>
            /// </summary>
            public IPAddress Address;

            /// <summary>
            ///     <para>添加时间，用于判断缓存是否过期。</para>
            /// </summary>
            public long Timestamp;
        }
        #endregion
        #region 静态成员
        /// <summary>
        ///     <para>存储域名与IP的缓存表</para>
        /// </summary>
        private static readonly Dictionary<string, DnsEntry> dnsCache =
            new Dictionary<string, DnsEntry>(100);
        #endregion
        #region 静态函数
        /// <summary>
        ///     <para>获取域名对应的IP地址</para>
        /// </summary>
        /// <param name="host">域名</param>
        /// <returns></returns>
        public static IPAddress Lookup(string host)
        {
            // The presence check, the read and the removal all run under the same lock that Add
            // uses, so an Add cannot land between them.
            lock (dnsCache)
            {
                if (!dnsCache.ContainsKey(host)) {
                    return null;
                }

                var entry = dnsCache[host];
                // Dispatcher.Ticks is only refreshed by the dispatcher's 200 ms timer, so an entry
                // can outlive the limit slightly. Example: stored at 1000 and looked up at 10001
                // gives an age of 9001, so the entry is dropped.
                if ((Dispatcher.Ticks - entry.Timestamp) > 9000L) {
                    dnsCache.Remove(host);
                    return null;
                }
                return entry.Address;
            }
        }

        /// <summary>
        ///     <para>添加域名与IP的缓存</para>
        /// </summary>
        /// <param name="host">域名</param>
        /// <param name="ip">IP地址</param>
        public static void Add(string host, IPAddress ip)
        {
            lock (dnsCache)
            {
                // An existing host is left untouched even if it has expired; a Lookup must remove
                // it before a new address can be stored.
                if (dnsCache.ContainsKey(host)) {
                    return;
                }
                dnsCache[host] = new DnsEntry {Address = ip, Timestamp = Dispatcher.Ticks };
            }
        }
        #endregion
    }
}
