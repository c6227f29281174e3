using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Mono.Unix.Native;

namespace App
{
	/// <summary>
	/// Header collections, file facts and byte helpers shared by the request paths.
	/// </summary>
	internal static class Utility
	{
		/// <summary>A request: its request line (its CRLF may be there or not), the header lines and the blank line.</summary>
		public static byte[] BuildRequest(NameValueCollection headers, byte[] requestLine)
		{
			return Primitives.AsciiBytes(FormatHeaders(headers, Encoding.ASCII.GetString(requestLine).TrimEnd('\r', '\n')));
		}

		public static byte[] Concat(byte[] first, byte[] second)
		{
			return Primitives.Concat(first, second);
		}

		/// <summary>Modification stamp (seconds since the Unix epoch) and size of a file.</summary>
		public static bool TryGetFileInfo(string path, ref long time, ref long length)
		{
			Stat stat;
			if (string.IsNullOrEmpty(path) || Syscall.stat(path, out stat) != 0 || (stat.st_mode & FilePermissions.S_IFMT) != FilePermissions.S_IFREG)
				return false;
			time = stat.st_mtime;
			length = stat.st_size;
			return true;
		}

		public static string GetExtension(string path)
		{
			return Primitives.Extension(path);
		}

		public static byte[] Compress(byte[] data)
		{
			return Primitives.Gzip(data);
		}

		public static DateTime ToDateTime(long stamp)
		{
			return Primitives.FromStamp(stamp);
		}

		public static string GetPlatformInfo()
		{
			return Primitives.Platform();
		}

		/// <summary>
		/// Value of the header line whose name is key (any case), searched in the first length bytes
		/// of the header lines; null when there is none.
		/// </summary>
		public static unsafe byte[] FindValue(byte* data, byte[] key, int length)
		{
			for (int line = 0; line < length; )
			{
				int end = line;
				while (end < length && data[end] != '\n')
					end++;
				int pos = line;
				while (pos - line < key.Length && pos < end && char.ToLowerInvariant((char)data[pos]) == char.ToLowerInvariant((char)key[pos - line]))
					pos++;
				if (pos - line == key.Length)
				{
					while (pos < end && (data[pos] == ' ' || data[pos] == '\t'))
						pos++;
					if (pos < end && data[pos] == ':')
					{
						int start = pos + 1;
						int stop = end;
						while (start < stop && (data[start] == ' ' || data[start] == '\t'))
							start++;
						while (stop > start && (data[stop - 1] == '\r' || data[stop - 1] == ' ' || data[stop - 1] == '\t'))
							stop--;
						byte[] value = new byte[stop - start];
						for (int i = 0; i < value.Length; i++)
							value[i] = data[start + i];
						return value;
					}
				}
				line = end + 1;
			}
			return null;
		}

		/// <summary>"Name: value" lines up to the blank line; other lines are skipped.</summary>
		public static NameValueCollection ParseHeaders(byte[] data)
		{
			if (data == null)
				return new NameValueCollection();
			unsafe
			{
				fixed (byte* p = data)
				{
					return ParseNameValues(p, data.Length, Encoding.ASCII);
				}
			}
		}

		/// <summary>The first line (when not empty), the header lines and the blank line.</summary>
		public static string FormatHeaders(NameValueCollection headers, string firstLine)
		{
			StringBuilder builder = new StringBuilder();
			if (!string.IsNullOrEmpty(firstLine))
				builder.Append(firstLine).Append("\r\n");
			foreach (string key in headers.AllKeys)
			{
				foreach (string value in headers.GetValues(key))
					builder.Append(key).Append(": ").Append(value).Append("\r\n");
			}
			return builder.Append("\r\n").ToString();
		}

		public static unsafe NameValueCollection ParseNameValues(byte* data, int length, Encoding encoding)
		{
			NameValueCollection headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
			string text = encoding.GetString(data, length);
			foreach (string raw in text.Split('\n'))
			{
				string line = raw.TrimEnd('\r');
				if (line.Length == 0)
					break;
				int colon = line.IndexOf(':');
				if (colon > 0)
					headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
			}
			return headers;
		}
	}
}
