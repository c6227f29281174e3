/*
 * Keeps a table of in-flight ASPX requests, one slot per socket descriptor, and gives each request
 * an id that carries both a rolling sequence number and the descriptor. RegisterRequest claims a
 * slot, AddCacheData appends raw response bytes to it, and Close frees the slot and finishes the
 * connection. Finishing saves any collected response to ResponseCache, then either hands the
 * connection back to App.RequestWorker for keep-alive or shuts it down. ReleaseSite tears down
 * every open slot of one site. All these methods share the slots array, while syncRoot guards only
 * the sequence counter.
 */
namespace Streaming {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Text;
    using System.Threading;
    using App;
    using Quarino.Httpd;
    using jxHost;

    [Serializable]
    internal sealed class AspxRequestRegistry : IAspxHelper
    {
        /// <summary>
        /// Slots are indexed by socket descriptor, so descriptors 0 to 10239 fit; the low 16 bits
        /// of a request id lead back to the slot.
        /// </summary>
        private const int SlotCount = 10240;
        private readonly RequestSlot[] slots = new RequestSlot[SlotCount];
        /// <summary>
        /// Rolling part of request ids; CreateRequestId keeps it between 2 and 0x7F00 so that the
        /// shifted id stays positive.
        /// </summary>
        private int sequence = 1;
        private readonly object syncRoot = new object();

        /// <summary>
        /// Returns the new request id, or -1 when the descriptor's slot is still held by an earlier
        /// request that has not been closed.
        /// </summary>
        internal int RegisterRequest(SocketConnection socket, UnmanagedHandle response, string siteName, string requestPath, int sessionId)
        {
            if (this.slots[socket.Descriptor] != null)
            {
                SiteHost.Log(string.Format("DEBUG: JwsHttpd.AspxRequestHelper/RegAspRequestInfo: buffer not null. socket fd={0}", socket.Descriptor));
                return -1;
            }
            int num = this.CreateRequestId(socket.Descriptor);
            RequestSlot slot = new RequestSlot(sessionId, siteName);
            slot.Socket = socket;
            slot.Response = response;
            slot.Id = num;
            RequestSlot entry = slot;
            // The slot is keyed by the raw descriptor, which matches the low bits that GetSlot,
            // RemoveSlot and AddCacheData take from the id.
            this.slots[socket.Descriptor] = entry;
            return num;
        }

        /// <summary>
        /// Matching is by exact site name; the outer catch swallows anything else, so a failure
        /// here never reaches the caller.
        /// </summary>
        internal void ReleaseSite(string siteName)
        {
            try
            {
                for (int i = 0; i < this.slots.Length; i++)
                {
                    RequestSlot slot = this.slots[i];
                    // Removes every slot belonging to the site, shutting its socket and releasing
                    // its response; an exception from one slot does not stop the others.
                    if ((slot != null) && !(siteName != slot.SiteName))
                    {
                        try
                        {
                            slot.Socket.Shutdown();
                            slot.Response.Release();
                        }
                        catch (Exception ex)
                        {
                            SiteHost.Log("JwsHttpd.AspxRequestHelper/ReleaseSite: " + ex.Message);
                        }
                        // The fields are cleared before the slot is dropped, so code still holding
                        // this RequestSlot finds no socket or response and Finish would skip it.
                        this.slots[i].Id = 0;
                        this.slots[i].Socket = null;
                        this.slots[i].Response = null;
                        this.slots[i] = null;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves a response in ResponseCache only when it has a nonzero status, at least 100 bytes
        /// in all, a header block and more than 32 body bytes. The stored body is the data after
        /// the headers, unzipped when Content-Encoding is gzip in any letter case; if unzipping
        /// throws, nothing is stored.
        /// </summary>
        private static void StoreCache(int sessionId, CachedResponse cache)
        {
            if (cache.Status != 0x0L)
            {
                if (cache.Data.Length >= 100)
                {
                    byte[] bytes = cache.Data;
                    int headOffset = HttpHelper.GetHeaderLength(bytes, false);
                    // Example: with 500 bytes and a 180-byte header, headOffset is 180 and the
                    // 320-byte body passes this check.
                    if ((headOffset > 0) && (bytes.Length - headOffset) > 0x20)
                    {
                        string mime = HttpHelper.GetHeaderValue(bytes, "Content-Type", 0, headOffset);
                        bool gzip = false;
                        string encoding = HttpHelper.GetHeaderValue(bytes, "Content-Encoding", 0, headOffset);
                        if (!string.IsNullOrEmpty(encoding) && (encoding.ToUpper() == "GZIP"))
                        {
                            gzip = true;
                        }
                        byte[] body = new byte[bytes.Length - headOffset];
                        Buffer.BlockCopy(bytes, headOffset, body, 0, body.Length);
                        if (gzip)
                        {
                            try
                            {
                                body = HttpHelper.Unzip(body);
                            }
                            catch
                            {
                                body = null;
                            }
                        }
                        if (body != null)
                        {
                            ResponseCache.Store(sessionId, mime, body, cache.Status);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends a request whose slot has already been removed. Any collected cache is stored first.
        /// A keep-alive connection is then marked owned and passed back to RequestWorker for its
        /// next request; otherwise the socket is shut and the response released. A slot lacking a
        /// socket or a response is left alone.
        /// </summary>
        private static void Finish(RequestSlot slot, bool keepAlive)
        {
            if (((slot != null) && (slot.Socket != null)) && (slot.Response != null))
            {
                if (slot.Cache != null)
                {
                    StoreCache(slot.SessionId, slot.Cache);
                }
                if (keepAlive)
                {
                    slot.Response.IsOwned = true;
                    App.RequestWorker.HandleRequest(slot.Socket, slot.Response);
                }
                else
                {
                    slot.Socket.Shutdown();
                    slot.Response.Release();
                }
            }
        }

        /// <summary>
        /// Appends one chunk of response bytes to the request's cache. Empty chunks, a status below
        /// 1, and ids whose slot now holds a different request are ignored. The status of the
        /// latest chunk replaces any earlier one.
        /// </summary>
        public void AddCacheData(int requestId, int status, byte[] data)
        {
            if (((data != null) && (data.Length >= 1)) && (status >= 1))
            {
                int index = requestId & 0xffff;
                if ((this.slots[index] != null) && (this.slots[index].Id == requestId))
                {
                    if (this.slots[index].Cache == null)
                    {
                        this.slots[index].Cache = new CachedResponse();
                    }
                    this.slots[index].Cache.Status = status;
                    byte[] dst = this.slots[index].Cache.Data;
                    int count = (dst == null) ? 0 : dst.Length;
                    if (count == 0)
                    {
                        dst = new byte[data.Length];
                    }
                    else
                    {
                        // Example: 200 bytes held plus a 50-byte chunk give a 250-byte array, with
                        // the chunk copied at offset 200.
                        Array.Resize<byte>(ref dst, count + data.Length);
                    }
                    Buffer.BlockCopy(data, 0, dst, count, data.Length);
                    this.slots[index].Cache.Data = dst;
                }
            }
        }

        /// <summary>
        /// Builds an id from the sequence in the high bits and the descriptor in the low 16 bits.
        /// </summary>
        private int CreateRequestId(int descriptor)
        {
            int num = 1;
            Monitor.Enter(this.syncRoot);
            try
            {
                // Resets the counter to 1 once it has reached 0x7F00, so the next increment yields
                // 2; the sequence thus runs from 2 up to 0x7F00 and repeats.
                Interlocked.CompareExchange(ref this.sequence, 1, 0x7f00);
                num = Interlocked.Increment(ref this.sequence);
            }
            finally
            {
                Monitor.Exit(this.syncRoot);
            }
            // Example: sequence 3 and descriptor 5 give 0x00030005, which is 196613. Because the
            // sequence never exceeds 0x7F00 the id stays positive, which lets GetSlot reject ids
            // of zero or less.
            return ((num << 0x10) | (descriptor & 0xffff));
        }

        /// <summary>
        /// Clears the slot only while it still holds this very request, so a late call with an old
        /// id cannot free a newer request on the same descriptor.
        /// </summary>
        private void RemoveSlot(int requestId)
        {
            int index = requestId & 0xffff;
            if ((this.slots[index] != null) && (this.slots[index].Id == requestId))
            {
                this.slots[index] = null;
            }
        }

        /// <summary>
        /// Ends the request named by the id; an unknown or stale id is only logged.
        /// </summary>
        public void Close(int requestId, bool keepAlive)
        {
            RequestSlot info = null;
            try
            {
                info = this.GetSlot(requestId);
                if (info == null)
                {
                    SiteHost.Log(string.Format("JwsHttpd.AspxRequestHelper/Close: GetInfo() return null. Request id={0}.", requestId));
                }
                else
                {
                    // The slot is freed before Finish because RegisterRequest refuses an occupied
                    // descriptor, and a keep-alive connection handed back in Finish may register
                    // its next request on the same descriptor.
                    this.RemoveSlot(requestId);
                    Finish(info, keepAlive);
                }
            }
            catch (Exception ex)
            {
                SiteHost.Log("JwsHttpd.AspxRequestHelper/Close: " + ex.Message);
                // The connection is ended, since Finish did not hand it on or release it.
                if (info != null && info.Socket != null && info.Response != null)
                {
                    info.Socket.Shutdown();
                    info.Response.Release();
                }
            }
        }

        /// <summary>
        /// Returns null for ids of zero or below, including the -1 that RegisterRequest gives on
        /// failure. It also returns null for an index outside the table or a slot that holds a
        /// different request.
        /// </summary>
        private RequestSlot GetSlot(int requestId)
        {
            if (requestId <= 0)
            {
                return null;
            }
            int index = requestId & 0xffff;
            if (((index < 0) || (index >= SlotCount)) || ((this.slots[index] == null) || (this.slots[index].Id != requestId)))
            {
                return null;
            }
            return this.slots[index];
        }

        /// <summary>
        /// Logs the message under the request's site name; unknown ids are dropped silently.
        /// </summary>
        public void WriteSiteLog(int requestId, string message)
        {
            RequestSlot info = this.GetSlot(requestId);
            if (info != null)
            {
                string str = info.SiteName;
                SiteHost.Log(string.Format("Site message, site name:{0}{1}{2}", str, Environment.NewLine, message));
            }
        }

        /// <summary>
        /// One in-flight request: its id, its session and site, its connection and unmanaged
        /// response, and any response bytes gathered by AddCacheData.
        /// </summary>
        private class RequestSlot
        {
            public int Id;
            public readonly int SessionId;
            public UnmanagedHandle Response;
            public SocketConnection Socket;
            public CachedResponse Cache;
            public readonly string SiteName = "";
            public RequestSlot(int sessionId, string siteName)
            {
                this.SessionId = 0;
                this.SessionId = sessionId;
                this.SiteName = siteName;
            }
        }

        /// <summary>
        /// Raw response bytes, headers included, built up chunk by chunk, together with the status
        /// of the last chunk.
        /// </summary>
        private class CachedResponse
        {
            public byte[] Data;
            public int Status;
        }
    }
}
