/*
 * Checks that Compute.GetCheckSum equals Crc16Ccitt_FFFF.ComputeChecksumBytes, both over the first
 * 200 bytes and over the whole 300-byte buffer.
 */
using Xunit;

namespace SWriter.Tests
{
    public class ChecksumTests
    {
        [Fact]
        public void GetCheckSumIsTheCrcStartingAtFFFF()
        {
            byte[] data = new byte[300];
            for (int i = 0; i < data.Length; i++)
            {
                // i * 7 wraps in the byte cast, so the values vary over the whole buffer.
                data[i] = (byte)(i * 7);
            }
            Assert.Equal(Crc16Ccitt_FFFF.ComputeChecksumBytes(data, 200), Compute.GetCheckSum((byte)200, data));
            Assert.Equal(Crc16Ccitt_FFFF.ComputeChecksumBytes(data), Compute.GetCheckSum(data.Length, data));
        }
    }
}
