/*
 * Shared enums, delegates and small data holders used across the server's HTTP layer.
 */
using System;
using System.Collections.Generic;

namespace Quarino.Httpd
{
    public enum AccessMode : ushort
    {
        Read = 1,
        Write = 2,
        /// <summary>
        /// ReadWrite has the value of Read | Write (1 | 2), although the enum is not marked
        /// [Flags].
        /// </summary>
        ReadWrite = 3,
    }

    public enum Priority : byte
    {
        Low = 0,
        Normal = 1,
        High = 2,
        Critical = 3,
    }

    public delegate void AcceptCallback(int descriptor, bool secure, uint address, ushort port, bool dispatchNow);

    public enum OperationStatus : int
    {
        Ok = 1,
        Warning = 2,
        /// <summary>
        /// Unknown is 0, the value a field of this type holds until it is assigned.
        /// </summary>
        Unknown = 0,
        Failed = -1,
    }

    internal class LookupTables
    {
        internal static Dictionary<string, int> KeyToIdMap;

        internal static Dictionary<string, int> NameToIdMap;
    }

    public struct HandleState
    {
        public uint Length;

        public int Flags;

        public nint Handle;
    }

    public enum Category : byte
    {
        None = 0,
        Ready = 1,
        Busy = 2,
        Idle = 3,
        Closed = 4,
        Opened = 5,
        Sent = 6,
        Received = 7,
        Failed = 8,
        Pending = 9,
        Waiting = 10,
        Done = 11,
    }

    [Flags]
    public enum ServerFlags : byte
    {
        None = 0,
        Enabled = 1,
    }

    public delegate void StatusChangedHandler(OperationStatus status);
}
