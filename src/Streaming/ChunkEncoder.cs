/*
 * Builds and parses HTTP/1.1 chunked transfer coding. The static methods frame a byte range or
 * text as one chunk (hex size, CRLF, data, CRLF), or give the terminator. The nested ChunkDecoder
 * takes a chunked body in arbitrary pieces and keeps any incomplete tail in a pending buffer
 * between calls. Each call returns the data of every whole chunk it could read. Once the decoder
 * reaches the terminator or a malformed chunk, it returns null until Reset.
 */
using System;
using System.Globalization;
using System.Text;

namespace Streaming {
    internal static class ChunkEncoder {
        /// <summary>
        /// Callers receive this same array instance, so writing into it would change every later
        /// terminator.
        /// </summary>
        private static readonly byte[] lastChunk = new byte[] { 0x30, 0x0D, 0x0A, 0x0D, 0x0A };

        public static byte[] GetTerminator() {
            return lastChunk;
        }

        public static byte[] EncodeText(string text) {
            return EncodeText(text, Encoding.Default);
        }

        public static byte[] EncodeText(string text, Encoding encoding) {
            byte[] bytes = encoding.GetBytes(text);
            return EncodeChunk(bytes, 0, bytes.Length);
        }

        public static byte[] EncodeChunk(byte[] data, int offset, int count) {
            // Empty input yields the terminator rather than a zero-size data chunk, because a size
            // of 0 is what ends a chunked body.
            if (data == null || data.Length < 1 || count == 0) {
                return lastChunk;
            }

            // Example: count 26 gives size text "1a" and a total of 2 + 26 + 4 = 32 bytes, with
            // the data starting at index 4.
            string sizeText = count.ToString("x", CultureInfo.InvariantCulture);
            int total = sizeText.Length + count + 4; // len + CRLF + data + CRLF
            byte[] chunk = new byte[total];

            int dataOffset = WriteHeader(chunk, sizeText);
            Buffer.BlockCopy(data, offset, chunk, dataOffset, count);

            // The trailing CRLF fills the last two bytes; WriteHeader and the copy fill everything
            // before them.
            chunk[total - 2] = 0x0D;
            chunk[total - 1] = 0x0A;

            return chunk;
        }

        /// <summary>
        /// Header only, for callers that write the data and trailing CRLF themselves; for example
        /// 4096 gives "1000" plus CRLF, 6 bytes.
        /// </summary>
        public static byte[] EncodeChunkHeader(int size) {
            string sizeText = size.ToString("x", CultureInfo.InvariantCulture);
            int length = sizeText.Length;
            byte[] header = new byte[length + 2];
            for (int i = 0; i < length; i++) {
                header[i] = (byte)sizeText[i];
            }

            header[length++] = 0x0D;
            header[length] = 0x0A;

            return header;
        }

        /// <summary>
        /// Accumulates one hex digit per byte, shifting four bits each time, so "1a" gives 1, then
        /// 16 + 10 = 26. Any other byte throws FormatException. ParseChunk passes at most six
        /// digits, so the result stays within int.
        /// </summary>
        private static int ParseHex(System.Collections.Generic.IEnumerable<byte> digits) {
            if (digits == null) {
                throw new ArgumentNullException("b");
            }

            int value = 0;
            foreach (byte digit in digits) {
                if (digit >= '0' && digit <= '9') {
                    value = (value << 4) + (digit - '0');
                } else if (digit >= 'A' && digit <= 'F') {
                    value = (value << 4) + (digit - 'A' + 0xA);
                } else if (digit >= 'a' && digit <= 'f') {
                    value = (value << 4) + (digit - 'a' + 0xa);
                } else {
                    throw new FormatException();
                }
            }
            return value;
        }

        /// <summary>
        /// Returns the index just past the CRLF, which is where chunk data begins.
        /// </summary>
        private static int WriteHeader(byte[] buffer, string sizeText) {
            int length = sizeText.Length;
            for (int i = 0; i < length; i++) {
                buffer[i] = (byte)sizeText[i];
            }
            buffer[length++] = 0x0D;
            buffer[length++] = 0x0A;
            return length;
        }

        /// <summary>
        /// Use one instance per chunked body; the pending, complete and failed fields carry state
        /// from one Decode call to the next.
        /// </summary>
        public class ChunkDecoder {
            private byte[] pending;

            // 是否已经写入完毕
            private bool _complete;

            // 是否遇到错误
            private bool _failed;

            private struct ParseResult {
                public ParseState State;
                public byte[] Data;
                public int Consumed;
            }

            private enum ParseState {
                Data = 0,
                Failed = 1,
                NeedMoreData = 2,
                Finished = 3,
            }

            public byte[] Decode(byte[] data) {
                return this.Decode(data, 0, data.Length);
            }

            /// <summary>
            /// Returns the data of the whole chunks found in this call, or null when none completed
            /// or the body had already ended or failed. It also returns null when this call hits a
            /// malformed chunk, dropping any data decoded earlier in the same call.
            /// </summary>
            public byte[] Decode(byte[] data, int offset, int count) {
                if (this.IsComplete() || this.IsFailed()) {
                    return null;
                }

                int oldLength;
                // Fewer than five bytes in total cannot hold even the shortest terminator, so they
                // are only buffered.
                if (count + (pending == null ? 0 : pending.Length) < 5) {
                    if (pending == null) {
                        pending = new byte[count];
                        Buffer.BlockCopy(data, offset, pending, 0, count);
                    } else {
                        oldLength = pending.Length;
                        Array.Resize(ref pending, oldLength + count);
                        Buffer.BlockCopy(data, offset, pending, oldLength, count);
                    }
                    return null;
                }

                // Without pending bytes the caller's array is parsed in place; otherwise pending
                // and new bytes are joined so a chunk split across calls parses as one.
                byte[] buffer = data;
                if (pending != null) {
                    buffer = new byte[pending.Length + count];
                    Buffer.BlockCopy(pending, 0, buffer, 0, pending.Length);
                    Buffer.BlockCopy(data, offset, buffer, pending.Length, count);
                    pending = null;
                    offset = 0;
                    count = buffer.Length;
                }

                byte[] result = null;
                while (true) {
                    if (count < 1) {
                        break;
                    }
                    ParseResult parsed = this.ParseChunk(buffer, offset, count);
                    if (parsed.State == ParseState.Data) {
                        int dataLength = parsed.Data.Length;
                        if (result == null) {
                            result = new byte[dataLength];
                            Buffer.BlockCopy(parsed.Data, 0, result, 0, dataLength);
                        } else {
                            oldLength = result.Length;
                            Array.Resize(ref result, oldLength + dataLength);
                            Buffer.BlockCopy(parsed.Data, 0, result, oldLength, dataLength);
                        }
                        offset += parsed.Consumed;
                        count -= parsed.Consumed;
                    } else if (parsed.State == ParseState.Finished) {
                        // Bytes after the terminator are not kept, and later calls return null.
                        return result;
                    } else if (parsed.State == ParseState.Failed) {
                        return null;
                    } else if (parsed.State == ParseState.NeedMoreData) {
                        break;
                    }
                }

                // Whatever the loop did not consume, such as a partial chunk, is saved for the
                // next call; a count of 0 leaves an empty, non-null array.
                pending = new byte[count];
                Buffer.BlockCopy(buffer, offset, pending, 0, count);

                return result;
            }

            private ParseResult ParseChunk(byte[] buffer, int offset, int count) {
                ParseResult result;
                int lineLength = 0;
                // Looks for CRLF only within the first 7 positions, so a size line can have at
                // most 6 hex digits; the loop stops one short of count so i + 1 stays in range.
                for (int i = 0; i < (count > 7 ? 7 : count - 1); i++) {
                    if (buffer[i + offset] == 0x0D && buffer[i + offset + 1] == 0x0A) {
                        lineLength = i;
                        break;
                    }
                }

                // A size line that the data ends in before its CRLF waits for more data.
                if (lineLength < 1 && count <= 7 && buffer[offset] != 0x0D) {
                    return new ParseResult() { State = ParseState.NeedMoreData };
                }

                // Reaching here means the CRLF sits at position 0 (an empty size line) or was not
                // found within 7 bytes, and the whole decoder is marked failed.
                if (lineLength < 1) {
                    result = new ParseResult();
                    result.State = ParseState.Failed;
                    this.SetFailed(true);
                    return result;
                }

                byte[] sizeBytes = new byte[lineLength];
                Buffer.BlockCopy(buffer, offset, sizeBytes, 0, sizeBytes.Length);

                int size = 0;
                try {
                    size = ParseHex(sizeBytes);
                } catch {
                    result = new ParseResult();
                    result.State = ParseState.Failed;
                    this.SetFailed(true);
                    return result;
                }

                // A zero size is the last chunk. The check below needs count to cover the zero
                // line plus four bytes and the buffer's last two bytes to be CRLF; for example "0"
                // CRLF CRLF is 5 bytes with lineLength 1, and 5 >= 5.
                if (size == 0) {
                    // The zero line must be followed by at least the final CRLF.
                    if (count >= lineLength + 4 && buffer[offset + count - 2] == 0x0D && buffer[offset + count - 1] == 0x0A) {
                        this.SetComplete(true);
                        return new ParseResult() { State = ParseState.Finished };
                    }
                    return new ParseResult() { State = ParseState.NeedMoreData };
                }

                // Example: size 26 with a 2-digit size line needs 2 + 2 + 26 + 2 = 32 bytes; with
                // fewer, the decoder waits for more data without marking failure.
                if (lineLength + 2 + size + 2 > count) {
                    return new ParseResult() { State = ParseState.NeedMoreData };
                }

                // The data must be followed directly by CRLF; any other two bytes mean the size
                // line does not match the data, and decoding stops for good.
                int trailerOffset = lineLength + 2 + size + offset;
                if (buffer[trailerOffset] != 0x0D || buffer[trailerOffset + 1] != 0x0A) {
                    result = new ParseResult();
                    this.SetFailed(true);
                    result.State = ParseState.Failed;
                    return result;
                }

                byte[] chunkData = new byte[size];
                Buffer.BlockCopy(buffer, offset + lineLength + 2, chunkData, 0, chunkData.Length);

                int consumed = lineLength + 2 + size + 2;
                return new ParseResult() { State = ParseState.Data, Data = chunkData, Consumed = consumed };
            }

            /// <summary>
            /// Clears all state so the instance can decode a new body; this is the only way out of
            /// the complete or failed state.
            /// </summary>
            public void Reset() {
                pending = null;
                this.SetComplete(false);
                this.SetFailed(false);
            }

            public bool IsFailed() {
                return _failed;
            }

            private void SetFailed(bool value) {
                _failed = value;
            }

            public bool IsComplete() {
                return _complete;
            }

            private void SetComplete(bool value) {
                _complete = value;
            }
        }
    }
}
