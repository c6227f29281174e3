/*
 * Forwards clock, platform, file-fact, text, buffer and gzip calls to Primitives and Utility.
 */
using System;

namespace App
{
	internal static class Helper
	{
		public static long TickCount()
		{
			// Milliseconds since the Unix epoch. GetTickCount below reads the same clock.
			return Primitives.Milliseconds();
		}

		public static long GetTickCount()
		{
			return Primitives.Milliseconds();
		}

		public static bool IsLinux()
		{
			return Primitives.IsLinux();
		}

		public static bool GetFileInfo(string path, ref long time, ref long size)
		{
			// Returns false for an empty path, a failed stat or anything that is not a regular
			// file, and then leaves time and size as they were. time is in seconds since the Unix
			// epoch.
			return Utility.TryGetFileInfo(path, ref time, ref size);
		}

		public static byte[] GetBytes(string text)
		{
			return Primitives.AsciiBytes(text);
		}

		public static DateTime CreateDateTime(long stamp)
		{
			return Primitives.FromStamp(stamp);
		}

		public static string GetExtName(string path)
		{
			return Primitives.Extension(path);
		}

		public static byte[] MergeBuffers(byte[] first, byte[] second)
		{
			return Primitives.Concat(first, second);
		}

		public static byte[] CompressContentImpl(byte[] data)
		{
			return Primitives.Gzip(data);
		}
	}
}
