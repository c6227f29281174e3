using System;
using System.Collections;

namespace jxHost
{
	/// <summary>
	/// The ASP.NET engine of one site, living in the site's own application domain.
	/// </summary>
	public interface IAspxEngine
	{
		int HostKey { get; }

		ArrayList AspxExtFromWebconfig { get; }

		/// <summary>httpRuntime maxRequestLength in KB.</summary>
		int MaxRequestLength { get; }

		string[] TempDirPaths { get; }

		/// <summary>Runs the request whose shared block is at the given address.</summary>
		void ProcessRequest(long block);

		void UnloadAspxHost();

		void SetChannels(long mutex, long condVar, long sharedBlock, long semaphore);

		void SetTimeAddress(long ticksAddress);

		void OwinInit(string entry);
	}

	/// <summary>
	/// What the engine calls back in the server's domain for a request.
	/// </summary>
	public interface IAspxHelper
	{
		void Close(int requestId, bool keepAlive);

		void AddCacheData(int requestId, int status, byte[] data);

		void WriteSiteLog(int requestId, string message);
	}

	public interface IAspxRequestBroker : IAspxHelper
	{
		void HostUnloaded(string siteName, int hostKey);

		void WriteSysLog(string message);
	}

	public delegate void HostUnloadCallback(string site, int key);

	public delegate void WriteSysLogCallback(string message);

	/// <summary>
	/// Carries the engine's calls from the site's domain back to the server's domain.
	/// </summary>
	public sealed class AspxRequestBroker : MarshalByRefObject, IAspxRequestBroker
	{
		private readonly HostUnloadCallback unloadCallback;
		private readonly WriteSysLogCallback logCallback;
		private readonly IAspxHelper helper;

		public AspxRequestBroker(HostUnloadCallback unloadCallback, WriteSysLogCallback logCallback, IAspxHelper helper)
		{
			this.unloadCallback = unloadCallback;
			this.logCallback = logCallback;
			this.helper = helper;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void Close(int requestId, bool keepAlive)
		{
			helper.Close(requestId, keepAlive);
		}

		public void AddCacheData(int requestId, int status, byte[] data)
		{
			helper.AddCacheData(requestId, status, data);
		}

		public void WriteSiteLog(int requestId, string message)
		{
			helper.WriteSiteLog(requestId, message);
		}

		public void HostUnloaded(string siteName, int hostKey)
		{
			unloadCallback(siteName, hostKey);
		}

		public void WriteSysLog(string message)
		{
			logCallback(message);
		}
	}
}
