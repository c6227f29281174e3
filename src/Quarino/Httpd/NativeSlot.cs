using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security; 

namespace Quarino.Httpd {
	
	sealed class NativeSlot {
		private static class PThreadInterop {
			/// <summary>
			/// Byte sizes that native buffers must reserve for the pthread structures.
			/// </summary>
			public const int StructSize = 48;
			const String LibC = "libc";
			
			public static int ThreadStructSize {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
    			get { 		
					// 24 bytes with 4-byte pointers, 40 with 8-byte pointers.
					if (IntPtr.Size <= 4)
						return 24;

					return 40;
				}
			}
			
			[DllImport ("libglib-2.0.so", EntryPoint="g_thread_yield")]
			public static extern void ThreadYield();

			[DllImport (LibC, EntryPoint="pthread_mutex_init", SetLastError = true)]
			public static extern int MutexInit (IntPtr mutex, IntPtr attributes);
			
			/// <summary>
			/// Lock, unlock and wait skip the security stack walk on every call.
			/// </summary>
			[DllImport (LibC, EntryPoint="pthread_mutex_lock", SetLastError = true), SuppressUnmanagedCodeSecurity]
			public static extern int MutexLock (IntPtr mutex);
			
			[DllImport (LibC, EntryPoint="pthread_mutex_unlock", SetLastError = true), SuppressUnmanagedCodeSecurity]
			public static extern int MutexUnlock (IntPtr mutex);
			
			[DllImport (LibC, EntryPoint="pthread_mutex_destroy", SetLastError = true)]
			public static extern int MutexDestroy (IntPtr mutex);
			
			[DllImport (LibC, EntryPoint="pthread_cond_init", SetLastError = true)]
			public static extern int CondInit (IntPtr cond, IntPtr attributes);
			
			[DllImport (LibC, EntryPoint="pthread_cond_wait", SetLastError = true), SuppressUnmanagedCodeSecurity]
			public static extern int CondWait (IntPtr cond, IntPtr mutex);
			
			[DllImport (LibC, EntryPoint="pthread_cond_signal", SetLastError = true)]
			public static extern int CondSignal (IntPtr cond);
			
			[DllImport (LibC, EntryPoint="pthread_cond_broadcast", SetLastError = true)]
			public static extern int CondBroadcast (IntPtr cond);
			
			[DllImport (LibC, EntryPoint="pthread_cond_destroy", SetLastError = true)]
			public static extern int CondDestroy (IntPtr cond);
			[DllImport (LibC, EntryPoint="sem_init", SetLastError = true)]
			public static extern unsafe int SemInit (int* semaphore, int shared, int value);
			
			[DllImport (LibC, EntryPoint="sem_post", SetLastError = true)]
			public static extern unsafe int SemPost (int *semaphore);
			
			[DllImport (LibC, EntryPoint="sem_wait", SetLastError = true)]
			public static extern unsafe int SemWait (int *semaphore);
		}

		public readonly nint MutexHandle;

		public readonly nint CondVarHandle;

		public readonly unsafe byte* SharedBlock;
		public readonly unsafe int* SemaphorePtr;
		
		private bool finalized;

		
		/// <summary>
		/// Allocates and initialises the mutex, the condition variable, the shared block and the
		/// semaphore that SiteHost hands to each ASP.NET engine, and starts the thread that closes
		/// the channels the engines post.
		/// </summary>
		public unsafe NativeSlot () {
			this.MutexHandle = Marshal.AllocHGlobal (PThreadInterop.StructSize);
			this.CondVarHandle = Marshal.AllocHGlobal (PThreadInterop.StructSize);
			this.SharedBlock = (byte*) Marshal.AllocHGlobal (PThreadInterop.StructSize);
			this.SemaphorePtr = (int*) Marshal.AllocHGlobal (PThreadInterop.StructSize);
			*((long*) this.SharedBlock) = 0L;
			PThreadInterop.MutexInit (this.MutexHandle, IntPtr.Zero);
			PThreadInterop.CondInit (this.CondVarHandle, IntPtr.Zero);
			PThreadInterop.SemInit (this.SemaphorePtr, 0, 0);
			System.Threading.Thread thread = new System.Threading.Thread (this.WaitChannels);
			thread.IsBackground = true;
			thread.Start ();
		}

		/// <summary>
		/// An engine writes a channel id and force flag into the block under the mutex (once the
		/// block reads empty) and posts the semaphore; each post closes that channel here. The
		/// close runs outside the mutex, since a kept-alive connection may run its next request
		/// (and post again) on this thread; the broadcast then lets waiting engines write.
		/// </summary>
		private unsafe void WaitChannels () {
			while (!this.finalized) {
				if (PThreadInterop.SemWait (this.SemaphorePtr) != 0)
					continue;
				try {
					this.ReleaseChannel ();
				} catch {
				}
				PThreadInterop.MutexLock (this.MutexHandle);
				PThreadInterop.CondBroadcast (this.CondVarHandle);
				PThreadInterop.MutexUnlock (this.MutexHandle);
			}
		}

		/// <summary>
		/// Only the condition variable is destroyed here.
		/// </summary>
		~NativeSlot () {
			this.finalized = true;
			PThreadInterop.CondDestroy (this.CondVarHandle);
		}

		private unsafe void ReleaseChannel () {
			// Block layout: channel id as an int at offset 0, force flag as an int at offset 4.
			int channelId = *((int*) this.SharedBlock);
			int force = *((int*) (this.SharedBlock + 4));
			// Ids below 1 mean no channel is open, so nothing is closed.
			if (channelId < 1)
				return;

			*((long*) this.SharedBlock) = 0L;
			// Both ints were cleared by the single 8-byte write, so the slot already reads as
			// empty when Close runs.
			SiteHost.aspxHelper.Close (channelId, force > 0);
		}

		private static void CloseChannel (object state) {
			// Takes object for use as callback state; any other state type makes the cast throw.
			NativeSlot.CloseRequest request = (NativeSlot.CloseRequest) state;
			SiteHost.aspxHelper.Close (request.Handle, request.Force);
		}
		
		private struct CloseRequest {
			public int Handle;
			public bool Force;
		}
	}
}
