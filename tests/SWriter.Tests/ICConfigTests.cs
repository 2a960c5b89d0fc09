/*
 * Packs ICConfig flags into the four two-byte settings and unpacks them. SettingsRoundTrip sets
 * flags, checks the exact bit patterns, clears, sets the bytes back and expects the same bytes,
 * except the IC type, which returns without its 0b1000 bit. The theory changes the first byte of
 * BootKeyContent and expects GetInfoCRC16 to change only for SQ7705_ADM and SQ7705_USR. Dispose
 * clears the static config.
 */
using System;
using Xunit;

namespace SWriter.Tests
{
    public class ICConfigTests : IDisposable
    {
        public void Dispose()
        {
            ICConfig.Clear();
        }

        [Fact]
        public void SettingsRoundTrip()
        {
            ICConfig.ICindex = ICIndex.SQ7653;
            ICConfig.LockKeyMemory = true;
            // Two zero CRC bytes are set before the IC-type bits are read; after Clear they are
            // gone, and SetICtypeSetting is not expected to bring back the 0b1000 bit.
            ICConfig.LoadFWFileCRC16 = new byte[2];
            ICConfig.BLPassword = ICConfig.ADDisable = ICConfig.BootAction = ICConfig.EncryptWriteKey = true;
            ICConfig.ProgAction_Erase = false;
            ICConfig.ProgMode = ProgramMode.OCD_5Wire;
            ICConfig.OCDDelay = ICConfig.SetProgMax = true;
            ICConfig.ProgMax_CounterIsDevice = false;
            byte[] icType = ICConfig.GetICtypeSetting();
            byte[] protect = ICConfig.GetProtectSetting();
            byte[] program = ICConfig.GetProgramSetting();
            byte[] option = ICConfig.GetOptionSetting();
            Assert.Equal(new byte[] { 0b00001010, 0 }, icType);
            Assert.Equal(new byte[] { 0b10010010, 0b10 }, protect);
            Assert.Equal(new byte[] { 0b00001101, 0b100 }, program);
            Assert.Equal(new byte[] { 0b00101000, 0 }, option);

            ICConfig.Clear();
            // Clear leaves the protect setting all zero, so the later equality shows that
            // SetProtectSetting restored it.
            Assert.Equal(new byte[2], ICConfig.GetProtectSetting());
            ICConfig.SetICtypeSetting(icType);
            ICConfig.SetProtectSetting(protect);
            ICConfig.SetProgramSetting(program);
            ICConfig.SetOptionSetting(option);
            Assert.Equal(new byte[] { 0b00000010, 0 }, ICConfig.GetICtypeSetting());
            Assert.Equal(protect, ICConfig.GetProtectSetting());
            Assert.Equal(program, ICConfig.GetProgramSetting());
            Assert.Equal(option, ICConfig.GetOptionSetting());
            // The false counter choice is expected to survive the round trip through the program
            // setting.
            Assert.False(ICConfig.ProgMax_CounterIsDevice);
        }

        [Theory]
        [InlineData(ICIndex.SQ7705_ADM, true)]
        [InlineData(ICIndex.SQ7705_USR, true)]
        [InlineData(ICIndex.SQ7653, false)]
        public void InfoCrcTakesTheBootKeyOnlyForTheSQ7705Pair(ICIndex icIndex, bool takesBootKey)
        {
            ICConfig.ICindex = icIndex;
            ICConfig.BootKeyContent = "00112233445566778899AABBCCDDEEFF";
            byte[] before = ICConfig.GetInfoCRC16();
            ICConfig.BootKeyContent = "FF112233445566778899AABBCCDDEEFF";
            Assert.Equal(takesBootKey, !Compute.ByteArrayCompare(before, ICConfig.GetInfoCRC16()));
        }
    }
}
