/*
 * Plain holder of per-connection timestamps, a retry count, deadline, timeout and a closed flag,
 * with no behavior.
 */
namespace Streaming
{
	internal sealed class ConnectionStats
	{
		public long FirstSeen;
		public long LastSeen;
		public long Created;
		public long Updated;
		public int Retries;
		public long Deadline;
		public long Timeout;
		public bool IsClosed;

		public ConnectionStats()
		{
		}
	}
}
