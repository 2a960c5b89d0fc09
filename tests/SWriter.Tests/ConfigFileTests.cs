/*
 * Saves the ICConfig state to an encoded string and loads it back. SetConfig fills options,
 * passwords, keys, delays, file names and FW and user-data rows; after Clear, DoLoadFileDecoder
 * must restore each value, both for the default key and pin and for another 32-byte key and pin. A
 * wrong pin is expected to give VerifyFail and a changed character ContentAbnormal. FileDecrypt
 * should return 128 bytes for the right pin and null for a wrong one. Dispose clears the static
 * ICConfig after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SWriter.Tests
{
    public class ConfigFileTests : IDisposable
    {
        private const string Password = "00112233445566778899AABBCCDDEEFF";
        private const string WriteKey = "FFEEDDCCBBAA99887766554433221100FFEEDDCCBBAA99887766554433221100";

        public void Dispose()
        {
            ICConfig.Clear();
        }

        private static List<MemoryDataStruct> Rows(int start, int count, int seed)
        {
            // Gives count 16-byte rows at start, start + 16 and so on, with row i holding seed + i
            // up to seed + i + 15; e.g. Rows(0x4000, 3, 1) gives 0x4000 with 1..16, 0x4010 with
            // 2..17 and 0x4020 with 3..18.
            return Enumerable.Range(0, count).Select(i => new MemoryDataStruct(start + i * 16, Enumerable.Range(seed + i, 16).Select(b => (byte)b).ToArray())).ToList();
        }

        private static void SetConfig()
        {
            ICConfig.Clear();
            ICConfig.ICindex = ICIndex.SQ7653;
            ICConfig.LockSmallZone = true;
            // The chained assignment sets both flags to true.
            ICConfig.OCDDisable = ICConfig.OCDPassword = true;
            ICConfig.OCDPasswordContent = Password;
            ICConfig.BootKey = true;
            ICConfig.BootKeyContent = Password;
            ICConfig.BootOTPSelection = true;
            ICConfig.BootOTPSelectionValue = BootOTPSelection.NoCheck;
            ICConfig.EncryptWriteKey = true;
            ICConfig.EncryptWriteKeyContent = WriteKey;
            ICConfig.ProgMode = ProgramMode.OCD_4Wire;
            ICConfig.ProgAction_Erase = false;
            ICConfig.PowerOnDelay = ICConfig.OCDDelay = ICConfig.SetProgMax = true;
            ICConfig.PowerOnDelayTime = 250;
            ICConfig.OCDDelayTime = 20;
            ICConfig.ProgMax = 123456;
            ICConfig.LoadFWFileName = "firmware.h16";
            ICConfig.LoadUserDataName = "user.jsfw";
            ICConfig.MemoryList_FW.AddRange(Rows(0x4000, 3, 1));
            ICConfig.MemoryList_UserData.AddRange(Rows(0x2000, 2, 50));
        }

        public static IEnumerable<object[]> Keys()
        {
            yield return new object[] { EncryptUtil.fileDefaultKey, EncryptUtil.fileDefaultPin };
            // A second key of 32 bytes, 3, 6, ... 96, with a pin other than the default.
            yield return new object[] { Enumerable.Range(1, 32).Select(i => (byte)(i * 3)).ToArray(), "A1B2C3" };
        }

        [Theory]
        [MemberData(nameof(Keys))]
        public void SavedFileLoadsBackTheConfiguration(byte[] key, string pin)
        {
            SetConfig();
            // Saved with true as the third argument; after loading, LoadFile_SaveAllEnable is
            // expected to be true.
            string file = DataProcess.DoSaveFileEncoder(key, pin, true);
            ICConfig.Clear();

            Assert.Equal("Success", DataProcess.DoLoadFileDecoder(file, key, pin).ToString());
            Assert.True(DataProcess.LoadFile_SaveAllEnable);
            Assert.Equal(ICIndex.SQ7653, ICConfig.ICindex);
            // OCDPasswordIsLoad is expected to be true after loading, although SetConfig never
            // sets it.
            Assert.True(ICConfig.LockSmallZone && ICConfig.OCDDisable && ICConfig.OCDPassword && ICConfig.OCDPasswordIsLoad);
            Assert.Equal(Password, ICConfig.OCDPasswordContent);
            Assert.Equal(Password, ICConfig.BootKeyContent);
            Assert.Equal(BootOTPSelection.NoCheck, ICConfig.BootOTPSelectionValue);
            Assert.Equal(WriteKey, ICConfig.EncryptWriteKeyContent);
            Assert.Equal(ProgramMode.OCD_4Wire, ICConfig.ProgMode);
            Assert.False(ICConfig.ProgAction_Erase);
            Assert.Equal(new[] { 250, 20, 123456 }, new[] { ICConfig.PowerOnDelayTime, ICConfig.OCDDelayTime, ICConfig.ProgMax });
            Assert.Equal("firmware.h16", ICConfig.LoadFWFileName);
            Assert.Equal("user.jsfw", ICConfig.LoadUserDataName);
            Assert.Equal(Rows(0x4000, 3, 1).Select(x => (x.Address, x.Data)), ICConfig.MemoryList_FW.Select(x => (x.Address, x.Data)));
            Assert.Equal(Rows(0x2000, 2, 50).Select(x => (x.Address, x.Data)), ICConfig.MemoryList_UserData.Select(x => (x.Address, x.Data)));
            // SetConfig adds no NVR rows, so none should come back.
            Assert.Empty(ICConfig.MemoryList_NVR);
            // The loaded FW CRC is expected to equal GetAllDataCRC over the loaded FW rows.
            Assert.Equal(DataProcess.GetAllDataCRC(ICConfig.MemoryList_FW), ICConfig.LoadFWFileCRC16);
        }

        [Fact]
        public void AWrongPinOrAChangedFileIsRefused()
        {
            SetConfig();
            // Saved with pin 123456 and loaded with 654321.
            string file = DataProcess.DoSaveFileEncoder(EncryptUtil.fileDefaultKey, "123456", false);
            Assert.Equal("VerifyFail", DataProcess.DoLoadFileDecoder(file, EncryptUtil.fileDefaultKey, "654321").ToString());
            char[] changed = file.ToCharArray();
            // A '0' becomes '1' and any other character becomes '0', so the string always differs
            // in exactly one place.
            changed[100] = changed[100] == '0' ? '1' : '0';
            Assert.Equal("ContentAbnormal", DataProcess.DoLoadFileDecoder(new string(changed), EncryptUtil.fileDefaultKey, "123456").ToString());
        }

        [Fact]
        public void FileDecryptReadsASavedFile()
        {
            SetConfig();
            string file = DataProcess.DoSaveFileEncoder(EncryptUtil.fileDefaultKey, EncryptUtil.fileDefaultPin, false);
            byte[] content = DataProcess.FileDecrypt(file, EncryptUtil.fileDefaultKey, EncryptUtil.fileDefaultPin);
            Assert.Equal(128, content.Length);
            // The first four decrypted bytes are expected to be 0x15, 0, 0 and the SQ7653 product
            // ID.
            Assert.Equal(new byte[] { 0x15, 0x00, 0x00, (byte)ProductID.SQ7653 }, content.Take(4));
            // A wrong pin is expected to give null rather than an exception.
            Assert.Null(DataProcess.FileDecrypt(file, EncryptUtil.fileDefaultKey, "123456"));
        }
    }
}
