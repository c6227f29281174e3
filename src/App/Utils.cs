using System;
using System.IO;
using System.Net;
using System.Text;

namespace App
{
	/// <summary>
	/// Site settings helpers: addresses, address ranges, built-in lists and key=value files.
	/// </summary>
	internal static class Utils
	{
		/// <summary>Extensions ASP.NET serves without any setting (lower case, no dot).</summary>
		public static readonly string[] DefaultAspNetExtensions = new string[] { "aspx", "ashx", "asmx", "axd", "rem", "soap", "svc" };

		public static readonly string[] AspxExtensions = DefaultAspNetExtensions;

		public static bool IsIpAddress(string text)
		{
			IPAddress address;
			return !string.IsNullOrEmpty(text) && text.Split('.').Length == 4 && IPAddress.TryParse(text, out address);
		}

		/// <summary>Dotted IPv4 text to a number, first octet in the high byte.</summary>
		public static long IpToLong(string text)
		{
			long value = 0;
			foreach (string part in text.Split('.'))
				value = (value << 8) | byte.Parse(part);
			return value;
		}

		public static string IpToString(uint address)
		{
			return Primitives.FormatAddress(address);
		}

		public static string GetDefaultRoot()
		{
			return "/var/www/default/";
		}

		/// <summary>
		/// An ip.allow / ip.deny entry to the range of addresses it covers: "*", an address, an
		/// address whose last parts are "*" (10.0.*), or "from-to".
		/// </summary>
		public static bool TryParseRange(string entry, out long start, out long end)
		{
			start = 0;
			end = 0;
			if (string.IsNullOrEmpty(entry))
				return false;
			entry = entry.Trim();
			if (entry == "*")
			{
				end = 0xFFFFFFFFL;
				return true;
			}
			int dash = entry.IndexOf('-');
			if (dash > 0)
			{
				string from = entry.Substring(0, dash).Trim();
				string to = entry.Substring(dash + 1).Trim();
				if (!IsIpAddress(from) || !IsIpAddress(to))
					return false;
				start = IpToLong(from);
				end = IpToLong(to);
				return start <= end;
			}
			string[] parts = entry.Split('.');
			if (parts.Length > 4)
				return false;
			for (int i = 0; i < 4; i++)
			{
				string part = i < parts.Length ? parts[i] : "*";
				byte octet = 0;
				if (part == "*")
				{
					start <<= 8;
					end = (end << 8) | 0xFF;
				}
				else if (byte.TryParse(part, out octet) && (i == 0 || parts[i - 1] != "*"))
				{
					start = (start << 8) | octet;
					end = (end << 8) | octet;
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		public static string GetExtension(string path)
		{
			return Primitives.Extension(path);
		}

		public static int WorkerThreadCount()
		{
			return UptimeFormatter.WorkerThreadLimit;
		}

		/// <summary>
		/// Value of "key=value" in a settings stream (key in any case; the last line wins; lines
		/// starting with #, // or ; are comments); "" when absent. The stream is read from its start
		/// and left open.
		/// </summary>
		public static string ReadValue(Stream stream, string key)
		{
			string result = "";
			stream.Position = 0;
			StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true);
			for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
			{
				line = line.Trim();
				if (line.StartsWith("#") || line.StartsWith("//") || line.StartsWith(";"))
					continue;
				int pos = line.IndexOf('=');
				if (pos > 0 && string.Equals(line.Substring(0, pos).Trim(), key, StringComparison.OrdinalIgnoreCase))
					result = line.Substring(pos + 1).Trim();
			}
			stream.Position = 0;
			return result;
		}
	}
}
