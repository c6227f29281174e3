#pragma warning disable 1591
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;

using Mono.Unix.Native;

namespace Streaming
{
	// -------------------------------------------------------------------
	//////////////////////////////////////////////////////////////////////
	// SocketNative : UNIX 平台的 socket 功能支援类
	//////////////////////////////////////////////////////////////////////
	// -------------------------------------------------------------------
	[SuppressUnmanagedCodeSecurity()]
	sealed internal partial class SocketNative {
		#region 公用内部类型定义
		public unsafe struct MessageHeader {
			public void* Name;
			public uint NameLength;
			public IoVector* Vectors;
			public UIntPtr VectorCount;
			public ControlMessage* Control;
			public UIntPtr ControlLength;
			public int Flags;
		};
		private delegate int SendFileHandler(int socket, int file, ref long offset, long length);
		public unsafe struct IoVector {
			public void* Base;
			public UIntPtr Length;
		};
		public struct ControlMessage {
			public UIntPtr Length;
			public int Level;
			public int Type;
			public int Descriptor;
		};
		/// <summary>
		/// Pack=1 keeps this at two adjacent ints, 8 bytes, matching the size passed to setsockopt.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		private struct LingerStruct {
			public int l_onoff;
			public int l_linger;
		};
		#endregion
		#region 公用必要常量定义
		public const ushort ShutdownRead = 0;
		public const ushort ShutdownWrite = 1;
		public const ushort ShutdownBoth = 2;
		public const ushort DefaultBacklog = 23;
		public const int SockOptFlagOne = 4;
		public const int SockOptFlagTwo = 2;
		public const int SockOptFlagEleven = 11;
		public const int PollOutFlag = 3;
		public const int PollInFlag = 1;
		public const ushort SockLevelNone = 0;
		public const ushort SockFamilyUnix = 6;
		public const ushort SockFamilyInet = 17;

		// OS 不同的网络通信常量定义
		public static readonly ushort SockStream = 1;
		public static readonly ushort SockDgram = 2;
		public static readonly int TcpNoDelay = 1;
		public static readonly int TcpCork = 3;
		public static readonly int MsgOob = 1;
		public static readonly int MsgPeek = 2;
		public static readonly int MsgWaitAll = 256;

		public static readonly ushort ONonBlock = 2048;
		public static readonly int SendBufferSize = 4097;
		public static readonly int ReceiveBufferSize = 4098;
		public static readonly int ReuseAddress = 4;
		public static readonly int SendTimeout = 4101;
		public static readonly int ReceiveTimeout = 4102;
		public static readonly int LingerOption = 128;
		public static readonly ushort SolSocket = 1;

		public static readonly int MsgNoSignal = 16384; // MSG_NOSIGNAL
		public static readonly int UseAbstractPath;
		private static readonly SendFileHandler SendFileImpl = new SendFileHandler(SendFileLinux);
		public static Action<string> DebugLog = null;
		#endregion
		#region 私有常量
		// unix 平台通用常量
		private const ushort SockRaw = 3;
		private const ushort ProtoIp = 0;
		private const ushort ProtoTcp = 6;
		private const ushort ProtoUdp = 17;
		private const int TcpDeferAccept = 9;
		#endregion
		#region 平台常量初始化
		static SocketNative() {
			UseAbstractPath = DetectAddressLayout();
			// When App.Primitives.IsLinux() returns false, these values replace the defaults declared above, and
			// sendfile uses the BSD argument order.
			if (!global::App.Primitives.IsLinux()) {
				MsgNoSignal = 131072;
				ONonBlock = 4;
				SolSocket = 65535;
				SendBufferSize = 4097;
				ReceiveBufferSize = 4098;
				ReuseAddress = 4;
				SendTimeout = 4101;
				ReceiveTimeout = 4102;
				LingerOption = 128;
				SendFileImpl = new SendFileHandler(SendFileBsd);
			}
			// The definition file holds "KEY:value" lines. It is read after the platform defaults
			// are set, so its values win. Lines without exactly two non-empty parts, unknown keys
			// and unparsable numbers are skipped, and the current value is kept.
			string definition = global::App.Primitives.ConfigFolder() + "os.def";
			if (File.Exists(definition)) {
				using (FileStream stream = File.Open(definition, FileMode.Open, FileAccess.Read)) {
					using (StreamReader reader = new StreamReader(stream)) {
						for (string line = reader.ReadLine(); line != null; line = reader.ReadLine()) {
							if (string.IsNullOrEmpty(line)) continue;
							string[] parts = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
							if (parts.Length != 2) continue;
							string key = parts[0].Trim();
							string text = parts[1].Trim();
							if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(text)) continue;
							int number = 0;
							ushort shortNumber = 0;
							switch (key) {
							case "SOCK_STREAM":
								if (ushort.TryParse(parts[1], out shortNumber)) SockStream = shortNumber;
								break;
							case "SOCK_DGRAM":
								if (ushort.TryParse(parts[1], out shortNumber)) SockDgram = shortNumber;
								break;
							case "SO_SNDBUF":
								if (int.TryParse(parts[1], out number)) SendBufferSize = number;
								break;
							case "SO_RCVBUF":
								if (int.TryParse(parts[1], out number)) ReceiveBufferSize = number;
								break;
							case "SO_SNDTIMEO":
								if (int.TryParse(parts[1], out number)) SendTimeout = number;
								break;
							case "SO_RCVTIMEO":
								if (int.TryParse(parts[1], out number)) ReceiveTimeout = number;
								break;
							case "SO_LINGER":
								if (int.TryParse(parts[1], out number)) LingerOption = number;
								break;
							case "SO_REUSEADDR":
								if (int.TryParse(parts[1], out number)) ReuseAddress = number;
								break;
							case "TCP_NODELAY":
								if (int.TryParse(parts[1], out number)) TcpNoDelay = number;
								break;
							case "TCP_CORK":
								if (int.TryParse(parts[1], out number)) TcpCork = number;
								break;
							case "MSG_OOB":
								if (int.TryParse(parts[1], out number)) MsgOob = number;
								break;
							case "MSG_PEEK":
								if (int.TryParse(parts[1], out number)) MsgPeek = number;
								break;
							case "MSG_WAITALL":
								if (int.TryParse(parts[1], out number)) MsgWaitAll = number;
								break;
							case "SOL_SOCKET":
								if (ushort.TryParse(parts[1], out shortNumber)) SolSocket = shortNumber;
								break;
							case "O_NONBLOCK":
								if (ushort.TryParse(parts[1], out shortNumber)) ONonBlock = shortNumber;
								break;
							}
						}
					}
				}
			}
		}

		/// <summary><para>以临时的系统套接字文件测试本平台 sockaddr_un 的布局。返回 0 表示首两个字节为 sa_family，1 表示不是。</para></summary>
		private unsafe static int DetectAddressLayout() {
			// This binds a datagram Unix socket at a random path under /tmp, with family 1 written
			// as a native short into the first two bytes. Success means that layout is accepted,
			// so the result is 0.
			string path = "/tmp/" + Guid.NewGuid().ToString("N");
			byte[] name = Encoding.ASCII.GetBytes(path);
			int socket = CreateSocket(1, (int)SockDgram, 0);
			byte[] address = new byte[110];
			fixed (byte* pointer = address) {
				*((short*)pointer) = 1;
			}
			Buffer.BlockCopy(name, 0, address, 2, name.Length);
			int result = Bind(socket, address, 110u);
			// The socket is closed and its path removed whether or not the bind succeeded. A
			// failure to delete is ignored.
			CloseSocket(socket);
			try {
				File.Delete(path);
			} catch {
			}
			if (result != 0)
				return 1;
			return 0;
		}
		#endregion
		#region 公用方法集
		#region socket 系列函数
		[DllImport("libc", EntryPoint="socket", SetLastError=true)]
		public static extern int CreateSocket(int domain, int type, int protocol);
		[DllImport("libc", EntryPoint="connect", SetLastError=true)]
		public static extern int Connect(int socket, byte[] address, uint length);
		[DllImport("libc", EntryPoint="bind", SetLastError=true)]
		public static extern int Bind(int socket, byte[] address, uint length);
		[DllImport("libc", EntryPoint="listen", SetLastError=true)]
		public static extern int Listen(int socket, int backlog);

		[DllImport("libc", EntryPoint="accept", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		public unsafe static extern int Accept(int socket, void* address, int* length);
		[DllImport("libc", EntryPoint="getsockopt", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		public unsafe static extern int GetSocketOption(int socket, int level, int option, void* value, int* length);
		[DllImport("libc", EntryPoint="setsockopt", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		public unsafe static extern int SetSocketOption(int socket, int level, int option, void* value, int length);

		[DllImport("libc", EntryPoint="recvmsg", SetLastError=true)]
		unsafe public static extern int ReceiveMessage(int socket, MessageHeader* message, int flags);
		[DllImport("libc", EntryPoint="sendmsg", SetLastError=true)]
		unsafe public static extern int SendMessage(int socket, MessageHeader* message, int flags);
		[DllImport("libc", EntryPoint="writev", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		public unsafe static extern int WriteVector(int socket, void* vectors, int count);

		[DllImport("libc", EntryPoint="getpeername", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		public static extern int GetPeerName(int socket, IntPtr address, ref int length);
		[DllImport("libc", EntryPoint="getsockname", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		public static extern int GetSockName(int socket, IntPtr address, ref int length);

		[DllImport("libc", EntryPoint="recv", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		unsafe public static extern int Receive(int socket, byte* buffer, IntPtr length, int flags);
		[DllImport("libc", EntryPoint="send", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		unsafe public static extern int Send(int socket, byte* buffer, IntPtr length, int flags);

		[DllImport("libc", EntryPoint="sendfile", SetLastError=true)]
		private static extern int SendFileLinuxNative(int socket, int file, ref long offset, IntPtr count);
		[DllImport("libc", EntryPoint="sendfile", SetLastError=true)]
		private unsafe static extern int SendFileBsdNative(int file, int socket, long offset, IntPtr count, void* headers, long* sent, int flags);

		[DllImport("libc", EntryPoint="sendto", SetLastError=true)]
		unsafe public static extern int SendTo(int socket, byte* buffer, int length, int flags, byte* address, int addressLength);
		[DllImport("libc", EntryPoint="recvfrom", SetLastError=true)]
		unsafe public static extern int ReceiveFrom(int socket, byte* buffer, int length, int flags, byte* address, ref int addressLength);

		[DllImport("libc", EntryPoint="shutdown", SetLastError=true)]
		public static extern int Shutdown(int socket, int how);
		[DllImport("libc", EntryPoint="close", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		public static extern int CloseSocket(int fd);
		#region 特殊用途函数: poll(), open(), close(), read(), write(), ioctl()
		[DllImport("libc", EntryPoint="ioctl", SetLastError=true)]
		public static extern unsafe int Ioctl(int fd, int request, void* argument);
		[DllImport("libc", EntryPoint="open", SetLastError=true)]
		public static extern int OpenDescriptor(string path, int flags, int mode);

		[DllImport("libc", EntryPoint="read", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		public unsafe static extern IntPtr ReadDescriptor(int fd, void* buffer, IntPtr count);
		[DllImport("libc", EntryPoint="write", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		public unsafe static extern IntPtr WriteDescriptor(int fd, void* buffer, IntPtr count);
		[DllImport("libc", EntryPoint="socketpair", SetLastError=true)]
		public static extern int CreateSocketPair(int domain, int type, int protocol, [MarshalAs(UnmanagedType.LPArray, SizeConst=0)] int[] pair);

		[DllImport("libc", EntryPoint="poll", SetLastError=true), SuppressUnmanagedCodeSecurity()]
		public unsafe static extern int PollDescriptors(Pollfd* fds, int count, int timeout);
		#endregion
		#endregion
		#region 网络序反转及 sa_family_t 读取
		/// <summary><para>以平台正确的方式将 32 位整数 value 从平台相关的顺序反转为网络通行的顺序。Returns a new value in network order that was converted from the specified host order value.</para></summary>
		/// <returns>value 使用网络序表达式的整数表达形式。</returns>
		/// <param name="value">要被反转的数值。</param>
		public static uint ToNetworkOrder32(uint value) { return SwapBytes32(value); }

		/// <summary><para>反转 32 位整数 value 的字节顺序。</para></summary>
		/// <returns>value 字节顺序反转后的数值。</returns>
		/// <param name="value">要被反转的数值。</param>
		public static uint SwapBytes32(uint value) {
			// The bytes are reversed. For example, 0x11223344 becomes 0x44332211.
			uint swapped = (value >> 24);
			swapped += ((value >> 8) & 0xff00);
			swapped += ((value & 0xff00) << 8);
			swapped += ((value & 0xff) << 24);
			return swapped;
		}

		/// <summary><para>以平台正确的方式将 16  位整数 value 从平台相关的顺序反转为网络通行的顺序。Returns a new value in network order that was converted from the specified host order value.</para></summary>
		/// <returns>value 使用网络序表达式的整数表达形式。</returns>
		/// <param name="value">要被反转的数值。</param>
		public static ushort ToNetworkOrder16(ushort value) { return SwapBytes16(value); }

		/// <summary><para>反转 16 位整数 value 的字节顺序。</para></summary>
		/// <returns>value 字节顺序反转后的数值。</returns>
		/// <param name="value">要被反转的数值。</param>
		public static ushort SwapBytes16(ushort value) {
			// For example, 0x1F90 becomes 0x901F.
			ushort swapped = (ushort)((value >> 8) & 0xff);
			swapped += (ushort)((value & 0xff) << 8);
			return swapped;
		}

		public unsafe static int GetAvailableBytes(int socket, ref int value) {
			int pending = 0;
			int result = Ioctl(socket, 0x4004667f, &pending);
			value = pending;
			return result;
		}

		unsafe public static bool ParseSockAddr(byte[] address, ref uint rawAddress, ref uint networkAddress, ref ushort port) { // Read port and address from byte[]
			fixed (byte* pointer = address)
			{
				// The port sits in bytes 2-3 in network order and is swapped to host order. The
				// IPv4 address is read raw from bytes 4-7.
				port = *((ushort*) (pointer + 2));
				port = SwapBytes16(port);
				rawAddress = *((uint*)(pointer + 4));
				networkAddress = ToNetworkOrder32(rawAddress);
				return true;
			}
		}
		#endregion
		#region sockaddr_● 相关支援函数
		public static int AddressFamilyLength() { return 16; }

		/// <summary><para>以字节数返回本平台使用的 sockaddr_un 结构的大小。Size of sockaddr_un with Native(operating system) Sockets enabled.</para></summary>
		/// <returns>本平台使用的 sockaddr_un 结构的大小。</returns>
		public static int AddressLength() {
			// The address size follows the detected layout: 106 bytes when the first two bytes are
			// not the family, otherwise 110.
			if (UseAbstractPath != 0) return 106;
			return 110;
		}

		/// <summary><para>返回 path 指定的系统套接字文件的名称规范的 sockaddr_un 结构体信息。Standardized sockaddr_un structure.</para></summary>
		/// <returns>指定路径的系统套接字文件的名称规范的 sockaddr_un 结构体信息字节流。</returns>
		/// <param name="path">只包含文件名的文件路径。</param>
		public static byte[] BuildUnixAddress(string path) {
			int maxPath = AddressLength() - 2;
			byte[] pathBytes = Encoding.ASCII.GetBytes(path);
			// The path must leave room for a trailing zero byte. With the 110-byte layout X is
			// 108, so at most 107 path bytes fit.
			if (pathBytes.Length >= maxPath)
				throw new Exception("socket path too long.");

			byte[] address = new byte[2 + maxPath];

			// The two family bytes are written to match the layout found by DetectAddressLayout.
			if (UseAbstractPath == 0) {
				address[0] = 1;
				address[1] = 0;
			} else {
				address[0] = 0;
				address[1] = 1;
			}
			Buffer.BlockCopy(pathBytes, 0, address, 2, pathBytes.Length);
			address[address.Length-1] = 0x0;
			return address;
		}
		#endregion
		#region 服务端使用的 socket 系列函数
		/// <summary><para>以指定的系统套接字文件路径创建服务端使用的系统套接字。NEW Server Socket.</para></summary>
		/// <returns>指定系统套接字文件路径的通讯套接字。</returns>
		/// <param name="path">只包含文件名的文件路径。</param>
		/// <exception cref="System.Net.Sockets.SocketException">无法按照指定的系统套接字文件路径创建通讯套接字时产生此异常。</exception>
		/// <exception cref="System.Exception">按照指定的系统套接字文件路径绑定目标到已经创建的通讯套接字时产生此异常。</exception>
		public static int BindUnixSocket(string path) {
			// The address is built first, so a path that is too long throws before a socket exists.
			byte[] address = BuildUnixAddress(path);
			int socket = CreateSocket(1, (int)SockDgram, 0);
			// Any descriptor below 3, including the -1 failure value, is treated as a creation
			// failure.
			if (socket < 3)
				throw new SocketException();

			int result = Bind(socket, address, (uint)address.Length);
			if (result != 0) {
				CloseSocket(socket);
				throw new Exception("Bind failure. Path: " + path);
			}
			return socket;
		}

		/// <summary><para>创建一对相互连接的 Unix domain socket。Unix Pipe.</para></summary>
		/// <returns>是否已经成功创建。</returns>
		/// <param name="first">本函数返回后指向一个可用 socket 管道。</param>
		/// <param name="second">本函数返回后指向另一个可用 socket 管道。</param>
		public static bool CreatePair(ref int first, ref int second) { // 建立 Unix domain socket 管道
			int[] pair = new int[2];
			int result = CreateSocketPair(1, (int)SockStream, 0, pair);
			if (result != 0) return false;
			first = pair[0];
			second = pair[1];
			return true;
		}

		/// <summary><para>连接 IPv4 地址 ip 的 port 端口，最多等待 timeout 毫秒。</para></summary>
		/// <returns>已连接的(阻塞模式的)套接字句柄，失败时返回 -1。</returns>
		unsafe public static int ConnectTcp(string ip, int port, int timeout) {
			System.Net.IPAddress address;
			if (!System.Net.IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork)
				return -1;
			int socket = CreateSocket(2, (int)SockStream, 0);
			if (socket < 0) return -1;
			byte[] name = new byte[AddressFamilyLength()];
			name[0] = 2;
			fixed (byte* pointer = name) {
				*((ushort*)(pointer + 2)) = ToNetworkOrder16((ushort)port);
			}
			Buffer.BlockCopy(address.GetAddressBytes(), 0, name, 4, 4);
			SetBlocking(socket, false);
			int result = Connect(socket, name, (uint)name.Length);
			// A second connect() tells how the pending one ended: EISCONN means connected.
			if (result != 0 && Stdlib.GetLastError() == Errno.EINPROGRESS && PollReadablePoll(socket, timeout) == 1) {
				result = Connect(socket, name, (uint)name.Length);
				if (result != 0 && Stdlib.GetLastError() == Errno.EISCONN)
					result = 0;
			}
			if (result != 0) {
				CloseSocket(socket);
				return -1;
			}
			SetBlocking(socket, true);
			return socket;
		}

		/// <summary><para>读取套接字的本地地址及端口(与 SocketAcceptor 相同的字节顺序)。</para></summary>
		unsafe public static bool GetLocalAddress(int socket, ref uint ip, ref ushort port, ref int error) {
			return ReadAddress(socket, true, ref ip, ref port, ref error);
		}

		/// <summary><para>读取套接字的对端地址及端口(与 SocketAcceptor 相同的字节顺序)。</para></summary>
		unsafe public static bool GetRemoteAddress(int socket, ref uint ip, ref ushort port, ref int error) {
			return ReadAddress(socket, false, ref ip, ref port, ref error);
		}

		unsafe private static bool ReadAddress(int socket, bool local, ref uint ip, ref ushort port, ref int error) {
			byte* name = stackalloc byte[128];
			int length = 128;
			int result = local ? GetSockName(socket, (IntPtr)name, ref length) : GetPeerName(socket, (IntPtr)name, ref length);
			if (result != 0) {
				error = (int)Stdlib.GetLastError();
				return false;
			}
			port = SwapBytes16(*((ushort*)(name + 2)));
			ip = ToNetworkOrder32(*((uint*)(name + 4)));
			return true;
		}

		/// <summary><para>设置 SO_SNDBUF 选項的值。</para></summary>
		/// <returns>setsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">要设置的值。</param>
		unsafe public static int SetSendBuffer(int socket, int value) {
			int length = Marshal.SizeOf(typeof(int));
			int result = SetSocketOption(socket, (int)SolSocket, SendBufferSize, &value, length);
			return result;
		}

		/// <summary><para>读取 SO_SNDBUF 选項的值。</para></summary>
		/// <returns>getsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">提供存储选項 SO_SNDBUF 值的参数。</param>
		unsafe public static int GetSendBuffer(int socket, ref int value) {
			int option = 0;
			int length = Marshal.SizeOf(option);
			int result = GetSocketOption(socket, (int)SolSocket, SendBufferSize, &option, &length);
			value = option;
			return result;
		}

		/// <summary><para>设置 SO_RCVBUF 选項的值。</para></summary>
		/// <returns>setsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">要设置的值。</param>
		unsafe public static int SetReceiveBuffer(int socket, int value) {
			int length = Marshal.SizeOf(typeof(int));
			int result = SetSocketOption(socket, (int)SolSocket, ReceiveBufferSize, &value, length);
			return result;
		}

		/// <summary><para>读取 SO_RCVBUF 选項的值。</para></summary>
		/// <returns>getsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">提供存储选項 SO_RCVBUF 值的参数。</param>
		unsafe public static int GetReceiveBuffer(int socket, ref int value) {
			int option = 0;
			int length = Marshal.SizeOf(option);
			int result = GetSocketOption(socket, (int)SolSocket, ReceiveBufferSize, &option, &length);
			value = option;
			return result;
		}

		/// <summary><para>按照指定的 value 设置 SO_SNDTIMEO 选項。</para></summary>
		/// <returns>setsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">要设置的超时毫秒数。</param>
		unsafe public static int SetSendTimeout(int socket, long value) { // ms
			Timeval time = new Timeval();
			long milliseconds = value;
			long seconds = 0;
			long microseconds = 0;
			// Milliseconds are split into a timeval. For example, 2500 ms gives tv_sec=2 and
			// tv_usec=500000. Values under 1000 ms go entirely into tv_usec.
			if (milliseconds >= 1000) {
				seconds = (long)(milliseconds/1000);
				milliseconds -= (seconds*1000);
			}
			microseconds = (milliseconds * 1000);//Microseconds
			time.tv_sec  = seconds;
			time.tv_usec = microseconds;
			int result = SetSocketOption(socket, (int)SolSocket, SendTimeout, &time, Marshal.SizeOf(time));
			return result;
		}

		/// <summary><para>读取 SO_SNDTIMEO 选項的值。</para></summary>
		/// <returns>getsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">输出已设置的指定 Socket 的 SO_SNDTIMEO 超时毫秒数。</param>
		unsafe public static int GetSendTimeout(int socket, ref long value) { // ms
			Timeval time = new Timeval();
			time.tv_sec  = 0;
			time.tv_usec = 0;
			int length = Marshal.SizeOf(time);
			int result = GetSocketOption(socket, (int)SolSocket, SendTimeout, &time, &length);
			// This converts back to milliseconds, truncating sub-millisecond parts. For example, 2
			// s and 500999 us gives 2500.
			long milliseconds = ((int)(time.tv_usec / 1000)) + (time.tv_sec * 1000);
			value = milliseconds;
			return result;
		}

		/// <summary><para>按照指定的 value 设置 SO_RCVTIMEO 选項。</para></summary>
		/// <returns>setsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">要设置的超时毫秒数。</param>
		unsafe public static int SetReceiveTimeout(int socket, long value) { // ms
			Timeval time = new Timeval();
			long seconds = 0;
			long microseconds = 0;
			long milliseconds = value;
			// Same split as the send timeout: 1500 ms gives tv_sec=1 and tv_usec=500000.
			if (milliseconds >= 1000) {
				seconds = (long)(milliseconds/1000);
				milliseconds -= (seconds * 1000);
			}
			microseconds = milliseconds * 1000;//Microseconds
			time.tv_sec  = seconds;
			time.tv_usec = microseconds;
			int result = SetSocketOption(socket, (int)SolSocket, ReceiveTimeout, &time, Marshal.SizeOf(time));
			return result;
		}

		/// <summary><para>读取 SO_RCVTIMEO 选項的值。</para></summary>
		/// <returns>getsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">输出已设置的指定 Socket 的 SO_RCVTIMEO 超时毫秒数。</param>
		unsafe public static int GetReceiveTimeout(int socket, ref long value) { // ms
			Timeval time = new Timeval();
			time.tv_sec  = 0;
			time.tv_usec = 0;
			int length = Marshal.SizeOf(time);
			int result = GetSocketOption(socket, (int)SolSocket, ReceiveTimeout, &time, &length);
			long milliseconds = ((int)(time.tv_usec / 1000)) + (time.tv_sec * 1000);
			value = milliseconds;
			return result;
		}

		/// <summary><para>设置 SO_REUSEADDR 选項的值。</para></summary>
		/// <returns>setsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">要设置的值。</param>
		unsafe public static int SetReuseAddress(int socket, bool value) { // SO_REUSEADDR
			int option = 0;
			if (value) option = 1;
			int result = SetSocketOption(socket, (int)SolSocket, ReuseAddress, &option, 4);
			return result;
		}

		/// <summary><para>读取 SO_REUSEADDR 选項的值。</para></summary>
		/// <returns>getsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">输出已设置的指定 Socket 的 SO_REUSEADDR 开关值。</param>
		unsafe public static int GetReuseAddress(int socket, ref bool value) { // SO_REUSEADDR
			int option = 0;
			int length = 4;
			int result = GetSocketOption(socket, (int)SolSocket, ReuseAddress, &option, &length);
			value = option != 0;
			return result;
		}

		/// <summary><para>设置 TCP_NODELAY 选項的值。</para></summary>
		/// <returns>setsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">要设置的值。</param>
		unsafe public static int SetNoDelay(int socket, bool value) { // TCP_NODELAY
			int option = 0;
			if (value) option = 1;
			int result = SetSocketOption(socket, ProtoTcp, TcpNoDelay, &option, 4);
			return result;
		}

		/// <summary><para>读取 TCP_NODELAY 选項的值。</para></summary>
		/// <returns>getsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">输出已设置的指定 Socket 的 TCP_NODELAY 开关值。</param>
		unsafe public static int GetNoDelay(int socket, ref bool value) { // TCP_NODELAY
			int option = 0;
			int length = Marshal.SizeOf(option);
			int result = GetSocketOption(socket, ProtoTcp, TcpNoDelay, &option, &length);
			value = option != 0;
			return result;
		}

		/// <summary><para>设置 SO_LINGER 选項的值(即套接字关闭时如果数据未发送完毕需要等待的时间)。</para></summary>
		/// <returns>setsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="enable">是否启用。</param>
		/// <param name="seconds">SO_LINGER 的秒数。</param>
		unsafe public static int SetLinger(int socket, bool enable, int seconds) { // SO_LINGER
			LingerStruct linger = new LingerStruct(){
				l_linger = seconds,
				l_onoff = enable ? 1 : 0
			};
			int result = SetSocketOption(socket, (int)SolSocket, LingerOption, &linger, Marshal.SizeOf(linger));
			return result;
		}

		/// <summary><para>读取 SO_LINGER 选項的值。</para></summary>
		/// <returns>getsockopt() 的返回值。</returns>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">输出已设置的指定 Socket 的 SO_LINGER 参数。</param>
		unsafe public static int GetLinger(int socket, ref System.Net.Sockets.LingerOption value) { // SO_LINGER
			// The linger value is read as two consecutive ints, on/off then seconds, in 8 bytes.
			byte[] linger = new byte[8];
			int length = linger.Length;
			int enabled = 0, seconds = 0, result = 0;
			fixed (byte* pointer=linger) {
				result = GetSocketOption(socket, (int)SolSocket, LingerOption, pointer, &length);
				enabled = *((int*)pointer);
				seconds = *((int*)(pointer+4));
			}
			value.LingerTime = seconds;
			value.Enabled    = enabled != 0;
			return result;
		}

		/// <summary><para>设置 TCP_CORK 选項的值。</para><para>按照 TCP/IP 协议的设定方式，为了减少所谓的 SWS（糊涂窗口综合症）现象，只要曾经使用过 send() 函数发送过数据，内核就会按照 RFC 788 和 Nagel 提出的算法一方面将尽可能多的数据封包，以减少网络上的封包数量；一方面像哭泣的婴儿一样，隔一会儿就会向接受方确认尚未被确认的数据，这不仅增加了系统开销，对网络中可能本来就很紧张的网络带宽也算得上落井下石。如果确认不用 Nagel 算法，就需要设置 TCP_NODELAY，如果确认在系统释放套接字连接前要求发送未被确认的数据(仅仅用于内核 2.2.14 及以上版本)，就需要设置 TCP_LINGER。如果不小心打开了 TCP_CORK 选项，而套接字又需要立即发送数据，就需要设置 TCP_NODELAY 选项无效。</para></summary>
		/// <returns>setsockopt() 的返回值；平台不支持时返回 -1。</returns>
		/// <remarks>已知该选項目前在 solaris 和 freebsd 上无效。</remarks>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">要设置的值。</param>
		unsafe public static int SetCork(int socket, bool value) { // TCP_CORK
			// When App.Primitives.IsLinux() is false, no system call is made and -1 is returned.
			if (!global::App.Primitives.IsLinux()) return -1;
			int option = 0;  // TCP_CORK infomation in Linux Doc
			if (value) option = 1;
			return SetSocketOption(socket, ProtoTcp, TcpCork, &option, IntPtr.Size);
		}

		/// <summary><para>读取 TCP_CORK 选項的值。</para></summary>
		/// <returns>getsockopt() 的返回值；平台不支持时返回 -1。</returns>
		/// <remarks>已知该选項目前在 solaris 和 freebsd 上无效。</remarks>
		/// <param name="socket">套接字 Socket 句柄。</param>
		/// <param name="value">输出已发送的数据是否被按 TCP 封包格式将数据连续发送的指示。为 true 指示发送方无须给每个封包附加封包头和尾，只用于封装连续发送的数据。缺省值为 false。</param>
		unsafe public static int GetCork(int socket, ref bool value) { // TCP_CORK
			if (!global::App.Primitives.IsLinux()) return -1;
			int len = IntPtr.Size;
			int v = 0;
			int r = GetSocketOption(socket, ProtoTcp, TcpCork, &v, &len);
			value = (v==0) ? false : true;
			return r;
		}
		#endregion
		#region 非阻塞套接字支持
		/// <summary><para>按照指定的 value 清除或设置指定 Socket 的 O_NONBLOCK 标识。</para></summary>
		/// <returns>fcntl(F_SETFL) 的返回值。</returns>
		/// <param name="socket">指定的 Socket 套接字句柄。</param>
		/// <param name="value"><c>true</c> 清除 O_NONBLOCK(阻塞 IO)，<c>false</c> 设置 O_NONBLOCK(非阻塞 IO)。</param>
		public static int SetBlocking(int socket, bool value) {
			int flags = Syscall.fcntl(socket, FcntlCommand.F_GETFL, 0L);
			// true clears O_NONBLOCK (blocking I/O) and false sets it, as described in the
			// summary.
			int result = value ? Syscall.fcntl(socket, FcntlCommand.F_SETFL, (long)(flags & ~ONonBlock)) : Syscall.fcntl(socket, FcntlCommand.F_SETFL, (long)(flags | ONonBlock));
			return result;
		}

		/// <summary><para>读取指定 Socket 的 O_NONBLOCK 标识。</para></summary>
		/// <returns>指定 Socket 句柄的 F_GETFL 标识位。</returns>
		/// <param name="socket">指定的 Socket 套接字句柄。</param>
		/// <param name="value">输出 <c>true</c> 表示未设置 O_NONBLOCK，<c>false</c> 表示已设置 O_NONBLOCK。</param>
		public static int GetBlocking(int socket, ref bool value) {
			int flags = Syscall.fcntl(socket, FcntlCommand.F_GETFL, 0L);
			// true means O_NONBLOCK is not set. The raw flags are returned, or -1 if F_GETFL
			// failed.
			value = !((flags & ONonBlock) == ONonBlock);
			return flags;
		}
		#endregion
		#region  高效发送文件或FIFO内容函数封装
		/// <summary><para>发送指定文件的指定长度的数据。Sends DataLen bytes data in indicate file from indicate offset.</para></summary>
		/// <returns>本次发送的总字节数。</returns>
		/// <param name="socket">被写入的 socket 句柄。[out]</param>
		/// <param name="file">被发送文件的 File 描述符。[in]</param>
		/// <param name="offset">被发送文件的已经发送的数据总量及即将开始发送的文件内容起始偏移量。</param>
		/// <param name="length">被发送文件中将要发送的内容的总字节数。[in]</param>
		public static int SendFileChecked(int socket, int file, ref long offset, long length) {
			// On 32-bit processes, once offset passes 2147483646 the file is sent with
			// read()/send() instead of sendfile(). That path sends at most one 32K chunk per call.
			if (IntPtr.Size < 8 && offset > 2147483646) { // 当 sendfile() 用于 32 位系统应用时，要求已发送字节不能超过约 2.1GB
				return SendFileFallback(socket, file, ref offset, length);
			}
			return SendFileImpl(socket, file, ref offset, length);
		}

		/// <summary><para>先发送 buffer 中从 offset 开始的 count 个字节，全部发送完毕后再发送文件 file 中的内容。发送期间使用 TCP_CORK。</para></summary>
		/// <returns>返回 -1 表示出错，或返回已发送的总字节数。</returns>
		/// <param name="socket">被写入的 socket 句柄。[out]</param>
		/// <param name="buffer">包含要发送的数据的字节数组。[in]</param>
		/// <param name="offset">开始发送的 buffer 中的字节位置。</param>
		/// <param name="count">buffer 中将要被发送的字节数量。</param>
		/// <param name="file">被发送文件的 File 描述符。[in]</param>
		/// <param name="fileOffset">开始发送的文件位置。</param>
		/// <param name="fileLength">文件中将要发送的字节数量。</param>
		public static int WriteAllWithRetry(int socket, byte[] buffer, ref int offset, ref int count, int file, ref long fileOffset, ref long fileLength) {
			if (buffer == null || count < 1) {
				// The remaining length shrinks here too, as on the path below.
				int fileSent = SendFileChecked(socket, file, ref fileOffset, fileLength);
				if (fileSent > 0)
					fileLength = fileLength - fileSent;
				return fileSent;
			}
			// TCP_CORK is held while the header buffer and then the file go out, so they can be
			// coalesced into full segments.
			SetCork(socket, true);
			int sent = SendArray(socket, buffer, offset, count);
			if (sent > 0) {
				offset = offset + sent;
				count = count - sent;
			}
			// A failed or partial header send returns at once and the file is left untouched. The
			// caller calls again with the updated offset and count.
			if (sent < 1 || count > 0) {
				SetCork(socket, false);
				return sent;
			}
			int total = sent;
			// On the read()/send() path the cork is released before sending. On the sendfile path
			// it is released after the file data has been queued.
			if (IntPtr.Size < 8 && fileOffset > 2147483646) {
				SetCork(socket, false);
				sent = SendFileChecked(socket, file, ref fileOffset, fileLength);
			} else {
				sent = SendFileChecked(socket, file, ref fileOffset, fileLength);
				SetCork(socket, false);
			}
			if (sent < 0)
				return -1;
			// fileOffset was already advanced through the ref parameter. Here only the remaining
			// length shrinks.
			fileLength = fileLength - sent;
			return total + sent;
		}

		/// <summary><para>以 read()/send() 发送文件内容(sendfile() 不能使用时)。</para></summary>
		/// <returns>返回 -1 表示出错，或返回已发送的字节总数。</returns>
		/// <param name="socket">接收的 socket 句柄。[out]</param>
		/// <param name="file">文件描述符。[in]</param>
		/// <param name="offset">开始发送的文件位置指针。</param>
		/// <param name="length">将要发送的文件位置的字节数量。[in]</param>
		unsafe private static int SendFileFallback(int socket, int file, ref long offset, long length) {
			// use 32K Buffer.
			byte[] chunk = new byte[length > 0x8000 ? 0x8000 : length];
			fixed (byte* pointer = chunk)
			{
				if (offset > 0)
					Syscall.lseek(file, offset, SeekFlags.SEEK_SET);
				long count = (long)Syscall.read(file, pointer, (ulong)(chunk.Length));
				// End of file and read errors both report -1, so offset only moves by bytes
				// actually sent.
				if (count < 1) return -1;
				count = SendPointer(socket, pointer, 0, (int)count);
				if (count < 0) return -1;
				offset += count;
				return (int)count;
			}
		}

		/// <summary><para>以 Linux 的 sendfile() 发送文件内容，内核推进 offset。</para></summary>
		/// <returns>返回 0 表示暂时无法发送，-1 表示出错，或返回已发送的字节数。</returns>
		private static int SendFileLinux(int socket, int file, ref long offset, long length) {
			int sent = SendFileLinuxNative(socket, file, ref offset, (IntPtr)length);
			if (sent >= 0) return sent;
			return IsFatalError(Stdlib.GetLastError()) ? -1 : 0;
		}

		/// <summary><para>以 BSD 的 sendfile() 发送文件内容，并按已发送的字节数推进 offset。</para></summary>
		/// <returns>返回 0 表示暂时无法发送，-1 表示出错，或返回已发送的字节数。</returns>
		private unsafe static int SendFileBsd(int socket, int file, ref long offset, long length) {
			long sent = 0;
			int result = SendFileBsdNative(file, socket, offset, (IntPtr)length, null, &sent, 0);
			if (result != 0 && IsFatalError(Stdlib.GetLastError())) return -1;
			offset += sent;
			return (int)sent;
		}

		/// <summary><para>经 SSL 先发送 buffer 中的数据，发送完毕后再发送文件 file 中的内容。</para></summary>
		/// <returns>返回 0 表示无法继续发送数据了，-1 表示出错，或返回已发送的字节数。</returns>
		/// <param name="ssl">Ssl io句柄。</param>
		/// <param name="buffer">包含要发送的数据的字节数组。[in]</param>
		/// <param name="offset">开始发送的 buffer 中的字节位置。</param>
		/// <param name="count">buffer 中将要被发送的字节数量。</param>
		/// <param name="file">被发送文件的 File 描述符。[in]</param>
		/// <param name="fileOffset">开始发送的文件位置。</param>
		/// <param name="fileLength">文件中将要发送的字节数量。</param>
		unsafe public static int WriteChunked(void* ssl, byte[] buffer, ref int offset, ref int count, int file, ref long fileOffset, ref long fileLength) {
			int sent;
			// Only one source is sent per call: first the buffer, then the file on later calls.
			// The method returns 0 once both are exhausted.
			if (count > 0) {
				sent = SendManagedRaw(ssl, buffer, offset, count);
				if (sent >= 0) {
					offset = offset + sent;
					count = count - sent;
				}
				return sent;
			}
			if (fileLength < 1)
				return 0;
			int written = SendFileUser(ssl, file, ref fileOffset, fileLength);
			if (written < 0)
				return -1;
			fileLength = fileLength - written;
			return written;
		}

		/// <summary><para>按照指定的偏移量及将要传送的字节数从文件中取出数据并经 SSL 发送。</para></summary>
		/// <returns>返回 -1 表示出错，或返回已发送的字节总数。</returns>
		/// <param name="ssl">Ssl io句柄。[out]</param>
		/// <param name="file">需要发送的(用read()读取的)数据的描述符。[in]</param>
		/// <param name="offset">开始发送的字节位置指针。</param>
		/// <param name="length">将要发送的字节数量。[in]</param>
		unsafe public static int SendFileUser(void* ssl, int file, ref long offset, long length) {
			// use 16K Buffer.
			byte[] chunk = new byte[System.Math.Min(0x4000, length)];
			fixed (byte* pointer = chunk)
			{
				if (offset > 0)
					Syscall.lseek(file, offset, SeekFlags.SEEK_SET);
				long count = (long)Syscall.read(file, pointer, (ulong)(chunk.Length));
				if (count < 1) return -1;
				count = SendSsl(ssl, pointer, 0, (int)count);
				if (count < 0) return -1;
				offset += count;
				return (int)count;
			}
		}

		/// <summary><para>以 ssl 格式发送指定的数据。Sends count bytes data in buffer from offset, then the pending buffer, to ssl.</para></summary>
		/// <returns>返回 0 表示无法继续发送数据了，或返回已发送的总字节数。</returns>
		/// <param name="ssl">Ssl io句柄。</param>
		/// <param name="buffer">包含要发送的数据的字节数组。[in]</param>
		/// <param name="offset">开始发送的 buffer 中的字节位置。</param>
		/// <param name="count">buffer 中将要被发送的字节数量。</param>
		/// <param name="pending">已经需要被发送的数据的缓冲区。</param>
		/// <param name="pendingOffset">开始发送的已经需要被发送的缓冲区中的字节位置。</param>
		/// <param name="pendingSize">需要从已经需要被发送的缓冲区中发送的字节大小。</param>
		unsafe public static int SendGather(void* ssl, byte[] buffer, ref int offset, ref int count, byte[] pending, ref int pendingOffset, ref int pendingSize) {
			// Same one-source-per-call pattern: the buffer is drained fully before any pending
			// bytes are sent.
			if (count > 0) {
				int sent = SendManagedRaw(ssl, buffer, offset, count);
				if (sent > 0) { offset = offset + sent; count = count - sent; }
				return sent;
			}
			if (pendingSize > 0)
			{
				int sent = SendManagedRaw(ssl, pending, pendingOffset, pendingSize);
				if (sent > 0) { pendingOffset = pendingOffset + sent; pendingSize = pendingSize - sent; }
				return sent;
			}
			return 0;
		}

		/// <summary><para>为兼容性写的一个路由方法。Sends two buffers with writev(), to socket.</para></summary>
		/// <returns>返回 0 表示无法继续发送数据了，或返回已发送的总字节数。</returns>
		/// <param name="socket">待发送的 socket 句柄。[out]</param>
		/// <param name="buffer">包含要发送的数据的字节数组。[in]</param>
		/// <param name="offset">开始发送的 buffer 中的字节位置。</param>
		/// <param name="count">buffer 中将要被发送的字节数量。</param>
		/// <param name="pending">已经需要被发送的缓冲区。</param>
		/// <param name="pendingOffset">开始发送的已经需要被发送的缓冲区中的字节位置。</param>
		/// <param name="pendingSize">需要从已经需要被发送的缓冲区中发送的字节大小。</param>
		unsafe public static int SendGatherFixed(int socket, byte[] buffer, ref int offset, ref int count, byte[] pending, ref int pendingOffset, ref int pendingSize) {
			fixed (byte* bufferPointer=buffer) { fixed (byte* pendingPointer=pending) { return SendGatherPointers(socket, bufferPointer, ref offset, ref count, pendingPointer, ref pendingOffset, ref pendingSize); } }
		}

		/// <summary><para>以 writev() 一次发送两个连续区域。Sends two buffers with writev(), to socket.</para></summary>
		/// <returns>返回 -1 表示出错，0 表示无法继续发送数据了，或返回已发送的总字节数。</returns>
		/// <param name="socket">待发送的 socket 句柄。[out]</param>
		/// <param name="buffer">第一缓冲区。</param>
		/// <param name="offset">开始发送的第一缓冲区中的字节位置。</param>
		/// <param name="count">第一缓冲区中将要被发送的字节数量。</param>
		/// <param name="pending">第二缓冲区。</param>
		/// <param name="pendingOffset">开始发送的第二缓冲区中的字节位置。</param>
		/// <param name="pendingSize">第二缓冲区中将要被发送的字节数量。</param>
		unsafe public static int SendGatherPointers(int socket, byte* buffer, ref int offset, ref int count, byte* pending, ref int pendingOffset, ref int pendingSize) {
			// vectorCount is the number of iovec entries to pass. An empty or null region is dropped and its
			// size is forced to 0, so the caller's counters stay consistent.
			int vectorCount = 2;
			if (pending == null || pendingSize < 1)
			{
				pendingSize = 0;
				--vectorCount;
			}
			if (buffer == null || count < 1)
			{
				count = 0;
				--vectorCount;
			}
			// If both regions are empty, -1 is returned without calling writev.
			if (vectorCount < 1)
				return -1;
			var vectors = new IoVector[vectorCount];
			int p = 0;
			// The first buffer always goes before the pending one, and the split of the result
			// below depends on that order.
			if (count > 0)
			{
				vectors[p].Base   = buffer + offset;
				vectors[p].Length = (UIntPtr)(ulong)count;
				++p;
			}
			if (pendingSize > 0)
			{
				vectors[p].Base   = pending + pendingOffset;
				vectors[p].Length = (UIntPtr)(ulong)pendingSize;
			}
			int r = 0;
			fixed (IoVector *ptr = vectors)
			{
				r = WriteVector(socket, ptr, vectorCount);
			}
			if (r == 0) return 0;
			if (r>0)
			{
				// writev reports one total, so split it across the two regions in send order. With
				// count=100, pendingSize=50: r=120 gives bufferSent=100, pendingSent=20; r=60 gives
				// pendingSent=-40, so bufferSent becomes 60 and pendingSent becomes 0.
				int bufferSent = count;
				int pendingSent = r - bufferSent;
				if (pendingSent<0) {
					bufferSent = bufferSent + pendingSent;
					pendingSent = 0;
				}
				offset = offset + bufferSent;
				count = count - bufferSent;
				pendingOffset = pendingOffset + pendingSent;
				pendingSize = pendingSize - pendingSent;
				return r;
			}
			{
				// EAGAIN, EINTR, ENOENT and errno 0 mean the caller should retry later, so they
				// return 0. Any other error returns -1.
				Errno err = Stdlib.GetLastError();
				if (err == 0 || err == Errno.EAGAIN || err == Errno.ENOENT || err == Errno.EINTR)
					return 0;
				return -1;
			}
		}
		#endregion
		#region 高效收发网络内容函数封装(由于 mono runtime 使用了 SIGNAL,因此另外摸索非阻塞的办法，系统调用后 LastError 与 LastWin32Error 是相同的错误符)
		/// <summary><para>发送指定的数据到 socket 上。Sends count bytes data from buffer with offset, to socket.</para></summary>
		/// <returns>返回 0 表示无法继续发送数据了，-1 表示出错，或返回已发送的总字节数。</returns>
		/// <param name="socket">被写入的 socket 句柄。[in]</param>
		/// <param name="buffer">包含要发送的数据的字节数组。[in]</param>
		/// <param name="offset">开始发送的 buffer 中的字节位置。[in]</param>
		/// <param name="count">buffer 中将要被发送的字节数量。[in]</param>
		unsafe public static int SendArray(int socket, byte[] buffer, int offset, int count) {
			// A count below 1 returns 0 before the array is pinned.
			if (count < 1) return 0;
			fixed (byte* x=buffer) { return SendPointer(socket, (x + offset), 0, count); }
		}

		/// <summary><para>发送指定的数据。Sends count bytes data from indicate offset to socket.</para></summary>
		/// <returns>返回 0 表示无法继续发送数据了，-1 表示出错，或返回已发送的总字节数。</returns>
		/// <param name="socket">被写入的 socket 句柄。[out]</param>
		/// <param name="buffer">包含要发送的数据的指针。[in]</param>
		/// <param name="offset">开始发送的字节位置。[in]</param>
		/// <param name="count">将要被发送的字节数量。[in]</param>
		unsafe public static int SendPointer(int socket, byte* buffer, int offset, int count) {
			byte* x = buffer + offset;
			// MsgNoSignal makes a write to a closed peer return an error instead of raising a
			// signal.
			int sent = Send(socket, x, (IntPtr)count, MsgNoSignal);
			if (sent >= 0) return sent;
			Errno error = Stdlib.GetLastError();
			// Transient errors return 0 so callers can retry. Anything else returns -1.
			if (error == 0 || error == Errno.ENOENT || error == Errno.EAGAIN || error == Errno.EINTR)
				return 0;
			return -1; // Can't do other things...
		}

		/// <summary><para>经 SSL 发送指定的数据。Sends count bytes data from buffer with offset, to ssl.</para></summary>
		/// <returns>返回 0 表示无法继续发送数据了，-1 表示出错，或返回已发送的总字节数。</returns>
		/// <param name="ssl">Ssl io句柄。</param>
		/// <param name="buffer">byte[] Holder.</param>
		/// <param name="offset">开始发送的字节位置。</param>
		/// <param name="count">将要被发送的字节数量。</param>
		unsafe public static int SendManagedRaw(void* ssl, byte[] buffer, int offset, int count) {
			if (count < 1) return 0;
			fixed (byte* x=buffer) { return SendSsl(ssl, x, offset, count); }
		}

		/// <summary><para>经 SSL 发送指定的数据，每次最多 16K。</para></summary>
		/// <returns>返回 0 表示无法继续发送数据了，-1 表示出错，或返回已发送的总字节数。</returns>
		/// <param name="ssl">Ssl io句柄。</param>
		/// <param name="buffer">byte* Holder.</param>
		/// <param name="offset">开始发送的字节位置。</param>
		/// <param name="count">将要被发送的字节数量。</param>
		unsafe public static int SendSsl(void* ssl, byte* buffer, int offset, int count) {
			if (ssl == null) return -1;
			if (count < 1) return 0;
			// At most 16384 bytes are passed per SSL_write. With count=40000 the caller needs at
			// least three calls.
			int length = Math.Min(16384, count); // 16K Maximal block...
			int written = global::App.SslNative.SslWrite(ssl, buffer + offset, length);
			if (written > 0) return written;
			// A zero return from the write is treated as the peer having closed, not as "try
			// again".
			if (written == 0) return -1; // peer closed...
			global::App.SslNative.SslError err = global::App.SslNative.SslGetError(ssl, written);
			// Want-read, want-write, X509 lookup and none all mean retry later, so 0 is returned.
			if (err==global::App.SslNative.SslError.WantWrite || err==global::App.SslNative.SslError.WantRead || err==global::App.SslNative.SslError.WantX509Lookup || err==global::App.SslNative.SslError.None)
				return 0;
			return -1;
		}

		/// <summary><para>从 socket 上读取数据到字节数组(recv)，并返回错误码。</para></summary>
		/// <param name="socket">被读取的 socket 句柄。[in]</param>
		/// <param name="buffer">存放数据的字节数组。[in]</param>
		/// <param name="offset">开始存放的 buffer 中的字节位置。[in]</param>
		/// <param name="count">最多读取的字节数量。[in]</param>
		/// <param name="error">返回 errno。</param>
		unsafe public static int ReceiveArray(int socket, byte[] buffer, int offset, int count, ref int error) {
			fixed (byte* pointer=buffer) { return ReceivePointer(socket, pointer, offset, count, ref error); }
		}

		/// <summary><para>从 socket 上读取数据(recv)，并返回错误码。</para></summary>
		/// <returns>返回 0 表示暂无数据，-1 表示出错或对端已关闭，或返回已读取的字节数。</returns>
		/// <param name="socket">被读取的 socket 句柄。</param>
		/// <param name="buffer">存放数据的指针。</param>
		/// <param name="offset">开始存放的字节位置。</param>
		/// <param name="count">最多读取的字节数量。</param>
		/// <param name="error">返回 errno。</param>
		unsafe public static int ReceivePointer(int socket, byte* buffer, int offset, int count, ref int error) {
			error = 0;
			int received = Receive(socket, buffer + offset, (IntPtr)count, MsgNoSignal);
			if (received > 0) return received;
			if (received == 0) return -1; // peer closed
			Errno err = Stdlib.GetLastError();
			error = (int)err;
			return IsFatalError(err) ? -1 : 0;
		}

		/// <summary><para>经 SSL 读取指定数量的数据。</para></summary>
		/// <returns>返回 -1 表示出错，或返回已读取的总字节数。</returns>
		/// <param name="ssl">Ssl io句柄。</param>
		/// <param name="buffer">存放数据的指针。</param>
		/// <param name="offset">开始存放的字节位置。</param>
		/// <param name="count">将要读取的字节数量。</param>
		unsafe public static int ReadSsl(void* ssl, byte* buffer, int offset, int count) {
			if (ssl == null) return -1;

			int total = 0;
			byte* start = buffer + offset;
			// The loop keeps reading until count bytes arrive. A want-read style result stops it
			// early and returns what has arrived so far.
			while (total<count) {
				int p = global::App.SslNative.SslRead(ssl, start + total, count - total);
				if (p > 0) {
					total = total + p;
					continue;
				}
				if (p < 0) {
					global::App.SslNative.SslError err = global::App.SslNative.SslGetError(ssl, p);
					if (err==global::App.SslNative.SslError.WantRead || err==global::App.SslNative.SslError.WantWrite || err==global::App.SslNative.SslError.WantX509Lookup || err==global::App.SslNative.SslError.None) {
						break;
					}
					// Debug
					if (DebugLog != null) DebugLog(string.Format("*** DEBUG: SSL_read(): retrun:{0}, error code={1}, has readed {2} bytes.", p, err, total));
				}
				// Reached on a zero result or a hard error. Bytes already read are still returned;
				// only a read that got nothing yields -1.
				if (total <= 0) return -1;
				return total;
			}
			return total;
		}

		unsafe public static int ReadSslArray(void* ssl, byte[] buffer, int offset, int count) {
			fixed (byte* pointer=buffer) { return ReadSsl(ssl, pointer, offset, count); }
		}

		/// <summary><para>以 MSG_PEEK 方式读取 socket 上的数据，被信号中断或暂无数据时最多重试 8 次。</para></summary>
		/// <returns>recv() 的返回值。</returns>
		/// <param name="socket">Read handle(socket).</param>
		/// <param name="buffer">byte* Holder.</param>
		/// <param name="length">将要读取的字节数量。</param>
		unsafe public static int ReceiveRetry(int socket, byte* buffer, int length) {
			int attempts = 0;
			int result;
			while (true) {
				attempts++;
				result = Receive(socket, buffer, (IntPtr)length, MsgPeek | MsgNoSignal);
				if (result >= 0) return result;
				int error = Marshal.GetLastWin32Error();
				// Only codes 4 and 11 are retried, with at most 8 attempts in total, yielding the
				// thread between tries. The last negative result is returned as is.
				if ((error != 4 && error != 11) || attempts >= 8)
					break;
				Thread.Sleep(0);
			}
			return result;
		}

		unsafe public static int SendRaw(int socket, byte[] buffer, int offset, int count) {
			// Descriptor 0 is rejected with -1.
			if (socket == 0) return -1;
			fixed (byte* pointer=buffer) {
				byte* start = pointer + offset;
				return ReceiveRetry(socket, start, count);
			}
		}

		unsafe public static int SendSslRetry(void* ssl, byte* buffer, int length) {
			int attempts = 0;
			int result;
			while (true) {
				attempts++;
				result = global::App.SslNative.SslPeek(ssl, buffer, length);
				if (result >= 0) return result;
				int error = Marshal.GetLastWin32Error();
				if ((error != 4 && error != 11) || attempts >= 8)
					break;
				Thread.Sleep(0);
			}
			return result;
		}

		unsafe public static int SendSslChunk(void* ssl, byte[] buffer, int offset, int count) {
			// A null ssl handle returns -1 before the buffer is pinned.
			if (ssl == null) return -1;
			fixed (byte* pointer=buffer) {
				byte* start = pointer + offset;
				return SendSslRetry(ssl, start, count);
			}
		}
		#endregion
		#region 网络收发动作超时检测封装
		/// <summary>
		/// 等待 socket 可读的超时检测模块。
		/// </summary>
		/// <param name="socket">套接字句柄。</param>
		/// <param name="timeout">超时毫秒数。</param>
		/// <returns>1 可读，0 超时，-1 出错。</returns>
		unsafe public static int PollReadable(int socket, int timeout)
		{
			// Timeouts under 20 ms are raised to 20 ms.
			if (timeout < 20) timeout = 20; // Minimal * 20ms
			var p = new Pollfd();
			p.fd      = socket;
			p.events  = PollEvents.POLLIN | PollEvents.POLLHUP;
			do {
				long started = global::App.Primitives.Milliseconds();
				int r = PollDescriptors(&p, 1, timeout);
				if (r>0) {
					// A ready descriptor without POLLIN, such as hang-up alone, counts as -1, not
					// readable.
					if ((p.revents & PollEvents.POLLIN) == PollEvents.POLLIN)
						return 1;
					return -1;
				}
				if (r==0) return 0;
				Errno err = Stdlib.GetLastError();
				if (err!=0 && err!=Errno.EINTR && err!=Errno.EAGAIN)
					return -1;
				// On an interrupted poll the elapsed time, measured with App.Primitives.Milliseconds(), is subtracted.
				// Polling repeats until fewer than 5 ms remain. For example, a 100 ms timeout
				// interrupted after 30 ms polls again for 70 ms.
				int elapsed = (int)(global::App.Primitives.Milliseconds() - started);
				timeout -= elapsed;
			} while (timeout >= 5);
			return 0; // timeout
		}

		/// <summary>
		/// 等待 socket 可写的超时检测模块。
		/// </summary>
		/// <param name="socket">套接字句柄。</param>
		/// <param name="timeout">超时毫秒数。</param>
		/// <returns>1 可写，0 超时，-1 出错。</returns>
		public static int PollReadablePoll(int socket, int timeout)
		{
			if (timeout < 20) timeout = 20; // Minimal * 20ms
			var pfd = new Pollfd[1];
			pfd[0].fd     = socket;
			pfd[0].events = PollEvents.POLLOUT | PollEvents.POLLHUP;
			while (true) {
				long started = global::App.Primitives.Milliseconds();
				int elapsed, r = Syscall.poll(pfd, 1, timeout);
				if (r>0) {
					if ((pfd[0].revents & PollEvents.POLLOUT) == PollEvents.POLLOUT)
						return 1;
					return -1;
				}
				if (r==0) return 0;
				Errno err = Stdlib.GetLastError();
				if (err==0 || err==Errno.EINTR || err==Errno.EAGAIN) {
					elapsed = (int)(global::App.Primitives.Milliseconds() - started);
					timeout -= elapsed;
					// When 5 ms or less remains after an interrupted poll, the result is a
					// timeout. Otherwise the method sleeps 1 ms and polls again with the reduced
					// timeout.
					if (timeout <= 5) 
						return 0;
					Thread.Sleep(1);
					continue;
				}
				break;
			}
			return -1;
		}

		/// <summary>
		/// 判断错误是否不可重试。
		/// </summary>
		/// <param name="error">系统错误码。</param>
		/// <returns>NOERROR、EINTR、EAGAIN、ENOENT 返回 false，其余返回 true。</returns>
		private static bool IsFatalError(Errno error) {
			switch(error) {
			case 0:
			case Errno.EINTR:
			case Errno.EAGAIN:
			case Errno.ENOENT:
				return false;
			}
			return true;
		}
		#endregion
		#region TCP 通信扩展参数设定支援函数
		/// <summary><para>读取 TCP 选项 9 的值，小于 minimum 时将其设为 minimum 并返回重新读取的值。</para></summary>
		unsafe public static int RaiseDeferAccept(int socket, int minimum) {
			// When App.Primitives.IsLinux() is false, 0 is returned without touching the socket.
			if (!global::App.Primitives.IsLinux()) return 0;
			int seconds = 0;
			int length = 4;
			if (GetSocketOption(socket, ProtoTcp, TcpDeferAccept, &seconds, &length) != 0)
				return 0;
			// The option is only ever raised to minimum, never lowered. It is read back afterwards
			// because the stored value can differ from the one requested.
			if (seconds >= minimum) 
				return seconds;
			seconds = minimum;
			SetSocketOption(socket, ProtoTcp, TcpDeferAccept, &seconds, 4);
			seconds = 0;
			GetSocketOption(socket, ProtoTcp, TcpDeferAccept, &seconds, &length);
			return seconds;
		}
		/// <summary><para>读取 TCP 选项 9 的值。</para></summary>
		/// <param name="socket">套接字句柄。</param>
		unsafe public static int GetDeferAccept(int socket) {
			if (!global::App.Primitives.IsLinux()) return 0;
			int seconds = 0;
			int length = 4;
			if (GetSocketOption(socket, ProtoTcp, TcpDeferAccept, &seconds, &length) != 0)
				return 0;
			return seconds;
		}
		#endregion
		#endregion
	}
}
#pragma warning restore 1591
