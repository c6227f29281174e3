/*
 * Indexes a fragmented MP4 file from its trailing random-access block and returns the raw bytes of
 * the fragment covering a requested time. The constructor derives Fingerprint from the file's size
 * and write time, opens a read-only stream and runs init. init finds the block from the file's
 * last 8 bytes and gives each tfra box to _processSegmentNode, which fills fileBlocks with time
 * and moof-offset pairs per track. ReadFragment uses _findFragment to locate a moof box and the
 * mdat after it, memoizes the span per track and exact time, and reads both under syncRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Streaming
{
    /// <summary>
    ///     <para>用于解析MP4元数据</para>
    /// </summary>
    internal sealed class Mp4Seeker : IDisposable
    {
        #region 结构体

        /// <summary>
        ///     <para>随机访问节点结构</para>
        /// </summary>
        private class SeekEntry
        {
            /// <summary>
            /// Presentation time of an index entry, in the units stored in the tfra box.
            /// </summary>
            public long Time;
            /// <summary>
            /// Absolute file offset of the moof box for that entry.
            /// </summary>
            public long MoofOffset;
        }

        private class FragmentSpan
        {
            /// <summary>
            /// File offset of the moof box.
            /// </summary>
            public long StartOffset;
            /// <summary>
            /// Holds the combined byte count of moof plus mdat, not an end position; ReadFragment
            /// uses it as the read length.
            /// </summary>
            public long EndOffset;
        }
        #endregion

        #region 成员
        /// <summary>
        /// Highest track id parsed; ReadFragment rejects tracks above it.
        /// </summary>
        private int maxTrackNumber;

        private FileStream fs;

        /// <summary>
        /// Key computed by MediaCache.ComputeKey from file size and last write time, so any change
        /// to the file changes it.
        /// </summary>
        public ulong Fingerprint;

        private bool _disposed;

        /// <summary>
        /// Eight slots indexed by track id, so only tracks 0 to 7 are kept. Entries must be in
        /// rising time order for _findFragment's scan.
        /// </summary>
        private SeekEntry[][] fileBlocks = new SeekEntry[8][];

        /// <summary>
        /// Per-track memo from requested time to span; created lazily under syncRoot.
        /// </summary>
        private Dictionary<long, FragmentSpan>[] fragments = new Dictionary<long, FragmentSpan>[8];

        /// <summary>
        /// Serializes ReadFragment, since all reads share one stream position.
        /// </summary>
        private object syncRoot = new object();
        #endregion

        public Mp4Seeker(string fileName)
        {
            var fileInfo = new FileInfo(fileName);
            if (!fileInfo.Exists) {
                throw new Exception("file can't found.");
            }

            var fileSize = fileInfo.Length;
            var fileModTime = fileInfo.LastWriteTime.ToFileTime();
            Fingerprint = MediaCache.ComputeKey(fileSize, fileModTime);

            fs = new FileStream(fileName, FileMode.Open,FileAccess.Read);
            
            // On failure the stream is disposed before the exception is rethrown, so a failed
            // constructor leaves no open file.
            try {
                init();
            } catch {
                // A file without a valid index is closed at once.
                fs.Dispose();
                throw;
            }
        }

        #region IDisposable 成员

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        ~Mp4Seeker()
        {
            Dispose(false);
        }

        /// <summary>
        /// Runs once; both the explicit call and the finalizer close the stream and drop the memo.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed) {return;}
            _disposed = true;

            if (fs != null) {
                fs.Close();
                fs.Dispose();
                fs = null;
            }
            
            if(fragments != null)
            {
                fragments = null;
            }
        }
        #endregion
        
        /// <summary>
        ///     <para>初始化。</para>
        /// </summary>
        private void init()
        {
            // 处理头
            if (fs.Length < 0x10) {
                throw new Exception("can't find tfra from MFRA");
            }
            // The last 8 bytes are read as a big-endian 64-bit size of the index block that ends
            // the file.
            fs.Seek(fs.Length - 0x8, SeekOrigin.Begin);
            var b = new byte[8];
            fs.Read(b, 0, 8);
            var mfraSize = _conv64(b, 0);
            // The size must be at least 16, fit in the file and fit in an int, which makes the
            // cast to count below valid.
            if (mfraSize < 0x10 || mfraSize > (ulong)fs.Length || mfraSize > (ulong)int.MaxValue) {
                throw new Exception("can't find tfra from MFRA");
            }
            // A long, since files over 2 GB put the index past int.MaxValue.
            var start = fs.Length - (long)mfraSize;
            fs.Seek(start, SeekOrigin.Begin);
            var count = (int)(fs.Length - start);
            var values = new byte[count];
            fs.Read(values, 0, values.Length);

            // 处理 MFRA 块
            var offset = 8;
            var size = 0;
            var name = "";
            byte[] item = null;
            var ret = false;
            while (offset <= values.Length - 8) {
                var boxSize = _conv32(values, offset);
                // A child box claiming fewer than 8 bytes or more than what remains stops the
                // scan.
                if (boxSize < 8 || boxSize > (uint)(values.Length - offset)) {
                    break;
                }
                size = (int)boxSize;
                // 判断是否是 tfra/mfra
                name = Encoding.ASCII.GetString(values, offset + 0x4, 4);
                item = new byte[size];
                Buffer.BlockCopy(values, offset, item, 0, size);

                if (name == "tfra") {
                    ret = _processSegmentNode(item);
                }

                // Adding the whole box size moves to the next sibling box.
                offset += size;
            }
            // ret holds the result of the last tfra box seen, so init fails unless that box
            // parsed.
            if (!ret) {
                throw new Exception("can't find tfra from MFRA");
            }
        }

        /// <summary>
        ///     <para>处理随机访问节点。</para>
        /// </summary>
        /// <param name="b">数据块。</param>
        private bool _processSegmentNode(byte[] b)
        {
            // Offset 8 is the version byte after the box header, and 12 is where the track id
            // begins.
            const int offset = 8;
            var pos = offset+4;

            // Needs 24 bytes: 8 header, 4 version and flags, 4 track id, 4 length field, 4 entry
            // count.
            if (b.Length < pos + 12) {
                return false;
            }

            var trackId = _conv32(b, pos);
            pos += 4;
            // Track ids of 8 or more have no slot and are rejected.
            if (trackId >= (uint)fileBlocks.Length) {
                return false;
            }

            // Version 1 has 64-bit times and offsets, version 0 32-bit ones. The low six bits of the
            // next field give the byte counts, less one, of the traf, trun and sample numbers.
            var wide = b[offset] == 1;
            // Three 2-bit fields, each one less than a byte count. Example: 0x3F gives 3+3+3+3 =
            // 12 bytes per entry, while 0x00 gives 3.
            var numberBytes = ((b[pos + 3] >> 4) & 3) + ((b[pos + 3] >> 2) & 3) + (b[pos + 3] & 3) + 3;
            // 跳过三个16位字段
            _conv16(b, pos);
            pos += 2;
            _conv16(b, pos);
            pos += 2;
            _conv16(b, pos);
            pos += 2;
            // The 16 bits right before the entries are read as the entry count; a count of zero is
            // rejected.
            int num = _conv16(b, pos);
            pos += 2;
            if (num < 1) {
                return false;
            }
            // With version 1 and 1-byte numbers each entry takes 19 bytes: an 8-byte time, an 8-byte
            // offset and three numbers. For example, 10 entries need 190 bytes.
            if ((long)num * ((wide ? 16 : 8) + numberBytes) > b.Length - pos) {
                return false;
            }

            ulong time = 0;
            ulong seek = 0;
            // A track's array is sized by the first tfra box seen for it; a later box with more
            // entries is rejected.
            if(fileBlocks[trackId] == null)
                fileBlocks[trackId] = new SeekEntry[num];
            if (fileBlocks[trackId].Length < num) {
                return false;
            }
            for (var i=0; i<num; i++) {
                time = wide ? _conv64(b, pos) : _conv32(b, pos);
                pos += wide ? 8 : 4;
                seek = wide ? _conv64(b, pos) : _conv32(b, pos);
                pos += wide ? 8 : 4;

                // traf/trun/sample 编号，未使用
                pos += numberBytes;

                fileBlocks[trackId][i] = new SeekEntry();
                fileBlocks[trackId][i].MoofOffset = (long) seek;
                fileBlocks[trackId][i].Time = (long) time;
            }

            if ((long)trackId > maxTrackNumber) {
                maxTrackNumber = (int)trackId;
            }

            return true;
        }

        /// <summary>
        ///     <para>查找指定时间所在的 moof/mdat 片段。</para>
        /// </summary>
        private FragmentSpan _findFragment(int track, long time)
        {
            // Finds the last entry whose time is at or before the requested time. Example: times
            // 0, 1000, 2000 and time 1500 give entry 1; a time before the first entry gives null.
            if (fileBlocks[track] == null) {
                return null;
            }

            var found = -1;
            for (var i = 0; i < fileBlocks[track].Length; i++) {
                if (fileBlocks[track][i].Time > time) {
                    break;
                }
                found = i;
            }
            if (found < 0) {
                return null;
            }

            var moofPos = fileBlocks[track][found].MoofOffset;
            // The moof offset must leave at least 10 bytes on either side in the file.
            if (moofPos < 10 || moofPos > fs.Length - 10) {
                return null;
            }

            var stream = fs;
            var moofSize = 0;
            var buf = new byte[4];
            var name = "";
            stream.Position = moofPos;
            stream.Read(buf, 0, 4);
            moofSize = (int)_conv32(buf, 0);
            stream.Read(buf, 0, 4);
            name = Encoding.ASCII.GetString(buf);
            if (name.ToLower() != "moof") {
                return null;
            }
            // The moof must end at least 8 bytes before the end of the file, so an mdat header can
            // follow.
            if (moofSize < 8 || moofPos + moofSize > fs.Length - 8) {
                return null;
            }

            // The mdat box is expected to follow the moof directly; any other type gives null.
            var mdatPos = moofPos + moofSize;
            stream.Position = mdatPos;
            stream.Read(buf, 0, 4);
            long mdatSize = _conv32(buf, 0);
            stream.Read(buf, 0, 4);
            var mdatName = Encoding.ASCII.GetString(buf);
            if (mdatName != "mdat") {
                return null;
            }
            if (mdatSize < 8 || mdatPos + mdatSize > fs.Length) {
                return null;
            }

            // The span length covers both boxes. Example: a 200-byte moof at 5000 and an 8000-byte
            // mdat give start 5000 and length 8200.
            mdatSize += moofSize;
            if (mdatSize > int.MaxValue) {
                return null;
            }
            var span = new FragmentSpan();
            span.StartOffset = moofPos;
            span.EndOffset = mdatSize;
            return span;
        }

        /// <summary>
        ///     <para>读取指定时间所在的片段数据。</para>
        /// </summary>
        public byte[] ReadFragment(int track, long time)
        {
            // Out-of-range, unindexed or higher-than-parsed tracks give null without taking the
            // lock.
            if (track < 0 || track >= fileBlocks.Length) {
                return null;
            }
            if (fileBlocks[track] == null) {
                return null;
            }
            if (maxTrackNumber < track) {
                return null;
            }
            lock (syncRoot) {
                if (fragments[track] == null) {
                    fragments[track] = new Dictionary<long, FragmentSpan>();
                }

                FragmentSpan span;
                // The memo is keyed by the exact time asked for, so different times inside one
                // fragment each add their own entry; failed lookups are not stored.
                if (!fragments[track].TryGetValue(time, out span)) {
                    span = _findFragment(track, time);
                    if (span == null) {
                        return null;
                    }
                    fragments[track].Add(time, span);
                }
                if (span == null) {
                    return null;
                }

                // A single Read call fills the buffer from the span start.
                fs.Position = span.StartOffset;
                var data = new byte[span.EndOffset];
                fs.Read(data, 0, (int)span.EndOffset);
                return data;
            }
        }

        #region 小端转大端

        /// <summary>
        /// Swaps the two bytes before BitConverter, which gives a big-endian read on a
        /// little-endian machine.
        /// </summary>
        private static ushort _conv16(byte[] b, int offset1)
        {
            var tmp = new byte[2];
            Buffer.BlockCopy(b, offset1, tmp, 0, 2);
            var v = tmp[0];
            tmp[0] = tmp[1];
            tmp[1] = v;
            return BitConverter.ToUInt16(tmp, 0);
        }

        /// <summary>
        /// Big-endian 32-bit read: 0x00 0x00 0x01 0x00 gives 256.
        /// </summary>
        private static uint _conv32(byte[] b, int offset)
        {
            return ((uint)b[offset] << 24) |
            ((uint)(b[offset + 1]) << 16) |
            ((uint)(b[offset + 2]) << 8) |
            (uint)(b[offset + 3]);
        }

        /// <summary>
        /// Big-endian 24-bit read of three bytes.
        /// </summary>
        private static uint _conv24(byte[] b, int offset)
        {
            return ((uint)b[offset + 0] << 16) |
                ((uint)(b[offset + 1]) << 8) |
                (uint)(b[offset + 2]);
        }

        /// <summary>
        /// High word from the first four bytes, low word from the next four.
        /// </summary>
        private static ulong _conv64(byte[] b, int offset)
        {
            return ((ulong)_conv32(b, offset) << 32) + _conv32(b, offset + 4);
        }


        #endregion
    }
}
