/*
 * Reports the descriptor limit, a seconds clock, header-section length and the platform name, each
 * through Primitives.
 */
namespace App
{
	internal static class HostInfo
	{
		public static long MaxConnections()
		{
			return Primitives.MaxDescriptors();
		}

		/// <summary>Seconds, the same clock as Dispatcher.Seconds().</summary>
		public static long CurrentTicks()
		{
			// Integer division truncates, so 1999 ms gives 1.
			return Primitives.Milliseconds() / 1000L;
		}

		public static unsafe int ParseRequest(byte* data, int length, bool allowBareLf)
		{
			return Primitives.HeaderLength(data, length, allowBareLf);
		}

		public static string PlatformName()
		{
			return Primitives.Platform();
		}
	}
}
