/*
 * Plain data holder for one video track's size, bitrate, offset, URL and codec.
 */
namespace Streaming
{
	internal class VideoTrackInfo
	{
		public long Size;
		public int Bitrate;
		public long Offset;
		public string Url = "";
		public string Codec = "";

		public VideoTrackInfo()
		{
		}
	}
}
