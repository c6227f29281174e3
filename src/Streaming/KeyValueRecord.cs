/*
 * Encodes and decodes string pairs as length-prefixed records: key length, value length, then key
 * bytes and value bytes. A length below 128 takes one byte; a larger one takes four big-endian
 * bytes with the top bit set. ParseDictionary and SerializeDictionary loop over records through
 * the private length helpers. All text goes through one static Encoding shared by every caller, so
 * the writing side and the reading side must use the same one.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace Streaming
{
	internal struct KeyValueRecord
	{
		private string keyText;
		private string valueText;
		/// <summary>
		/// Process-wide; changing it affects every later parse and serialize call.
		/// </summary>
		private static Encoding encoding = Encoding.Default;
		public static readonly KeyValueRecord Empty = new KeyValueRecord((string)null, (string)null);

		public KeyValueRecord(string key, string value)
		{
			this.keyText = key;
			this.valueText = value;
		}

		/// <summary>
		/// Reads one record starting at index and leaves index just past it. Example: bytes 3, 2,
		/// 'a', 'b', 'c', 'x', 'y' at index 0 give key "abc", value "xy" and index 7. Both lengths
		/// are read before the bounds check, so a record whose text runs past the array is rejected
		/// as a whole.
		/// </summary>
		public KeyValueRecord(byte[] data, ref int index)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			int keyLength = KeyValueRecord.ReadLength(data, ref index);
			int valueLength = KeyValueRecord.ReadLength(data, ref index);
			if (index + keyLength + valueLength > data.Length)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			Encoding textEncoding = KeyValueRecord.encoding;
			this.keyText = textEncoding.GetString(data, index, keyLength);
			index += keyLength;
			this.valueText = textEncoding.GetString(data, index, valueLength);
			index += valueLength;
		}

		public string GetKey()
		{
			return this.keyText;
		}

		public string GetValue()
		{
			return this.valueText;
		}

		public static Encoding GetEncoding()
		{
			return KeyValueRecord.encoding;
		}

		public static void SetEncoding(Encoding newEncoding)
		{
			// A null argument restores Encoding.Default.
			KeyValueRecord.encoding = newEncoding != null ? newEncoding : Encoding.Default;
		}

		/// <summary>
		/// Consumes records until the array ends: a later duplicate key replaces the earlier value,
		/// an empty array gives an empty dictionary, and a truncated record throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public static IDictionary<string, string> ParseDictionary(byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			Dictionary<string, string> result = new Dictionary<string, string>();
			int index = 0;
			while (index < data.Length)
			{
				KeyValueRecord record = new KeyValueRecord(data, ref index);
				if (result.ContainsKey(record.GetKey()))
				{
					result[record.GetKey()] = record.GetValue();
				}
				else
				{
					result.Add(record.GetKey(), record.GetValue());
				}
			}
			return result;
		}

		/// <summary>
		/// Sizes the buffer exactly in a first pass and fills it in a second, so a null key or
		/// value throws before anything is written. Example: a 3-byte key with a 200-byte value
		/// needs 1 + 4 + 3 + 200 = 208 bytes.
		/// </summary>
		public static byte[] SerializeDictionary(IDictionary<string, string> pairs)
		{
			if (pairs == null)
			{
				throw new ArgumentNullException("pairs");
			}
			Encoding textEncoding = KeyValueRecord.encoding;
			int total = 0;
			foreach (string key in pairs.Keys)
			{
				string name = key;
				string value = pairs[key];
				if (name == null || value == null)
				{
					throw new ArgumentException("key or value is null.", "pairs");
				}
				int nameLength = textEncoding.GetByteCount(name);
				int valueLength = textEncoding.GetByteCount(value);
				total += nameLength > 127 ? 4 : 1;
				total += valueLength > 127 ? 4 : 1;
				total += nameLength + valueLength;
			}
			byte[] buffer = new byte[total];
			int index = 0;
			foreach (string key in pairs.Keys)
			{
				string name = key;
				string value = pairs[key];
				int nameLength = textEncoding.GetByteCount(name);
				int valueLength = textEncoding.GetByteCount(value);
				KeyValueRecord.WriteLength(buffer, ref index, nameLength);
				KeyValueRecord.WriteLength(buffer, ref index, valueLength);
				// GetBytes returns the count of bytes written, which for multibyte encodings can
				// exceed the character count.
				index += textEncoding.GetBytes(name, 0, name.Length, buffer, index);
				index += textEncoding.GetBytes(value, 0, value.Length, buffer, index);
			}
			return buffer;
		}

		/// <summary>
		/// Example: 0x83 0x00 0x01 0x2C reads as 3 * 16777216 + 300 = 50331948 once the marker bit
		/// is masked off; a single byte below 128 is the length itself.
		/// </summary>
		private static int ReadLength(byte[] data, ref int index)
		{
			if (index < 0)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			if (index >= data.Length)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			if (data[index] < 128)
			{
				return data[index++];
			}
			if (index > data.Length - 4)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			int length = (127 & data[index++]) * 16777216;
			length += data[index++] * 65536;
			length += data[index++] * 256;
			return length + data[index++];
		}

		/// <summary>
		/// Example: 300 is written as 0x80, 0x00, 0x01, 0x2C. Room for the whole prefix is checked
		/// before any byte is written.
		/// </summary>
		private static void WriteLength(byte[] data, ref int index, int length)
		{
			if (length < 0)
			{
				throw new ArgumentException("Length less than zero.", "length");
			}
			if (index < 0 || index > data.Length - (length < 128 ? 1 : 4))
			{
				throw new ArgumentOutOfRangeException("index");
			}
			if (length < 128)
			{
				data[index++] = (byte)length;
				return;
			}
			data[index++] = (byte)((length & 2130706432) >> 24 | 128);
			data[index++] = (byte)((length & 16711680) >> 16);
			data[index++] = (byte)((length & 65280) >> 8);
			data[index++] = (byte)(length & 255);
		}
	}
}
