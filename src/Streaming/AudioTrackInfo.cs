/*
 * Plain data holder for one audio track's size, bitrate, offset, URL and codec.
 */
namespace Streaming
{
	internal class AudioTrackInfo
	{
		public long Size;
		public int Bitrate;
		public long Offset;
		public string Url = "";
		public string Codec = "";

		public AudioTrackInfo()
		{
		}
	}
}
