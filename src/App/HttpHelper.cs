/*
 * Header and address helpers for HTTP traffic that mostly pass through to Primitives and Utility,
 * plus status-line reading and gzip decompression.
 */
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace App
{
	internal static class HttpHelper
	{
		public static string FormatIpAddress(uint address)
		{
			return Primitives.FormatAddress(address);
		}

		public static int FindHeaderEnd(byte[] data, bool allowBareLf)
		{
			return HeaderHelper.FindHeaderEnd(data, data.Length, allowBareLf);
		}

		/// <summary>The first line from offset (before end), without its CRLF; consumed is its length with the CRLF.</summary>
		public static string ReadStatusLine(byte[] data, int offset, int end, ref int consumed)
		{
			// Example: "HTTP/1.1 200 OK\r\n" at offset 0 finds the LF at 16, sets consumed to 17
			// and returns "HTTP/1.1 200 OK". With no LF before end it returns null and leaves
			// consumed unchanged.
			for (int i = offset; i < end; i++)
			{
				if (data[i] == '\n')
				{
					consumed = i + 1 - offset;
					return Encoding.ASCII.GetString(data, offset, i - offset).TrimEnd('\r');
				}
			}
			return null;
		}

		public static NameValueCollection ParseHeaders(byte[] data)
		{
			return Utility.ParseHeaders(data);
		}

		public static string GetPlatformName()
		{
			return Primitives.Platform();
		}

		public static byte[] BuildHeader(NameValueCollection headers, string statusLine)
		{
			return Primitives.AsciiBytes(Utility.FormatHeaders(headers, statusLine));
		}

		public static int GetHeaderLength(byte[] data, bool allowBareLf)
		{
			return FindHeaderEnd(data, allowBareLf);
		}

		public static unsafe string GetHeaderValue(byte[] data, string name, int offset, int length)
		{
			fixed (byte* p = data)
			{
				// offset plus length must stay inside data, because length bytes are searched from
				// p + offset.
				return Primitives.HeaderValue(p + offset, name, length);
			}
		}

		public static byte[] Unzip(byte[] data)
		{
			using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
			using (MemoryStream output = new MemoryStream())
			{
				// The whole decompressed result is held in memory.
				zip.CopyTo(output);
				return output.ToArray();
			}
		}
	}
}
