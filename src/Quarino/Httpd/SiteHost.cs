/*
 * Runs the sites of a worker process: Initialize reads the site directory and optional TLS
 * certificate from jws.conf, and Start loads every configured site into HandlerCache, starts
 * request workers on the listeners and watches the control channel. Parent messages on that
 * channel stop or reload a site, request exit or ask for a status reply, and a failed channel
 * shuts the host down. CreateHost makes a site's aspx engine when none exists and records its temp
 * folders for deletion at exit; UnloadSite, UnloadAllHosts and the engine's own unload callback
 * clear it. Request log lines are rate-limited and batched per site in 32 KB buffers shipped to
 * the log broker from the thread pool. ShutdownGracefully runs once under a lock and ends by
 * sending SIGUSR1 to this process, which ends Program's wait loop.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using Mono.Unix.Native;
using jxHost;
using jxAspx;
using App;
using Streaming;

namespace Quarino.Httpd
{
	static class SiteHost
	{
		/// <summary>
		/// Seconds at Start, zero once stopped; DoPeriodicCheck does nothing while it is 1000 or
		/// less.
		/// </summary>
		private static long starttime;
		private static UnixMessageSender BrokerLog;
		private static int parentPid;
		internal static List<QuarinoConstants.ListenerSpec> listeners;
		/// <summary>
		/// Zero once the channel has been closed.
		/// </summary>
		private static int controlChannel;
		private static string ConfigurationDir = "";
		internal static AspxRequestRegistry aspxHelper = new AspxRequestRegistry();
		/// <summary>
		/// App name to temp folders; written under lock(tempDirs) by CreateHost.
		/// </summary>
		private static readonly Dictionary<string, List<string>> tempDirs = new Dictionary<string, List<string>>();
		private static readonly IAspxRequestBroker Aspx_Broker;
		private static readonly NativeSlot aspx;
		private static readonly object shutdownLock = new object();
		private static readonly object siteLock = new object();
		private static readonly object logLock = new object();
		/// <summary>
		/// Only sites with logging enabled have a buffer; guarded by siteLock.
		/// </summary>
		private static Dictionary<string, SiteBuffer> logPools = new Dictionary<string, SiteBuffer>();
		/// <summary>
		/// Start of the current log rate window; requests counts lines accepted in it.
		/// </summary>
		private static long requestsTicks = SysUtil.TickCount();
		private static int requests = 0;
		private static long timerTicks = SysUtil.Seconds();
		private static long lastDoRecycle = SysUtil.Seconds();

		static SiteHost()
		{
			BrokerLog = new UnixMessageSender();
			MediaCache.Logger = new MediaCache.LogCallback(BrokerLog.SendLogLine);
			Aspx_Broker = new AspxRequestBroker(new HostUnloadCallback(OnSiteUnloaded), new WriteSysLogCallback(Log), aspxHelper);
			aspx = new NativeSlot();
			SocketNative.DebugLog = new Action<string>(Log);
		}

		public static bool IsStopping { get; private set; }

		public static bool IsRunning { get; private set; }

		/// <summary>
		/// sites must be a List of ListenerSpec or the cast throws; the channel is made
		/// non-blocking so reads in OnStatusChanged return instead of waiting.
		/// </summary>
		public static void Initialize(int parentPid, int channel, object sites)
		{
			SiteHost.parentPid = parentPid;
			listeners = (List<QuarinoConstants.ListenerSpec>)sites;
			controlChannel = channel;

			SocketNative.SetBlocking(controlChannel, false);

			IsStopping = false;

			string configFile = Path.Combine(SysUtil.ConfigDirectory(), "jws.conf");

			string siteConfigDir = SysUtil.ReadConfigValue(configFile, "SiteConfigDir");
			if (string.IsNullOrEmpty(siteConfigDir))
				throw new Exception("Site configuration file error");
			// A relative setting such as sites becomes the config directory plus sites, then a
			// trailing separator is added so site files can be combined onto it.
			if (!siteConfigDir.StartsWith("/"))
				siteConfigDir = Path.Combine(SysUtil.ConfigDirectory(), siteConfigDir);
			siteConfigDir = Path.GetFullPath(siteConfigDir);
			if (!siteConfigDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				siteConfigDir = siteConfigDir + Path.DirectorySeparatorChar;

			ConfigurationDir = siteConfigDir;

			string certificateFile = SysUtil.ReadConfigValue(configFile, "CertificateFile");
			string keyFile = SysUtil.ReadConfigValue(configFile, "CertificateKeyFile");
			if (!string.IsNullOrEmpty(certificateFile) && !string.IsNullOrEmpty(keyFile))
			{
				try
				{
					// A TLS setup failure is only logged, so startup continues without it.
					SslNative.InitializeSslContext(certificateFile, keyFile);
				}
				catch (Exception ex)
				{
					Log("Initial ssl error:\n" + ex.Message);
				}
			}
		}

		public static bool Start(string _sid)
		{
			if (IsRunning)
				return true;

			// Load configurions
			SiteCatalog Config = new SiteCatalog(ConfigurationDir);
			// With no sites the control channel is closed before throwing, so the parent sees the
			// worker go away.
			if (Config.SiteCount() <= 0)
			{
				SocketNative.Shutdown(controlChannel, 2);
				SocketNative.CloseSocket(controlChannel);
				controlChannel = 0;
				throw new Exception("Can't found site in the configuration Directory!");
			}

			HandlerCache.ClearHandlers();

			for (int i = 0; i < Config.SiteCount(); i++)
			{
				LoadSite(Config.SiteNames()[i]);

				Thread.Sleep(0);
			}
			App.RequestWorker.StartJobs(listeners);

			if (!string.IsNullOrEmpty(_sid))
				Daemonizer.TryDropPrivileges(_sid, true);

			// update startup timestamp.
			starttime = SysUtil.Seconds();

			IsRunning = true;
			IsStopping = false;

			// Armed once running: OnStatusChanged drops (and does not re-arm for) a frame read
			// before that.
			Dispatcher.CanRead(controlChannel, new StatusChangedHandler(OnStatusChanged));

			return IsRunning;
		}

		public static void Shutdown()
		{
			ShutdownGracefully(false);
		}

		/// <summary>
		/// IsRunning and IsStopping are checked before and again inside the lock, so concurrent
		/// callers run the teardown once.
		/// </summary>
		public static void ShutdownGracefully(bool wait)
		{
			if (!IsRunning || IsStopping)
				return;

			App.RequestWorker.draining = true;

			lock (shutdownLock)
			{
				if (!IsRunning)
					return;
				if (IsStopping)
					return;
				IsStopping = true;

				Dispatcher.Flush();

				try
				{
					try
					{
						// With wait, polling lasts 1 s plus up to 120 rounds of 990 ms, about two
						// minutes, until the dispatcher reports no process.
						if (wait)
						{
							Thread.Sleep(1000);
							for (int i = 0; i < 120; i++)
							{
								Thread.Sleep(990);
								if (Dispatcher.ProcessId() < 1)
									break;
							}
						}

						// The channel is closed first so no further commands arrive during
						// teardown.
						if (controlChannel != 0)
						{
							SocketNative.Shutdown(controlChannel, 2);
							SocketNative.CloseSocket(controlChannel);
							controlChannel = 0;
						}

						App.RequestWorker.Shutdown();

						UnloadAllHosts();

						HandlerCache.ClearHandlers();

						NativeWorkerPool.Shutdown();
					}
					catch (ThreadAbortException)
					{
						Thread.ResetAbort();
						return;
					}
					catch
					{
						// do nothing
					}
				}
				finally
				{
					starttime = 0;
					IsRunning = false;

					int tgkid = Syscall.getpid();
					// SIGUSR1 makes Program's SignalHandler set unloaded.
					Syscall.kill(tgkid, Signum.SIGUSR1);

					IsStopping = false;
				}
			}
		}

		/// <summary>
		/// Null when no engine ever recorded folders; otherwise all lists flattened, duplicates
		/// kept.
		/// </summary>
		public static List<string> CollectTempDirs()
		{
			if (tempDirs.Keys.Count < 1)
				return null;

			List<string> ret = new List<string>();
			foreach (List<string> dirs in tempDirs.Values)
			{
				if (dirs == null || dirs.Count < 1)
					continue;
				foreach (string dir in dirs)
				{
					ret.Add(dir);
				}
			}

			return ret;
		}

		/// <summary>
		/// LoadSite returns early when the site file is gone, so reloading a deleted site just
		/// stops it.
		/// </summary>
		private static void ReloadSite(string siteName)
		{
			UnloadSite(siteName);
			LoadSite(siteName);
			Log(string.Format("Load or reload site: {0}", siteName));
		}

		private static void StopSite(string siteName)
		{
			UnloadSite(siteName);
			Log(string.Format("Stop site: {0}", siteName));
		}

		private static void LoadSite(string siteName)
		{
			string file = Path.Combine(ConfigurationDir, siteName);
			if (!File.Exists(file))
				return;

			lock (siteLock)
			{
				// An already registered site is left as is, so a repeated load does not replace
				// its gateway.
				if (HandlerCache.HasHandler(siteName))
					return;

				ConfigFile config = new ConfigFile(file);
				RequestGateway gateway = new RequestGateway(config);
				HandlerCache.RegisterHandler(gateway);

				if (!config.NoLog() && !logPools.ContainsKey(siteName))
				{
					SiteBuffer pool = new SiteBuffer();
					logPools.Add(siteName, pool);
				}
			}
		}

		/// <summary>
		/// The engine is asked to unload, then up to 50 waits of 100 ms (5 s) let OnSiteUnloaded
		/// clear it; if it is still set, it is cleared and released here.
		/// </summary>
		private static void UnloadSite(string siteName)
		{
			lock (siteLock)
			{
				if (ConfigurationDir == "")
					return;

				RequestGateway gateway = HandlerCache.FindHandler(siteName);
				if (gateway == null)
					return;

				if (gateway.GetEngine() != null)
					gateway.GetEngine().UnloadAspxHost();

				for (int i = 0; gateway.GetEngine() != null && i < 50; i++)
					Thread.Sleep(100);

				if (gateway.GetEngine() != null)
				{
					gateway.ApplyEngine(null);
					aspxHelper.ReleaseSite(siteName);
				}

				HandlerCache.UnregisterHandler(siteName);

				if (logPools.ContainsKey(siteName))
					logPools.Remove(siteName);
			}
		}

		/// <summary>
		/// Locking the gateway lets only one caller build its engine; later callers return on
		/// seeing it set. Folders are appended per creation, so each new engine adds to the site's
		/// list.
		/// </summary>
		internal static unsafe void CreateHost(RequestGateway A)
		{
			if (A == null)
				return;

			lock (A)
			{
				if (A.GetEngine() != null)
					return;

				// Create domain!
				try
				{
					IAspxEngine engine = Aspx.CreateAspxEngine(A.GetAppName(), A.GetVirtualRoot(), A.GetPhysicalRoot(), Aspx_Broker);

					// The shared native slot's handles are passed to the engine as plain 64-bit
					// values.
					engine.SetChannels((long)aspx.MutexHandle, (long)aspx.CondVarHandle, (long)aspx.SharedBlock, (long)aspx.SemaphorePtr);
					engine.SetTimeAddress((long)Dispatcher.SharedTicks);

					string[] paths = engine.TempDirPaths;
					if (paths != null && paths.Length > 0)
					lock (tempDirs)
					{
						List<string> list = null;
						if (tempDirs.ContainsKey(A.GetAppName()))
						{
							list = tempDirs[A.GetAppName()];
						}
						if (list == null)
						{
							list = new List<string>();
						}
						foreach (string path in paths)
						{
							list.Add(path);
						}
						tempDirs[A.GetAppName()] = list;
					}

					// After the temp folders are recorded, so a failing entry still has them deleted.
					engine.OwinInit(A.GetSettings().OwinMain());

					A.ApplyEngine(engine);

					Log("Create an application domain. Site name: " + A.GetAppName());
				}
				catch (Exception ex)
				{
					Log(string.Format("Create application host error, the site name is '{0}'{1}{2}", A.GetAppName(), Environment.NewLine, ex.Message));
					A.ApplyEngine(null);

					// The engine is cleared before rethrowing so the next call can try again.
					throw;
				}
			}
		}

		/// <summary>
		/// Each engine gets up to 40 waits of 20 ms (0.8 s) to unload and is then cleared
		/// regardless; unload errors are ignored.
		/// </summary>
		private static void UnloadAllHosts()
		{
			if (HandlerCache.HandlerCount < 1)
				return;

			foreach (RequestGateway item in HandlerCache.Handlers())
			{
				if (item.GetEngine() != null)
				{
					try
					{
						item.GetEngine().UnloadAspxHost();
					}
					catch
					{
					}

					for (int i = 0; i < 40 && item.GetEngine() != null; i++)
						Thread.Sleep(20);

					item.ApplyEngine(null);
				}
			}
		}

		internal static void OnSiteUnloaded(string _siteName, int _processId)
		{
			// During shutdown the teardown clears engines itself, so callbacks are ignored.
			if (IsStopping)
				return;

			RequestGateway fcgi = HandlerCache.FindHandler(_siteName);
			if (fcgi == null || fcgi.GetEngine() == null)
				return;

			fcgi.GetHostKey();
			fcgi.ApplyEngine(null);
			aspxHelper.ReleaseSite(_siteName);
			Log(string.Format("[{0}] Asp.net application domain unloaded.", _siteName));
		}

		/// <summary>
		/// A frame starts with 2 header bytes: the high bit of the first marks a frame and the
		/// other 15 bits give the total length, header included. Example: 0x80 0x0A means 8 more
		/// bytes, the second being the kind and the rest the site name.
		/// </summary>
		private static unsafe void OnStatusChanged(OperationStatus status)
		{
			if (IsStopping || !IsRunning)
				return;

			if (status == OperationStatus.Ok)
			{
				byte[] header = new byte[2];
				long read;
				fixed (byte* ptr = header)
				{
					read = Syscall.read(controlChannel, ptr, 2);
				}

				if (read >= 2)
				{
					if ((header[0] & 0x80) != 0x80)
					{
						// Data without the frame bit is read in one chunk of up to 16000 bytes and
						// dropped.
						byte[] discard = new byte[16000];
						fixed (byte* pointer = discard)
						{
							Syscall.read(controlChannel, pointer, (ulong)discard.Length);
						}
						// not support, or do nothing here
					}
					else
					{
						// The most signal bit set to 1, so need parser the protocol
						int length = 0;
						length += (header[0] & 0x7f) << 8;
						length += header[1];

						if (length >= 3)
						{
							byte[] cmd = new byte[length - 2];
							bool complete = true;
							fixed (byte* pointer = cmd)
							{
								int total = 0;
								int remaining = cmd.Length;
								while (remaining > 0)
								{
									long count = Syscall.read(controlChannel, pointer + total, (ulong)remaining);
									// The channel is non-blocking, so an empty or failed read
									// abandons the partial frame.
									if (count <= 0)
									{
										complete = false;
										break;
									}

									total = total + (int)count;
									remaining = remaining - (int)count;
								}
							}

							if (complete)
							{
								switch ((QuarinoConstants.MessageKind)cmd[1])
								{
									case QuarinoConstants.MessageKind.StopSite:
										string siteName = Encoding.Default.GetString(cmd, 2, cmd.Length - 2);
										StopSite(siteName);
										break;
									case QuarinoConstants.MessageKind.StartSite: // reload
										string reloadName = Encoding.Default.GetString(cmd, 2, cmd.Length - 2);
										try
										{
											ReloadSite(reloadName);
										}
										catch (Exception ex)
										{
											Log("Reload site " + reloadName + " failed: " + ex.Message);
										}
										break;
									case QuarinoConstants.MessageKind.Exit:
										Program.RequestShutdown();
										// Returns without re-arming, so no more control messages
										// are read.
										return;
									case QuarinoConstants.MessageKind.Status:
										// report memory and cpu usage
										byte[] response = new byte[12];
										// Reply layout: 0x80, total length 12, 0, the Status kind,
										// then memory MB and CPU seconds as ints in native byte
										// order.
										response[0] = 0x80;
										response[1] = (byte)response.Length;
										response[2] = 0;
										response[3] = (byte)QuarinoConstants.MessageKind.Status;
										fixed (byte* pointer = response)
										{
											*((int*)(pointer + 4)) = ProcessStats.GetMemoryMb();
											*((int*)(pointer + 8)) = ProcessStats.GetCpuSeconds();
											Syscall.write(controlChannel, pointer, (ulong)response.Length);
										}
										break;
								}
							}
						}
					}
				}
			}

			// Failed, including EOF from the watcher, shuts down and does not re-arm; every other
			// status re-arms the read.
			if (status == OperationStatus.Failed)
			{
				Shutdown();
				return;
			}

			Dispatcher.CanRead(controlChannel, new StatusChangedHandler(OnStatusChanged));
		}

		/// <summary>
		/// Within a window of 3000 ticks, once more than 100 have passed, a rate above 1000 lines
		/// per 1000 ticks drops the line; example: 450 lines after 400 ticks gives 1125, so it is
		/// dropped and not counted.
		/// </summary>
		internal static void WriteRequestLog(string siteName, string a, string B, string b, string C, string c, string D)
		{
			// Log Restricting.
			long curTick = SysUtil.TickCount();
			long lastReset = requestsTicks;
			int diff = (int)(curTick - lastReset);

			// 3s window
			if (diff >= 3000)
			{
				requestsTicks = curTick;
				requests = 0;
			}
			else if (diff > 100)
			{
				int rate = requests * 1000 / diff;
				if (rate > 1000)
				{
					// record logs too heavy, stop log.
					return;
				}
			}
			requests = requests + 1;

			string path = C;
			// The second path is appended with an arrow only when it differs from the first.
			if (c != C)
				path = path + "-->" + c;

			// Report without ip.
			string record = string.Format(@"{0} {1} {2} {3} {4}", a, B, b, path, D);

			record = string.Format(@"{0}:  {1}{2}", Dispatcher.LastTime().ToString(@"MM-dd HH:mm:ss"), record, Environment.NewLine);

			AppendLog(siteName, record);
		}

		/// <summary>
		/// The buffer is found under siteLock, then filled under its own lock. It is flushed before
		/// appending when the text would not fit or when it is older than 30000 ticks and holds
		/// over 10 bytes, so a stale buffer goes out only when the next line arrives.
		/// </summary>
		static void AppendLog(string siteName, string text)
		{
			if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(siteName))
				return;
			SiteBuffer pool;
			lock (siteLock)
			{
				if (!logPools.TryGetValue(siteName, out pool))
					return;
			}

			lock (pool)
			{
				byte[] data = Encoding.Default.GetBytes(text);

				// out of buffer!
				if (data.Length + pool.Length >= pool.Buffer.Length || SysUtil.TickCount() - pool.LastWriteTicks > 30 * 1000 && pool.Length > 10)
				{
					// we need start a thread to write data!
					if (BrokerLog != null)
					{
						// The filled part is copied before clearing, so the pool thread sends data
						// that is no longer changed.
						byte[] write = new byte[pool.Length];
						System.Buffer.BlockCopy(pool.Buffer, 0, write, 0, write.Length);
						LogEntry entry = new LogEntry() { Data = write, SiteName = siteName };

						ThreadPool.UnsafeQueueUserWorkItem(new WaitCallback(SendLogEntry), entry);
					}

					// clear
					Array.Clear(pool.Buffer, 0, pool.Buffer.Length);
					pool.Length = 0;
					pool.LastWriteTicks = SysUtil.TickCount();
				}

				System.Buffer.BlockCopy(data, 0, pool.Buffer, pool.Length, data.Length);
				pool.Length = pool.Length + data.Length;
			}
		}

		static void SendLogEntry(object state)
		{
			if (state == null || BrokerLog == null)
				return;

			LogEntry sender = (LogEntry)state;
			BrokerLog.SendLogWithPayload(sender.SiteName, sender.Data, (ushort)sender.Data.Length);
		}

		public static void Log(string message)
		{
			// The sender is created on demand if it is missing.
			if (BrokerLog == null)
				BrokerLog = new UnixMessageSender();

			if (BrokerLog != null)
				BrokerLog.SendLogLine(message);
		}

		/// <summary>
		/// Calls are dropped from builds without the DEBUG symbol.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		internal static void DebugLog(string message)
		{
			Log(message);
		}

		internal static void RunPeriodicCheck()
		{
			// Runs at most once per 3 units of NextSampleTicks; exceptions are swallowed.
			if (App.RequestWorker.NextSampleTicks - timerTicks < 3)
				return;
			timerTicks = App.RequestWorker.NextSampleTicks;

			try
			{
				DoPeriodicCheck();
			}
			catch
			{
			}
		}

		private static void DoPeriodicCheck()
		{
			if (starttime <= 1000)
				return;

			if (App.RequestWorker.LastSampleTicks < 1000)
				return;

			// The parent process changed, so get out!
			if (Syscall.getppid() != parentPid)
			{
				Shutdown();
				return;
			}

			long curTime = App.RequestWorker.NextSampleTicks;

			// in 5 minutes, do recycle()
			if (curTime - lastDoRecycle > 300)
			{
				lastDoRecycle = curTime;
				FileCache.Sweep();
			}
			FileCache.FlushPending();
		}

		public static void FlushLog()
		{
			if (BrokerLog != null)
				BrokerLog.SendKillSignal();
		}

		private class SiteBuffer
		{
			/// <summary>
			/// Bytes used in Buffer; LastWriteTicks is the time of creation or the last flush.
			/// </summary>
			public int Length;
			public byte[] Buffer = new byte[32768];
			public long LastWriteTicks = SysUtil.TickCount();
		}

		/// <summary>
		/// Memory and CPU figures are cached and refreshed at most once per 60 units of
		/// NextSampleTicks, shared by both getters.
		/// </summary>
		private static class ProcessStats
		{
			static long lastMemTime;
			static int _mem;
			static int _cpu;
			static readonly Process p = Process.GetCurrentProcess();

			static void UpdateMemoryUsageCache()
			{
				long curTime = App.RequestWorker.NextSampleTicks;
				if (curTime - lastMemTime < 60)
					return;

				lastMemTime = curTime;

				try
				{
					// Example: a 268435456-byte working set reports 256 MB; CPU milliseconds are
					// divided by 1000 into whole seconds.
					_mem = (int)(p.WorkingSet64 / 1024 / 1024);
					_cpu = (int)(p.TotalProcessorTime.TotalMilliseconds / 1000);
				}
				catch
				{
				}
			}

			public static int GetMemoryMb()
			{
				UpdateMemoryUsageCache();
				return _mem;
			}

			public static int GetCpuSeconds()
			{
				UpdateMemoryUsageCache();
				return _cpu;
			}
		}

		private struct LogEntry
		{
			public string SiteName;
			public byte[] Data;
		}
	}
}
