using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using App;

namespace Streaming
{
  /// <summary>
  /// Layout helpers for a shared memory block.
  /// </summary>
  internal static  class SharedBlock
  {
    /// <summary>
    /// Offset of the data area.
    /// </summary>
    public const int DataOffset = 2048;
    /// <summary>
    /// Offset of the counters.
    /// </summary>
    const int ConnectionOffset = 512;

    /// <summary>
    /// Offset of the payload.
    /// </summary>
    const int PayloadOffset = 640;

    /// <summary>
    /// Reads the payload bytes.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <returns>Byte[].</returns>
    unsafe public static byte[] ReadPayload(byte* x)
    {
      // The payload length is a short at offset 640, and the bytes follow at 642. A length below 1
      // gives null.
      var len = *((short*)(x + PayloadOffset));
      if (len < 1)
      {
        return null;
      }

      var buf = new byte[len];
      Marshal.Copy((IntPtr)(x + (PayloadOffset + 2)), buf, 0, len);
      return buf;
    }

    /// <summary>
    /// Writes the payload bytes.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <param name="b">The bytes.</param>
    unsafe public static void WritePayload(byte* x, byte[] b)
    {
      // The length is stored as a short, so only payloads up to 32767 bytes read back intact.
      var len = b.Length;
      *((short*)(x + PayloadOffset)) = (short)len;
      Marshal.Copy(b, 0, (IntPtr)(x + (PayloadOffset + 2)), len);
    }

    /// <summary>
    /// Writes the header.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <param name="len">The length.</param>
    /// <param name="offset">The offset.</param>
    /// <param name="size">The size.</param>
    unsafe public static void WriteHeader(byte* x, short len, short offset, short size)
    {
      *((short*)x) = len;
      *((short*)(x + 2)) = offset;
      *((short*)(x + 4)) = size;
    }

    /// <summary>
    /// Reads the length.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <returns>System.Int16.</returns>
    unsafe public static int ReadLength(byte* x)
    {
      // Header layout: length at 0, start at 2, span at 4, each a short. Start and length are
      // relative to DataOffset.
      return *((short*)(x));
    }

    /// <summary>
    /// Reads the start offset.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <returns>System.Int16.</returns>
    unsafe public static int ReadStart(byte* x)
    {
      return *((short*)(x + 2));
    }

    /// <summary>
    /// Reads the span size.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <returns>System.Int16.</returns>
    unsafe public static int ReadSpan(byte* x)
    {
      return *((short*)(x + 4));
    }

    /// <summary>
    /// Writes the connection of an ASP.NET request: its request id, descriptor, TLS session,
    /// addresses, ports, slot and whether it is secure.
    /// </summary>
    /// <param name="x">The block.</param>
    unsafe public static void WriteConnection(byte* x, int requestId, int descriptor, long ssl, uint localAddress, uint remoteAddress, int localPort, int remotePort, int slot, bool secure)
    {
      // The connection record takes 40 bytes from offset 512: id 4, descriptor 4, ssl 8, two
      // addresses 4 each, two ports 4 each, slot 4 and secure 4. It ends at 552, before the
      // payload at 640.
      var x0 = x + ConnectionOffset;
      *((int*)x0) = requestId;

      x0 += 4;
      *((int*)x0) = descriptor;

      x0 += 4;
      *((long*)x0) = ssl;

      x0 += 8;
      *((int*)x0) = (int)localAddress;

      x0 += 4;
      *((int*)x0) = (int)remoteAddress;

      x0 += 4;
      *((int*)x0) = localPort;

      x0 += 4;
      *((int*)x0) = remotePort;

      x0 += 4;
      *((int*)x0) = slot;

      x0 += 4;
      *((int*)x0) = (secure ? 1 : 0);
    }

    /// <summary>
    /// Reads the descriptor.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <returns>System.Int32.</returns>
    unsafe public static int ReadDescriptor(byte* x)
    {
      // The descriptor sits 4 bytes after the request id, at offset 516.
      var x0 = x + ConnectionOffset + 4;
      return *((int*)x0);
    }

    /// <summary>
    /// Reads the request id.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <returns>System.Int32.</returns>
    unsafe public static int ReadRequestId(byte* x)
    {
      var x0 = x + ConnectionOffset;
      return *((int*)x0);
    }

    /// <summary>
    /// Reads what WriteConnection wrote.
    /// </summary>
    /// <param name="x">The block.</param>
    unsafe public static void ReadConnection(byte* x, ref int requestId, ref int descriptor, ref long ssl, ref uint localAddress, ref uint remoteAddress, ref int localPort, ref int remotePort, ref int slot, ref bool secure)
    {
      var x0 = x + ConnectionOffset;
      requestId = *((int*)x0);

      x0 += 4;
      descriptor = *((int*)x0);

      x0 += 4;
      ssl = *((long*)x0);

      x0 += 8;
      localAddress = *((uint*)x0);

      x0 += 4;
      remoteAddress = *((uint*)x0);

      x0 += 4;
      localPort = *((int*)x0);

      x0 += 4;
      remotePort = *((int*)x0);

      x0 += 4;
      slot = *((int*)x0);

      x0 += 4;
      // Secure is true only when the stored value is exactly 1.
      secure = *((int*)x0) == 1;
    }

    /// <summary>
    /// head as bytes
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    unsafe public static byte[] ReadBody(byte* x)
    {
      var l = ReadSpan(x);
      var p = ReadStart(x);
      // A start of 0 is treated as no body, as is a span under 5 bytes.
      if (p == 0 || l < 5)
      {
        return null;
      }

      var pb = new byte[l];
      Marshal.Copy((IntPtr)(x + DataOffset + p), pb, 0, pb.Length);
      return pb;
    }

    /// <summary>
    /// trun rear
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    unsafe public static int TrimBody(byte* x)
    {
      // Drops everything up to start plus span and moves the rest to the front of the data area.
      // For example, length 100, start 10 and span 30 move 60 bytes from offset 40 to 0, and the
      // header becomes (60, 0, 0).
      var lng = ReadLength(x);
      if (lng < 1)
      {
        return 0;
      }

      var offset = ReadStart(x);
      var siz = ReadSpan(x);
      // When nothing follows the span, the first 8 bytes (the header plus the next short) are
      // zeroed.
      if (lng <= offset + siz)
      {
        var xp = (short*)x;
        *xp = 0;
        *(xp + 1) = 0;
        *(xp + 2) = 0;
        *(xp + 3) = 0;
        return 0;
      }

      var xsz = offset + siz;
      var from = lng - xsz;

      // The data goes through a managed array because source and destination overlap.
      var trunps = new byte[from];
      Marshal.Copy((IntPtr)(x + DataOffset + xsz), trunps, 0, from);
      Marshal.Copy(trunps, 0, (IntPtr)(x + DataOffset), from);

      WriteHeader(x, (short)from, (short)0, (short)0);
      return from;
    }

    /// <summary>
    /// Values the specified x.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <param name="k">The k.</param>
    /// <returns>System.String.</returns>
    unsafe public static string ReadValue(byte* x, string k)
    {
      // Returns "" when the span is under 5 bytes or the key is absent. The value is decoded with
      // Encoding.Default.
      var size = ReadSpan(x);
      if (size < 5)
      {
        return "";
      }

      var head = ReadStart(x);

      var kb = Encoding.ASCII.GetBytes(k);
      var found = Utility.FindValue(x + DataOffset + head, kb, size);
      if (found == null)
      {
        return "";
      }
      return Encoding.Default.GetString(found);
    }

    /// <summary>
    /// Appends a header line.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <param name="key">The k.</param>
    /// <param name="v">The v.</param>
    unsafe public static void AppendLine(byte* x, string key, string v)
    {
      // Any earlier line with this key is removed first, so the key appears once.
      RemoveEntry(x, key);

      var nv = String.Format("{0}: {1}\r\n", key, v);

      var nb = Encoding.ASCII.GetBytes(nv);
      var lng = ReadLength(x);
      var size = ReadSpan(x);

      var offset = ReadStart(x);
      // Everything from start to length is saved. The new line goes in at the start of the span,
      // and the saved bytes follow it.
      var buf0 = new byte[lng - offset];

      Marshal.Copy((IntPtr)(x + DataOffset + offset), buf0, 0, buf0.Length);
      Marshal.Copy(nb, 0, (IntPtr)(x + DataOffset + offset), nb.Length);
      Marshal.Copy(buf0, 0, (IntPtr)(x + DataOffset + offset + nb.Length), buf0.Length);

      // Length and span both grow by the line size. For example, "A: 1\r\n" adds 6 bytes.
      WriteHeader(x, (short)(lng + nb.Length), (short)(offset), (short)(size + nb.Length));
    }

    /// <summary>
    /// Removes the header entry.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <param name="k">The k.</param>
    unsafe static public void RemoveEntry(byte* x, string k)
    {
      var kb = Encoding.ASCII.GetBytes(k);
      var pos = ReadStart(x);
      var len = ReadSpan(x);
      if (Utility.FindValue(x + DataOffset + pos, kb, len) == null)
      {
        return;
      }

      var lng = SharedBlock.ReadLength(x);

      var from2 = lng - pos - len;
      var rear = pos + len;

      byte[] rb = null;
      // The span is read before anything is overwritten.
      var hb = ReadBody(x);

      if (from2 > 0)
      {
        rb = new byte[from2];
        Marshal.Copy((IntPtr)(x + DataOffset + rear), rb, 0, rb.Length);
      }

      // The span is re-parsed and reformatted without the key, so the other header lines may come
      // back in a different form.
      var nch = Utility.ParseHeaders(hb);
      nch.Remove(k);
      var nre = Utility.FormatHeaders(nch, "");

      hb = Encoding.ASCII.GetBytes(nre);

      len = hb.Length;
      Marshal.Copy(hb, 0, (IntPtr)(x + DataOffset + pos), hb.Length);

      // The bytes after the old span are moved up to the new span end. The new length is start
      // plus new span plus that tail.
      if (from2 > 0)
      {
        rear = pos + len;
        Marshal.Copy(rb, 0, (IntPtr)(x + DataOffset + rear), rb.Length);
      }

      lng = pos + len + from2;

      WriteHeader(x, (short)lng, (short)pos, (short)len);
    }

    /// <summary>
    /// Reads all name/value pairs.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <returns>NameValueCollection.</returns>
    unsafe public static NameValueCollection ReadAllNameValues(byte* x)
    {
      return ReadNameValues(x, Encoding.ASCII);
    }

    /// <summary>
    /// Reads the name/value pairs.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <param name="encoding">The encoding.</param>
    /// <returns>NameValueCollection.</returns>
    unsafe public static NameValueCollection ReadNameValues(byte* x, Encoding encoding)
    {
      if (x == null)
      {
        return null;
      }

      var size = ReadSpan(x);
      var head = ReadStart(x);

      // Spans under 8 bytes give null.
      if (size < 8)/* at least:0=1&9=0 */
      {
        return null;
      }

      return Utility.ParseNameValues(x + DataOffset + head, size, encoding);
    }

    /// <summary>
    /// Reads the tail from the start offset.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <returns>System.Byte[].</returns>
    unsafe public static byte[] ReadTail(byte* x)
    {
      var lng = ReadLength(x);
      var head = ReadStart(x);
      // Covers span and remainder together, from start to length. A start of 0 or fewer than 3
      // bytes gives null.
      var len = lng - head;
      if (head == 0 || len < 3)/* at least:a;b*/
      {
        return null;
      }

      var buf = new byte[len];
      Marshal.Copy((IntPtr)(x + DataOffset + head), buf, 0, buf.Length);

      return buf;
    }

    /// <summary>
    /// Reads the remainder after the span.
    /// </summary>
    /// <param name="x">The block.</param>
    /// <returns>System.Byte[].</returns>
    unsafe public static byte[] ReadRemainder(byte* x)
    {
      if (x == null)
      {
        return null;
      }

      var lng = ReadLength(x);
      var offset = ReadSpan(x);
      var head = ReadStart(x);

      // Bytes after the span. For example, length 100, start 10 and span 30 give 60 bytes from
      // offset 40.
      var quesize = lng - head - offset;
      if (quesize < 1)//at least:1
      {
        return null;
      }

      var from = head + offset;

      var que = new byte[quesize];
      Marshal.Copy((IntPtr)(x + DataOffset + from), que, 0, que.Length);

      return que;
    }

    /// <summary>
    /// Clears the start of the block.
    /// </summary>
    /// <param name="x">The block.</param>
    unsafe public static void ClearBlock(byte* x)
    {
      // Zeroes only the first 64 bytes, which covers the header. The connection record and payload
      // stay as they were.
      ulong* i = (ulong*)x;
      for (int d = 0; d < 8; d++)
      {
        *(i + d) = 0;
      }
    }
  }
}
