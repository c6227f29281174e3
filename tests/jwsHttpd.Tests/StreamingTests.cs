/*
 * Builds FLV and Smooth Streaming media in memory, then checks that the server cuts it up
 * correctly. Box, BigEndian and Join assemble ISO base media boxes. Ismv uses them to make a file
 * with two fragments and an mfra/tfra index whose offsets can be pushed past 2 GB with a gap. The
 * Smooth test checks the manifest, the gzipped manifest, fragments looked up by time in both a
 * small file and a sparse large file, and the failures for a wrong bitrate or type. The FLV test
 * checks the whole file and a start=offset cut.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace JwsHttpd.Tests
{
	/// <summary>Jobs 24 and 25: FLV pseudo-streaming and Smooth Streaming, with data the test builds.</summary>
	public class StreamingTests
	{
		/// <summary>
		/// A box is its 4-byte big-endian total size (8 header bytes plus the payload), then the
		/// 4-character type, then the payload.
		/// </summary>
		private static byte[] Box(string type, byte[] payload)
		{
			byte[] box = new byte[8 + payload.Length];
			BigEndian(box, 0, (uint)box.Length);
			Encoding.ASCII.GetBytes(type, 0, 4, box, 4);
			Buffer.BlockCopy(payload, 0, box, 8, payload.Length);
			return box;
		}

		/// <summary>
		/// This writes the lowest size bytes of value, most significant first. For example, 0x0102
		/// with size 4 gives 00 00 01 02.
		/// </summary>
		private static void BigEndian(byte[] data, int offset, ulong value, int size = 4)
		{
			for (int i = 0; i < size; i++)
				data[offset + i] = (byte)(value >> (8 * (size - 1 - i)));
		}

		private static byte[] Join(params byte[][] parts)
		{
			return parts.SelectMany(p => p).ToArray();
		}

		/// <summary>An .ismv: ftyp, two moof+mdat fragments of track 1 (times 0 and 20000000), then mfra with tfra and mfro;
		/// the offsets leave room for gap bytes after the 16-byte ftyp.</summary>
		private static byte[] Ismv(out byte[] first, out byte[] second, long gap = 0)
		{
			// 8 bytes of payload make a 16-byte ftyp, the 16 that y.ismv's layout relies on.
			byte[] ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isml\0\0\0\0"));
			first = Join(Box("moof", Encoding.ASCII.GetBytes("moof-one")), Box("mdat", Encoding.ASCII.GetBytes("first fragment data")));
			second = Join(Box("moof", Encoding.ASCII.GetBytes("moof-two")), Box("mdat", Encoding.ASCII.GetBytes("second fragment data")));
			// The tfra payload is version/flags (4), track ID (4), field sizes (4) and entry count
			// (4), then two 19-byte entries. Each entry is an 8-byte time, an 8-byte offset and
			// three 1-byte numbers.
			byte[] tfra = new byte[4 + 4 + 4 + 4 + 2 * 19];
			// Version 1 makes the time and offset fields 64-bit. The size field at bytes 8-11
			// stays zero, so the traf, trun and sample numbers take one byte each.
			tfra[0] = 1;
			BigEndian(tfra, 4, 1);
			BigEndian(tfra, 12, 2);
			long[] times = { 0, 20000000 };
			// Fragment one starts right after ftyp plus the gap, and fragment two directly after
			// fragment one.
			long[] offsets = { ftyp.Length + gap, ftyp.Length + gap + first.Length };
			for (int i = 0; i < 2; i++)
			{
				BigEndian(tfra, 16 + i * 19, (ulong)times[i], 8);
				BigEndian(tfra, 24 + i * 19, (ulong)offsets[i], 8);
				// The traf, trun and sample numbers of each entry are all 1.
				tfra[32 + i * 19] = tfra[33 + i * 19] = tfra[34 + i * 19] = 1;
			}
			byte[] tfraBox = Box("tfra", tfra);
			byte[] mfro = new byte[8];
			// mfro holds zero version/flags, then the size of the whole mfra box: 8 header bytes,
			// plus the tfra box, plus the 16-byte mfro.
			BigEndian(mfro, 4, (uint)(8 + tfraBox.Length + 16));
			return Join(ftyp, first, second, Box("mfra", Join(tfraBox, Box("mfro", mfro))));
		}

		[Fact]
		public void SmoothStreamingManifestAndFragments()
		{
			string clientManifest = "<?xml version=\"1.0\"?><SmoothStreamingMedia MajorVersion=\"2\" MinorVersion=\"0\" Duration=\"40000000\">"
				+ new string(' ', 600) + "<StreamIndex Type=\"video\" Url=\"QualityLevels({bitrate})/Fragments(video={start time})\"/></SmoothStreamingMedia>";
			using (Worker worker = new Worker("root=/ {www}\n"))
			{
				// The server manifest points at x.ismc for the client manifest. It also declares
				// x.ismv as track 1 at bitrate 300000, which is the QualityLevels value the
				// fragment URLs must use.
				worker.File_("x.ism", "<?xml version=\"1.0\"?><smil><head><meta name=\"clientManifestRelativePath\" content=\"x.ismc\"/></head><body><switch>"
					+ "<video src=\"x.ismv\" systemBitrate=\"300000\"><param name=\"trackID\" value=\"1\"/><param name=\"timeScale\" value=\"10000000\"/></video>"
					+ "</switch></body></smil>");
				worker.File_("x.ismc", clientManifest);
				worker.File_("x.ismv", Ismv(out byte[] first, out byte[] second));
				// The same media with its fragments and index past 2 GB, in a sparse file.
				worker.File_("y.ism", File.ReadAllText(Path.Combine(worker.Www, "x.ism")).Replace("x.ismv", "y.ismv"));
				// 2200000000 is above 2^31, so the offsets in y.ismv's index do not fit in a
				// signed 32-bit integer.
				const long Gap = 2200000000L;
				byte[] far = Ismv(out first, out second, Gap);
				using (FileStream file = File.Create(Path.Combine(worker.Www, "y.ismv")))
				{
					// Only ftyp is written, then the gap is skipped by seeking. On file systems
					// that support it, the file stays sparse instead of filling 2.2 GB.
					file.Write(far, 0, 16);
					file.Seek(16 + Gap, SeekOrigin.Begin);
					file.Write(far, 16, far.Length - 16);
				}
				worker.Start();

				Response manifest = worker.Get("/x.ism/Manifest");
				Assert.Equal(200, manifest.Status);
				Assert.Equal(clientManifest, manifest.Text);
				Response zipped = worker.Get("/x.ism/Manifest", "Accept-Encoding: gzip\r\n");
				Assert.Equal("gzip", zipped["Content-Encoding"]);
				using (GZipStream zip = new GZipStream(new MemoryStream(zipped.Body), CompressionMode.Decompress))
					Assert.Equal(clientManifest, new StreamReader(zip).ReadToEnd());

				// Time 0 must return the first moof and mdat byte for byte, with an MP4 content
				// type.
				Response one = worker.Get("/x.ism/QualityLevels(300000)/Fragments(video=0)");
				Assert.Equal("video/mp4", one["Content-Type"]);
				Assert.Equal(first, one.Body);
				Assert.Equal(second, worker.Get("/x.ism/QualityLevels(300000)/Fragments(video=20000000)").Body);
				// y.ismv's index has the same times, but the second fragment sits past 2 GB.
				Assert.Equal(second, worker.Get("/y.ism/QualityLevels(300000)/Fragments(video=20000000)").Body);

				Response wrongRate = worker.Get("/x.ism/QualityLevels(999)/Fragments(video=0)");
				// For an unknown bitrate the test expects Get to return null, not an error status.
				Assert.Null(wrongRate);
				Response wrongType = worker.Get("/x.ism/QualityLevels(300000)/Fragments(text=0)");
				// The fragment URL names a text stream, but the manifest lists only video, so the
				// answer is 404.
				Assert.Equal(404, wrongType.Status);
			}
		}

		[Fact]
		public void FlvWholeAndFromOffset()
		{
			byte[] flv = new byte[5000];
			new Random(9).NextBytes(flv);
			// The first 13 bytes are an FLV header (signature, version 1, flags 5, header size 9)
			// followed by a zero PreviousTagSize0; the rest stays random.
			Buffer.BlockCopy(new byte[] { (byte)'F', (byte)'L', (byte)'V', 1, 5, 0, 0, 0, 9, 0, 0, 0, 0 }, 0, flv, 0, 13);
			using (Worker worker = new Worker("root=/ {www}\n"))
			{
				worker.File_("v.flv", flv);
				worker.Start();
				Response whole = worker.Get("/v.flv");
				Assert.Equal("video/x-flv", whole["Content-Type"]);
				Assert.Equal(flv, whole.Body);
				Response part = worker.Get("/v.flv?start=1000");
				Assert.Equal(200, part.Status);
				Assert.Equal("video/x-flv", part["Content-Type"]);
				// start=1000 must give the 9-byte header, four zero bytes, then the file from byte
				// 1000 onward.
				Assert.Equal(Join(flv.Take(9).ToArray(), new byte[4], flv.Skip(1000).ToArray()), part.Body);
			}
		}
	}
}
