using System;
using System.Runtime.InteropServices;

namespace Streaming
{
    /// <summary>
    /// linux下面的GNOME线程库
    /// </summary>
    internal static class ThreadPoolHooks
    {
        /// <summary>
        /// Library glib 2
        /// </summary>
        private const string LibraryNames = "libglib-2.0.so.0|libglib-2.0.so|libglib-2.0.so.1";

        /// <summary>
        /// Create a new thread
        /// </summary>
        public static ThreadCreateFunc ThreadCreate;

        /// <summary>
        /// Create thread with name
        /// </summary>
        public static ThreadNewFunc ThreadNew;

        /// <summary>
        /// Unref thread
        /// </summary>
        public static ThreadUnrefFunc ThreadUnref;

        /// <summary>
        /// Thread yield
        /// </summary>
        public static ThreadYieldFunc ThreadYield;

        /// <summary>
        /// Get current thread
        /// </summary>
        public static ThreadSelfFunc ThreadSelf;

        /// <summary>
        /// Thread join
        /// </summary>
        public static ThreadJoinFunc ThreadJoin;

        /// <summary>
        /// Thread exit
        /// </summary>
        public static ThreadExitFunc ThreadExit;

        /// <summary>
        /// Static constructor of Linux GNOME thread
        /// </summary>
        static ThreadPoolHooks()
        {
            // g_thread_create is deprecated in GLib; g_thread_new is bound alongside it.
            ThreadCreate = global::App.NativeLibrary.LoadDelegate<ThreadCreateFunc>(LibraryNames, "g_thread_create");
            ThreadNew = global::App.NativeLibrary.LoadDelegate<ThreadNewFunc>(LibraryNames, "g_thread_new");
            ThreadUnref = global::App.NativeLibrary.LoadDelegate<ThreadUnrefFunc>(LibraryNames, "g_thread_unref");
            ThreadYield = global::App.NativeLibrary.LoadDelegate<ThreadYieldFunc>(LibraryNames, "g_thread_yield");
            ThreadJoin = global::App.NativeLibrary.LoadDelegate<ThreadJoinFunc>(LibraryNames, "g_thread_join");
            ThreadExit = global::App.NativeLibrary.LoadDelegate<ThreadExitFunc>(LibraryNames, "g_thread_exit");
            ThreadSelf = global::App.NativeLibrary.LoadDelegate<ThreadSelfFunc>(LibraryNames, "g_thread_self");
        }

        /// <summary>
        /// Thread entry point
        /// </summary>
        public unsafe delegate void ThreadFunc(void* data);

        /// <summary>
        /// g_thread_new
        /// </summary>
        public unsafe delegate IntPtr ThreadNewFunc([MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.FunctionPtr)] ThreadFunc func, void* data);

        /// <summary>
        /// g_thread_yield
        /// </summary>
        public delegate void ThreadYieldFunc();

        /// <summary>
        /// g_thread_join
        /// </summary>
        public delegate void ThreadJoinFunc(IntPtr thread);

        /// <summary>
        /// g_thread_create
        /// </summary>
        public unsafe delegate IntPtr ThreadCreateFunc([MarshalAs(UnmanagedType.FunctionPtr)] ThreadFunc func, void* data, bool joinable, global::Quarino.Httpd.HandleState** error);

        /// <summary>
        /// g_thread_unref
        /// </summary>
        public delegate void ThreadUnrefFunc(IntPtr thread);

        /// <summary>
        /// g_thread_self
        /// </summary>
        public delegate IntPtr ThreadSelfFunc();

        /// <summary>
        /// g_thread_exit
        /// </summary>
        public unsafe delegate void ThreadExitFunc(void* result);
    }
}
