using System;
using System.Net.Sockets;
using Quarino.Httpd;

namespace Streaming
{
    /// <summary>
    /// FastCGI record
    /// </summary>
    public struct FastCgiRecord
    {
        /// <summary>
        /// Record tag
        /// </summary>
        public const int RecordTag = 65798;

        /// <summary>
        /// Record header length
        /// </summary>
        public const int HeaderLength = 8;

        /// <summary>
        /// Version
        /// </summary>
        private byte version;

        /// <summary>
        /// Type
        /// </summary>
        private Category type;

        /// <summary>
        /// Request id
        /// </summary>
        private ushort requestId;

        /// <summary>
        /// Body buffer
        /// </summary>
        private byte[] body;

        /// <summary>
        /// Body offset
        /// </summary>
        private int bodyOffset;

        /// <summary>
        /// Content length
        /// </summary>
        private ushort contentLength;

        /// <summary>
        /// Create Record based on socket
        /// </summary>
        /// <param name="socket">Socket</param>
        public FastCgiRecord(Socket socket) : this(socket, null) { }

        /// <summary>
        /// Create Record based on socket
        /// </summary>
        /// <param name="socket">Socket</param>
        /// <param name="buffer">Buffer</param>
        public FastCgiRecord(Socket socket, byte[] buffer)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            // Read header
            byte[] header = buffer != null && buffer.Length > HeaderLength ? buffer : new byte[8];
            ReceiveAll(socket, header, HeaderLength);
            version = header[0];
            type = (Category)header[1];
            requestId = ReadUInt16(header, 2);
            contentLength = ReadUInt16(header, 4);
            // The body buffer holds the content plus the padding length from header byte 6, and
            // both are read so the next record starts in the right place.
            int total = contentLength + header[6];
            // A reused buffer may be larger than the record, so only contentLength bytes from
            // bodyOffset are content.
            body = buffer != null && buffer.Length >= total ? buffer : new byte[total];

            // Read body + padding
            bodyOffset = 0;
            if (total > 0)
            {
                ReceiveAll(socket, body, total);
            }
        }

        /// <summary>
        /// Create Record to pack up
        /// </summary>
        /// <param name="recordVersion">Version</param>
        /// <param name="recordType">Type</param>
        /// <param name="id">Request Id</param>
        /// <param name="data">Body</param>
        public FastCgiRecord(byte recordVersion, Category recordType, ushort id, byte[] data)
            : this(recordVersion, recordType, id, data, 0, -1)
        { }

        /// <summary>
        /// Create Record to pack up
        /// </summary>
        /// <param name="recordVersion">Version</param>
        /// <param name="recordType">Type</param>
        /// <param name="id">Request Id</param>
        /// <param name="data">Body</param>
        /// <param name="index">Index</param>
        /// <param name="length">Total length</param>
        public FastCgiRecord(byte recordVersion, Category recordType, ushort id, byte[] data, int index, int length)
        {
            if (data == null)
            {
                throw new ArgumentNullException("bodyData");
            }

            // An index equal to data.Length is allowed and gives an empty record.
            if (index < 0 || index > data.Length)
            {
                throw new ArgumentOutOfRangeException("bodyIndex");
            }

            if (length < 0)
            {
                length = data.Length - index;
            }

            // The FastCGI content length is a 16-bit field, so records are limited to 65535 bytes.
            if (length > ushort.MaxValue)
            {
                throw new ArgumentException("Record_DataTooBig", "bodyData");
            }

            version = recordVersion;
            type = recordType;
            requestId = id;
            body = data;
            bodyOffset = index;
            contentLength = (ushort)length;
        }

        /// <summary>
        /// Get record version
        /// </summary>
        /// <returns>Version</returns>
        public byte GetVersion()
        {
            return version;
        }

        /// <summary>
        /// Get record type
        /// </summary>
        /// <returns>Type</returns>
        public Category GetRecordType()
        {
            return type;
        }

        /// <summary>
        /// Get request id
        /// </summary>
        /// <returns>Request id</returns>
        public ushort GetRequestId()
        {
            return requestId;
        }

        /// <summary>
        /// Get content length
        /// </summary>
        /// <returns>Content length</returns>
        public ushort GetContentLength()
        {
            return contentLength;
        }

        /// <summary>
        /// Fill data to byte array
        /// </summary>
        /// <param name="dest">byte array</param>
        /// <param name="destIndex">Index</param>
        public void CopyContent(byte[] dest, int destIndex)
        {
            if (dest == null)
            {
                throw new ArgumentNullException("dest");
            }

            // The target must have room for contentLength bytes starting at destIndex.
            if (contentLength > dest.Length - destIndex)
            {
                throw new ArgumentOutOfRangeException("destIndex");
            }

            System.Array.Copy(body, bodyOffset, dest, destIndex, contentLength);
        }

        /// <summary>
        /// Get data
        /// </summary>
        /// <returns>Data</returns>
        public byte[] GetContent()
        {
            byte[] content = new byte[contentLength];
            System.Array.Copy(body, bodyOffset, content, 0, contentLength);
            return content;
        }

        /// <summary>
        /// Send to socket
        /// </summary>
        /// <param name="socket">Socket</param>
        public void Send(Socket socket)
        {
            Send(socket, null);
        }

        /// <summary>
        /// Send to socket
        /// </summary>
        /// <param name="socket">Socket</param>
        /// <param name="buffer">Buffer</param>
        public void Send(Socket socket, byte[] buffer)
        {
            // Padding rounds the record up to a multiple of 8 bytes; for example 13 content bytes
            // get 3 padding bytes, making 24 bytes in total.
            byte padding = (byte)((8 - (contentLength % 8)) % 8);
            int total = 8 + contentLength + padding;
            // A caller's buffer is used only when it is strictly longer than the packet; byte 7
            // (reserved) is cleared, since a reused buffer may hold old data there.
            byte[] packet = buffer != null && buffer.Length > total ? buffer : new byte[total];
            packet[0] = version;
            packet[1] = (byte)type;
            // Multi-byte fields are written big-endian, as the FastCGI wire format requires.
            packet[2] = (byte)(requestId >> 8);
            packet[3] = (byte)(requestId & 0xFF);
            packet[4] = (byte)(contentLength >> 8);
            packet[5] = (byte)(contentLength & 0xFF);
            packet[6] = padding;
            packet[7] = 0;
            System.Array.Copy(body, bodyOffset, packet, 8, contentLength);
            for (int index = 0; index < padding; index++)
            {
                packet[8 + contentLength + index] = 0;
            }

            SendAll(socket, packet, total);
        }

        /// <summary>
        /// Read-2
        /// </summary>
        /// <param name="data">buffer</param>
        /// <param name="index">Index</param>
        /// <returns>Big endian value</returns>
        internal static ushort ReadUInt16(byte[] data, int index)
        {
            ushort value = data[index];
            value <<= 8;
            value += data[index + 1];
            return value;
        }

        /// <summary>
        /// Receive sync
        /// </summary>
        /// <param name="socket">Socket</param>
        /// <param name="data">Buffer</param>
        /// <param name="length">Length</param>
        private static void ReceiveAll(Socket socket, byte[] data, int length)
        {
            if (length <= 0)
            {
                return;
            }

            // Receive can return fewer bytes than requested, so it is called in a loop. A return
            // of 0 means the peer closed before the record was whole.
            for (var received = 0; received < length; )
            {
                var count = socket.Receive(data, received, length - received, SocketFlags.None);
                if (count <= 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }

                received += count;
            }
        }

        /// <summary>
        /// Send to socket
        /// </summary>
        /// <param name="socket">Socket</param>
        /// <param name="data">Buffer</param>
        /// <param name="length">Length</param>
        private static void SendAll(Socket socket, byte[] data, int length)
        {
            if (length <= 0)
            {
                return;
            }

            // Send can accept only part of the data, so it is called again until every byte has
            // gone out.
            for (var sent = 0; sent < length; sent += socket.Send(data, sent, length - sent, SocketFlags.None))
            {
            }
        }
    }
}
