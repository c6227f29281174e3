/*
 * Answers one static-file HTTP request for each Prepare call. Prepare copies the request details
 * into fields, then sendData reads the file's size and time and picks one reply. An empty file
 * gets a bare zero-length 200. flv and f4v files go to sendFlvData, which honours start and end
 * offsets from the query. A matching client time or entity tag gets a 304, and a name starting
 * with a dot gets a 404. Other files are sent from memory or from disk, whole, gzip-compressed or
 * as a 206 range. Each path sets _context.IsOwned before handing the reply to
 * RequestWorker.Callback.
 */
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
        /// Upper size bound in bytes for the in-memory path in sendData; the lower bound there is 9
        /// bytes.
        /// </summary>
        private const int MaxCachedFileSize = 98304;

        /// <summary>
        /// Number of slots in the static small-file cache. Once all are filled with unexpired
        /// entries, _getFile returns null and the caller streams from disk instead.
        /// </summary>
        private const int FileCacheSlots = 8;

        /// <summary>
        ///     <para>响应头。</para>
        /// </summary>
        private const string response_head =
            "HTTP/1.1 200 OK\r\n{0}\r\nAccept-Ranges: bytes\r\nContent-Type: {1}\r\nContent-Length: {2}\r\nConnection: {3}\r\n\r\n";

        #endregion

        #region 成员变量

        /// <summary>
        /// Per-request context, set only while Prepare runs. Its IsOwned flag is set before every
        /// write, and its Index feeds the keep-alive value in built headers.
        /// </summary>
        private UnmanagedHandle _context;

        /// <summary>
        ///     <para>是否允许压缩响应</para>
        /// </summary>
        private bool _gzip;

        /// <summary>
        /// Key used both for the static memory cache in _getFile and for FileCache.MatchesSignature
        /// and FileCache.Add.
        /// </summary>
        private int _fileKey;

        /// <summary>
        ///     <para>是否使用http keep-alive</para>
        /// </summary>
        private bool _keepAlive;

        /// <summary>
        ///     <para>表示是否是range请求，即客户端请求是带有“RANGE:bytes=”</para>
        /// </summary>
        private bool _range;

        /// <summary>
        /// Connection that performs every write except the raw send used for empty files.
        /// </summary>
        private SocketConnection _connection;

        /// <summary>
        /// Set by the two low-level _sendFileData overloads so a second send for the same request
        /// is ignored; Prepare resets it.
        /// </summary>
        private bool _sent;

        /// <summary>
        /// Path of the file on disk; used for stat, open and extension lookup.
        /// </summary>
        private string _name = "";

        /// <summary>
        /// Entity tag sent by the client, compared with the tag built from name, size and
        /// modification time.
        /// </summary>
        private string _etag = "";

        /// <summary>
        ///     <para>请求的查询字符串，如:start=100&amp;end=200</para>
        /// </summary>
        private string _query = "";

        /// <summary>
        /// Raw range text handed to RangeParser.Parse; cleared when the file's time or tag no
        /// longer matches.
        /// </summary>
        private string _rangeStr = "";

        // 小文件内存缓存
        private static readonly CacheEntry[] fileCache = new CacheEntry[FileCacheSlots];
        /// <summary>
        /// Count of occupied slots. Slots 0 to fileCacheCount-1 hold entries and the rest are null;
        /// all access happens under the lock on fileCache.
        /// </summary>
        private static int fileCacheCount = 0;

        #endregion

        #region 方法

        /// <summary>
        /// Returns cached bytes for key, or loads fileName into a free slot. The scan first evicts
        /// entries older than 5000 Helper.TickCount units by moving the last entry into the stale
        /// slot and re-checking that index. Example: with 3 entries and slot 0 stale, slot 2 moves
        /// to 0, the count drops to 2 and slot 0 is tested again. A hit returns the shared array
        /// itself. A full table or a failed read returns null.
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
        /// Entry point for one request. Every field is overwritten and _sent is cleared, so one
        /// instance can serve requests one after another. sendData runs synchronously and _context
        /// is nulled after it returns.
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
            _sent = false;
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
            long modified = 0;

            // Only the empty-file reply uses this. When it is non-null the bytes go through the
            // native context, otherwise straight to the socket descriptor.
            void* nativeContext = this._connection.NativeContext;
            // A file that cannot be stat-ed aborts the request with an IOException instead of a
            // reply.
            if (!Helper.GetFileInfo(this._name, ref modified, ref size)) {
                throw new IOException(string.Format("Can't get file info,fileName:{0}", this._name));
            }
            // A nonzero client time that differs from the file's shows the client's copy is stale,
            // so a partial range would mix versions and is dropped.
            if (clientTime != 0 && modified != clientTime) {
                this._range = false;
                this._rangeStr = null;
            }

            
            // 响应客户端一个空白流，告诉客户机，文件已无效
            if (size < 1) {
                // This reply bypasses _connection.Write. The context is released and the callback
                // is invoked directly with true, so the connection is closed as the header says.
                var buf = Helper.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                int descriptor = _connection.Descriptor;
                if (nativeContext != null) {
                    SocketNative.SendManagedRaw(nativeContext, buf, 0, buf.Length);
                } else {
                    SocketNative.SendArray(descriptor, buf, 0, buf.Length);
                }
                _context.IsOwned = false;
                RequestWorker.Callback()(_connection, _context, true);
                return;
            }

            DateTime lastModified = Helper.CreateDateTime(modified);
            var ext = Helper.GetExtName(this._name);
            // The lower-cased extension picks the streaming branch and the MIME type. The
            // original-case ext is still what gets passed on to the sending helpers.
            var extName = ext.ToLower();

            // 流模式播放
            if (extName == "flv" || extName.ToLower() == "f4v") {
                sendFlvData(extName);
                return;
            }
            
            // Tag built from path, size and modification time, so any change to the file yields a
            // different tag.
            string etag = FileCache.BuildKey(this._name, size, modified);

            // 文件标记不一致时，不再使用 range
            if (!string.IsNullOrEmpty(_etag) && _etag != etag) {
                this._range = false;
                this._rangeStr = null;
            }
            // && binds tighter than ||, so a 304 goes out when no range is wanted and either the
            // client time equals the file time, or the tags match and FileCache.MatchesSignature
            // accepts the key. Example: an equal nonzero client time gives a 304 even with an
            // empty client tag.
            if (!_range && clientTime != 0 && clientTime == modified || (!_range && etag == this._etag && FileCache.MatchesSignature(this._fileKey, etag))) {
                // 将缓存的文件响应到客户端
                byte[] notModified = HttpHeaders.NotModified(
                    etag, lastModified,
                    _keepAlive,
                    128 - _context.Index);
                // With keep-alive the context stays owned so the connection can take the next
                // request.
                _context.IsOwned = _keepAlive;
                _connection.Write(notModified, _context, RequestWorker.Callback());
                return;
            }

            // 以点开头的文件
            if (Path.GetFileName(_name)[0] == '.') {
                byte[] notFound = HttpHeaders.NotFound(this._name);
                _context.IsOwned = false;
                _connection.Write(notFound, _context, RequestWorker.Callback());
                return;
            }

            // Files of 9 to 98304 bytes try the memory cache first; a miss that cannot be loaded
            // falls back to the disk path. FileCache.Add is called either way, with null content.
            if (size > 8 && size <= MaxCachedFileSize) {
                byte[] fbuf = _getFile(this._fileKey, this._name);
                if (fbuf == null) {
                    _sendFileData(this._name, size, ext, etag, lastModified);
                } else {
                    _sendFileData(fbuf, ext, etag, lastModified);
                }

                // second cache
                FileCache.Add(this._fileKey, this._name, null, startWith);
                return;
			}

            // Files of 8 bytes or less and files above the memory limit are streamed from disk.
            _sendFileData(_name, size, ext, etag, lastModified);
        }

        /// <summary>
        ///     <para>发送 flv 数据块</para>
        /// </summary>
        /// <param name="extName"></param>
        private unsafe void sendFlvData(string extName)
        {
            // Reads start= and end= from the query, matching the prefix case-insensitively. A
            // value that does not parse becomes 0, and when a parameter repeats, the later one
            // wins.
            var flvStart = 0;
            var flvEnd = 0;
            if (!string.IsNullOrEmpty(this._query)) {
                var parameters = this._query.Split('&');
                foreach (var parameter in parameters) {
                    if (parameter.StartsWith("start=", StringComparison.OrdinalIgnoreCase)) {
                        var s = parameter.Substring(6);
                        if (!int.TryParse(s, out flvStart)) {
                            flvStart = 0;
                        }
                    }

                    if (parameter.StartsWith("end=", StringComparison.OrdinalIgnoreCase)) {
                        var s = parameter.Substring(4);
                        if (!int.TryParse(s, out flvEnd)) {
                            flvEnd = 0;
                        }
                    }
                }
            }

            long fileModTime = 0, size = 0;
            if (!Helper.GetFileInfo(this._name, ref fileModTime, ref size)) {
                throw new Exception("GetFileInfo error.");
            }
            
            // 防止startPos超出文件最大长度 
            if (flvStart > (size - 1) || flvStart <= 13) {
                flvStart = 0;
            }

            // endPos在startPos之外，则endPos是文件尾
            if (flvEnd <= flvStart + 24 || flvEnd > (size - 1)) {
                flvEnd = (int)size - 1;
            }


            var length = flvEnd - flvStart + 1;
            // The descriptor stays open after the first chunk, so the connection can send the rest
            // from the file; the method closes it itself only on error or when the first chunk
            // covers the whole range.
            var fileHandle = Syscall.open(_name, OpenFlags.O_RDONLY);
            if (fileHandle <= 0) {
                throw new Exception("Open file error. file name is '" + _name + "', errno=" + Stdlib.GetLastError());
            }

            byte[] flvHeader = null;
            byte[] data = null;
            // A nonzero start needs a fresh FLV header in front of the data. The file's first 9
            // bytes are copied into a 13-byte buffer whose last 4 bytes stay zero, and the 13
            // extra bytes are added to Content-Length.
            if (flvStart > 0) {
                flvHeader = new byte[13];

                fixed(byte * buffer = flvHeader)
                {
                    if (Syscall.read(fileHandle, buffer, 9) != 9) {
                        Syscall.close(fileHandle);
                        throw new Exception("Read FLV data error.");
                    }
                }
                length += 13;
                data = getResponseHeader(length, extName, _keepAlive);
                var chunkSize = 8192;

                // The first chunk is at most 8192 bytes and no longer than the requested span.
                if (flvEnd - flvStart + 1 < chunkSize)
                    chunkSize = flvEnd - flvStart + 1;
                // Resizing keeps the 13 header bytes and makes room for the chunk right after
                // them.
                Array.Resize(ref flvHeader, chunkSize + 13);

                int readLen;
                fixed(byte * buffer = flvHeader)
                {
                    Syscall.lseek(fileHandle, flvStart, SeekFlags.SEEK_SET);
                    readLen = (int)Syscall.read(fileHandle, (void *)(buffer + 13), (ulong)chunkSize);
                }

                if (readLen < 0) {
                    Syscall.close(fileHandle);
                    throw new Exception("SET SEEK ERROR.");
                }

                // A short read trims the buffer to the bytes actually read, so no zero padding is
                // sent.
                if (readLen < chunkSize) {
                    Array.Resize(ref flvHeader, flvHeader.Length - (chunkSize - readLen));
                }

                // flvStart now marks the first unsent byte. If the first chunk already covered the
                // range, the file is closed and all three values are zeroed, so the write gets no
                // file part.
                flvStart += readLen;
                if (flvStart > flvEnd) {
                    Syscall.close(fileHandle);
                    fileHandle = 0;
                    flvStart = 0;
                    flvEnd = 0;
                }
            }else {
                // Without a start offset there is no extra prefix; the header length is just the
                // span from flvStart to flvEnd.
                data = getResponseHeader(length, extName, _keepAlive);

                var chunkSize = 8192;

                if (flvEnd - flvStart + 1 < chunkSize)
                    chunkSize = flvEnd - flvStart + 1;

                flvHeader = new byte[chunkSize];

                int readLen;
                fixed(byte * buffer = flvHeader)
                {
                    Syscall.lseek(fileHandle, flvStart, SeekFlags.SEEK_SET);
                    readLen = (int) Syscall.read(fileHandle, buffer, (ulong)chunkSize);
                }

                if (readLen < 0) {
                    Syscall.close(fileHandle);
                    throw new Exception("SET SEEK ERROR.");
                }
                // As in the other branch, the buffer shrinks to the bytes really read.
                if (readLen < chunkSize) {
                    Array.Resize(ref flvHeader, flvHeader.Length - (chunkSize - readLen));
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
            // The file part starts at flvStart and runs to flvEnd. Example: start 500, end 20499
            // reads 8192 bytes, leaving flvStart 8692 and 11808 bytes from the file, 20000 in
            // total.
            _connection.Write(data, 0, data.Length, fileHandle, flvStart, (long)(flvEnd == 0 && flvStart == 0 ? 0 : flvEnd - flvStart + 1), _context, RequestWorker.Callback());
        }

        /// <summary>
        ///     <para>将文件转为响应的响应头并转为流传送到客户端。</para>
        /// </summary>
        private void _sendFileData(string fileName, long size, string extName, string etag, DateTime lastModified)
        {
            // Disk path. Without a range, gzip is used only when the client allows it,
            // FileCache.IsCacheable accepts the extension and the size is at least 512 and below
            // 4182016. Compression reads the whole file into memory. If compression throws, the
            // buffer is dropped and the file is streamed uncompressed.
            byte[] header;

            if (!_range) {
                bool compress = false;
                if (_gzip && FileCache.IsCacheable(extName)) {
                    compress = (size >= 512 && size < 4182016);
                }

                if (compress) {
                    var content = System.IO.File.ReadAllBytes(fileName);
                    bool compressed;
                    try {
                        content = Helper.CompressContentImpl(content);
                        compressed = true;
                    } catch {
                        compressed = false;
                    }
                    if (compressed) {
                        var compressedHeader = HttpHeaders.FileHeader(
                            HttpHeaders.GetMimeType(extName), (long)content.Length, etag, lastModified,
                            _keepAlive, true);
                        _sendFileData(content, 0, content.Length, compressedHeader);
                        return;
                    }
                }

                header = HttpHeaders.FileHeader(
                    HttpHeaders.GetMimeType(extName), size, etag, lastModified,
                    _keepAlive, false);
                _sendFileData(fileName, 0, size, header);
                return;
            }

            // For a range, RangeParser.Parse sets start and end inclusively, and a 206 header is
            // sent with end-start+1 bytes streamed from offset start.
            long start = 0, end = 0, total = 0, value = 0;

            // 解析长度信息
            RangeParser.Parse(size, this._rangeStr, ref start, ref end, ref total, ref value);
            string headerText = HttpHeaders.BuildHeader(206, HttpHeaders.GetMimeType(extName), "", start, end, size, false, _keepAlive, 128 - _context.Index);
            header = System.Text.Encoding.ASCII.GetBytes(headerText);
            _sendFileData(fileName, start, end - start + 1, header);
        }

        /// <summary>
        /// The _sent check comes before the open, so a repeated call opens no descriptor. The file
        /// is opened for sequential reading with read-write sharing; an open error throws, and the
        /// descriptor goes to Write along with the header bytes.
        /// </summary>
        private void _sendFileData(string fileName, long start, long length, byte[] data)
        {
            // Guards against sending twice for the same request; _sent is reset in Prepare.
            if (_sent) {return;}
            _sent = true;
            System.IO.MonoIOError err;
            int fs = System.IO.MonoIO.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, System.IO.FileOptions.SequentialScan, out err).ToInt32();
            if (err != System.IO.MonoIOError.ERROR_SUCCESS) {
                throw new Exception("Open file error, file name is '" + fileName + "'");
            }

            _context.IsOwned = this._keepAlive;
            _connection.Write(data, 0, data.Length, fs, start, length, _context, RequestWorker.Callback());
        }

        /// <summary>
        /// Memory path for cached content. Compression needs at least 512 bytes and has no upper
        /// bound here, because cached files are at most 98304 bytes. A failed compression sends the
        /// original bytes with an uncompressed header.
        /// </summary>
        private void _sendFileData(byte[] fileContent, string extName, string etag, DateTime lastModified)
        {
            byte[] header;
            if (!_range) {
                bool compress = _gzip && FileCache.IsCacheable(extName);
                compress = compress && fileContent.Length >= 512;
                byte[] body = fileContent;
                if (compress) {
                    try {
                        body = Helper.CompressContentImpl(fileContent);
                    } catch {
                        compress = false;
                        body = fileContent;
                    }
                }
                header = HttpHeaders.FileHeader(
                    HttpHeaders.GetMimeType(extName), (long)body.Length,
                    etag, lastModified, this._keepAlive, compress);

                _sendFileData(body, 0, body.Length, header);
                return;
            }

            long start = 0, end = 0, total = 0, value = 0;

            // 解析长度信息
            RangeParser.Parse((long)fileContent.Length, this._rangeStr, ref start, ref end, ref total, ref value);
            string headerText = HttpHeaders.BuildHeader(206, HttpHeaders.GetMimeType(extName), "", start, end, (long)fileContent.Length, false, _keepAlive, 128 - _context.Index);
            header = Encoding.ASCII.GetBytes(headerText);
            _sendFileData(fileContent, (int)start, (int)(end - start + 1), header);
        }

        /// <summary>
        /// Sends the header followed by length bytes of fileContent starting at start, with the
        /// same _sent guard as the file overload.
        /// </summary>
        private void _sendFileData(byte[] fileContent, int start, int length, byte[] data)
        {
            if (_sent) {return;}
            _sent = true;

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
            // flv maps to video/x-flv and f4v to video/x-f4v; any other extension goes through
            // HttpHeaders.GetMimeType. The length passed in already includes any 13-byte FLV
            // prefix.
            var contentType = "video/x-flv";
            fileExtName = fileExtName.ToLower();
            if (fileExtName == "f4v") {
                contentType = "video/x-f4v";
            } else if (fileExtName != "flv") {
                contentType = HttpHeaders.GetMimeType(fileExtName);
            }

            string header = string.Format(response_head, HttpHeaders.ServerHeader, contentType, length, keepAlive ? "Keep-Alive" : "close");
            return Encoding.ASCII.GetBytes(header);
        }
        #endregion



    }

    /// <summary>
    ///     <para>内存中缓存的文件内容</para>
    /// </summary>
    internal class CacheEntry
    {
        /// <summary>
        /// Whole file content, shared with callers on every cache hit.
        /// </summary>
        public byte[] Data;
        /// <summary>
        /// Matched against the key passed to _getFile.
        /// </summary>
        public int Key;
        /// <summary>
        /// Load time compared with Helper.TickCount; _getFile overwrites it with its own reading.
        /// </summary>
        public long LoadedAt = Helper.TickCount();
    }
}
