using Xunit;

namespace SWriter.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Checksum()
        {
            byte[] data = { 1, 2, 3 };
            Assert.Equal(Crc16Ccitt_FFFF.ComputeChecksumBytes(data), Compute.GetCheckSum(3, data));
        }
    }
}
