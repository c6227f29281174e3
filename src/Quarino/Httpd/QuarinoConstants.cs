/*
 * Shared constants for the worker: product strings, size limits, runtime file locations, the
 * control-channel message kinds and the listener record parsed from the command line.
 */
using System;

namespace Quarino.Httpd
{
	internal class QuarinoConstants
	{
		public const string ProductName = "Quarino";
		public const string Version = "5.6.3.6";
		public const int MaxSmallMessage = 128;
		public const int BlockSize = 5120;
		public const int MaxPayloadSize = 2112;
		public const int IntLength = 4;
		public const string HttpVersion = "HTTP/1.1";
		public const string RunDirectory = "/var/run/quarino/";
		public const string MessageSocketPath = "/var/run/quarino/jwsmsg_socket";
		public const string PhpServerPath = "/var/run/quarino/phpsvr";
		public const string LogSocketPath = "/var/run/quarino/jwslog_socket";
		public const string PidFilePath = "/var/run/quarino/jws.pid";

		/// <summary>
		/// SiteHost.OnStatusChanged casts the frame's kind byte to this and acts on StopSite,
		/// StartSite, Exit and Status only; Status is also the kind of its reply.
		/// </summary>
		[Flags]
		public enum MessageKind : byte
		{
			None = 0,
			Ping = 1,
			StopSite = 2,
			StartSite = 4,
			Status = 64,
			Exit = 128,
		}

		public enum SocketRole : byte
		{
			Server = 1,
			Client = 2,
		}

		/// <summary>
		/// Program keeps only descriptors of 3 or more; Secure is set when the flag field is
		/// exactly "1".
		/// </summary>
		public struct ListenerSpec
		{
			public int Descriptor;
			public bool Secure;
		}
	}
}
