namespace App
{
	internal static class HostInfo
	{
		public static long MaxConnections()
		{
			return C.K();
		}

		/// <summary>Seconds, the same clock as Dispatcher.Seconds().</summary>
		public static long CurrentTicks()
		{
			return C.h() / 1000L;
		}

		public static unsafe int ParseRequest(byte* data, int length, bool allowBareLf)
		{
			return C.A(data, length, allowBareLf);
		}

		public static string PlatformName()
		{
			return C.a();
		}
	}
}
