/*
 * Declares entry points implemented inside the Mono runtime (InternalCall). They open, close, stat
 * and lock files, create pipes and duplicate handles. Errors come back through an out MonoIOError.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace System.IO
{
	enum MonoIOError
	{
		ERROR_SUCCESS
	};
	
	/// <summary>
	/// File metadata filled in by GetFileStat; the times are raw long values.
	/// </summary>
	struct MonoIOStat {
		public string Name;
		public FileAttributes Attributes;
		public long Length;
		public long CreationTime;
		public long LastAccessTime;
		public long LastWriteTime;
	};
	sealed class MonoIO
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern unsafe static IntPtr Open(char* filename, FileMode mode, FileAccess access, FileShare share, FileOptions options, out MonoIOError error);

		/// <summary>
		/// Pins the string and passes a pointer to its first character to the native overload; the
		/// pointer stays valid only inside the fixed block.
		/// </summary>
		public unsafe static IntPtr Open(String filename, FileMode mode, FileAccess access, FileShare share, FileOptions options, out MonoIOError error)
		{
			fixed (char* name = filename)
			{
				return Open(name, mode, access, share, options, out error);
			}
		}

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static bool Close(IntPtr handle, out MonoIOError error);

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static bool GetFileStat(String path, out MonoIOStat stat, out MonoIOError error);

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static bool CreatePipe(out IntPtr readHandle, out IntPtr writeHandle);

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static bool DuplicateHandle (IntPtr sourceProcessHandle, IntPtr sourceHandle, IntPtr targetProcessHandle, 
							out IntPtr targetHandle, int access, int inherit, int options);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static void Lock(IntPtr handle, long position, long length, out MonoIOError error);

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static void Unlock(IntPtr handle, long position, long length, out MonoIOError error);
	}
}
