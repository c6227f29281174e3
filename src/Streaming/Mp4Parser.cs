using System.Net.Sockets;
using Mono.Unix.Native;
using System.IO;
using App;
using Quarino.Httpd;
using Streaming;
namespace Streaming
{
	/// <summary>
	/// Reads only what it needs from an MP4: whether a video track exists, its duration and its
	/// chunk offsets.
	/// </summary>
	internal class Mp4Parser
	{
		private Mp4Parser.TrackData trackData;
		private FileStream stream;

		public Mp4Parser(string path)
		{
			if (!File.Exists(path))
			{
				throw new IOException("can't find file.");
			}
			this.stream = File.Open(path, FileMode.Open, FileAccess.Read);
		}

		public Mp4Parser.TrackData GetTrackData()
		{
			return this.trackData;
		}

		public void Parse()
		{
			int num = 0;
			string type = "";
			int num2 = 0;
			byte[] array = new byte[8];
			// Looks at most at the first three top-level boxes for moov; a moov placed later is
			// not found.
			for (int i = 0; i < 3; i++)
			{
				this.stream.Seek((long)num, SeekOrigin.Begin);
				this.stream.Read(array, 0, 8);
				num2 = (int)ByteReader.ReadUInt32BE(array, 0);
				type = ByteReader.ReadFourCC(array, 4);
				if (type == "moov")
				{
					// A size below 8 or past the end of the file ends the search and leaves
					// trackData null.
					if (num2 < 8 || (long)num2 > this.stream.Length - (long)num)
					{
						break;
					}
					byte[] array2 = new byte[num2];
					this.stream.Seek((long)num, SeekOrigin.Begin);
					this.stream.Read(array2, 0, num2);
					if (this.trackData == null)
					{
						this.trackData = new Mp4Parser.TrackData();
					}
					try
					{
						this.ParseMoov(array2);
					}
					catch
					{
						// A malformed moov still closes the file.
						this.stream.Dispose();
						this.stream = null;
						throw;
					}
					break;
				}
				num += num2;
				if ((long)num >= this.stream.Length)
				{
					break;
				}
			}
			// The file is closed after one Parse call, so Parse can only be run once per instance.
			this.stream.Close();
			this.stream.Dispose();
			this.stream = null;
		}

		private void ParseMoov(byte[] data)
		{
			int num = 8;
			string type = "";
			int num2 = 0;
			for (int i = 0; i < 5; i++)
			{
				num2 = (int)ByteReader.ReadUInt32BE(data, num);
				type = ByteReader.ReadFourCC(data, num + 4);
				if (type == "mvhd")
				{
					this.ParseMvhd(data, num, num2);
				}
				if (type == "trak")
				{
					this.ParseTrak(data, num, num2);
				}
				// Scanning stops after the first track that leaves chunk offsets once a video
				// handler has been seen.
				if (this.trackData.ChunkOffsets != null && this.trackData.HasVideo)
				{
					break;
				}
				num += num2;
				// A zero box size would not advance the offset; the fixed loop counts bound these
				// scans.
				if (num >= data.Length)
				{
					return;
				}
			}
		}

		private void ParseMvhd(byte[] data, int offset, int size)
		{
			int num = offset + 8;
			byte version = data[num];
			num += 4;
			num += 4;
			num += 4;
			ByteReader.ReadUInt32BE(data, num);
			num += 4;
			ByteReader.ReadUInt32BE(data, num);
			num = offset + size - 4;
			ByteReader.ReadUInt32BE(data, num);
		}

		private void ParseTrak(byte[] data, int offset, int size)
		{
			int num = offset + size;
			string type = "";
			int num2 = 0;
			int num3 = offset + 8;
			for (int i = 0; i < 5; i++)
			{
				num2 = (int)ByteReader.ReadUInt32BE(data, num3);
				type = ByteReader.ReadFourCC(data, num3 + 4);
				if (type == "tkhd")
				{
					this.ParseTkhd(data, num3, num2);
				}
				if (type == "mdia")
				{
					this.ParseMdia(data, num3, num2);
				}
				num3 += num2;
				if (num3 >= num)
				{
					break;
				}
			}
		}

		private void ParseTkhd(byte[] data, int offset, int size)
		{
			int num = offset + 8;
			num += 4;
			num += 4;
			num += 4;
			ByteReader.ReadUInt32BE(data, num);
			num += 4;
			num += 4;
			ByteReader.ReadUInt32BE(data, num);
			num += 4;
			num += 8;
			num += 2;
			num += 2;
			ByteReader.ReadUInt16BE(data, num);
			num += 2;
			num += 2;
			num += 36;
			ByteReader.ReadUInt16BE(data, num);
			num += 4;
			ByteReader.ReadUInt16BE(data, num);
		}

		private void ParseMdia(byte[] data, int offset, int size)
		{
			int num = offset + size;
			string type = "";
			int num2 = 0;
			int num3 = offset + 8;
			for (int i = 0; i < 5; i++)
			{
				num2 = (int)ByteReader.ReadUInt32BE(data, num3);
				type = ByteReader.ReadFourCC(data, num3 + 4);
				if (type == "mdhd")
				{
					this.ParseMdhd(data, num3, num2);
				}
				if (type == "hdlr")
				{
					this.ParseHdlr(data, num3, num2);
				}
				if (type == "minf")
				{
					this.ParseMinf(data, num3, num2);
				}
				num3 += num2;
				if (num3 >= num)
				{
					break;
				}
			}
		}

		private void ParseMdhd(byte[] data, int offset, int size)
		{
			int num = offset + 12;
			num += 4;
			num += 4;
			int num2 = (int)ByteReader.ReadUInt32BE(data, num);
			num += 4;
			int num3 = (int)ByteReader.ReadUInt32BE(data, num);
			// Duration is in milliseconds: duration 90000 at timescale 1000 gives 90000000.
			this.trackData.Duration = (int)((float)num3 / (float)num2 * 1000f);
		}

		private void ParseHdlr(byte[] data, int offset, int size)
		{
			// The handler type sits 16 bytes into hdlr, after header, version and flags, and
			// pre-defined field.
			string type = ByteReader.ReadFourCC(data, offset + 16);
			if (type == "vide")
			{
				this.trackData.HasVideo = true;
			}
		}

		private void ParseMinf(byte[] data, int offset, int size)
		{
			int num = offset + size;
			string type = "";
			int num2 = 0;
			int num3 = offset + 8;
			for (int i = 0; i < 5; i++)
			{
				num2 = (int)ByteReader.ReadUInt32BE(data, num3);
				type = ByteReader.ReadFourCC(data, num3 + 4);
				if (type == "stbl")
				{
					this.ParseStbl(data, num3, num2);
				}
				num3 += num2;
				if (num3 >= num)
				{
					break;
				}
			}
		}

		private void ParseStbl(byte[] data, int offset, int size)
		{
			int num = offset + size;
			string type = "";
			int num2 = 0;
			int num3 = offset + 8;
			for (int i = 0; i < 8; i++)
			{
				num2 = (int)ByteReader.ReadUInt32BE(data, num3);
				type = ByteReader.ReadFourCC(data, num3 + 4);
				if (type == "stco")
				{
					this.ParseStco(data, num3, num2);
				}
				num3 += num2;
				if (num3 >= num)
				{
					break;
				}
			}
		}

		private void ParseStco(byte[] data, int offset, int size)
		{
			int num = offset + size;
			int num2 = offset + 8;
			byte version = data[num2];
			num2 += 4;
			int num3 = (int)ByteReader.ReadUInt32BE(data, num2);
			num2 += 4;
			// The entry count is capped to what fits in both the box and the buffer, so a bad
			// count cannot read past the data.
			int limit = ((num < data.Length ? num : data.Length) - num2) / 4;
			if (num3 < 0 || num3 > limit)
			{
				num3 = limit < 0 ? 0 : limit;
			}
			this.trackData.ChunkOffsets = new int[num3];
			for (int i = 0; i < num3; i++)
			{
				int num4 = (int)ByteReader.ReadUInt32BE(data, num2);
				this.trackData.ChunkOffsets[i] = num4;
				num2 += 4;
				if (num2 >= num)
				{
					return;
				}
			}
		}

		/// <summary>
		/// Result of Parse; ChunkOffsets stays null when no stco was reached.
		/// </summary>
		public class TrackData
		{
			public byte[] Header = null;
			public bool HasVideo = false;
			public long Duration = 0L;
			public int[] ChunkOffsets = null;
		}
	}
}
