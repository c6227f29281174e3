using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Xml;
using jxHost;

namespace jxAspx
{
	public static class Aspx
	{
		private static readonly string[] WebConfigNames = { "web.config", "Web.config", "Web.Config" };

		/// <summary>
		/// Creates the site's application domain, set up the way ASP.NET's own hosting sets one up,
		/// and the engine inside it (loaded from this assembly's path).
		/// </summary>
		public static IAspxEngine CreateAspxEngine(string appName, string virtualRoot, string physicalRoot, IAspxRequestBroker broker)
		{
			string physical = Path.GetFullPath(physicalRoot);
			if (physical[physical.Length - 1] != Path.DirectorySeparatorChar)
				physical += Path.DirectorySeparatorChar;
			string virtualPath = virtualRoot.Length > 1 ? virtualRoot.TrimEnd('/') : "/";
			string domainId = (appName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)).Replace('/', '_');
			string dynamicBase = Path.Combine(Path.GetTempPath(), "jws-aspnet-" + domainId);
			Directory.CreateDirectory(dynamicBase);

			string webConfig = Path.Combine(physical, WebConfigNames[0]);
			foreach (string name in WebConfigNames)
			{
				if (File.Exists(Path.Combine(physical, name)))
					webConfig = Path.Combine(physical, name);
			}

			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = physical;
			setup.ConfigurationFile = webConfig;
			setup.DisallowCodeDownload = true;
			setup.PrivateBinPath = Path.Combine(physical, "bin");
			setup.PrivateBinPathProbe = "*";
			setup.ApplicationName = domainId;
			setup.DynamicBase = dynamicBase;
			setup.CachePath = dynamicBase;
			// The setter appends a folder named after the application; that one must exist.
			Directory.CreateDirectory(setup.DynamicBase);
			AppDomain domain = AppDomain.CreateDomain(domainId, null, setup);
			domain.SetData(".appDomain", "*");
			domain.SetData(".appPath", physical);
			domain.SetData(".appVPath", virtualPath);
			domain.SetData(".appId", domainId);
			domain.SetData(".domainId", domainId);
			domain.SetData(".hostingVirtualPath", virtualPath);
			domain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
			domain.SetData("DataDirectory", Path.Combine(physical, "App_Data"));
			domain.SetData(".:!MonoAspNetHostedApp!:.", "yes");

			try
			{
				AspxEngine engine = (AspxEngine)domain.CreateInstanceFromAndUnwrap(typeof(AspxEngine).Assembly.Location, typeof(AspxEngine).FullName);
				engine.Start(appName, virtualPath, physical, dynamicBase, broker);
				return engine;
			}
			catch
			{
				AppDomain.Unload(domain);
				throw;
			}
		}
	}

	/// <summary>
	/// The ASP.NET engine of one site; it lives in the site's application domain and runs the
	/// requests the server hands it through the connection's shared block.
	/// </summary>
	public sealed class AspxEngine : MarshalByRefObject, IAspxEngine
	{
		private IAspxRequestBroker broker;
		private string virtualPath;
		private string physicalPath;
		private string[] tempDirs;
		private IntPtr mutex;
		private IntPtr condition;
		private IntPtr closeBlock;
		private IntPtr semaphore;
		private long ticksAddress;
		private Func<IDictionary<string, object>, Task> owinApp;

		internal string VirtualPath
		{
			get { return virtualPath; }
		}

		internal string PhysicalPath
		{
			get { return physicalPath; }
		}

		internal IAspxRequestBroker Broker
		{
			get { return broker; }
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void Start(string appName, string virtualPath, string physicalPath, string dynamicBase, IAspxRequestBroker broker)
		{
			this.virtualPath = virtualPath;
			this.physicalPath = physicalPath;
			this.tempDirs = new string[] { dynamicBase };
			this.broker = broker;
			// Reported for an unload asked by the server and for one ASP.NET starts itself.
			AppDomain.CurrentDomain.DomainUnload += (sender, e) => broker.HostUnloaded(appName, HostKey);
		}

		public int HostKey
		{
			get { return AppDomain.CurrentDomain.Id; }
		}

		/// <summary>Extensions (lower case, no dot) that the site's own web.config maps to handlers.</summary>
		public ArrayList AspxExtFromWebconfig
		{
			get
			{
				string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
				if (!File.Exists(file))
					return null;
				ArrayList list = new ArrayList();
				XmlDocument document = new XmlDocument();
				document.XmlResolver = null;
				document.Load(file);
				foreach (XmlNode node in document.SelectNodes("/configuration/system.web/httpHandlers/add/@path | /configuration/system.webServer/handlers/add/@path"))
				{
					string path = node.Value.Trim();
					if (path.StartsWith("*.") && path.Length > 2 && !list.Contains(path.Substring(2).ToLowerInvariant()))
						list.Add(path.Substring(2).ToLowerInvariant());
				}
				return list;
			}
		}

		/// <summary>httpRuntime maxRequestLength in KB.</summary>
		public int MaxRequestLength
		{
			get
			{
				HttpRuntimeSection section = WebConfigurationManager.GetSection("system.web/httpRuntime") as HttpRuntimeSection;
				return section == null ? 4096 : section.MaxRequestLength;
			}
		}

		public string[] TempDirPaths
		{
			get { return tempDirs; }
		}

		public unsafe void ProcessRequest(long block)
		{
			AspxWorkerRequest request = new AspxWorkerRequest(this, (byte*)block);
			try
			{
				if (owinApp != null)
					request.RunOwin(owinApp);
				else
					HttpRuntime.ProcessRequest(request);
			}
			catch (Exception ex)
			{
				broker.WriteSiteLog(request.RequestId, ex.ToString());
				throw;
			}
		}

		public void UnloadAspxHost()
		{
			ThreadPool.QueueUserWorkItem(state => HttpRuntime.UnloadAppDomain());
		}

		public void SetChannels(long mutex, long condition, long block, long semaphore)
		{
			this.mutex = (IntPtr)mutex;
			this.condition = (IntPtr)condition;
			this.closeBlock = (IntPtr)block;
			this.semaphore = (IntPtr)semaphore;
		}

		public void SetTimeAddress(long ticksAddress)
		{
			this.ticksAddress = ticksAddress;
		}

		/// <summary>
		/// With an entry "Namespace.Type.Method", the site's requests go to that public static method
		/// of an assembly in bin/: either the OWIN application itself
		/// (Task Method(IDictionary&lt;string, object&gt; environment)) or a method without
		/// parameters that returns it. An empty entry keeps the ASP.NET pipeline.
		/// </summary>
		public void OwinInit(string entry)
		{
			if (string.IsNullOrEmpty(entry))
				return;
			int dot = entry.LastIndexOf('.');
			string typeName = dot > 0 ? entry.Substring(0, dot) : entry;
			string bin = Path.Combine(physicalPath, "bin");
			foreach (string file in Directory.Exists(bin) ? Directory.GetFiles(bin, "*.dll") : new string[0])
			{
				Type type = Assembly.Load(AssemblyName.GetAssemblyName(file)).GetType(typeName);
				MethodInfo method = type == null ? null : type.GetMethod(entry.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static);
				if (method == null)
					continue;
				owinApp = method.GetParameters().Length == 0
					? (Func<IDictionary<string, object>, Task>)method.Invoke(null, null)
					: (Func<IDictionary<string, object>, Task>)Delegate.CreateDelegate(typeof(Func<IDictionary<string, object>, Task>), method);
				return;
			}
			throw new EntryPointNotFoundException("OWIN entry '" + entry + "' was not found in " + bin);
		}

		/// <summary>
		/// Hands a finished request back to the server: request id and keep-alive go into the shared
		/// block under the mutex, once the block is free, and the semaphore wakes the server.
		/// </summary>
		internal unsafe void Close(int requestId, bool keepAlive)
		{
			pthread_mutex_lock(mutex);
			while (*(long*)closeBlock != 0L)
				pthread_cond_wait(condition, mutex);
			*(int*)closeBlock = requestId;
			*(int*)((byte*)closeBlock + 4) = keepAlive ? 1 : 0;
			pthread_mutex_unlock(mutex);
			sem_post(semaphore);
		}

		[DllImport("libc")]
		private static extern int pthread_mutex_lock(IntPtr mutex);

		[DllImport("libc")]
		private static extern int pthread_mutex_unlock(IntPtr mutex);

		[DllImport("libc")]
		private static extern int pthread_cond_wait(IntPtr condition, IntPtr mutex);

		[DllImport("libc")]
		private static extern int sem_post(IntPtr semaphore);
	}
}
