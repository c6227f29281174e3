using System;

namespace App
{
	internal static class Helper
	{
		public static long TickCount()
		{
			return C.h();
		}

		public static long GetTickCount()
		{
			return C.h();
		}

		public static bool IsLinux()
		{
			return C.E();
		}

		public static bool GetFileInfo(string path, ref long time, ref long size)
		{
			return Utility.TryGetFileInfo(path, ref time, ref size);
		}

		public static byte[] GetBytes(string text)
		{
			return C.B(text);
		}

		public static DateTime CreateDateTime(long stamp)
		{
			return C.A(stamp);
		}

		public static string GetExtName(string path)
		{
			return C.b(path);
		}

		public static byte[] MergeBuffers(byte[] first, byte[] second)
		{
			return C.a(first, second);
		}

		public static byte[] CompressContentImpl(byte[] data)
		{
			return C.bd(data);
		}
	}
}
