using System;
using System.IO;
using System.Text;
using Mono.Unix.Native;
using Streaming;
using Quarino.Httpd;

namespace App
{
    /// <summary>
    ///     <para>用于响应客户端.</para>
    /// </summary>
    internal sealed class ResponseWriter
    {
        public ResponseWriter()
        {
        }

        #region 常量

        /// <summary>
        /// Files from 9 bytes up to 96 KiB (98304) are eligible for the in-memory slot cache.
        /// </summary>
        private const int MaxCachedFileSize = 98304;

        /// <summary>
        /// The cache holds at most 8 entries; when it is full, new files are read from disk instead
        /// of being cached.
        /// </summary>
        private const int FileCacheSlots = 8;

        /// <summary>
        ///     <para>响应头。</para>
        /// </summary>
        private const string response_head =
            "HTTP/1.1 200 OK\r\n{0}\r\nAccept-Ranges: bytes\r\nContent-Type: {1}\r\nContent-Length: {2}\r\nConnection: {3}\r\n\r\n";

        #endregion

        #region 成员变量

        private UnmanagedHandle _context;

        /// <summary>
        ///     <para>是否允许压缩响应</para>
        /// </summary>
        private bool _gzip;

        private int _fileKey;

        /// <summary>
        ///     <para>是否使用http keep-alive</para>
        /// </summary>
        private bool _keepAlive;

        /// <summary>
        ///     <para>表示是否是range请求，即客户端请求是带有“RANGE:bytes=”</para>
        /// </summary>
        private bool _range;

        private SocketConnection _connection;

        private bool _sended;

        private string _name = "";

        private string _etag = "";

        /// <summary>
        ///     <para>请求的查询字符串，如:start=100&amp;end=200</para>
        /// </summary>
        private string _query = "";

        private string _rangeStr = "";

        // 小文件内存缓存
        private static readonly CacheEntry[] fileCache = new CacheEntry[FileCacheSlots];
        private static int fileCacheCount = 0;

        #endregion

        #region 方法

        /// <summary>
        /// Under the lock, evicts entries older than 5000 tick units by moving the last entry into
        /// the gap. i-- then rechecks the entry moved into slot i. Returns null when the cache is
        /// full or the read fails.
        /// </summary>
        private static byte[] _getFile(int key, string fileName)
        {
            lock (fileCache) {
                long now = Helper.TickCount();
                for (int i = 0; i < fileCacheCount; i++) {
                    if (now - fileCache[i].LoadedAt > 5000L) {
                        fileCache[i] = fileCache[fileCacheCount - 1];
                        fileCache[fileCacheCount - 1] = null;
                        fileCacheCount--;
                        i--;
                    } else if (fileCache[i].Key == key) {
                        return fileCache[i].Data;
                    }
                }

                if (fileCacheCount >= fileCache.Length) {
                    return null;
                }

                try {
                    var content = File.ReadAllBytes(fileName);
                    var entry = new CacheEntry();
                    entry.Data = content;
                    entry.LoadedAt = now;
                    entry.Key = key;
                    fileCache[fileCacheCount] = entry;
                    fileCacheCount++;
                    return content;
                } catch {
                    return null;
                }
            }
        }

        /// <summary>
        /// _context is only valid while sendData runs and is cleared afterwards, so code that runs
        /// later must not depend on it.
        /// </summary>
        public void Prepare(SocketConnection connection, UnmanagedHandle context, string fileName, string startWith, string query, string etag, string rangeStr, int fileKey, bool isRange, bool allowGzip, bool keepAlive, long clientTime)
        {
            _context = context;
            _fileKey = fileKey;
            _name = fileName;
            _gzip = allowGzip;
            _etag = etag;
            _keepAlive = keepAlive;
            _query = query;
            _range = isRange;
            _rangeStr = rangeStr;
            _sended = false;
            _connection = connection;
            sendData(startWith, clientTime);
            _context = null;
        }

        /// <summary>
        ///     <para>完成发送任务。</para>
        /// </summary>
        /// <param name="startWith"></param>
        /// <param name="clientTime">客户端提供的文件修改时间。</param>
        private unsafe void sendData(string startWith, long clientTime)
        {
            // 取文件最后修改时间、文件大小
            long size = 0;
            long dat = 0;

            void* bptr = this._connection.NativeContext;
            // dat is the file modification time that is compared with clientTime and sent in
            // headers; size is used to choose the send path.
            if (!Helper.GetFileInfo(this._name, ref dat, ref size)) {
                throw new IOException(string.Format("Can't get file info,fileName:{0}", this._name));
            }
            // The client copy is stale, so a range request against it is dropped and the whole
            // file is sent.
            if (clientTime != 0 && dat != clientTime) {
                this._range = false;
                this._rangeStr = null;
            }

            
            // 响应客户端一个空白流，告诉客户机，文件已无效
            if (size < 1) {
                var buf = Helper.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                int h = _connection.Descriptor;
                if (bptr != null) {
                    SocketNative.SendManagedRaw(bptr, buf, 0, buf.Length);
                } else {
                    SocketNative.SendArray(h, buf, 0, buf.Length);
                }
                _context.IsOwned = false;
                RequestWorker.Callback()(_connection, _context, true);
                return;
            }

            DateTime now = Helper.CreateDateTime(dat);
            var ext = Helper.GetExtName(this._name);
            var extName = ext.ToLower();

            // 流模式播放
            if (extName == "flv" || extName.ToLower() == "f4v") {
                sendData(extName);
                return;
            }
            
            string sParams = FileCache.BuildKey(this._name, size, dat);

            // 文件标记不一致时，不再使用 range
            if (!string.IsNullOrEmpty(_etag) && _etag != sParams) {
                this._range = false;
                this._rangeStr = null;
            }
            // && binds tighter than ||: the first branch is a non-range request whose time
            // matches; the second is a non-range request whose etag matches and whose signature is
            // confirmed.
            if (!_range && clientTime != 0 && clientTime == dat || (!_range && sParams == this._etag && FileCache.MatchesSignature(this._fileKey, sParams))) {
                // 将缓存的文件响应到客户端
                byte[] b = HttpHeaders.NotModified(
                    sParams, now,
                    _keepAlive,
                    128 - _context.Index);
                // The connection is kept for reuse only with keep-alive.
                _context.IsOwned = _keepAlive;
                _connection.Write(b, _context, RequestWorker.Callback());
                return;
            }

            // 以点开头的文件
            if (Path.GetFileName(_name)[0] == '.') {
                byte[] xorbuf = HttpHeaders.NotFound(this._name);
                _context.IsOwned = false;
                _connection.Write(xorbuf, _context, RequestWorker.Callback());
                return;
            }

            // Files of 8 bytes or less skip the memory cache, even though they are within the size
            // limit.
            if (size > 8 && size <= MaxCachedFileSize) {
                byte[] fbuf = _getFile(this._fileKey, this._name);
                if (fbuf == null) {
                    // A null result means the cache was full or the read failed, so the file is
                    // streamed from disk instead.
                    _sendFileData(this._name, size, ext, sParams, now);
                } else {
                    _sendFileData(fbuf, ext, sParams, now);
                }

                // second cache
                FileCache.Add(this._fileKey, this._name, null, startWith);
                return;
			}

            _sendFileData(_name, size, ext, sParams, now);
        }

        /// <summary>
        ///     <para>发送 flv 数据块</para>
        /// </summary>
        /// <param name="extName"></param>
        private unsafe void sendData(string extName)
        {
            // Example: query start=1000&end=5000 gives flvStart 1000 and flvEnd 5000; values that
            // fail to parse become 0.
            var flvStart = 0;
            var flvEnd = 0;
            if (!string.IsNullOrEmpty(this._query)) {
                var tmpList = this._query.Split('&');
                foreach (var tmpStr in tmpList) {
                    if (tmpStr.StartsWith("start=", StringComparison.OrdinalIgnoreCase)) {
                        var s = tmpStr.Substring(6);
                        if (!int.TryParse(s, out flvStart)) {
                            flvStart = 0;
                        }
                    }

                    if (tmpStr.StartsWith("end=", StringComparison.OrdinalIgnoreCase)) {
                        var s = tmpStr.Substring(4);
                        if (!int.TryParse(s, out flvEnd)) {
                            flvEnd = 0;
                        }
                    }
                }
            }

            long fileModTime = 0, sizes = 0;
            if (!Helper.GetFileInfo(this._name, ref fileModTime, ref sizes)) {
                throw new Exception("GetFileInfo error.");
            }
            
            // 防止startPos超出文件最大长度 
            if (flvStart > (sizes - 1) || flvStart <= 13) {
                flvStart = 0;
            }

            // endPos在startPos之外，则endPos是文件尾
            if (flvEnd <= flvStart + 24 || flvEnd > (sizes - 1)) {
                flvEnd = (int)sizes - 1;
            }


            var length = flvEnd - flvStart + 1;
            var fileHandle = Syscall.open(_name, OpenFlags.O_RDONLY);
            if (fileHandle <= 0) {
                throw new Exception("Open file error. file name is '" + _name + "', errno=" + Stdlib.GetLastError());
            }

            byte[] flvHeader = null;
            byte[] data = null;
            if (flvStart > 0) {
                // Buffer space is reserved for 13 bytes, but only the first 9 are read from the
                // file; bytes 9 to 12 stay zero. The total length counts all 13.
                flvHeader = new byte[13];

                fixed(byte * flvHeaders = flvHeader)
                {
                    if (Syscall.read(fileHandle, flvHeaders, 9) != 9) {
                        Syscall.close(fileHandle);
                        throw new Exception("Read FLV data error.");
                    }
                }
                length += 13;
                data = getResponseHeader(length, extName, _keepAlive);
                var DefaultBufferSize = 8192;

                if (flvEnd - flvStart + 1 < DefaultBufferSize)
                    DefaultBufferSize = flvEnd - flvStart + 1;
                // The buffer grows to 13 prefix bytes plus one chunk of up to 8192 bytes, and the
                // chunk is read straight after the prefix.
                Array.Resize(ref flvHeader, DefaultBufferSize + 13);

                int readLen;
                fixed(byte * flvHeaders = flvHeader)
                {
                    Syscall.lseek(fileHandle, flvStart, SeekFlags.SEEK_SET);
                    readLen = (int)Syscall.read(fileHandle, (void *)(flvHeaders + 13), (ulong)DefaultBufferSize);
                }

                if (readLen < 0) {
                    Syscall.close(fileHandle);
                    throw new Exception("SET SEEK ERROR.");
                }

                // A short read shrinks the buffer so that no zero tail is sent.
                if (readLen < DefaultBufferSize) {
                    Array.Resize(ref flvHeader, flvHeader.Length - (DefaultBufferSize - readLen));
                }

                // flvStart now points to the first byte not yet sent. Once it passes flvEnd the
                // file is closed, and zeros tell Write that nothing is left to stream.
                flvStart += readLen;
                if (flvStart > flvEnd) {
                    Syscall.close(fileHandle);
                    fileHandle = 0;
                    flvStart = 0;
                    flvEnd = 0;
                }
            }else {
                // Without a start offset, a 200 response header with the full length goes before
                // the first chunk.
                data = getResponseHeader(length, extName, _keepAlive);

                var DefaultBufferSize = 8192;

                if (flvEnd - flvStart + 1 < DefaultBufferSize)
                    DefaultBufferSize = flvEnd - flvStart + 1;

                flvHeader = new byte[DefaultBufferSize];

                int readLen;
                fixed(byte * flvHeaders = flvHeader)
                {
                    Syscall.lseek(fileHandle, flvStart, SeekFlags.SEEK_SET);
                    readLen = (int) Syscall.read(fileHandle, flvHeaders, (ulong)DefaultBufferSize);
                }

                if (readLen < 0) {
                    Syscall.close(fileHandle);
                    throw new Exception("SET SEEK ERROR.");
                }
                if (readLen < DefaultBufferSize) {
                    Array.Resize(ref flvHeader, flvHeader.Length - (DefaultBufferSize - readLen));
                }

                flvStart += readLen;
                if (flvStart > flvEnd) {
                    Syscall.close(fileHandle);
                    fileHandle = 0;
                    flvStart = 0;
                    flvEnd = 0;
                }
            }

            // The response header goes before the FLV prefix (start-offset branch) or the first chunk.
            data = Helper.MergeBuffers(data, flvHeader);
            _context.IsOwned = _keepAlive;
            // The remaining range is flvStart to flvEnd inclusive; 0 means only the buffer is
            // sent.
            _connection.Write(data, 0, data.Length, fileHandle, flvStart, (long)(flvEnd == 0 && flvStart == 0 ? 0 : flvEnd - flvStart + 1), _context, RequestWorker.Callback());
        }

        /// <summary>
        ///     <para>将文件转为响应的响应头并转为流传送到客户端。</para>
        /// </summary>
        private void _sendFileData(string fileName, long sz, string extName, string etag, DateTime g)
        {
            byte[] b;

            if (!_range) {
                bool generalFileOnly = false;
                if (_gzip && FileCache.IsCacheable(extName)) {
                    // Compression applies only to types that FileCache.IsCacheable accepts, sized
                    // from 512 bytes up to 4182016 bytes.
                    generalFileOnly = (sz >= 512 && sz < 4182016);
                }

                if (generalFileOnly) {
                    var xorbuf = System.IO.File.ReadAllBytes(fileName);
                    bool trySucessfull;
                    try {
                        xorbuf = Helper.CompressContentImpl(xorbuf);
                        trySucessfull = true;
                    } catch {
                        trySucessfull = false;
                    }
                    // If compression fails, the uncompressed file is streamed with an ordinary
                    // header.
                    if (trySucessfull) {
                        var rbuf = HttpHeaders.FileHeader(
                            HttpHeaders.GetMimeType(extName), (long)xorbuf.Length, etag, g,
                            _keepAlive, true);
                        _sendFileData(xorbuf, 0, xorbuf.Length, rbuf);
                        return;
                    }
                }

                b = HttpHeaders.FileHeader(
                    HttpHeaders.GetMimeType(extName), sz, etag, g,
                    _keepAlive, false);
                _sendFileData(fileName, 0, sz, b);
                return;
            }

            long start = 0, end = 0, total = 0, value = 0;

            // 解析长度信息
            RangeParser.Parse(sz, this._rangeStr, ref start, ref end, ref total, ref value);
            string s = HttpHeaders.BuildHeader(206, HttpHeaders.GetMimeType(extName), "", start, end, sz, false, _keepAlive, 128 - _context.Index);
            b = System.Text.Encoding.ASCII.GetBytes(s);
            _sendFileData(fileName, start, end - start + 1, b);
        }

        private void _sendFileData(string fileName, long start, long length, byte[] data)
        {
            // Guards against sending twice for the same request; _sended is reset in Prepare.
            if (_sended) {return;}
            _sended = true;
            System.IO.MonoIOError err;
            int fs = System.IO.MonoIO.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, System.IO.FileOptions.SequentialScan, out err).ToInt32();
            if (err != System.IO.MonoIOError.ERROR_SUCCESS) {
                throw new Exception("Open file error, file name is '" + fileName + "'");
            }

            _context.IsOwned = this._keepAlive;
            _connection.Write(data, 0, data.Length, fs, start, length, _context, RequestWorker.Callback());
        }

        private void _sendFileData(byte[] fileContent, string extName, string etag, DateTime g)
        {
            byte[] b;
            if (!_range) {
                bool optionalCompress = _gzip && FileCache.IsCacheable(extName);
                // Bodies under 512 bytes are sent uncompressed.
                optionalCompress = optionalCompress && fileContent.Length >= 512;
                byte[] rc = fileContent;
                if (optionalCompress) {
                    try {
                        rc = Helper.CompressContentImpl(fileContent);
                    } catch {
                        optionalCompress = false;
                        rc = fileContent;
                    }
                }
                b = HttpHeaders.FileHeader(
                    HttpHeaders.GetMimeType(extName), (long)rc.Length,
                    etag, g, this._keepAlive, optionalCompress);

                _sendFileData(rc, 0, rc.Length, b);
                return;
            }

            long start = 0, end = 0, total = 0, value = 0;

            // 解析长度信息
            RangeParser.Parse((long)fileContent.Length, this._rangeStr, ref start, ref end, ref total, ref value);
            string s = HttpHeaders.BuildHeader(206, HttpHeaders.GetMimeType(extName), "", start, end, (long)fileContent.Length, false, _keepAlive, 128 - _context.Index);
            b = Encoding.ASCII.GetBytes(s);
            // Example: bytes=0-99 gives start 0 and end 99, so 100 bytes are sent.
            _sendFileData(fileContent, (int)start, (int)(end - start + 1), b);
        }

        private void _sendFileData(byte[] fileContent, int start, int length, byte[] data)
        {
            if (_sended) {return;}
            _sended = true;

            _context.IsOwned = this._keepAlive;
            _connection.Write(data, 0, data.Length, fileContent, start, length, _context, RequestWorker.Callback());
        }

        /// <summary>
        ///     <para>生成要响应客户端的头部，依类型返回对象。</para>
        /// </summary>
        /// <param name="length">内容长度</param>
        /// <param name="fileExtName">文件类型扩展名，如：flv</param>
        /// <param name="keepAlive">是否使用 keep-alive</param>
        /// <returns>响应的头部</returns>
        private byte[] getResponseHeader(int length, string fileExtName, bool keepAlive)
        {
            // Both flv and f4v get fixed video types; other extensions use the shared type table.
            var d = "video/x-flv";
            fileExtName = fileExtName.ToLower();
            if (fileExtName == "f4v") {
                d = "video/x-f4v";
            } else if (fileExtName != "flv") {
                d = HttpHeaders.GetMimeType(fileExtName);
            }

            string ret = string.Format(response_head, HttpHeaders.ServerHeader, d, length, keepAlive ? "Keep-Alive" : "close");
            return Encoding.ASCII.GetBytes(ret);
        }
        #endregion



    }

    /// <summary>
    ///     <para>内存中缓存的文件内容</para>
    /// </summary>
    internal class CacheEntry
    {
        public byte[] Data;
        public int Key;
        /// <summary>
        /// Set when the entry is built; _getFile overwrites it with the load time anyway.
        /// </summary>
        public long LoadedAt = Helper.TickCount();
    }
}
