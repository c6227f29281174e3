/*
 * Thin wrappers that pass address formatting, header-section scanning and header parsing and
 * formatting on to Primitives and Utility.
 */
using System.Collections.Specialized;

namespace App
{
	internal static class HeaderHelper
	{
		public static string FormatAddress(uint address)
		{
			return Primitives.FormatAddress(address);
		}

		/// <summary>Length of the header section within the first max bytes; 0 when not found.</summary>
		public static unsafe int FindHeaderEnd(byte[] data, int max, bool allowBareLf)
		{
			// Pinning lets the scan read the array directly. max must not exceed data.Length,
			// because the scan reads bytes up to index max-1.
			fixed (byte* p = data)
			{
				return Primitives.HeaderLength(p, max, allowBareLf);
			}
		}

		public static NameValueCollection ParseHeaders(byte[] data)
		{
			return Utility.ParseHeaders(data);
		}

		public static string BuildHeaderText(NameValueCollection headers, string firstLine)
		{
			return Utility.FormatHeaders(headers, firstLine);
		}
	}
}
