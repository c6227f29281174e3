/*
 * Wraps one unmanaged buffer rented from PagePool and passed to SharedBlock.ClearBlock on
 * construction. Release returns it to the pool under a lock on the instance and nulls the pointer,
 * so a later call, including from the finalizer, does not return it again.
 */
using System;
using System.Net.Sockets;
using App;
using Streaming;


namespace Quarino.Httpd
{
    internal sealed class UnmanagedHandle
    {
        public const int BufferSize = 8192;
        public int Index;
        public bool IsOwned, IsClosed;
        public long CreatedTicks = 0;

        public unsafe byte* Buffer {
            get { return _buf; }
            private set { _buf = value; }
        }

        public unsafe UnmanagedHandle()
        {
            Buffer = PagePool.Rent();
            SharedBlock.ClearBlock(Buffer);
        }

        private unsafe byte* _buf;

        public unsafe void Release() {
            lock(this) {
                if (Buffer != null) {
                    PagePool.Return(Buffer);
                }
                Buffer = null;
            }
        }

        ~UnmanagedHandle() {
            Release();
        }
    }
}
