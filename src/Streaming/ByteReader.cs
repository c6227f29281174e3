/*
 * Static helpers that read big-endian integers and a four-character ASCII code from a byte array
 * at a given index. There is no range check beyond what indexing and Buffer.BlockCopy enforce, so
 * index plus the field width must fit in the array. ReadUInt64BE joins two ReadUInt32BE reads,
 * high word first.
 */
using System;
using System.Text;

namespace Streaming
{
	/// <summary>
	///     <para>用于解码接收到的网络数据。</para>
	/// </summary>
	internal static class ByteReader
	{
		#region 静态方法
		#region ReadFourCC

		/// <summary>
		/// Decodes exactly four bytes starting at offset as ASCII.
		/// </summary>
		public static string ReadFourCC(byte[] ary, int offset)
		{
			return Encoding.ASCII.GetString(ary, offset, 4);
		}

		#endregion

		#region ReadUInt16BE

		/// <summary>
		///     <para>从数组的指定位置，将2个字节按大端顺序转为16位无符号整型。</para>
		/// </summary>
		/// <param name="bytes">数据源</param>
		/// <param name="index">指定位置</param>
		/// <returns></returns>
		public static UInt16 ReadUInt16BE(byte[] bytes, int index)
		{
			// 当前的cpu需要进行字节切换
			var tmp = new byte[2];
			// Swapping the two bytes before BitConverter gives a big-endian read only on a
			// little-endian machine; there, bytes 0x01 0x02 give 258.
			Buffer.BlockCopy(bytes, index, tmp, 0, 2);
			var v = tmp[0];
			tmp[0] = tmp[1];
			tmp[1] = v;
			return BitConverter.ToUInt16(tmp, 0);
		}

		#endregion

		#region ReadUInt32BE

		/// <summary>
		///     <para>从数组的指定位置，将4个字节按大端顺序转为32位无符号整型。</para>
		/// </summary>
		/// <param name="bytes">数据源</param>
		/// <param name="index">指定位置</param>
		/// <returns></returns>
		public static uint ReadUInt32BE(byte[] bytes, int index)
		{
			// big-end
			return ((uint)bytes[index] << 24) |
			       ((uint)bytes[index + 1] << 16) |
			       ((uint)bytes[index + 2] << 8) |
			       bytes[index + 3];
		}

		#endregion

		#region ReadUInt24BE

		/// <summary>
		/// Three bytes, most significant first: 0x01 0x00 0x00 gives 65536.
		/// </summary>
		public static uint ReadUInt24BE(byte[] bytes, int index)
		{
			// big-end
			return ((uint)bytes[index] << 16) |
			       ((uint)bytes[index + 1] << 8) |
			       bytes[index + 2];
		}

		#endregion

		#region ReadUInt64BE

		/// <summary>
		///     <para>从数组的指定位置，将8个字节按大端顺序转为64位无符号整型。</para>
		/// </summary>
		/// <param name="bytes">数据源</param>
		/// <param name="index">指定位置</param>
		/// <returns></returns>
		public static ulong ReadUInt64BE(byte[] bytes, int index)
		{
			// big-end
			return ((ulong)ReadUInt32BE(bytes, index) << 32) | ReadUInt32BE(bytes, index + 4);
		}

		#endregion
		#endregion
	}
}
