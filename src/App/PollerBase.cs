/*
 * Abstract contract for pollers: arm a wait on a descriptor with a status callback, manage
 * listening sockets and shut down, while holding the accept callback that subclasses pass to their
 * acceptors.
 */
using App;
using Quarino.Httpd;
using Streaming;
namespace App
{
	internal abstract class PollerBase
	{
		protected AcceptCallback acceptHandler;

		internal abstract bool HandleEvent(int fd, OperationStatus status, StatusChangedHandler handler);

		internal abstract void CloseAllConnections();

		internal abstract void Close();

		internal abstract void AddConnection(int fd, bool secure);

		protected PollerBase()
		{
		}

		internal void SetHandler(AcceptCallback handler)
		{
			this.acceptHandler = handler;
		}

		internal struct PollSlot
		{
			public int Fd;
			public bool Active;
		}
	}
}
