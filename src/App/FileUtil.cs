using System;

namespace App
{
	internal static class FileUtil
	{
		/// <summary>Now in seconds, the Dispatcher clock.</summary>
		public static long I()
		{
			return HostInfo.CurrentTicks();
		}

		public static int j()
		{
			return Environment.ProcessorCount;
		}
	}
}
