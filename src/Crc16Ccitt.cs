/*
 * Computes a table-driven CCITT CRC-16 (polynomial 0x1021) whose lookup table and start value are
 * static and shared by all callers.
 */
using System;

namespace SWriter
{
	class Crc16Ccitt
	{
		private const ushort poly = 4129;
		private static readonly ushort[] table = new ushort[256];
		private static ushort initialValue = 0;
		/// <summary>
		/// A length of 0 means the whole array, and a negative one skips the loop; with the static
		/// start value of 0 an empty array yields 0.
		/// </summary>
		public static ushort ComputeChecksum(byte[] bytes, int length = 0)
		{
			ushort crc = initialValue;
			int L = (0 == length) ? bytes.Length : length;
			for (int i = 0; i < L; ++i)
			{
				crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
			}
			return crc;
		}
		public static byte[] ComputeChecksumBytes(byte[] bytes, int length = 0)
		{
			// BitConverter follows machine byte order, so on little-endian hardware the reverse
			// puts the high byte first.
			byte[] result = BitConverter.GetBytes(ComputeChecksum(bytes, length));
			Array.Reverse(result);
			return result;
		}
		static Crc16Ccitt()
		{
			initialValue = 0;
			ushort tmp, a1;
			for (int i = 0; i < table.Length; ++i)
			{
				tmp = 0;
				a1 = (ushort)(i << 8);
				for (int j = 0; j < 8; ++j)
				{
					if (0 != ((tmp ^ a1) & 0x8000))
					{
						tmp = (ushort)((tmp << 1) ^ poly);
					}
					else
					{
						tmp <<= 1;
					}
					a1 <<= 1;
				}
				table[i] = tmp;
			}
		}
		/// <summary>
		/// Constructing an instance replaces the shared start value for every later static call and
		/// rebuilds the same table.
		/// </summary>
		public Crc16Ccitt(InitialCrcValue initValue)
		{
			initialValue = (ushort)initValue;
			ushort tmp, a1;
			for (int i = 0; i < table.Length; ++i)
			{
				tmp = 0;
				a1 = (ushort)(i << 8);
				for (int j = 0; j < 8; ++j)
				{
					if (0 != ((tmp ^ a1) & 0x8000))
					{
						tmp = (ushort)((tmp << 1) ^ poly);
					}
					else
					{
						tmp <<= 1;
					}
					a1 <<= 1;
				}
				table[i] = tmp;
			}
		}
	}
}
