/*
 * Computes a CCITT 16-bit checksum bit by bit, turns hex text into bytes and compares byte arrays
 * by content; each checksum call starts its register at 0xFFFF and shares no state.
 */
using System;
using System.Linq;

namespace SWriter
{
    class Compute
    {
        /// <summary>
        /// Keeps the 16-bit register split as x (high byte) and s (low byte), feeds each byte's
        /// bits most significant first, and returns {high, low}; with length 0 the loop is skipped
        /// and the result is {0xFF, 0xFF}.
        /// </summary>
        public static byte[] GetCheckSum(byte length, byte[] data)
        {
            
                  
            byte[] ret = new byte[2];
            byte j;
            byte s = 0xff;
            byte x = 0xFF;
            byte R7;
            byte y1 = 0x21;
            byte y2 = 0x10; // CRC16CCITT  x16+x12+x5+1
            for ( j = 0; j < length; j++ )
            {
                for ( byte mask = 0x80; mask > 0; mask >>= 1 )
                {
                    int xor1;
                    if      ( ( data[ j ] & mask ) == 0 ) xor1 = 0;
                    else xor1 = 1;
                    // Feedback is the incoming data bit XOR the register's top bit; the two-byte
                    // shift carries s's top bit (R7) into x's bottom bit before the 0x1021
                    // polynomial, split as y2:y1, is applied.
                    byte xor2 = (byte)( x >> 7 );
                    R7        = (byte)( s >> 7 );
                    s         <<= 1;
                    x         <<= 1;
                    x         |= R7;
                    if ( ( xor1 ^ xor2 ) != 0 )
                    {
                        s ^= y1;
                        x ^= y2;
                    }
                }
            }
            ret[ 0 ] = x; ret[ 1 ] = s;

            return ret;
        }
        /// <summary>
        /// Same steps with an int counter, so lengths above 255 work; a length beyond data.Length
        /// throws when indexing.
        /// </summary>
        public static byte[] GetCheckSum(int length, byte[] data)
        {
            
                  
            byte[] ret = new byte[2];
            int j;
            byte s = 0xff;
            byte x = 0xFF;
            byte R7;
            byte y1 = 0x21;
            byte y2 = 0x10; // CRC16CCITT  x16+x12+x5+1
            for ( j = 0; j < length; j++ )
            {
                for ( byte mask = 0x80; mask > 0; mask >>= 1 )
                {
                    int xor1;
                    if      ( ( data[ j ] & mask ) == 0 ) xor1 = 0;
                    else xor1 = 1;
                    byte xor2 = (byte)( x >> 7 );
                    R7        = (byte)( s >> 7 );
                    s         <<= 1;
                    x         <<= 1;
                    x         |= R7;
                    if ( ( xor1 ^ xor2 ) != 0 )
                    {
                        s ^= y1;
                        x ^= y2;
                    }
                }
            }
            ret[ 0 ] = x; ret[ 1 ] = s;

            return ret;
        }
        public static byte[] GetByteArray(string hex) {

			// Groups characters by index/2 into pairs and parses each as base 16, so "0A1F" gives
			// {0x0A, 0x1F}; an odd length leaves a one-digit last byte ("ABC" gives {0xAB, 0x0C}),
			// and a non-hex character throws.
			return Enumerable.Range(0, hex.Length)
						 .Select(x => new { c = hex[x], index = x })
						 .GroupBy(x => x.index / 2, elem => elem.c)
						 .Select(group => new string(group.ToArray()))
						 .Select(chars => Convert.ToByte(new string(chars.ToArray()), 16))
						 .ToArray();
        }
        public static byte[] GetByteArray(string[] s)
        {
            // The parts are joined first, so a pair may span two elements: {"A", "B1"} gives
            // {0xAB, 0x01}.
            string str = "";
            foreach (string i in s)
            {
                str += i;
            }
            return Enumerable.Range(0, str.Length)
                         .Select(x => new { c = str[x], index = x })
                         .GroupBy(x => x.index / 2, elem => elem.c)
                         .Select(group => new string(group.ToArray()))
                         .Select(chars => Convert.ToByte(new string(chars.ToArray()), 16))
                         .ToArray();
        }
        /// <summary>
        /// A null argument throws instead of returning false.
        /// </summary>
        public static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
                return false;

            for (int i = 0; i < a1.Length; i++)
                if (a1[i] != a2[i])
                    return false;

            return true;
        }
    }
}
