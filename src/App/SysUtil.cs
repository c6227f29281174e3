using System.IO;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace App
{
	internal static class SysUtil
	{
		public delegate void SignalCallback(int signal);

		/// <summary>Runs callback on a thread of its own each time the signal arrives.</summary>
		public static void AddSignalHandler(int signal, SignalCallback callback)
		{
			UnixSignal watched = new UnixSignal(NativeConvert.ToSignum(signal));
			Thread thread = new Thread(() =>
			{
				while (true)
				{
					watched.WaitOne();
					watched.Reset();
					callback(signal);
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}

		public static long TickCount()
		{
			return Primitives.Milliseconds();
		}

		public static long Seconds()
		{
			return HostInfo.CurrentTicks();
		}

		/// <summary>Folder holding jws.conf and os.def: the folder of the worker's executable.</summary>
		public static string ConfigDirectory()
		{
			return Path.GetDirectoryName(typeof(SysUtil).Assembly.Location);
		}

		/// <summary>Value of "key=value" in a settings file; "" when the file or key is absent.</summary>
		public static string ReadConfigValue(string file, string key)
		{
			if (!File.Exists(file))
				return "";
			using (FileStream stream = File.OpenRead(file))
			{
				return Utils.ReadValue(stream, key);
			}
		}
	}
}
