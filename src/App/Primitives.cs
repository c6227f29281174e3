using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Mono.Unix.Native;

namespace App
{
	/// <summary>
	/// Low level helpers of the worker: request parsing on the native block, addresses, stamps,
	/// gzip, platform facts and the clock.
	/// </summary>
	internal static class Primitives
	{
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		private static string platform;

		/// <summary>Largest number of descriptors this process may open.</summary>
		public static long MaxDescriptors()
		{
			long max = Syscall.sysconf(SysconfName._SC_OPEN_MAX);
			return max > 0 ? max : 1024L;
		}

		/// <summary>IPv4 address (first octet in the high byte) to dotted text.</summary>
		public static string FormatAddress(uint address)
		{
			return string.Format("{0}.{1}.{2}.{3}", address >> 24, (address >> 16) & 0xff, (address >> 8) & 0xff, address & 0xff);
		}

		/// <summary>Stamp (seconds since the Unix epoch) to a UTC time.</summary>
		public static DateTime FromStamp(long stamp)
		{
			return Epoch.AddSeconds(stamp);
		}

		/// <summary>Time to its stamp (seconds since the Unix epoch).</summary>
		public static long ToStamp(DateTime time)
		{
			return (long)(time.ToUniversalTime() - Epoch).TotalSeconds;
		}

		/// <summary>
		/// Length of the header section, up to and with the blank line; 0 while it is incomplete.
		/// With allowBareLf a blank line of two LFs also ends it.
		/// </summary>
		public static unsafe int HeaderLength(byte* data, int length, bool allowBareLf)
		{
			for (int i = 0; i + 1 < length; i++)
			{
				if (data[i] != '\n')
					continue;
				if (i + 2 < length && data[i + 1] == '\r' && data[i + 2] == '\n' && i > 0 && data[i - 1] == '\r')
					return i + 3;
				if (allowBareLf && data[i + 1] == '\n')
					return i + 2;
			}
			return 0;
		}

		/// <summary>Value of the header line named name in the first length bytes, or null.</summary>
		public static unsafe string HeaderValue(byte* data, string name, int length)
		{
			byte[] value = Utility.FindValue(data, AsciiBytes(name), length);
			return value == null ? null : Encoding.ASCII.GetString(value);
		}

		/// <summary>
		/// The request line, without its CRLF. offset is set to the start of the header lines, or
		/// 0 when the request line is followed by the blank line.
		/// </summary>
		public static unsafe byte[] RequestLine(byte* data, int length, ref int offset)
		{
			for (int i = 0; i + 1 < length; i++)
			{
				if (data[i] != '\r' || data[i + 1] != '\n')
					continue;
				byte[] line = new byte[i];
				for (int j = 0; j < i; j++)
					line[j] = data[j];
				offset = (i + 3 < length && data[i + 2] == '\r' && data[i + 3] == '\n') ? 0 : i + 2;
				return line;
			}
			return null;
		}

		/// <summary>
		/// Length of the method token of a request line "METHOD target HTTP/x.y" (trailing blanks
		/// are cut off); 0 when the line does not have that form.
		/// </summary>
		public static int MethodLength(ref byte[] line)
		{
			int end = line.Length;
			while (end > 0 && (line[end - 1] == ' ' || line[end - 1] == '\t'))
				end--;
			if (end != line.Length)
				Array.Resize(ref line, end);
			int method = 0;
			while (method < end && ((line[method] >= 'A' && line[method] <= 'Z') || (line[method] >= 'a' && line[method] <= 'z')))
				method++;
			if (method == 0 || method >= end || line[method] != ' ' || end < method + 11)
				return 0;
			if (line[end - 9] != ' ' || string.Compare(Encoding.ASCII.GetString(line, end - 8, 5), "HTTP/", true) != 0)
				return 0;
			return method;
		}

		/// <summary>Joins two buffers; either may be null.</summary>
		public static byte[] Concat(byte[] first, byte[] second)
		{
			if (first == null)
				return second ?? new byte[0];
			if (second == null)
				return first;
			byte[] result = new byte[first.Length + second.Length];
			Buffer.BlockCopy(first, 0, result, 0, first.Length);
			Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
			return result;
		}

		/// <summary>Platform text for the Server header, such as "(Linux)".</summary>
		public static string Platform()
		{
			if (platform == null)
			{
				Utsname name;
				platform = "(" + (Syscall.uname(out name) == 0 ? name.sysname : "Unix") + ")";
			}
			return platform;
		}

		/// <summary>Extension of a file name or path without its dot; "" when it has none.</summary>
		public static string Extension(string path)
		{
			if (path == null)
				return null;
			string name = path.Substring(path.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
			int dot = name.LastIndexOf('.');
			return dot < 0 ? "" : name.Substring(dot + 1);
		}

		public static byte[] AsciiBytes(string text)
		{
			return Encoding.ASCII.GetBytes(text);
		}

		/// <summary>gzip of the data.</summary>
		public static byte[] Gzip(byte[] data)
		{
			using (MemoryStream output = new MemoryStream())
			{
				using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
				{
					zip.Write(data, 0, data.Length);
				}
				return output.ToArray();
			}
		}

		public static bool IsLinux()
		{
			return Platform() == "(Linux)";
		}

		/// <summary>Folder holding os.def, with a trailing separator.</summary>
		public static string ConfigFolder()
		{
			return SysUtil.ConfigDirectory() + Path.DirectorySeparatorChar;
		}

		/// <summary>Milliseconds since the Unix epoch.</summary>
		public static long Milliseconds()
		{
			return (DateTime.UtcNow.Ticks - Epoch.Ticks) / TimeSpan.TicksPerMillisecond;
		}
	}
}
