/*
 * Keeps process-wide caches of SmoothManifest objects and Mp4Seeker readers keyed by path, each
 * guarded by its own lock. Each lookup first derives a key from the file's size and last-write
 * time, and a key of zero means the file is missing. A cached entry is reused only while its
 * stored key matches the current one; otherwise it is rebuilt and stored, so a changed file is
 * reloaded on the next request. Log messages go through an optional static callback.
 */
using Mono.Unix.Native;
using System.IO;
using System.Collections.Generic;
using Quarino.Httpd;
using App;
using Streaming;
namespace Streaming
{
	internal class MediaCache
	{
		public MediaCache()
		{
		}

		internal delegate void LogCallback(string message);
		private static Dictionary<string, SmoothManifest> manifests = new Dictionary<string, SmoothManifest>();
		private static Dictionary<string, Mp4Seeker> seekers = new Dictionary<string, Mp4Seeker>();
		private static object manifestLock = new object();
		private static object seekerLock = new object();
		/// <summary>
		/// Null by default, in which case Log drops every message.
		/// </summary>
		internal static MediaCache.LogCallback Logger = null;

		~MediaCache()
		{
			foreach (Mp4Seeker ss in seekers.Values)
			{
				ss.Dispose();
			}
		}

		/// <summary>
		/// Returns the client manifest path, or an empty string when the file is missing or
		/// SmoothManifest cannot load it. A failed load stores nothing, so the load is tried again
		/// on every call while the keys differ.
		/// </summary>
		public static string GetClientManifestPath(string path)
		{
			ulong key = MediaCache.ComputeFileKey(path);
			if ((ulong)key < 1uL)
			{
				return "";
			}
			object obj;
			System.Threading.Monitor.Enter(obj = MediaCache.manifestLock);
			string result;
			try
			{
				SmoothManifest manifest = null;
				if (!MediaCache.manifests.TryGetValue(path, out manifest) || manifest.FileKey != key)
				{
					try
					{
						SmoothManifest loaded = new SmoothManifest(path);
						MediaCache.manifests[path] = loaded;
						result = loaded.ClientManifestPath();
					}
					catch
					{
						result = "";
					}
				}
				else
				{
					result = manifest.ClientManifestPath();
				}
			}
			finally
			{
				System.Threading.Monitor.Exit(obj);
			}
			return result;
		}

		/// <summary>
		/// Follows the same cache steps as GetClientManifestPath; returns null for a missing file
		/// or a failed load, otherwise the result of FindVideoByBitrate.
		/// </summary>
		public static VideoTrackInfo GetVideoInfo(string path, long bitrate)
		{
			ulong num = MediaCache.ComputeFileKey(path);
			if ((ulong)num < 1uL)
			{
				return null;
			}
			object obj;
			System.Threading.Monitor.Enter(obj = MediaCache.manifestLock);
			VideoTrackInfo result;
			try
			{
				SmoothManifest manifest = null;
				if (!MediaCache.manifests.TryGetValue(path, out manifest) || manifest.FileKey != num)
				{
					try
					{
						SmoothManifest loaded = new SmoothManifest(path);
						MediaCache.manifests[path] = loaded;
						result = loaded.FindVideoByBitrate(bitrate);
					}
					catch
					{
						result = null;
					}
				}
				else
				{
					result = manifest.FindVideoByBitrate(bitrate);
				}
			}
			finally
			{
				System.Threading.Monitor.Exit(obj);
			}
			return result;
		}

		/// <summary>
		/// Audio counterpart of GetVideoInfo, with the same null results.
		/// </summary>
		public static AudioTrackInfo GetAudioInfo(string path, long bitrate)
		{
			ulong num = MediaCache.ComputeFileKey(path);
			if ((ulong)num < 1uL)
			{
				return null;
			}
			object obj;
			System.Threading.Monitor.Enter(obj = MediaCache.manifestLock);
			AudioTrackInfo result;
			try
			{
				SmoothManifest manifest = null;
				if (!MediaCache.manifests.TryGetValue(path, out manifest) || manifest.FileKey != num)
				{
					try
					{
						SmoothManifest loaded = new SmoothManifest(path);
						MediaCache.manifests[path] = loaded;
						result = loaded.FindAudioByBitrate(bitrate);
					}
					catch
					{
						result = null;
					}
				}
				else
				{
					result = manifest.FindAudioByBitrate(bitrate);
				}
			}
			finally
			{
				System.Threading.Monitor.Exit(obj);
			}
			return result;
		}

		/// <summary>
		/// Only the lookup and the replacement of the seeker happen under seekerLock; the fragment
		/// read runs after the lock is released. Returns null when the seeker cannot be created or
		/// stored.
		/// </summary>
		public static byte[] ReadMediaBytes(string url, int bitrate, long time)
		{
			Mp4Seeker ss;
			ulong num = MediaCache.ComputeFileKey(url);
			object obj;
			System.Threading.Monitor.Enter(obj = MediaCache.seekerLock);
			byte[] result;
			try
			{
				if (!MediaCache.seekers.TryGetValue(url, out ss) || num != ss.Fingerprint)
				{
					// The seeker of the file's older version is closed once it is replaced.
					Mp4Seeker stale = ss;
					try
					{
						ss = new Mp4Seeker(url);
					}
					catch
					{
						result = null;
						return result;
					}
					if (ss == null)
					{
						result = null;
						return result;
					}
					try
					{
						MediaCache.seekers[url] = ss;
						if (stale != null)
						{
							stale.Dispose();
						}
					}
					catch
					{
						result = null;
						return result;
					}
				}
			}
			finally
			{
				System.Threading.Monitor.Exit(obj);
			}
			return ss.ReadFragment(bitrate, time);
		}

		/// <summary>
		/// Returns 0 for a null, empty or nonexistent path; otherwise the key changes whenever the
		/// size or the last-write time does.
		/// </summary>
		public static ulong ComputeFileKey(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return 0uL;
			}
			if (!System.IO.File.Exists(path))
			{
				return 0uL;
			}
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
			long length = fileInfo.Length;
			long num = fileInfo.LastWriteTime.ToFileTime();
			return MediaCache.ComputeKey(length, num);
		}

		/// <summary>
		/// Example: length 1000 and write time 5 hash the string "1000-5"; a negative hash code is
		/// sign-extended, so -1 becomes 18446744073709551615.
		/// </summary>
		public static ulong ComputeKey(long length, long lastWriteTime)
		{
			string text = string.Format("{0}-{1}", length, lastWriteTime);
			return (ulong)text.GetHashCode();
		}

		public static void Log(string message)
		{
			if (MediaCache.Logger == null)
			{
				return;
			}
			MediaCache.Logger(message);
		}
	}
}
