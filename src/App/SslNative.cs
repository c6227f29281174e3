/*
 * Binds libssl and libc through P/Invoke and builds on them one process-wide TLS server context,
 * kept in _ctx. InitializeSslContext must run first: it initializes the library, creates the
 * context from the version-flexible server method, loads a PEM certificate and key, and checks
 * that they match. On OpenSSL versions that still export the locking callbacks, it also installs
 * one pthread mutex per OpenSSL lock. AcceptSsl then wraps an accepted socket descriptor in a
 * per-connection SSL object and runs the server handshake; when anything fails it returns null and
 * puts a message in msg. FreeSsl ends one connection's SSL object, and FreeSslContext drops the
 * shared context.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;
using Mono.Unix;
using Mono.Unix.Native;
using System.Runtime;
using System.Runtime.InteropServices;
using Streaming;

namespace App
{
    internal static class SslNative
    {
        #region Pthread

#pragma warning disable 1591

        private const string libc = "libc";
        private const string libssl = "libssl";
        /// <summary>
        /// Number of bytes allocated with AllocHGlobal for each mutex in SetCallback;
        /// pthread_mutex_init writes into that memory, so it must be at least the size of the
        /// platform's pthread_mutex_t.
        /// </summary>
        private const int pthread_mutex_t_size = 40;
        /// <summary>
        /// Bit tested in the mode argument of locking_func: when it is set, OpenSSL asks to take
        /// lock n, otherwise to release it.
        /// </summary>
        private const int CRYPTO_LOCK = 1;

        [DllImportAttribute(libc, SetLastError = true)]
        private static extern Int32 pthread_mutex_init (IntPtr mutex, IntPtr attr);
        [DllImportAttribute(libc, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern Int32 pthread_mutex_lock (IntPtr mutex);
        [DllImportAttribute(libc, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern Int32 pthread_mutex_unlock (IntPtr mutex);
        [DllImportAttribute(libc, SetLastError = true)]
        private static extern Int32 pthread_mutex_destroy (IntPtr mutex);

#pragma warning restore 1591
        
        #endregion
        
        #region OpenSSL
#pragma warning disable 1591
        #region Functions
        /* 
         * Aliase: 
         * SSL_CTX: Context of SSL
         * const SSL_METHOD: Object contains function implements SSL protocol
         * SSL: SSL channel
        */

        // OpenSSL 3 has OPENSSL_init_ssl in place of SSL_library_init and SSL_load_error_strings
        // (OPENSSL_INIT_LOAD_SSL_STRINGS | OPENSSL_INIT_LOAD_CRYPTO_STRINGS).
        [DllImport (libssl, EntryPoint = "OPENSSL_init_ssl", SetLastError=true)]
        public static extern int SslLibraryInit (ulong options = 0, IntPtr settings = default(IntPtr));
        /// <summary>
        /// Binds the same entry point as SslLibraryInit with different default options, so
        /// InitializeSslContext makes two OPENSSL_init_ssl calls in a row.
        /// </summary>
        [DllImport (libssl, EntryPoint = "OPENSSL_init_ssl", SetLastError=true)]
        public static extern int SslLoadErrorStrings (ulong options = 0x00200002, IntPtr settings = default(IntPtr));
        
        /// <summary>
        /// SSLv2 and SSLv3 methods are bound, but the context below is built only from the
        /// version-flexible TLS method (SSLv23 before OpenSSL 1.1).
        /// </summary>
        [DllImport (libssl, EntryPoint = "SSLv2_server_method", SetLastError=true)]
        public static unsafe extern void* SslV2ServerMethod ();
        [DllImport (libssl, EntryPoint = "SSLv3_server_method", SetLastError=true)]
        public static unsafe extern void* SslV3ServerMethod ();
        [DllImport (libssl, EntryPoint = "TLS_server_method", SetLastError=true)]
        public static unsafe extern void* SslV23ServerMethod ();

        /// <summary>
        /// Takes the method pointer returned by one of the server method bindings and returns a new
        /// context, or null on failure.
        /// </summary>
        [DllImport (libssl, EntryPoint = "SSL_CTX_new", SetLastError=true)]
        public static unsafe extern void* SslCtxNew (void* ctx);
        [DllImport (libssl, EntryPoint = "SSL_CTX_free", SetLastError=true)]
        public static unsafe extern void SslCtxFree (void* sctx);
        [DllImport (libssl, EntryPoint = "SSL_CTX_set_verify", SetLastError=true)]
        public static unsafe extern void SslCtxSetVerify (void* ctx, int verifymode, void* callback);
        [DllImport (libssl, EntryPoint = "SSL_CTX_use_certificate_file", SetLastError=true)]
        public static unsafe extern int  SslCtxUseCertificateFile (void* ctx, void* path, SslFileType type);
        [DllImport (libssl, EntryPoint = "SSL_CTX_use_PrivateKey_file", SetLastError=true)]
        public static unsafe extern int SslCtxUsePrivateKeyFile (void * ctx, void* path, SslFileType type);
        [DllImport (libssl, EntryPoint = "SSL_CTX_load_verify_locations", SetLastError=true)]
        public static unsafe extern int SslCtxLoadVerifyLocations (void* ctx, void* path, void* ca_path);    
        [DllImport (libssl, EntryPoint = "SSL_CTX_check_private_key", SetLastError=true)]
        public static unsafe extern int SslCtxCheckPrivateKey (void* ctx);

        [DllImport (libssl, EntryPoint = "SSL_new", SetLastError=true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static unsafe extern void* SslNew (void* ctx);
        [DllImport (libssl, EntryPoint = "SSL_set_fd", SetLastError=true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static unsafe extern int SslSetFd (void* ssl, int fd);
        [DllImport (libssl, EntryPoint = "SSL_get_fd", SetLastError=true)]
        public static unsafe extern int SslGetFd (void* ssl);
        [DllImport (libssl, EntryPoint = "SSL_accept", SetLastError=true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static unsafe extern int SslAccept (void* ssl);
        [DllImport (libssl, EntryPoint = "SSL_connect", SetLastError=true)]
        public static unsafe extern int SslConnect (void* ssl);
        [DllImport (libssl, EntryPoint = "SSL_shutdown", SetLastError=true)]
        public static unsafe extern int SslShutdown (void*ssl);
        [DllImport (libssl, EntryPoint = "SSL_free", SetLastError=true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static unsafe extern void SslFree (void* ssl);
        [DllImport (libssl, EntryPoint = "SSL_peek", SetLastError=true)]
        public static unsafe extern int SslPeek (void* ssl, byte* buf, int num);
        [DllImport (libssl, EntryPoint = "SSL_read", SetLastError=true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static unsafe extern int SslRead (void* ssl, byte* buf, int num);
        [DllImport (libssl, EntryPoint = "SSL_write", SetLastError=true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static unsafe extern int SslWrite (void* ssl, byte* buf, int num);
        [DllImport (libssl, EntryPoint = "SSL_want", SetLastError=true)]
        public static unsafe extern SslWantState SslWant (void* ssl);
        /// <summary>
        /// Must be given the return value of the call that just failed on the same SSL object;
        /// AcceptSsl passes ret from SslSetFd or SslAccept.
        /// </summary>
        [DllImport (libssl, EntryPoint = "SSL_get_error", SetLastError=true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static unsafe extern SslError SslGetError (void* ssl, int ret);
        
        [DllImport (libssl, EntryPoint = "ERR_print_errors_fp", SetLastError=true)]
        public static extern void ErrPrintErrorsFp (int fp);
        /// <summary>
        /// ERR_get_error returns the earliest code in the calling thread's error queue and removes
        /// it; 0 means the queue is empty.
        /// </summary>
        [DllImport (libssl, EntryPoint = "ERR_get_error", SetLastError=true)]
        public static extern ulong ErrGetError ();
        [DllImport (libssl, EntryPoint = "ERR_error_string", SetLastError=true)]
        public static unsafe extern void* ErrErrorString (ulong code, byte* buf);
        /// <summary>
        /// Writes at most len bytes, including the terminating zero; PrintLastError passes the
        /// length of its own buffer.
        /// </summary>
        [DllImport (libssl, EntryPoint = "ERR_error_string_n", SetLastError=true)]
        public static unsafe extern void ErrErrorStringN (ulong code, byte* buf, int len);

        [DllImport (libssl, SetLastError = true)]
        private static extern void CRYPTO_set_locking_callback(Action<Int32, Int32, IntPtr, Int32> func);
        [DllImport(libssl, SetLastError = true)]
        private static extern void CRYPTO_set_id_callback(Func<UIntPtr> func);
        [DllImport (libssl, SetLastError = true)]
        private static extern int CRYPTO_num_locks();
        /// <summary>
        /// Returns the calling thread's id and is used directly as OpenSSL's thread-id callback.
        /// </summary>
        [DllImport(libc, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern UIntPtr pthread_self();
#pragma warning restore 1591
        /// <summary>
        /// Shared server context; InitializeSslContext, AcceptSsl and FreeSslContext each test it
        /// for null before doing anything.
        /// </summary>
        private static unsafe void* _ctx = null;
        public static unsafe void InitializeSslContext (string certPath, string privateKeyPath)
        {
            // A second call after a successful one returns at once, so the certificate and key
            // from the first call stay in use.
            if (_ctx != null) {
                return;
            }
            // Empty paths are rejected with the same ArgumentNullException as null ones.
            if (string.IsNullOrEmpty(certPath) || string.IsNullOrEmpty (privateKeyPath)) {
                throw new System.ArgumentNullException();
            }

            // The library is initialized before SslCtxNew, which needs it; these calls run even if
            // the file check below then throws.
            SslLibraryInit ();
            SslLoadErrorStrings ();


            if (!File.Exists(certPath) || !File.Exists(privateKeyPath)) {
                throw new System.Exception("Can't find certificate file or private key file.");
            }
            
            _ctx = SslCtxNew (SslV23ServerMethod());
            
            if (_ctx == null) {
                throw new System.Exception ("Create ssl ctx failure.");
            }
            // Paths are passed as zero-terminated ASCII bytes, so non-ASCII characters turn into
            // '?'.
            var chainPath = Encoding.ASCII.GetBytes(certPath + "\0");
            var keyPath = Encoding.ASCII.GetBytes(privateKeyPath + "\0");
            int ret;
            // fixed pins both arrays so their addresses stay valid while the native calls read the
            // zero-terminated paths.
            fixed (byte* keyp = keyPath, chainp = chainPath) {
                // The certificate file is also loaded as a verification location, with no CA
                // directory.
                ret = SslCtxLoadVerifyLocations (_ctx, chainp, null);
                // The certificate is set before the key, and each call must return 1; any other
                // result throws.
                ret = SslCtxUseCertificateFile (_ctx, chainp, SslFileType.Pem);
                if (ret != 1) {
                    throw new System.Exception ("Use certificate failure.");
                }
                ret = SslCtxUsePrivateKeyFile (_ctx, keyp, SslFileType.Pem);
                if (ret != 1) {
                    throw new System.Exception("Use privateKey failure.");
                }
            }
            // Confirms that the loaded private key matches the certificate's public key; OpenSSL
            // returns 1 on success.
            ret = SslCtxCheckPrivateKey (_ctx);
        
            if (ret != 1) {
                throw new System.Exception("Check private key failure.");
            }


            // Reached only when every step above succeeded; later calls stop at the _ctx check, so
            // the locks are set up at most once.
            SetCallback();
        }

        /// <summary>
        /// One mutex per OpenSSL lock index; locking_func indexes this array directly with n, so
        /// its length comes from CRYPTO_num_locks.
        /// </summary>
        private static IntPtr[] _locks;
        /// <summary>
        /// Both delegates are kept in static fields so the garbage collector does not collect them
        /// while OpenSSL holds their function pointers.
        /// </summary>
        private static Func<UIntPtr> _idCallback;
        private static Action<Int32, Int32, IntPtr, Int32> _lockingCallback;

        private static void SetCallback()
        {
            int count;
            try {
                count = CRYPTO_num_locks();
            } catch (EntryPointNotFoundException) {
                // OpenSSL 1.1 and later lock for themselves and no longer export the callbacks.
                return;
            }
            // A count below one means OpenSSL asks for no locks, so no callbacks are installed.
            if (count < 1)
            {
                return;
            }
            _locks = new IntPtr[count];
            for (int i = 0; i < count; i++)
            {
                _locks[i] = Marshal.AllocHGlobal(pthread_mutex_t_size);
                pthread_mutex_init(_locks[i], IntPtr.Zero);
            }
            // The callbacks are registered only after every mutex is initialized, because OpenSSL
            // may call locking_func for any index once it is registered.
            _idCallback = pthread_self;
            _lockingCallback = locking_func;
            CRYPTO_set_id_callback(_idCallback);
            CRYPTO_set_locking_callback(_lockingCallback);
        }

        /// <summary>
        /// Called by OpenSSL from any thread, with n below the length of _locks. Example: mode 1
        /// with n 5 locks _locks[5], and a mode with bit 1 clear and n 5 unlocks it.
        /// </summary>
        private static void locking_func(Int32 mode, Int32 n, IntPtr file, Int32 line)
        {
            var isLock = (mode & CRYPTO_LOCK) == CRYPTO_LOCK;
            if (isLock) {
                pthread_mutex_lock(_locks[n]);
            } else {
                pthread_mutex_unlock(_locks[n]);
            }
        }

        /// <summary>
        /// Frees the shared context and resets _ctx to null, so a later InitializeSslContext builds
        /// a new one.
        /// </summary>
        public static unsafe void FreeSslContext ()
        {
            if (_ctx == null) {
                return;
            }
            SslCtxFree (_ctx);
            _ctx = null;
        }

        /// <summary>
        /// Returns the SSL object for fd after a completed handshake, or null with msg set; msg is
        /// left untouched on success. The caller owns the result and releases it with FreeSsl.
        /// </summary>
        public static unsafe void* AcceptSsl (int fd, ref string msg)
        {
            if (_ctx == null) {
                msg = "*** Create ssl and accept error: CTX IS NULL.";
                return null;
            }
            var ssl = SslNew (_ctx);
            if (ssl == null) {
                var error = Mono.Unix.Native.Stdlib.GetLastError();
                msg = "*** SSL accept error: SSL_new() return null, errno=" + error;
                return null;
            }
            // SSL_set_fd returns 1 on success; on failure the new SSL object is freed before
            // returning.
            var ret = SslSetFd (ssl, fd);
            if (ret != 1) {
                var ssl_error = SslGetError (ssl, ret);
                msg = string.Format ("*** SSL_set_fd() error, error code={0}, retrun={1}", ssl_error, ret);
                SslFree (ssl);
                return null;
            }
            // SetBlocking(fd, true) clears O_NONBLOCK, so the handshake runs blocking.
            SocketNative.SetBlocking (fd, true);
            // Counts retries of SSL_accept, so the handshake gets at most three attempts.
            var time = 0;
            while (true)
            {
                ret = SslAccept (ssl);
                if (ret == 1) {
                    break;
                }
                // Example: SSL_accept returns -1 with WantRead twice, and time goes from 0 to 1 to
                // 2 with a 1 ms sleep each time; a third such result fails with the message. Any
                // other error, or a return of 0, fails at once.
                var ssl_error = SslGetError (ssl, ret);
                if (ret == -1 && ssl_error == SslError.WantRead
                    && time < 2)
                {
                    time++;
                    System.Threading.Thread.Sleep(1);
                }
                else
                {
                    msg = string.Format("*** SSL_Accept() error, error code={0}, retrun={1}", ssl_error, ret);
                    SslFree(ssl);
                    return null;
                }
            }
            // SetBlocking(fd, false) sets O_NONBLOCK again for the reads and writes after the
            // handshake.
            SocketNative.SetBlocking (fd, false);
            // The descriptor is back in non-blocking mode when the SSL object is returned.
            return ssl;
        }

        /// <summary>
        /// Sends the TLS close notification through SSL_shutdown, ignoring its result, then frees
        /// the object; a null pointer is ignored.
        /// </summary>
        public static unsafe void FreeSsl (void* ssl)
        {
            if (ssl == null) {
                return;
            }
            SslShutdown (ssl);
            SslFree (ssl);
        }

        /// <summary>
        /// Prints only the earliest queued OpenSSL error of the calling thread and removes it from
        /// the queue; with an empty queue, code 0 is formatted.
        /// </summary>
        public static unsafe void PrintLastError ()
        {
            var code = ErrGetError ();
            var buf = new byte[1024];
            fixed (byte* bufp = buf) {
                ErrErrorStringN (code, bufp, 1024);
            }
            Console.WriteLine(Encoding.ASCII.GetString (buf));
        }
#endregion
#region enum

        /// <summary>
        /// Values returned by SSL_get_error, matching OpenSSL's SSL_ERROR_* codes; AcceptSsl
        /// retries only on WantRead.
        /// </summary>
        public enum SslError
        {
            None = 0,
            Ssl = 1,
            WantRead = 2,
            WantWrite = 3,
            WantX509Lookup = 4,
            Syscall = 5,
            ZeroReturn = 6,
            WantConnect = 7
        }

        /// <summary>
        /// Results of SSL_want, matching OpenSSL's SSL_NOTHING, SSL_WRITING, SSL_READING and
        /// SSL_X509_LOOKUP.
        /// </summary>
        public enum SslWantState
        {
            Nothing = 1,
            Writing = 2,
            Reading = 3,
            X509Lookup = 4
        }

        /// <summary>
        /// File type argument for the certificate and key loading calls; InitializeSslContext uses
        /// only Pem.
        /// </summary>
        public enum SslFileType
        {
            Pem = 1,
            Asn1 = 2,
            Other = 4
        }
        #endregion
        #endregion
    }
}
