/*
 * Delegate shapes for reporting completion and status of socket-connection operations.
 */
using Quarino.Httpd;

namespace App
{
    public delegate void CompletionCallback(SocketConnection connection, object state, bool success);

    public delegate void StatusCallback(SocketConnection connection, OperationStatus status, object state);
}
