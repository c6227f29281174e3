/*
 * Screens and routes HTTP requests for one configured site. It matches a binding by port, address,
 * host name and path, refuses clients outside the allowed address ranges and requests that fail
 * its pattern checks, rewrites URLs, and maps virtual paths to files under the site's physical
 * root. The constructor takes everything from a ConfigFile, and ApplyEngine later attaches an
 * ASP.NET engine that supplies the host key, upload limit and extra handled extensions. Shared
 * state is split by lock: engineLock guards the engine and the extension list, lock(this) guards
 * the resolve cache, and separate reader-writer locks guard the request verdict cache and the
 * stored access results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using jxHost;
using App;
using Quarino.Httpd;
using Streaming;

namespace App
{
	internal sealed class RequestGateway
	{
		/// <summary>
		/// Parallel arrays with one slot per configured rewrite rule, read at the same index i. A
		/// malformed rule leaves an empty pattern and replacement, which TryRewrite skips. All
		/// three stay null when no rules are configured.
		/// </summary>
		private readonly string[] rewritePatterns;
		private readonly string[] rewriteReplacements;
		private readonly bool[] rewriteIgnoreCase;
		/// <summary>
		/// Inclusive client address ranges, built once by BuildAllowedRanges with deny entries
		/// already cut out of them.
		/// </summary>
		private readonly AddressRange[] allowedRanges;
		/// <summary>
		/// Tried in order by ResolveFile, so the earliest name that exists in a directory wins.
		/// </summary>
		private readonly string[] indexFiles;
		private IAspxEngine engine;
		public Action<long> processRequest;
		/// <summary>
		/// Dispatcher.Ticks value at the last look at the offline file, so GetOfflinePage does not
		/// hit the disk on every call.
		/// </summary>
		private long offlineCheckTicks;
		private byte[] offlinePage;
		/// <summary>
		/// Copied from the attached engine, and reset to 0 when the engine is detached.
		/// </summary>
		private int hostKey;
		/// <summary>
		/// Request size limit in bytes set by ApplyMaxRequestLength; it stays 0 until an engine is
		/// attached.
		/// </summary>
		private int uploadLimit;
		private bool enabled;
		private bool useGzip;
		private ConfigFile settings;
		private string appName;
		private string virtualRoot;
		private string physicalRoot;
		/// <summary>
		/// Each entry has the form root + directory + '/', and IsUnderDeniedPrefix compares it
		/// case-insensitively.
		/// </summary>
		private readonly ArrayList deniedPrefixes = new ArrayList();
		private readonly List<PathRule> pathRules = new List<PathRule>();
		private readonly List<string> extensions = new List<string>();
		private readonly string offlineFilePath = "";
		private readonly ReaderWriterLockSlim engineLock = new ReaderWriterLockSlim();
		/// <summary>
		/// Holds only successful resolutions, keyed by request.path and guarded by lock(this).
		/// </summary>
		private readonly Dictionary<string, ResolvedFile> resolveCache = new Dictionary<string, ResolvedFile>();
		/// <summary>
		/// A request's verdict keyed by the hash of its joined fields; true means forbidden.
		/// </summary>
		private readonly Dictionary<int, bool> requestCache = new Dictionary<int, bool>(20000);
		private readonly ReaderWriterLockSlim requestCacheLock = new ReaderWriterLockSlim();
		private readonly ReaderWriterLockSlim accessLock = new ReaderWriterLockSlim();
		/// <summary>
		/// Keeps the first result stored for each key; later stores for the same key are ignored.
		/// </summary>
		private readonly Dictionary<int, AccessResult> accessResults = new Dictionary<int, AccessResult>();
		private readonly object offlineLock = new object();

		/// <summary>
		/// CheckRequest allows a GET for these extensions before any of the later checks run; the
		/// URL is lowercased first, so the lowercase entries cover any case.
		/// </summary>
		private static readonly string[] StaticExtensions = new string[]
		{
			"gif", "bmp", "jpg", "png", "html", "htm", "js", "css", "txt", "doc", "swf", "flv", "rmvb", "mp3", "wmv"
		};

		private static readonly string[] DeniedExtensions = new string[]
		{
			"config", "conf", "asax", "ism", "ismc", "ismv", "isma"
		};

		public RequestGateway(ConfigFile config)
		{
			SetSettings(config);
			SetAppName(config.SiteName());
			SetVirtualRoot(config.RootUrl());
			SetPhysicalRoot(config.RootDirectory());
			offlineFilePath = Path.Combine(GetPhysicalRoot(), "app_offline.htm");
			SetUseGzip(config.UseGzip());
			SetEnabled(config.KeepAlive());
			string root = GetVirtualRoot();
			// Drops a trailing slash so the prefixes join cleanly, for example root "/app/" gives
			// "/app/bin/" and not "/app//bin/".
			if (root[root.Length - 1] == '/')
			{
				root = root.Substring(0, root.Length - 1);
			}
			deniedPrefixes.Add(root + "/bin/");
			deniedPrefixes.Add(root + "/app_code/");
			deniedPrefixes.Add(root + "/app_data/");
			ArrayList denyDirs = config.DenyDirs();
			if (denyDirs != null)
			{
				foreach (string dir in denyDirs)
				{
					string prefix = $"{root}/{dir}";
					// The trailing slash makes a deny entry "logs" match "/app/logs/x" but not
					// "/app/logsold/x".
					if (prefix[prefix.Length - 1] != '/')
					{
						prefix += "/";
					}
					deniedPrefixes.Add(prefix);
				}
			}
			if (config.Indexes() == null)
			{
				indexFiles = new string[20]
				{
					"index.aspx",
					"Index.aspx",
					"default.aspx",
					"Default.aspx",
					"index.htm",
					"Index.htm",
					"default.htm",
					"Default.htm",
					"index.html",
					"Index.html",
					"default.html",
					"Default.html",
					"index.php",
					"Index.php",
					"default.php",
					"Default.php",
					"index.cgi",
					"Index.cgi",
					"default.cgi",
					"Default.cgi"
				};
			}
			else
			{
				indexFiles = config.Indexes();
			}
			if (config.RewriteRules() != null && config.RewriteRules().Length != 0)
			{
				rewritePatterns = new string[config.RewriteRules().Length];
				rewriteReplacements = new string[config.RewriteRules().Length];
				rewriteIgnoreCase = new bool[config.RewriteRules().Length];
				for (int i = 0; i < config.RewriteRules().Length; i++)
				{
					// Each rule is two space-separated fields, pattern and then replacement. A
					// "/i" suffix on the pattern makes it case-insensitive and is removed, so
					// "^/old/(.*)$/i /new/$1" becomes the pattern "^/old/(.*)$" with ignore case
					// set.
					string[] parts = config.RewriteRules()[i].Split(new char[1]
					{
						' '
					}, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length != 2)
					{
						rewriteReplacements[i] = "";
						rewritePatterns[i] = "";
						continue;
					}
					rewriteIgnoreCase[i] = false;
					if (parts[0].EndsWith("/i"))
					{
						rewriteIgnoreCase[i] = true;
						parts[0] = parts[0].Substring(0, parts[0].Length - 2);
					}
					rewritePatterns[i] = parts[0];
					rewriteReplacements[i] = parts[1];
				}
			}
			allowedRanges = BuildAllowedRanges(config.IpAllowList(), config.IpDenyList());
			if (config.Proxies() != null)
			{
				foreach (string proxy in config.Proxies())
				{
					PathRule rule = new PathRule();
					// Only proxy entries that PathMapping parses become path rules; the rest are
					// dropped.
					if (PathMapping.TryParseUpstreams(proxy, ref rule.PathPrefix, out rule.Hosts, out rule.Ports, out rule.Aliases))
					{
						pathRules.Add(rule);
					}
				}
			}
			// Fills the default extension list so IsExtensionAllowed works before any engine is
			// attached.
			LoadExtensions();
		}

		public IAspxEngine GetEngine()
		{
			engineLock.EnterReadLock();
			try
			{
				return engine;
			}
			finally
			{
				engineLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Swaps the engine under the write lock so readers of the engine and the extension list
		/// never see a half-updated state. Passing null detaches the engine and clears the delegate
		/// and the host key.
		/// </summary>
		public void ApplyEngine(IAspxEngine aspxEngine)
		{
			engineLock.EnterWriteLock();
			try
			{
				if (aspxEngine == null)
				{
					processRequest = null;
					engine = null;
					SetHostKey(0);
					return;
				}
				SetHostKey(aspxEngine.HostKey);
				engine = aspxEngine;
				processRequest = new Action<long>(aspxEngine.ProcessRequest);
				// Rebuilding from the defaults first means that extensions merged from a previous
				// engine's web.config do not survive the swap.
				LoadExtensions();
				ApplyMaxRequestLength(engine.MaxRequestLength);
				ArrayList aspxExtFromWebconfig = aspxEngine.AspxExtFromWebconfig;
				if (aspxExtFromWebconfig == null)
				{
					return;
				}
				foreach (string item in aspxExtFromWebconfig)
				{
					if (!extensions.Contains(item, StringComparer.InvariantCultureIgnoreCase))
					{
						extensions.Add(item);
					}
				}
			}
			finally
			{
				engineLock.ExitWriteLock();
			}
		}

		public int GetHostKey()
		{
			return hostKey;
		}

		private void SetHostKey(int value)
		{
			hostKey = value;
		}

		public static void Reset()
		{
		}

		public int GetUploadLimit()
		{
			return uploadLimit;
		}

		private void SetUploadLimit(int value)
		{
			uploadLimit = value;
		}

		/// <summary>
		/// Clamps kilobytes to the range 4096..102400 and converts it to bytes: 1000 gives 4194304,
		/// 8192 gives 8388608, and 200000 gives 104857600.
		/// </summary>
		private void ApplyMaxRequestLength(int kilobytes)
		{
			if (kilobytes < 4096)
			{
				SetUploadLimit(4194304);
			}
			else if (kilobytes > 102400)
			{
				SetUploadLimit(104857600);
			}
			else
			{
				SetUploadLimit(kilobytes * 1024);
			}
		}

		public bool IsExtensionAllowed(string extension)
		{
			// ApplyEngine rebuilds the list under the write lock.
			engineLock.EnterReadLock();
			try
			{
				// A "*" or "*.*" entry allows every extension.
				if (extensions.Contains("*") || extensions.Contains("*.*"))
				{
					return true;
				}
				if (!extensions.Contains(extension, StringComparer.InvariantCultureIgnoreCase))
				{
					return false;
				}
				return true;
			}
			finally
			{
				engineLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Picks the first configured backend whose ServerNames contains the host. On false, target
		/// is left as the caller passed it.
		/// </summary>
		public bool TryFindMapping(string host, ref ConfigFile.BackendTarget target)
		{
			if (string.IsNullOrEmpty(host))
			{
				return false;
			}
			if (GetSettings().Backends() == null || GetSettings().Backends().Count < 1)
			{
				return false;
			}
			foreach (ConfigFile.BackendTarget item in GetSettings().Backends())
			{
				if (item.ServerNames.Contains(host))
				{
					target = item;
					return true;
				}
			}
			return false;
		}

		public bool GetEnabled()
		{
			return enabled;
		}

		private void SetEnabled(bool value)
		{
			enabled = value;
		}

		/// <summary>
		/// Starts from the allow list, treated as "*" when it is empty, and then splits a range
		/// only when a deny range lies strictly inside it. For example, allow 10..20 with deny
		/// 13..15 gives 10..12 and 16..20. A deny range that touches or crosses an edge, or covers
		/// the whole range, leaves that range unchanged. Entries that Utils.TryParseRange rejects
		/// are skipped.
		/// </summary>
		private static AddressRange[] BuildAllowedRanges(string[] allowList, string[] denyList)
		{
			if (allowList == null || allowList.Length == 0)
			{
				allowList = new string[1]
				{
					"*"
				};
			}
			List<AddressRange> ranges = new List<AddressRange>();
			for (int i = 0; i < allowList.Length; i++)
			{
				long start = 0L;
				long end = 0L;
				if (Utils.TryParseRange(allowList[i], out start, out end))
				{
					ranges.Add(new AddressRange
					{
						Start = start,
						End = end
					});
				}
			}
			if (denyList == null || denyList.Length == 0)
			{
				return ranges.ToArray();
			}
			foreach (string entry in denyList)
			{
				long denyStart = 0L;
				long denyEnd = 0L;
				if (!Utils.TryParseRange(entry, out denyStart, out denyEnd))
				{
					continue;
				}
				for (int j = 0; j < ranges.Count; j++)
				{
					AddressRange range = ranges[j];
					if (denyStart > range.Start && denyEnd < range.End)
					{
						ranges[j] = new AddressRange
						{
							Start = range.Start,
							End = denyStart - 1
						};
						ranges.Add(new AddressRange
						{
							Start = denyEnd + 1,
							End = range.End
						});
					}
				}
			}
			return ranges.ToArray();
		}

		/// <summary>
		/// Clears the list and refills it from Utils.AspxExtensions and the configured extensions.
		/// The duplicate check here is case-sensitive, unlike the one in ApplyEngine.
		/// </summary>
		private void LoadExtensions()
		{
			extensions.Clear();
			foreach (string extension in Utils.AspxExtensions)
			{
				if (!extensions.Contains(extension))
				{
					extensions.Add(extension);
				}
			}
			if (GetSettings().AspNetExtensions() != null)
			{
				foreach (string extension in GetSettings().AspNetExtensions())
				{
					if (!extensions.Contains(extension))
					{
						extensions.Add(extension);
					}
				}
			}
		}

		public bool IsUnderDeniedPrefix(string path)
		{
			if (deniedPrefixes.Count < 1)
			{
				return false;
			}
			// A null or empty path is treated as denied.
			if (string.IsNullOrEmpty(path))
			{
				return true;
			}
			path = path.Replace('\\', '/');
			// The path is decoded once, and backslashes are turned into slashes first, so
			// "/app/%62in/x" and "\app\BIN\x" both match "/app/bin/".
			if (path.IndexOf('%') != -1)
			{
				path = HttpUtility.UrlDecode(path, Encoding.UTF8);
			}
			foreach (string item in deniedPrefixes)
			{
				if (path.StartsWith(item, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		public bool GetUseGzip()
		{
			return useGzip;
		}

		private void SetUseGzip(bool value)
		{
			useGzip = value;
		}

		public ConfigFile GetSettings()
		{
			return settings;
		}

		private void SetSettings(ConfigFile value)
		{
			settings = value;
		}

		public long GetContentLimit()
		{
			return GetSettings().BindAddress();
		}

		/// <summary>
		/// Returns 0 for no match, otherwise a score that grows with specificity. A fixed bind
		/// address adds 10000, and a host adds its MatchHostScore, or 1 when any host is accepted.
		/// The virtual root adds its length. With a bind address, exact host "example.com" and root
		/// "/app/", the score is 10000 + 10011 + 5 = 20016.
		/// </summary>
		public int MatchBinding(string host, string path, int port, long address)
		{
			if (GetSettings().Port() != port)
			{
				return 0;
			}
			if (GetSettings().UseHttps() && port != 443)
			{
				return 0;
			}
			int score = 0;
			if (GetSettings().BindAddress() != 0L)
			{
				if (address != GetSettings().BindAddress())
				{
					return 0;
				}
				score += 10000;
			}
			if (string.IsNullOrEmpty(host))
			{
				host = ((address >= 1) ? Utils.IpToString((uint)address) : "127.0.0.1");
			}
			string[] hostNames = GetSettings().HostNames();
			if (hostNames != null && !string.IsNullOrEmpty(hostNames[0]) && !hostNames.Contains("*") && !hostNames.Contains("*.*"))
			{
				int hostScore;
				if ((hostScore = MatchHostScore(host)) == 0)
				{
					return 0;
				}
				score += hostScore;
			}
			else
			{
				score++;
			}
			if (string.IsNullOrEmpty(path) || path.Trim() == "")
			{
				path = "/";
			}
			if (path[0] != '/')
			{
				path = "/" + path;
			}
			// The second test lets "/app" match the root "/app/".
			if (path.StartsWith(GetVirtualRoot(), StringComparison.OrdinalIgnoreCase) || path + "/" == GetVirtualRoot())
			{
				return score + GetVirtualRoot().Length;
			}
			return 0;
		}

		private int MatchHostScore(string host)
		{
			int result = 0;
			string[] hostNames = GetSettings().HostNames();
			foreach (string pattern in hostNames)
			{
				int score = MatchHost(pattern, host);
				if (score > result)
				{
					result = score;
				}
			}
			return result;
		}

		private static int MatchHost(string pattern, string host)
		{
			if (string.IsNullOrEmpty(host) || pattern.Length > host.Length)
			{
				return 0;
			}
			if (string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase))
			{
				return 10000 + host.Length;
			}
			if (pattern.Length < 3 || pattern[0] != '*' || pattern[1] != '.')
			{
				return 0;
			}
			string suffix = pattern.Substring(1);
			if (suffix.Length < host.Length && host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
			{
				return 5000 + host.Length * 2;
			}
			return 0;
		}

		/// <summary>
		/// Checks the cache first and copies a hit straight into the request. On a miss it tries a
		/// script with trailing path info first, then a plain file or a directory index. Failed
		/// lookups are not cached, so a file created later is found on the next request.
		/// </summary>
		public bool TryResolve(ref PooledRequest request, ref bool isDirectory)
		{
			isDirectory = false;
			if (string.IsNullOrEmpty(request.path))
			{
				return false;
			}
			ResolvedFile value;
			bool cached;
			lock (this)
			{
				cached = resolveCache.TryGetValue(request.path, out value);
			}
			if (cached)
			{
				isDirectory = value.IsDirectory;
				request.filePath = value.FilePath;
				request.virtualPath = value.VirtualPrefix;
				request.pathInfo = value.PathInfo;
				return !string.IsNullOrEmpty(value.FilePath);
			}
			value = default(ResolvedFile);
			if (TryResolvePathInfo(ref request))
			{
				value.VirtualPrefix = request.virtualPath;
				value.FilePath = request.filePath;
				value.IsDirectory = false;
				value.PathInfo = request.pathInfo;
			}
			else
			{
				ResolveFile(request.path, out value.FilePath, out value.VirtualPrefix, out value.IsDirectory);
				if (string.IsNullOrEmpty(value.FilePath))
				{
					isDirectory = value.IsDirectory;
					return false;
				}
			}
			lock (this)
			{
				// The paths are the clients' own, so the cache starts again once it holds 10000.
				if (resolveCache.Count >= 10000)
				{
					resolveCache.Clear();
				}
				// TryResolvePathInfo may have replaced request.path with its decoded form, so the
				// entry is stored under that value.
				resolveCache[request.path] = value;
			}
			isDirectory = value.IsDirectory;
			request.pathInfo = value.PathInfo;
			request.virtualPath = value.VirtualPrefix;
			request.filePath = value.FilePath;
			return !string.IsNullOrEmpty(value.FilePath);
		}

		/// <summary>
		/// Finds a script followed by extra path segments. For "/app/page.aspx/a/b", the dots are
		/// walked from right to left, the prefix before the slash that follows a dot is mapped, and
		/// the first existing file gives filePath for "/app/page.aspx" and pathInfo "/a/b". It is
		/// attempted only when the raw path's last dot has a slash somewhere after it.
		/// </summary>
		private bool TryResolvePathInfo(ref PooledRequest request)
		{
			int dot = request.path.LastIndexOf('.');
			if (dot < 0 || request.path.IndexOf('/', dot) < 0)
			{
				return false;
			}
			bool isDirectory = false;
			string path = request.path;
			if (path.IndexOf('%') != -1)
			{
				path = HttpUtility.UrlDecode(path, Encoding.UTF8);
			}
			string physicalPath = MapToPhysical(path, ref isDirectory);
			// The whole path is a real directory, so the decoded path is written back and plain
			// resolution takes over.
			if (isDirectory)
			{
				request.path = path;
				return false;
			}
			for (dot = path.LastIndexOf('.'); dot > 0; dot = path.LastIndexOf('.', dot - 1))
			{
				int slash = path.IndexOf('/', dot);
				if (slash < 0)
				{
					return false;
				}
				string scriptPath = path.Substring(0, slash);
				physicalPath = MapToPhysical(scriptPath, ref isDirectory);
				if (isDirectory)
				{
					return false;
				}
				// Path.GetFullPath has already collapsed ".." segments, so this prefix test
				// rejects files that resolve outside the physical root.
				if (File.Exists(physicalPath) && physicalPath.StartsWith(GetPhysicalRoot()))
				{
					request.filePath = physicalPath;
					request.virtualPath = scriptPath;
					request.pathInfo = path.Substring(slash);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Leaves all outputs empty or false when nothing is found or when the mapped path falls
		/// outside the physical root.
		/// </summary>
		private void ResolveFile(string url, out string filePath, out string virtualPath, out bool isDirectory)
		{
			virtualPath = "";
			filePath = "";
			isDirectory = false;
			bool directory = false;
			if (url.IndexOf('%') != -1)
			{
				url = HttpUtility.UrlDecode(url, Encoding.UTF8);
			}
			string physicalPath = MapToPhysical(url, ref directory);
			if (!physicalPath.StartsWith(GetPhysicalRoot()))
			{
				return;
			}
			if (directory)
			{
				// A directory whose mapped path does not end in the separator, as for a URL
				// without a trailing slash, is reported as a directory with no file.
				if (physicalPath[physicalPath.Length - 1] != Path.DirectorySeparatorChar)
				{
					isDirectory = true;
				}
				else
				{
					for (int i = 0; i < indexFiles.Length; i++)
					{
						string indexPath = Path.Combine(physicalPath, indexFiles[i]);
						if (!File.Exists(indexPath))
						{
							continue;
						}
						filePath = indexPath;
						virtualPath = url + "/" + indexFiles[i];
						// Joining "/dir/" and the index name gives "/dir//index.aspx", so the
						// doubled slash is collapsed.
						virtualPath = virtualPath.Replace("//", "/");
						isDirectory = false;
						break;
					}
				}
			}
			else if (File.Exists(physicalPath))
			{
				virtualPath = url;
				filePath = physicalPath;
				isDirectory = false;
			}
		}

		/// <summary>
		/// Cuts the virtual root off the URL by length alone, so the URL is assumed to start with
		/// the root. With root "/app/", the URL "/app/img/a.png" becomes "img/a.png" under the
		/// physical root. isDirectory reports whether the result is an existing directory.
		/// </summary>
		public string MapToPhysical(string url, ref bool isDirectory)
		{
			if (url.Length == GetVirtualRoot().Length && url[url.Length - 1] == '/')
			{
				isDirectory = true;
				return GetPhysicalRoot();
			}
			string relativePath = "";
			int length = GetVirtualRoot().Length;
			if (length >= url.Length)
			{
				relativePath = "";
			}
			else
			{
				relativePath = url.Substring(length);
				if (relativePath[0] == '/')
				{
					relativePath = relativePath.Substring(1);
				}
			}
			string fullPath = Path.GetFullPath(Path.Combine(GetPhysicalRoot(), relativePath));
			isDirectory = Directory.Exists(fullPath);
			return fullPath;
		}

		/// <summary>
		/// Rewrites the path together with its query. A result with a '?' is split back into path
		/// and query, so "/v.ism/Manifest" becomes path "/v.ism" and query "work=manifest". When
		/// nothing matches, the request is left unchanged apart from virtualPath.
		/// </summary>
		public void RewriteUrl(ref PooledRequest request)
		{
			string url = request.path;
			request.virtualPath = request.path;
			if (!string.IsNullOrEmpty(request.queryString))
			{
				url = url + "?" + request.queryString;
			}
			string rewritten = "";
			if (TryRewrite(url, out rewritten))
			{
				int question = rewritten.IndexOf('?');
				if (question > 0)
				{
					request.virtualPath = rewritten.Substring(0, question);
					request.queryString = rewritten.Substring(question + 1);
				}
				else
				{
					request.virtualPath = rewritten;
					request.queryString = "";
				}
				request.path = request.virtualPath;
			}
		}

		/// <summary>
		/// The configured rules are tried in order and the first match wins. The built-in
		/// smooth-streaming rules run only when no configured rule matched and ".ism/" appears
		/// after the first character.
		/// </summary>
		private bool TryRewrite(string url, out string result)
		{
			result = url;
			if (rewritePatterns == null || rewritePatterns.Length == 0)
			{
				if (url.IndexOf(".ism/") <= 0)
				{
					return false;
				}
			}
			else
			{
				string pattern = "";
				string replacement = "";
				bool ignoreCase = false;
				for (int i = 0; i < rewritePatterns.Length; i++)
				{
					pattern = rewritePatterns[i];
					replacement = rewriteReplacements[i];
					ignoreCase = rewriteIgnoreCase[i];
					if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(replacement))
					{
						continue;
					}
					if (!ignoreCase)
					{
						if (Regex.IsMatch(url, pattern))
						{
							result = Regex.Replace(url, pattern, replacement, RegexOptions.Compiled);
							return true;
						}
					}
					else if (Regex.IsMatch(url, pattern, RegexOptions.IgnoreCase))
					{
						result = Regex.Replace(url, pattern, replacement, RegexOptions.IgnoreCase | RegexOptions.Compiled);
						return true;
					}
				}
				if (url.IndexOf(".ism/") < 1)
				{
					return false;
				}
			}
			if (Regex.IsMatch(url, "^/(.+?)\\.ism/[Mm]anifest$"))
			{
				result = Regex.Replace(url, "^/(.+?)\\.ism/[Mm]anifest$", "/$1.ism?work=manifest");
				return true;
			}
			// "/v.ism/QualityLevels(400000)/Fragments(video=1234)" becomes
			// "/v.ism?work=play&type=video&bitrate=400000&time=1234". Anything after the closing
			// parenthesis is dropped.
			if (Regex.IsMatch(url, "^/(.+?)\\.ism/[Qq]uality[Ll]evels\\(([0-9]+)\\)/[Ff]ragments\\((.+?)=([0-9]+)\\)(.*)$"))
			{
				result = Regex.Replace(url, "^/(.+?)\\.ism/[Qq]uality[Ll]evels\\(([0-9]+)\\)/[Ff]ragments\\((.+?)=([0-9]+)\\)(.*)$", "/$1.ism?work=play&type=$3&bitrate=$2&time=$4");
				return true;
			}
			return false;
		}

		public string GetNoFile()
		{
			return GetSettings().NoFile();
		}

		/// <summary>
		/// Resolves the configured NoFile URL like any request and returns its physical file path,
		/// or "" when it is unset, missing or outside the root.
		/// </summary>
		public string ResolveSiteRoot(string url)
		{
			string noFile = GetSettings().NoFile();
			if (string.IsNullOrEmpty(noFile))
			{
				return "";
			}
			ResolveFile(noFile, out string filePath, out string _, out bool _);
			return filePath;
		}

		public string GetAppName()
		{
			return appName;
		}

		private void SetAppName(string value)
		{
			appName = value;
		}

		public string GetVirtualRoot()
		{
			return virtualRoot;
		}

		private void SetVirtualRoot(string value)
		{
			virtualRoot = value;
		}

		public string GetPhysicalRoot()
		{
			return physicalRoot;
		}

		private void SetPhysicalRoot(string value)
		{
			physicalRoot = value;
		}

		/// <summary>
		/// Returns the first rule in configuration order whose prefix starts the path. A path
		/// without a trailing slash is also tested with one, so "/api" matches the prefix "/api/".
		/// </summary>
		public PathRule FindPathRule(string path)
		{
			if (pathRules == null || pathRules.Count < 1)
			{
				return null;
			}
			bool num = path.EndsWith("/");
			foreach (PathRule item in pathRules)
			{
				if (path.StartsWith(item.PathPrefix) || (!num && (path + "/").StartsWith(item.PathPrefix)))
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Memoises CheckRequest per method, URL, query and header value. If the write lock is not
		/// obtained within 200 ms, the verdict is returned without caching. The cache is emptied
		/// once it grows past 30000 entries.
		/// </summary>
		public bool IsRequestForbidden(string method, string url, string query, string headerValue)
		{
			string text = $"{method}-{url}-{query}-{headerValue}";
			int hashCode = text.GetHashCode();
			requestCacheLock.EnterReadLock();
			if (requestCache.TryGetValue(hashCode, out bool value))
			{
				requestCacheLock.ExitReadLock();
				return value;
			}
			requestCacheLock.ExitReadLock();
			value = CheckRequest(method, url, query, headerValue);
			if (!requestCacheLock.TryEnterWriteLock(200))
			{
				return value;
			}
			// Another thread may have stored the same key between the read and the write lock.
			if (!requestCache.ContainsKey(hashCode))
			{
				if (requestCache.Count > 30000)
				{
					requestCache.Clear();
				}
				requestCache[hashCode] = value;
			}
			requestCacheLock.ExitWriteLock();
			return value;
		}

		/// <summary>
		/// Returns true when the request must be refused. Checks run in order, and the static-file
		/// GET allowance comes before the extension, URL, header and query checks.
		/// </summary>
		private bool CheckRequest(string method, string url, string query, string headerValue)
		{
			string text = GetVirtualRoot();
			if (url[0] == '~')
			{
				url = url.Substring(1);
			}
			if (string.IsNullOrEmpty(text))
			{
				text = "/";
			}
			if (!url.StartsWith(text, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			// Keeping the root's last character keeps a leading slash: with root "/app/",
			// "/app/x/y.aspx" becomes "/x/y.aspx".
			url = url.Substring(text.Length - 1);
			if (url[0] != '/')
			{
				url = "/" + url;
			}
			url = url.ToLower();
			if (url.IndexOf('%') != -1)
			{
				url = HttpUtility.UrlDecode(url);
			}
			// Refuses any segment that starts with a dot, such as "/.git/config" or "/../x".
			if (Regex.IsMatch(url, "(.*?)/\\.(.+?)", RegexOptions.Compiled))
			{
				return true;
			}
			string item = Utils.GetExtension(url);
			if (method == "GET" && StaticExtensions.Contains(item))
			{
				return false;
			}
			if (DeniedExtensions.Contains(item))
			{
				return true;
			}
			if (Regex.IsMatch(url, "^/http:/(.+?)", RegexOptions.Compiled))
			{
				return true;
			}
			// Refuses a header value with a single quote at position 2 or later.
			if (!string.IsNullOrEmpty(headerValue) && headerValue.IndexOf("'") > 1)
			{
				return true;
			}
			if (!GetSettings().CheckQuery())
			{
				return false;
			}
			if (string.IsNullOrEmpty(query) || query.Length < 5)
			{
				return false;
			}
			// Lowercasing before decoding still works for encoded text: "id=1%20OR%201=1" becomes
			// "id=1 or 1=1", which the first pattern refuses.
			query = query.ToLower();
			query = HttpUtility.UrlDecode(query);
			if (Regex.IsMatch(query, "((')|(\\s+?or\\s+?)|(\\s+?and\\s+?))", RegexOptions.Compiled))
			{
				return true;
			}
			if (Regex.IsMatch(query, "((\\s+?select\\s+?)|(\\s+?execute\\s+?)|(\\s+?as\\s+?))", RegexOptions.Compiled))
			{
				return true;
			}
			if (Regex.IsMatch(query, "\\s+?varchar\\(\\d+?", RegexOptions.Compiled))
			{
				return true;
			}
			if (Regex.IsMatch(query, "\\s+?char\\(\\d+?", RegexOptions.Compiled))
			{
				return true;
			}
			if (Regex.IsMatch(query, "\\s+?cast\\(.+?", RegexOptions.Compiled))
			{
				return true;
			}
			if (Regex.IsMatch(query, "\\s+?authority\\\\network\\s+?", RegexOptions.Compiled))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Refuses an address unless it lies inside some allowed range, with both ends included.
		/// When no range parsed, every address is refused.
		/// </summary>
		public bool IsAddressRefused(long address)
		{
			AddressRange[] ranges = allowedRanges;
			for (int i = 0; i < ranges.Length; i++)
			{
				AddressRange range = ranges[i];
				if (address >= range.Start && address <= range.End)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Gives up silently if the write lock is not obtained within 3 seconds.
		/// </summary>
		public void StoreAccessResult(int key, AccessResult result)
		{
			if (!accessLock.TryEnterWriteLock(3000))
			{
				return;
			}
			try
			{
				if (!accessResults.ContainsKey(key))
				{
					accessResults[key] = result;
				}
			}
			finally
			{
				accessLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Returns Allowed both for unknown keys and when the read lock is not obtained within 1
		/// second.
		/// </summary>
		public AccessResult GetAccessResult(int key)
		{
			if (!accessLock.TryEnterReadLock(1000))
			{
				return AccessResult.Allowed;
			}
			try
			{
				if (!accessResults.TryGetValue(key, out AccessResult result))
				{
					return AccessResult.Allowed;
				}
				return result;
			}
			finally
			{
				accessLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Re-reads app_offline.htm only after 1000 Dispatcher ticks have passed since the last
		/// check, and returns the cached bytes in between. It returns null while the file is
		/// absent.
		/// </summary>
		public byte[] GetOfflinePage()
		{
			long num = Dispatcher.Ticks - offlineCheckTicks;
			if (num < 1000)
			{
				return offlinePage;
			}
			offlineCheckTicks = Dispatcher.Ticks;
			lock (offlineLock)
			{
				offlinePage = (File.Exists(offlineFilePath) ? File.ReadAllBytes(offlineFilePath) : null);
			}
			return offlinePage;
		}

		/// <summary>
		/// Filled by PathMapping.TryParseUpstreams from one proxy entry and matched by FindPathRule
		/// on PathPrefix.
		/// </summary>
		public class PathRule
		{
			public string[] Hosts;
			public string[] Aliases;
			public int[] Ports;
			public string PathPrefix = "";
		}

		/// <summary>
		/// Resolve cache entry; a non-empty FilePath marks a successful resolution.
		/// </summary>
		private struct ResolvedFile
		{
			public string VirtualPrefix;
			public string FilePath;
			public string PathInfo;
			public bool IsDirectory;
		}

		/// <summary>
		/// Inclusive address bounds used by BuildAllowedRanges and IsAddressRefused.
		/// </summary>
		private struct AddressRange
		{
			public long Start;
			public long End;
		}

		public enum AccessResult
		{
			Allowed = 0,
			Denied = 1,
			Unknown = 2
		}
	}
}
