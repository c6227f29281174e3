/*
 * Loads shared libraries with dlopen and turns their exported symbols into managed delegates.
 * OpenLibrary takes a '|'-separated list of alternative names and returns a cached handle if any
 * name was loaded before. Otherwise it opens the first name that loads and records one owning
 * wrapper under every name in the list. LoadDelegate then resolves a symbol through that handle
 * with dlsym. The static name-to-wrapper dictionary is the shared state, guarded by a lock on
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace App {
    internal sealed class NativeLibrary {
        /// <summary>
        /// Wraps one dlopen handle; the released flag keeps ReleaseHandle and Dispose from calling
        /// dlclose more than once for this wrapper.
        /// </summary>
        private sealed class LibraryHandle : SafeHandle {
            private bool released;

            public LibraryHandle(IntPtr libraryHandle)
                : base(IntPtr.Zero, true) {
                SetHandle(libraryHandle);
            }

            /// <summary>
            /// Zero is what a failed dlopen returns, so a zero handle counts as invalid and is
            /// never closed.
            /// </summary>
            public override bool IsInvalid {
                get { return handle == IntPtr.Zero; }
            }

            protected override bool ReleaseHandle() {
                if (!released && handle != IntPtr.Zero) {
                    NativeLibrary.dlclose(handle);
                    released = true;
                }
                return true;
            }

            /// <summary>
            /// Closes the library, then marks the handle invalid before the base Dispose so the
            /// base class does not release it a second time.
            /// </summary>
            protected override void Dispose(bool disposing) {
                if (!released && handle != IntPtr.Zero) {
                    NativeLibrary.dlclose(handle);
                    released = true;
                }
                SetHandleAsInvalid();
                base.Dispose(disposing);
            }

            public IntPtr GetHandle() {
                return handle;
            }
        }

        /// <summary>
        /// dlopen mode flags; the loading loop passes the lazy one, so functions are bound when
        /// first called rather than at load time.
        /// </summary>
        private const int RtldLazy = 1; // RTLD_LAZY
        private const int RtldNow = 2;

        /// <summary>
        /// Maps every trimmed name from a loaded list to the same wrapper, so a later request by
        /// any alternative name returns the handle already open.
        /// </summary>
        private static readonly Dictionary<string, LibraryHandle> libraries = new Dictionary<string, LibraryHandle>();

        [DllImport("__Internal", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity()]
        public static extern void dlclose(IntPtr handle);

        [DllImport("__Internal", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity()]
        public static extern IntPtr dlerror();

        [DllImport("__Internal", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity()]
        public static extern IntPtr dlopen([MarshalAs(UnmanagedType.LPStr)] string fileName, int flags);

        [DllImport("__Internal", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity()]
        public static extern IntPtr dlsym(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string symbol);

        /// <summary>
        /// Reads errno through the C library's accessor, which gives the address of the calling
        /// thread's errno.
        /// </summary>
        [DllImport("__Internal", EntryPoint = "__errno_location", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity()]
        private static extern unsafe Mono.Unix.Native.Errno* ErrnoLocation();

        public static unsafe Mono.Unix.Native.Errno LastErrno() {
            return *ErrnoLocation();
        }

        public static IntPtr OpenLibrary(string libraryNames) {
            if (string.IsNullOrEmpty(libraryNames)) {
                return IntPtr.Zero;
            }

            // Empty entries from doubled or trailing separators are dropped; for example
            // "a.so||b.so|" gives two candidates.
            string[] names = libraryNames.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            lock (libraries) { // 锁定,不然可能出现重复加载失败后卸载不成功的情况
                // First pass: a name already cached returns the shared handle without calling
                // dlopen again.
                foreach (string name in names) {
                    string trimmed = name.Trim();
                    if (!string.IsNullOrEmpty(trimmed) && libraries.ContainsKey(trimmed)) {
                        return libraries[trimmed].GetHandle();
                    }
                }

                IntPtr handle = IntPtr.Zero;
                // Second pass: names are tried in list order and the first that dlopen accepts
                // wins; names after it are not tried.
                foreach (string name in names) {
                    string trimmed = name.Trim();
                    if (!string.IsNullOrEmpty(trimmed)) {
                        handle = dlopen(trimmed, RtldLazy);
                        if (handle != IntPtr.Zero) {
                            break;
                        }
                    }
                }
                // Nothing is cached on failure, so a later call tries every name again.
                if (handle == IntPtr.Zero) {
                    return IntPtr.Zero;
                }

                // One wrapper owns the handle for all the names, so it is closed once.
                LibraryHandle owner = new LibraryHandle(handle);
                // Every name is registered, including those that did not open, so they all return
                // the winner's handle next time.
                foreach (string name in names) {
                    string trimmed = name.Trim();
                    if (!string.IsNullOrEmpty(trimmed)) {
                        libraries[trimmed] = owner;
                    }
                }

                return handle;
            }
        }

        /// <summary>
        /// Returns null when no name in the list opens; otherwise behaves like the handle overload.
        /// </summary>
        public static T LoadDelegate<T>(string libraryNames, string symbol) where T : class {
            IntPtr handle = OpenLibrary(libraryNames);
            if (handle == IntPtr.Zero)
                return default(T);
            return LoadDelegate<T>(handle, symbol);
        }

        /// <summary>
        /// Returns null for a zero handle, an empty symbol or a symbol dlsym cannot find; only a T
        /// that is not a delegate type throws.
        /// </summary>
        public static T LoadDelegate<T>(IntPtr handle, string symbol) where T : class {
            if (handle == IntPtr.Zero || string.IsNullOrEmpty(symbol)) {
                return default(T);
            }

            if (!typeof(T).IsSubclassOf(typeof(Delegate))) {
                throw new ArgumentException();
            }

            IntPtr function = dlsym(handle, symbol);
            if (function == IntPtr.Zero) {
                return default(T);
            }

            // Clone returns object, so the as-cast turns the result back into T.
            return Marshal.GetDelegateForFunctionPointer(function, typeof(T)).Clone() as T;
        }

        /// <summary>
        /// Looks entries up by handle value because callers hold the raw pointer, not a name. The
        /// break right after Remove ends the enumeration before the changed dictionary would be
        /// enumerated again.
        /// </summary>
        private static void Unload(IntPtr handle) {
            lock (libraries) {
                if (libraries.Count < 1) {
                    return;
                }

                Dictionary<string, LibraryHandle>.KeyCollection keys = libraries.Keys;
                LibraryHandle found = null;
                foreach (string key in keys) {
                    if (libraries[key].GetHandle() == handle) {
                        found = libraries[key];
                        libraries.Remove(key);
                        break;
                    }
                }
                if (found != null) {
                    IntPtr foundHandle = found.GetHandle();
                    dlclose(foundHandle);
                    found.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns dlerror's text for the latest dl failure, or an empty string when it reports
        /// none.
        /// </summary>
        private static string LastError() {
            IntPtr message = dlerror();
            if (message != IntPtr.Zero) {
                return Marshal.PtrToStringAnsi(message);
            }

            return "";
        }
    }
}
