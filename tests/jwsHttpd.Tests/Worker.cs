using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JwsHttpd.Tests
{
	/// <summary>
	/// A worker started through the stand-in master (stubs/jws.py) in a folder of its own: the
	/// built jwsHttpd.exe, os.def, a jws.conf and the site files the test writes.
	/// </summary>
	public sealed class Worker : IDisposable
	{
		public readonly string Folder;
		public readonly string Www;
		public int Port;
		private Process master;
		private readonly List<string> output = new List<string>();

		public Worker(params string[] sites)
		{
			Folder = Path.Combine(Path.GetTempPath(), "jws-" + Guid.NewGuid().ToString("N"));
			Www = Path.Combine(Folder, "www");
			Directory.CreateDirectory(Path.Combine(Folder, "sites"));
			Directory.CreateDirectory(Www);
			foreach (string name in new[] { "jwsHttpd.exe", "os.def" })
				File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Folder, name));
			File.WriteAllText(Path.Combine(Folder, "jws.conf"), "SiteConfigDir=sites\n");
			for (int i = 0; i < sites.Length; i++)
				Site("site" + i, sites[i]);
		}

		/// <summary>Adds lines to jws.conf.</summary>
		public void Conf(string lines)
		{
			File.AppendAllText(Path.Combine(Folder, "jws.conf"), lines);
		}

		/// <summary>Writes a site file; "{www}" stands for the folder the site serves.</summary>
		public void Site(string name, string text)
		{
			File.WriteAllText(Path.Combine(Folder, "sites", name), text.Replace("{www}", Www));
		}

		public string File_(string path, string text)
		{
			return File_(path, Encoding.UTF8.GetBytes(text));
		}

		public string File_(string path, byte[] data)
		{
			string full = Path.Combine(Www, path);
			Directory.CreateDirectory(Path.GetDirectoryName(full));
			File.WriteAllBytes(full, data);
			return full;
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static string Repo()
		{
			string dir = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "stubs", "jws.py")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}

		/// <summary>Starts the master with one listener on 127.0.0.1 per port (0 picks a free one).</summary>
		public Worker Start(params int[] ports)
		{
			if (ports.Length == 0)
				ports = new[] { 0 };
			return StartOn(ports.Select(p => "127.0.0.1:" + (p == 0 ? FreePort() : p)).ToArray());
		}

		/// <summary>Starts the master with the listeners given as host:port[:tls].</summary>
		public Worker StartOn(params string[] listens)
		{
			Port = int.Parse(listens[0].Split(':')[1]);
			ProcessStartInfo info = new ProcessStartInfo("python3", "-u " + Path.Combine(Repo(), "stubs", "jws.py") + " --exe " + Path.Combine(Folder, "jwsHttpd.exe") + " " + string.Join(" ", listens))
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			master = Process.Start(info);
			master.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
			master.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
			master.BeginOutputReadLine();
			master.BeginErrorReadLine();
			WaitFor("worker pid");
			return this;
		}

		public string Output()
		{
			lock (output)
				return string.Join("\n", output);
		}

		/// <summary>Waits until the master printed a line holding text; returns that line.</summary>
		public string WaitFor(string text, int ms = 15000)
		{
			for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < ms; Thread.Sleep(50))
			{
				lock (output)
				{
					string line = output.FirstOrDefault(l => l.Contains(text));
					if (line != null)
						return line;
				}
			}
			throw new TimeoutException("no '" + text + "' in:\n" + Output());
		}

		/// <summary>Types a command on the master's standard input.</summary>
		public void Command(string line)
		{
			master.StandardInput.WriteLine(line);
			master.StandardInput.Flush();
		}

		/// <summary>Waits for the master (and so the worker) to end; returns the exit code.</summary>
		public int WaitExit(int ms = 20000)
		{
			Assert(master.WaitForExit(ms), "master did not end:\n" + Output());
			master.WaitForExit();
			return master.ExitCode;
		}

		public int WorkerPid()
		{
			return int.Parse(WaitFor("worker pid").Split(' ').Last());
		}

		private static void Assert(bool condition, string message)
		{
			if (!condition)
				throw new Exception(message);
		}

		public Response Get(string path, string headers = "", int port = 0, string host = "localhost")
		{
			return Http.Send(port == 0 ? Port : port, "GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\nConnection: close\r\n" + headers + "\r\n");
		}

		public void Dispose()
		{
			if (master != null && !master.HasExited)
			{
				try
				{
					Command("exit");
					if (!master.WaitForExit(10000))
						master.Kill();
				}
				catch
				{
				}
			}
			try
			{
				Directory.Delete(Folder, true);
			}
			catch
			{
			}
		}
	}
}
