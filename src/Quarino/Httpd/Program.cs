/*
 * Entry point of a worker process started by a parent: it parses listener descriptors and the
 * control channel from its arguments, starts SiteHost, then sleeps until a signal, a control
 * message or a periodic check sets unloaded. SIGINT, SIGTERM, SIGUSR1 and SIGUSR2 go to
 * SignalHandler, and the wait loop also calls it with 0 to check the parent and the host. Once the
 * loop ends, a crash shuts down at once; otherwise a foreground Restore thread shuts the host down
 * for up to 6 s, the recorded temp directories are deleted and the process exits. An unhandled
 * terminating exception is logged, marks the crash and sends SIGUSR1 to this process.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.IO;
using Mono.Unix.Native;
using App;
using Streaming;

namespace Quarino.Httpd
{
	static class Program
	{
		private static int ParentId;
		private static bool crashed;
		private static int controlChannel;
		/// <summary>
		/// Volatile because signal handlers and other threads set it while Main polls it.
		/// </summary>
		private static volatile bool unloaded;
		private static bool exit;
		/// <summary>
		/// Passed as the wait flag of ShutdownGracefully; true makes it wait for the dispatcher
		/// before tearing down.
		/// </summary>
		private static bool restoreCoreSerer;

		internal static void Log(string message)
		{
			SiteHost.Log(message);
		}

		public static void Main(string[] args)
		{
			// A parent id of 0 or 1 is refused: the worker needs a live parent, not adoption by
			// init.
			ParentId = Syscall.getppid();
			if (ParentId < 2)
				throw new Exception("** Parent process pid=" + ParentId + ".");
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHandler);
			string listensList = args[0];
			// Listeners are joined by '-' and their fields by '.'. The first field is the listening
			// descriptor and the second the TLS flag; descriptors below 3 are dropped.
			string[] items = listensList.Split('-');

			List<QuarinoConstants.ListenerSpec> listeners = new List<QuarinoConstants.ListenerSpec>();
			{
				// 5.0-6.1
				foreach (string item in items)
				{
					string[] parts = item.Split('.');
					if (parts.Length < 2)
						continue;

					QuarinoConstants.ListenerSpec listener = new QuarinoConstants.ListenerSpec();
					// int.Parse throws on a non-numeric descriptor, ending Main; for 5.0-6.1 this
					// yields descriptor 5 without TLS and 6 with TLS.
					listener.Descriptor = int.Parse(parts[0]);

					if (listener.Descriptor >= 3)
					{
						// Only exactly "1" turns TLS on.
						listener.Secure = parts[1] == "1";

						listeners.Add(listener);
					}
				}
			}

			controlChannel = int.Parse(args[1]);
			SiteHost.Initialize(Syscall.getppid(), controlChannel, listeners);

			// An empty id skips the privilege drop in Start.
			if (!SiteHost.Start(""))
				return;

			{
				try
				{
					// Catch -2 (SIGINT) signals for (ctrl + c) pressed.
					SysUtil.AddSignalHandler(2, new SysUtil.SignalCallback(SignalHandler));

					// Catch -15 (SIGTERM) signals.
					SysUtil.AddSignalHandler(15, new SysUtil.SignalCallback(SignalHandler));

					// Catch -10 (SIGUSR1) signals for reload
					SysUtil.AddSignalHandler(10, new SysUtil.SignalCallback(SignalHandler));

					// Catch -12 SIGUSR2 signals
					SysUtil.AddSignalHandler(12, new SysUtil.SignalCallback(SignalHandler));
					// Rinter reaches 8 on the ninth 400 ms sleep, then every eighth, so the health
					// check runs about every 3.2 s.
					int Rinter = 0;
					while (!unloaded)
					{
						Thread.Sleep(400);
						if (Rinter >= 8)
						{
							Rinter = 0;
							SignalHandler(0);
						}
						Rinter = Rinter + 1;
					}
				}
				catch
				{ }

				if (crashed)
				{
					SiteHost.Shutdown();
					NativeWorkerPool.Shutdown();
					return;
				}
				else
				{
					// fireup restore thread
					Thread Restore = null;
					try
					{
						Restore = new Thread(new ThreadStart(Program.Restore));
						// Foreground so the process stays up while the host shuts down.
						Restore.IsBackground = false;
						Restore.Start();
					}
					catch
					{
						Restore = null;
					}

					try
					{
						// Restore gets 6 s; Restore itself resets the abort it receives.
						if (Restore != null && !Restore.Join(6000))
							Restore.Abort();
					}
					catch
					{ }

					// doing some dispose.
					NativeWorkerPool.Shutdown();

					// clear temp files.
					List<string> dirs = SiteHost.CollectTempDirs();
					if (dirs != null && dirs.Count > 0)
					{
						foreach (string dir in dirs)
						{
							if (string.IsNullOrEmpty(dir))
								continue;

							try
							{
								if (!Directory.Exists(dir))
									continue;

								Directory.Delete(dir, true);
							}
							catch (ThreadAbortException)
							{
								// An abort stops the cleanup but lets the process still reach
								// Exit.
								Thread.ResetAbort();
								break;
							}
							catch
							{
							}
						}
					}

					Environment.Exit(0);
				}
			}
		}

		private static void Restore()
		{
			if (SiteHost.IsRunning)
				try
				{
					SiteHost.ShutdownGracefully(restoreCoreSerer);
				}
				catch (ThreadAbortException)
				{
					Thread.ResetAbort();
				}
		}

		/// <summary>
		/// The first call wins; it also asks the shutdown to wait for the dispatcher.
		/// </summary>
		public static void RequestShutdown()
		{
			if (unloaded == true)
				return;

			unloaded = true;
			restoreCoreSerer = true;
		}

		#region Exception handlers
		private static void ExceptionHandler(object sender, UnhandledExceptionEventArgs a)
		{
			StringBuilder sb = new StringBuilder();

			// Store the exception information to the log file
			Exception ex = (Exception)a.ExceptionObject;
			sb.AppendLine();
			sb.AppendLine("======Quarino Httpd Error =======");
			sb.AppendLine("Exception message: " + ex.Message);
			sb.AppendLine("Excetion Type name: " + ex.GetType().Name);
			sb.AppendLine("IsTermination: " + a.IsTerminating.ToString());
			sb.AppendLine();
			sb.AppendLine(ex.ToString());
			sb.AppendLine();

			Program.Log(sb.ToString());

			if (a.IsTerminating)
			{
				crashed = true;
				// SIGUSR1 reaches SignalHandler, which ends the wait loop, and crashed then skips
				// the graceful path; if the signal cannot be sent, the channel is closed and the
				// process exits here.
				int r = Syscall.kill(Syscall.getpid(), Signum.SIGUSR1);
				if (r != 0)
				{
					if (controlChannel != 0)
					{
						SocketNative.Shutdown(controlChannel, 2);
						SocketNative.CloseSocket(controlChannel);
					}

					NativeWorkerPool.Shutdown();
					Environment.Exit(0);
				}
			}
		}

		private static void SignalHandler(int signal)
		{
			Signum sig = (Signum)signal;
			switch (sig)
			{
				case Signum.SIGUSR1: // recyle
					unloaded = true;
					break;
				case Signum.SIGUSR2:
					unloaded = true;
					restoreCoreSerer = true;
					break;
				case Signum.SIGINT:
				case Signum.SIGTERM:
					exit = true;
					unloaded = true;
					break;
				// Signal 0 from the wait loop lands here; kill with signal 0 only tests that the
				// parent still exists.
				default:
					if (crashed)
						unloaded = true;

					// Exit if the parent process is gone or has changed.
					if (Syscall.kill(ParentId, 0) != 0 || ParentId != Syscall.getppid())
						unloaded = true;

					if (!SiteHost.IsRunning)
						unloaded = true;

					break;
			}
		}
		#endregion
	}
}
