/*
 * Same table-driven CCITT CRC-16, but with the register starting at 0xFFFF.
 */
using System;

namespace SWriter
{
	class Crc16Ccitt_FFFF
	{
		private const ushort poly = 4129;
		private static readonly ushort[] table = new ushort[256];
		private static ushort initialValue = 0;
		public static ushort ComputeChecksum(byte[] bytes, int length = 0)
		{
			// Starting from 0xFFFF, an empty array returns 0xFFFF; each step folds the register's
			// top byte and the next input byte into one table lookup.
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
			byte[] result = BitConverter.GetBytes(ComputeChecksum(bytes, length));
			Array.Reverse(result);
			return result;
		}
		static Crc16Ccitt_FFFF()
		{
			initialValue = 0;
			initialValue = 0xffff;
			ushort tmp, a1;
			for (int i = 0; i < table.Length; ++i)
			{
				tmp = 0;
				// Each entry is the register after shifting byte i through eight polynomial steps
				// from zero.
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
