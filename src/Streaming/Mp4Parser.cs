/*
 * Reads an MP4 file's moov box into a TrackData: the media duration in milliseconds, whether a
 * video handler was seen, and the stco chunk offset table. The constructor opens the file, and
 * Parse looks for moov among the first three top-level boxes, loads it whole and descends through
 * trak, mdia, minf and stbl. Each level scans a bounded number of child boxes, stepping by their
 * 32-bit big-endian sizes. Parse closes the stream when it finishes or when box parsing throws, so
 * it can run only once per instance, and GetTrackData returns null until a moov box has been
 * found.
 */
using System.Net.Sockets;
using Mono.Unix.Native;
using System.IO;
using App;
using Quarino.Httpd;
using Streaming;
namespace Streaming
{
	internal class Mp4Parser
	{
		private Mp4Parser.TrackData trackData;
		private FileStream stream;

		/// <summary>
		/// Throws IOException when the path does not exist; the file stays open until Parse runs.
		/// </summary>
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
			int pos = 0;
			string type = "";
			int boxSize = 0;
			byte[] header = new byte[8];
			// Example: a 24-byte ftyp at 0 moves pos to 24, where moov is found on the second
			// pass; a moov lying beyond the third box is never found.
			for (int i = 0; i < 3; i++)
			{
				this.stream.Seek((long)pos, SeekOrigin.Begin);
				this.stream.Read(header, 0, 8);
				boxSize = (int)ByteReader.ReadUInt32BE(header, 0);
				type = ByteReader.ReadFourCC(header, 4);
				if (type == "moov")
				{
					// A size below the 8-byte header or past the end of the file stops the scan
					// without parsing.
					if (boxSize < 8 || (long)boxSize > this.stream.Length - (long)pos)
					{
						break;
					}
					byte[] box = new byte[boxSize];
					this.stream.Seek((long)pos, SeekOrigin.Begin);
					this.stream.Read(box, 0, boxSize);
					if (this.trackData == null)
					{
						this.trackData = new Mp4Parser.TrackData();
					}
					try
					{
						this.ParseMoov(box);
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
				pos += boxSize;
				if ((long)pos >= this.stream.Length)
				{
					break;
				}
			}
			this.stream.Close();
			this.stream.Dispose();
			this.stream = null;
		}

		/// <summary>
		/// Child boxes start 8 bytes in, after moov's own header. Each trak's mdhd and stco
		/// overwrite Duration and ChunkOffsets, so the loop stops once a video track has supplied
		/// offsets; otherwise the values come from the last of up to five children read.
		/// </summary>
		private void ParseMoov(byte[] data)
		{
			int pos = 8;
			string type = "";
			int boxSize = 0;
			for (int i = 0; i < 5; i++)
			{
				boxSize = (int)ByteReader.ReadUInt32BE(data, pos);
				type = ByteReader.ReadFourCC(data, pos + 4);
				if (type == "mvhd")
				{
					this.ParseMvhd(data, pos, boxSize);
				}
				if (type == "trak")
				{
					this.ParseTrak(data, pos, boxSize);
				}
				if (this.trackData.ChunkOffsets != null && this.trackData.HasVideo)
				{
					break;
				}
				pos += boxSize;
				if (pos >= data.Length)
				{
					return;
				}
			}
		}

		private void ParseMvhd(byte[] data, int offset, int size)
		{
			int pos = offset + 8;
			byte version = data[pos];
			pos += 4;
			pos += 4;
			pos += 4;
			ByteReader.ReadUInt32BE(data, pos);
			pos += 4;
			ByteReader.ReadUInt32BE(data, pos);
			pos = offset + size - 4;
			ByteReader.ReadUInt32BE(data, pos);
		}

		private void ParseTrak(byte[] data, int offset, int size)
		{
			int end = offset + size;
			string type = "";
			int boxSize = 0;
			int pos = offset + 8;
			for (int i = 0; i < 5; i++)
			{
				boxSize = (int)ByteReader.ReadUInt32BE(data, pos);
				type = ByteReader.ReadFourCC(data, pos + 4);
				if (type == "tkhd")
				{
					this.ParseTkhd(data, pos, boxSize);
				}
				if (type == "mdia")
				{
					this.ParseMdia(data, pos, boxSize);
				}
				pos += boxSize;
				if (pos >= end)
				{
					break;
				}
			}
		}

		private void ParseTkhd(byte[] data, int offset, int size)
		{
			int pos = offset + 8;
			pos += 4;
			pos += 4;
			pos += 4;
			ByteReader.ReadUInt32BE(data, pos);
			pos += 4;
			pos += 4;
			ByteReader.ReadUInt32BE(data, pos);
			pos += 4;
			pos += 8;
			pos += 2;
			pos += 2;
			ByteReader.ReadUInt16BE(data, pos);
			pos += 2;
			pos += 2;
			pos += 36;
			ByteReader.ReadUInt16BE(data, pos);
			pos += 4;
			ByteReader.ReadUInt16BE(data, pos);
		}

		private void ParseMdia(byte[] data, int offset, int size)
		{
			int end = offset + size;
			string type = "";
			int boxSize = 0;
			int pos = offset + 8;
			for (int i = 0; i < 5; i++)
			{
				boxSize = (int)ByteReader.ReadUInt32BE(data, pos);
				type = ByteReader.ReadFourCC(data, pos + 4);
				if (type == "mdhd")
				{
					this.ParseMdhd(data, pos, boxSize);
				}
				if (type == "hdlr")
				{
					this.ParseHdlr(data, pos, boxSize);
				}
				if (type == "minf")
				{
					this.ParseMinf(data, pos, boxSize);
				}
				pos += boxSize;
				if (pos >= end)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Starts 12 bytes in to skip the header plus version and flags, then skips the 32-bit
		/// creation and modification times. Example: timescale 600 and duration 36000 give 60000
		/// ms.
		/// </summary>
		private void ParseMdhd(byte[] data, int offset, int size)
		{
			int pos = offset + 12;
			pos += 4;
			pos += 4;
			int timeScale = (int)ByteReader.ReadUInt32BE(data, pos);
			pos += 4;
			int duration = (int)ByteReader.ReadUInt32BE(data, pos);
			this.trackData.Duration = (int)((float)duration / (float)timeScale * 1000f);
		}

		/// <summary>
		/// The handler type sits 16 bytes in, after the 8-byte header, version and flags, and the
		/// pre_defined field; only "vide" sets HasVideo, and nothing here clears it.
		/// </summary>
		private void ParseHdlr(byte[] data, int offset, int size)
		{
			string type = ByteReader.ReadFourCC(data, offset + 16);
			if (type == "vide")
			{
				this.trackData.HasVideo = true;
			}
		}

		private void ParseMinf(byte[] data, int offset, int size)
		{
			int end = offset + size;
			string type = "";
			int boxSize = 0;
			int pos = offset + 8;
			for (int i = 0; i < 5; i++)
			{
				boxSize = (int)ByteReader.ReadUInt32BE(data, pos);
				type = ByteReader.ReadFourCC(data, pos + 4);
				if (type == "stbl")
				{
					this.ParseStbl(data, pos, boxSize);
				}
				pos += boxSize;
				if (pos >= end)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Scans at most eight children; an stco box placed later than that is not read.
		/// </summary>
		private void ParseStbl(byte[] data, int offset, int size)
		{
			int end = offset + size;
			string type = "";
			int boxSize = 0;
			int pos = offset + 8;
			for (int i = 0; i < 8; i++)
			{
				boxSize = (int)ByteReader.ReadUInt32BE(data, pos);
				type = ByteReader.ReadFourCC(data, pos + 4);
				if (type == "stco")
				{
					this.ParseStco(data, pos, boxSize);
				}
				pos += boxSize;
				if (pos >= end)
				{
					break;
				}
			}
		}

		/// <summary>
		/// The entry count is read 12 bytes in and clamped to what fits in both the box and the
		/// array. Example: a 24-byte box at offset 100 ends at 124 with entries starting at 116, so
		/// at most 2 offsets are read even if the count says 5.
		/// </summary>
		private void ParseStco(byte[] data, int offset, int size)
		{
			int end = offset + size;
			int pos = offset + 8;
			byte version = data[pos];
			pos += 4;
			int count = (int)ByteReader.ReadUInt32BE(data, pos);
			pos += 4;
			int limit = ((end < data.Length ? end : data.Length) - pos) / 4;
			if (count < 0 || count > limit)
			{
				count = limit < 0 ? 0 : limit;
			}
			this.trackData.ChunkOffsets = new int[count];
			for (int i = 0; i < count; i++)
			{
				int chunkOffset = (int)ByteReader.ReadUInt32BE(data, pos);
				this.trackData.ChunkOffsets[i] = chunkOffset;
				pos += 4;
				if (pos >= end)
				{
					return;
				}
			}
		}

		/// <summary>
		/// Filled by Parse; Duration is in milliseconds and ChunkOffsets holds the file positions
		/// from the last stco box read.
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
