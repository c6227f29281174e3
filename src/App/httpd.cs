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
		private readonly string[] rewritePatterns;
		private readonly string[] rewriteReplacements;
		private readonly bool[] rewriteIgnoreCase;
		private readonly ByteRange[] allowedRanges;
		private readonly string[] indexFiles;
		private IAspxEngine engine;
		public Action<long> processRequest;
		private long offlineCheckTicks;
		private byte[] offlinePage;
		private int hostKey;
		private int uploadLimit;
		private bool enabled;
		private bool offlineFlag;
		private ConfigFile settings;
		private string appName;
		private string virtualRoot;
		private string physicalRoot;
		private readonly ArrayList deniedPrefixes = new ArrayList();
		private readonly List<PathRule> pathRules = new List<PathRule>();
		private readonly List<string> extensions = new List<string>();
		private readonly string offlineFilePath = "";
		private readonly ReaderWriterLockSlim engineLock = new ReaderWriterLockSlim();
		private readonly Dictionary<string, ResolvedFile> resolveCache = new Dictionary<string, ResolvedFile>();
		private readonly Dictionary<int, bool> requestCache = new Dictionary<int, bool>(20000);
		private readonly ReaderWriterLockSlim requestCacheLock = new ReaderWriterLockSlim();
		private readonly ReaderWriterLockSlim accessLock = new ReaderWriterLockSlim();
		private readonly Dictionary<int, AccessResult> accessResults = new Dictionary<int, AccessResult>();
		private readonly object offlineLock = new object();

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
			SetOfflineFlag(config.UseGzip());
			SetEnabled(config.KeepAlive());
			string text = GetVirtualRoot();
			if (text[text.Length - 1] == '/')
			{
				text = text.Substring(0, text.Length - 1);
			}
			deniedPrefixes.Add(text + "/bin/");
			deniedPrefixes.Add(text + "/app_code/");
			deniedPrefixes.Add(text + "/app_data/");
			ArrayList arrayList = config.DenyDirs();
			if (arrayList != null)
			{
				foreach (string item in arrayList)
				{
					string text2 = $"{text}/{item}";
					if (text2[text2.Length - 1] != '/')
					{
						text2 += "/";
					}
					deniedPrefixes.Add(text2);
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
					string[] array4 = config.RewriteRules()[i].Split(new char[1]
					{
						' '
					}, StringSplitOptions.RemoveEmptyEntries);
					if (array4.Length != 2)
					{
						rewriteReplacements[i] = "";
						rewritePatterns[i] = "";
						continue;
					}
					rewriteIgnoreCase[i] = false;
					if (array4[0].EndsWith("/i"))
					{
						rewriteIgnoreCase[i] = true;
						array4[0] = array4[0].Substring(0, array4[0].Length - 2);
					}
					rewritePatterns[i] = array4[0];
					rewriteReplacements[i] = array4[1];
				}
			}
			allowedRanges = BuildAllowedRanges(config.IpAllowList(), config.IpDenyList());
			if (config.Proxies() != null)
			{
				foreach (string text3 in config.Proxies())
				{
					PathRule rule = new PathRule();
					if (PathMapping.TryParseUpstreams(text3, ref rule.PathPrefix, out rule.Hosts, out rule.Ports, out rule.Aliases))
					{
						pathRules.Add(rule);
					}
				}
			}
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

		private static ByteRange[] BuildAllowedRanges(string[] allowList, string[] denyList)
		{
			if (allowList == null || allowList.Length == 0)
			{
				allowList = new string[1]
				{
					"*"
				};
			}
			List<ByteRange> list = new List<ByteRange>();
			for (int i = 0; i < allowList.Length; i++)
			{
				long start = 0L;
				long end = 0L;
				if (Utils.TryParseRange(allowList[i], out start, out end))
				{
					list.Add(new ByteRange
					{
						Start = start,
						End = end
					});
				}
			}
			if (denyList == null || denyList.Length == 0)
			{
				return list.ToArray();
			}
			foreach (string text in denyList)
			{
				long denyStart = 0L;
				long denyEnd = 0L;
				if (!Utils.TryParseRange(text, out denyStart, out denyEnd))
				{
					continue;
				}
				for (int j = 0; j < list.Count; j++)
				{
					ByteRange range = list[j];
					if (denyStart > range.Start && denyEnd < range.End)
					{
						list[j] = new ByteRange
						{
							Start = range.Start,
							End = denyStart - 1
						};
						list.Add(new ByteRange
						{
							Start = denyEnd + 1,
							End = range.End
						});
					}
				}
			}
			return list.ToArray();
		}

		private void LoadExtensions()
		{
			extensions.Clear();
			foreach (string text in Utils.AspxExtensions)
			{
				if (!extensions.Contains(text))
				{
					extensions.Add(text);
				}
			}
			if (GetSettings().AspNetExtensions() != null)
			{
				foreach (string text2 in GetSettings().AspNetExtensions())
				{
					if (!extensions.Contains(text2))
					{
						extensions.Add(text2);
					}
				}
			}
		}

		public bool IsUnderAllowedPrefix(string path)
		{
			if (deniedPrefixes.Count < 1)
			{
				return false;
			}
			if (string.IsNullOrEmpty(path))
			{
				return true;
			}
			path = path.Replace('\\', '/');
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

		public bool GetOfflineFlag()
		{
			return offlineFlag;
		}

		private void SetOfflineFlag(bool value)
		{
			offlineFlag = value;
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
			int num = 0;
			if (GetSettings().BindAddress() != 0L)
			{
				if (address != GetSettings().BindAddress())
				{
					return 0;
				}
				num += 10000;
			}
			if (string.IsNullOrEmpty(host))
			{
				host = ((address >= 1) ? Utils.IpToString((uint)address) : "127.0.0.1");
			}
			string[] array = GetSettings().HostNames();
			if (array != null && !string.IsNullOrEmpty(array[0]) && !array.Contains("*") && !array.Contains("*.*"))
			{
				int num2;
				if ((num2 = MatchHostScore(host)) == 0)
				{
					return 0;
				}
				num += num2;
			}
			else
			{
				num++;
			}
			if (string.IsNullOrEmpty(path) || path.Trim() == "")
			{
				path = "/";
			}
			if (path[0] != '/')
			{
				path = "/" + path;
			}
			if (path.StartsWith(GetVirtualRoot(), StringComparison.OrdinalIgnoreCase) || path + "/" == GetVirtualRoot())
			{
				return num + GetVirtualRoot().Length;
			}
			return 0;
		}

		private int MatchHostScore(string host)
		{
			int result = 0;
			string[] array = GetSettings().HostNames();
			foreach (string pattern in array)
			{
				int num = MatchHost(pattern, host);
				if (num > result)
				{
					result = num;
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
			string text = pattern.Substring(1);
			if (text.Length < host.Length && host.EndsWith(text, StringComparison.OrdinalIgnoreCase))
			{
				return 5000 + host.Length * 2;
			}
			return 0;
		}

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
				request.userAgent = value.FilePath;
				request.query = value.VirtualPrefix;
				request.contentType = value.PathInfo;
				return !string.IsNullOrEmpty(value.FilePath);
			}
			value = default(ResolvedFile);
			if (TryResolvePathInfo(ref request))
			{
				value.VirtualPrefix = request.query;
				value.FilePath = request.userAgent;
				value.IsDirectory = false;
				value.PathInfo = request.contentType;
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
				resolveCache[request.path] = value;
			}
			isDirectory = value.IsDirectory;
			request.contentType = value.PathInfo;
			request.query = value.VirtualPrefix;
			request.userAgent = value.FilePath;
			return !string.IsNullOrEmpty(value.FilePath);
		}

		private bool TryResolvePathInfo(ref PooledRequest request)
		{
			int num = request.path.LastIndexOf('.');
			if (num < 0 || request.path.IndexOf('/', num) < 0)
			{
				return false;
			}
			bool isDirectory = false;
			string text = request.path;
			if (text.IndexOf('%') != -1)
			{
				text = HttpUtility.UrlDecode(text, Encoding.UTF8);
			}
			string text2 = MapToPhysical(text, ref isDirectory);
			if (isDirectory)
			{
				request.path = text;
				return false;
			}
			for (num = text.LastIndexOf('.'); num > 0; num = text.LastIndexOf('.', num - 1))
			{
				int num2 = text.IndexOf('/', num);
				if (num2 < 0)
				{
					return false;
				}
				string text3 = text.Substring(0, num2);
				text2 = MapToPhysical(text3, ref isDirectory);
				if (isDirectory)
				{
					return false;
				}
				if (File.Exists(text2) && text2.StartsWith(GetPhysicalRoot()))
				{
					request.userAgent = text2;
					request.query = text3;
					request.contentType = text.Substring(num2);
					return true;
				}
			}
			return false;
		}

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
			string text = MapToPhysical(url, ref directory);
			if (!text.StartsWith(GetPhysicalRoot()))
			{
				return;
			}
			if (directory)
			{
				if (text[text.Length - 1] != Path.DirectorySeparatorChar)
				{
					isDirectory = true;
				}
				else
				{
					for (int i = 0; i < indexFiles.Length; i++)
					{
						string text2 = Path.Combine(text, indexFiles[i]);
						if (!File.Exists(text2))
						{
							continue;
						}
						filePath = text2;
						virtualPath = url + "/" + indexFiles[i];
						virtualPath = virtualPath.Replace("//", "/");
						isDirectory = false;
						break;
					}
				}
			}
			else if (File.Exists(text))
			{
				virtualPath = url;
				filePath = text;
				isDirectory = false;
			}
		}

		public string MapToPhysical(string url, ref bool isDirectory)
		{
			if (url.Length == GetVirtualRoot().Length && url[url.Length - 1] == '/')
			{
				isDirectory = true;
				return GetPhysicalRoot();
			}
			string text = "";
			int length = GetVirtualRoot().Length;
			if (length >= url.Length)
			{
				text = "";
			}
			else
			{
				text = url.Substring(length);
				if (text[0] == '/')
				{
					text = text.Substring(1);
				}
			}
			string text2 = Path.GetFullPath(Path.Combine(GetPhysicalRoot(), text));
			isDirectory = Directory.Exists(text2);
			return text2;
		}

		public void RewriteUrl(ref PooledRequest request)
		{
			string text = request.path;
			request.query = request.path;
			if (!string.IsNullOrEmpty(request.authorization))
			{
				text = text + "?" + request.authorization;
			}
			string text2 = "";
			if (TryRewrite(text, out text2))
			{
				int num = text2.IndexOf('?');
				if (num > 0)
				{
					request.query = text2.Substring(0, num);
					request.authorization = text2.Substring(num + 1);
				}
				else
				{
					request.query = text2;
					request.authorization = "";
				}
				request.path = request.query;
			}
		}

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
				string text = "";
				string input = "";
				bool options = false;
				for (int i = 0; i < rewritePatterns.Length; i++)
				{
					text = rewritePatterns[i];
					input = rewriteReplacements[i];
					options = rewriteIgnoreCase[i];
					if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(input))
					{
						continue;
					}
					if (!options)
					{
						if (Regex.IsMatch(url, text))
						{
							result = Regex.Replace(url, text, input, RegexOptions.Compiled);
							return true;
						}
					}
					else if (Regex.IsMatch(url, text, RegexOptions.IgnoreCase))
					{
						result = Regex.Replace(url, text, input, RegexOptions.IgnoreCase | RegexOptions.Compiled);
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
			if (Regex.IsMatch(url, "^/(.+?)\\.ism/[Qq]uality[Ll]evels\\(([0-9]+)\\)/[Ff]ragments\\((.+?)=([0-9]+)\\)(.*)$"))
			{
				result = Regex.Replace(url, "^/(.+?)\\.ism/[Qq]uality[Ll]evels\\(([0-9]+)\\)/[Ff]ragments\\((.+?)=([0-9]+)\\)(.*)$", "/$1.ism?work=play&type=$3&bitrate=$2&time=$4");
				return true;
			}
			return false;
		}

		public string GetPrimaryHost()
		{
			return GetSettings().NoFile();
		}

		public string ResolveSiteRoot(string url)
		{
			string text = GetSettings().NoFile();
			if (string.IsNullOrEmpty(text))
			{
				return "";
			}
			ResolveFile(text, out string filePath, out string _, out bool _);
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

		public bool IsRequestAllowed(string method, string url, string query, string headerValue)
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

		public bool IsRangeAllowed(long address)
		{
			ByteRange[] array = allowedRanges;
			for (int i = 0; i < array.Length; i++)
			{
				ByteRange range = array[i];
				if (address >= range.Start && address <= range.End)
				{
					return false;
				}
			}
			return true;
		}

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

		public class PathRule
		{
			public string[] Hosts;
			public string[] Aliases;
			public int[] Ports;
			public string PathPrefix = "";
		}

		private struct ResolvedFile
		{
			public string VirtualPrefix;
			public string FilePath;
			public string PathInfo;
			public bool IsDirectory;
		}

		private struct ByteRange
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
namespace Streaming
{
	internal static class WorkerPool
	{
		private static int activeWorkers;
		private static long lastStartTicks;
		private static readonly Queue<WorkItem> pending = new Queue<WorkItem>();

		private static void Run(object state)
		{
			WorkItem item = (WorkItem)state;
			while (item.Connection != null)
			{
				try
				{
					item.Connection.Serve(item.Context, item.Handler, item.Request, item.Query);
				}
				catch (Exception ex)
				{
					if (item.Context.Descriptor > 0)
					{
						byte[] response = HttpHeaders.BadGatewayResponse;
						SocketNative.SendArray(item.Context.Descriptor, response, 0, response.Length);
					}
					SiteHost.Log(" ***** FAST-CGI Worker.RealProcess Eeror:\r\n" + ex);
					item.Connection.Close();
					if (ex is ThreadAbortException)
					{
						Thread.ResetAbort();
						break;
					}
				}
				lock (pending)
				{
					if (pending.Count < 1)
					{
						break;
					}
					item = pending.Dequeue();
				}
			}
			int num = Interlocked.Decrement(ref activeWorkers);
			if (num < 0)
			{
				activeWorkers = 0;
			}
		}

		public static void Enqueue(SocketConnection connection, UnmanagedHandle handle, PooledRequest request, string query, FastCgiWorker worker)
		{
			WorkItem item = new WorkItem
			{
				Context = connection,
				Handler = handle,
				Request = request,
				Query = query,
				Connection = worker
			};
			lock (pending)
			{
				pending.Enqueue(item);
				if (activeWorkers >= 64 || Dispatcher.Ticks - lastStartTicks < 300L && activeWorkers > Utils.WorkerThreadCount())
				{
					return;
				}
				lastStartTicks = Dispatcher.Ticks;
				item = pending.Dequeue();
				Thread thread = new Thread(Run)
				{
					IsBackground = true
				};
				try
				{
					// Counted before Start, since the thread may end and uncount itself at once.
					Interlocked.Increment(ref activeWorkers);
					thread.Start(item);
				}
				catch (Exception ex)
				{
					Interlocked.Decrement(ref activeWorkers);
					if (activeWorkers < 0)
					{
						activeWorkers = 0;
					}
					if (item.Connection != null)
					{
						item.Connection.Close();
					}
					SiteHost.Log("***** FastCgi Thread Start Error:\n" + ex);
					if (ex is ThreadAbortException)
					{
						Thread.ResetAbort();
					}
				}
			}
		}

		private struct WorkItem
		{
			public FastCgiWorker Connection;
			public SocketConnection Context;
			public UnmanagedHandle Handler;
			public PooledRequest Request;
			public string Query;
		}
	}
}
