/*
 * Builds each command frame with Command in both byte orders and reads its fields back: bytes 0-1
 * hold the frame length, byte 2 the command code, and the fields follow at fixed offsets. Write,
 * other and send-info frames must pass CheckReceiveCommandFormat, and a frame with one CRC bit
 * flipped must fail it. Dispose restores LITTLE_ENDIAN and clears ICConfig, since both are static.
 */
using System;
using Xunit;

namespace SWriter.Tests
{
    public class FrameTests : IDisposable
    {
        public void Dispose()
        {
            Command.EndiannessSetting = Command.ENDIANNESS.LITTLE_ENDIAN;
            ICConfig.Clear();
        }

        /// <summary>
        /// Two bytes of a frame read in the configured order.
        /// </summary>
        private static int Value(byte[] frame, int offset)
        {
            // Reading through GetValueFromEndiannessData lets the same assertions hold in either
            // order.
            return Command.GetValueFromEndiannessData(new byte[] { frame[offset], frame[offset + 1] });
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void FramesHoldTheirFieldsAndPassTheCheck(int order)
        {
            Command.EndiannessSetting = (Command.ENDIANNESS)order;
            byte[] address = { 0x00, 0x01, 0x20, 0x30 };
            byte[] data = { 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 };

            byte[] write = Command.MakeWriteCmd(address, data, Command.RWMode.FWData);
            Assert.True(Command.CheckReceiveCommandFormat(write));
            // 3 header bytes + 4 address + 2 data length + 5 data + 2 CRC = 16, so the data sits
            // at 9..13.
            Assert.Equal(16, Value(write, 0));
            Assert.Equal((byte)Command.CMD.WriteFWData, write[2]);
            // The address is expected to be reordered by MakeByteArrayByEndianness, not copied as
            // given.
            Assert.Equal(Command.MakeByteArrayByEndianness(address, 4), write[3..7]);
            Assert.Equal(5, Value(write, 7));
            Assert.Equal(data, write[9..14]);

            byte[] read = Command.MakeReadCmd(address, 48, Command.RWMode.NVR);
            // A read request is 11 bytes, one short of the smallest frame the check takes, so its
            // CRC is checked here.
            Assert.Equal(11, Value(read, 0));
            Assert.Equal(Command.MakeByteArrayByEndianness(Crc16Ccitt.ComputeChecksumBytes(read, 9), 2), read[9..11]);
            Assert.Equal((byte)Command.CMD.ReadNVR, read[2]);
            Assert.Equal(Command.MakeByteArrayByEndianness(address, 4), read[3..7]);
            // The requested length, 48, sits where a write frame keeps its data length.
            Assert.Equal(48, Value(read, 7));

            byte[] para = { 1, 2, 3, 4, 5, 6 };
            byte[] other = Command.MakeOtherCmd(Command.CMD.DoAction, para, new byte[] { 0x05 });
            Assert.True(Command.CheckReceiveCommandFormat(other));
            // 3 header bytes + 6 parameter bytes + 1 data byte + 2 CRC = 12.
            Assert.Equal(12, Value(other, 0));
            Assert.Equal((byte)Command.CMD.DoAction, other[2]);
            Assert.Equal(para, other[3..9]);
            Assert.Equal(0x05, other[9]);

            ICConfig.ICindex = ICIndex.SQ7705_USR;
            ICConfig.LockKeyMemory = true;
            ICConfig.OCDPassword = true;
            ICConfig.BootActionValue = BootAction.HoldMCU;
            ICConfig.BootKeyContent = "00112233445566778899AABBCCDDEEFF";
            byte[] info = Command.MakeSendInfoCmd();
            Assert.True(Command.CheckReceiveCommandFormat(info));
            // A 45-byte frame: product ID at 9, IC type at 10-11, protect setting at 12-13, boot
            // action at 26 and the 16-byte boot key at 27-42.
            Assert.Equal(45, Value(info, 0));
            Assert.Equal((byte)Command.CMD.SendInformation, info[2]);
            Assert.Equal((byte)ProductID.SQ7705_USR, info[9]);
            Assert.Equal(ICConfig.GetICtypeSetting(), info[10..12]);
            Assert.Equal(ICConfig.GetProtectSetting(), info[12..14]);
            Assert.Equal((byte)BootAction.HoldMCU, info[26]);
            Assert.Equal(Compute.GetByteArray(ICConfig.BootKeyContent), info[27..43]);
        }

        [Fact]
        public void ABrokenCrcFailsTheCheck()
        {
            byte[] frame = Command.MakeOtherCmd(Command.CMD.RequestSWriterStatus, null, new byte[] { 0x55, 0x01 });
            Assert.True(Command.CheckReceiveCommandFormat(frame));
            frame[10] ^= 0x01;
            Assert.False(Command.CheckReceiveCommandFormat(frame));
        }
    }
}
