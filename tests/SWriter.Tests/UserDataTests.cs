/*
 * Decodes made-up user-data files for the SQ710x and SQ713x chips into
 * ICConfig.MemoryList_UserData. The SQ710x file is a JSON object of zones and keys: it should give
 * 116 sixteen-byte rows, slot 0xF230 should hold the second half of key 2, and the CRC should
 * cover all row bytes. An SQ7103 target, a short row and a non-hex row must be refused. The SQ713x
 * file is a JSON array with a chip-type block and one slot: it should give 494 rows, and the
 * SQ7133 target or a mismatched byte count must be refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SWriter.Tests
{
    public class UserDataTests : IDisposable
    {
        public void Dispose()
        {
            ICConfig.Clear();
        }

        /// <summary>
        /// An SQ710x user-data file: eight-byte rows keyed by address in four zones, and sixteen
        /// keys, key 2 an AES-256 key whose second half fills slot 3. Bit 0 of byte 3 at 0x1020 marks an
        /// SQ7101.
        /// </summary>
        private static JObject SQ710xFile()
        {
            JObject file = new JObject();
            int[][] zones = { new[] { 0x0000, 0x0100 }, new[] { 0x1000, 0x11C0 }, new[] { 0x1200, 0x1280 }, new[] { 0x1300, 0x1600 } };
            string[] names = { "User Zone", "Configuration", "Counter Zone", "Small Zone" };
            for (int z = 0; z < zones.Length; z++)
            {
                JObject zone = new JObject();
                for (int address = zones[z][0]; address < zones[z][1]; address += 8)
                {
                    // Each 8-byte row holds the low byte of its address plus 0..7, so the rows at
                    // 0x0010 and 0x0018 join into the 16-byte row 0x10..0x1F.
                    zone[address.ToString("X4")] = string.Join(" ", Enumerable.Range(0, 8).Select(i => ((address + i) & 0xFF).ToString("X2")));
                }
                file[names[z]] = zone;
            }
            // The only change to the generated rows: byte 3 of 0x1020 set to 01, which the SQ7103
            // test expects to be refused.
            file["Configuration"]["1020"] = "00 00 00 01 00 00 00 00";
            JObject keys = new JObject();
            for (int n = 0; n < 16; n++)
            {
                // Each key is its hex digit repeated, 32 characters or 16 bytes; key 2 has 64
                // characters, 32 bytes, and is the only one marked AES256.
                keys["Key" + n] = new JObject { ["keyValue"] = new string("0123456789ABCDEF"[n], n == 2 ? 64 : 32), ["AES256"] = n == 2 };
            }
            file["Keys"] = keys;
            return file;
        }

        [Fact]
        public void SQ710xFileGivesItsRows()
        {
            Assert.Equal(DataProcess.DecoderResult.Success.ToString(), DataProcess.DataDecoder_UserData_SQ710x(SQ710xFile().ToString(), ICIndex.SQ7101).ToString());
            List<MemoryDataStruct> rows = ICConfig.MemoryList_UserData;
            // 0x100 + 0x1C0 + 0x80 + 0x300 zone bytes make 16 + 28 + 8 + 48 = 100 rows, plus 16
            // key rows from 0xF200 to 0xF2F0.
            Assert.Equal(116, rows.Count);
            Assert.Equal(0x0010, rows[1].Address);
            Assert.Equal(Enumerable.Range(0x10, 16).Select(i => (byte)i), rows[1].Data);
            MemoryDataStruct key3 = rows.Single(x => x.Address == 0xF230);
            // Slot 3 is expected to hold 16 bytes of 0x22 from key 2, not key 3's own digits.
            Assert.Equal(Compute.GetByteArray(new string('2', 32)), key3.Data);
            Assert.Equal(Crc16Ccitt.ComputeChecksumBytes(rows.SelectMany(x => x.Data).ToArray()), ICConfig.LoadUserDataCRC16);
        }

        [Fact]
        public void SQ710xFileIsRefusedForTheOtherChipOrABadRow()
        {
            Assert.Equal("ICTypeAndConfigNotMatch", DataProcess.DataDecoder_UserData_SQ710x(SQ710xFile().ToString(), ICIndex.SQ7103).ToString());
            JObject file = SQ710xFile();
            // Three bytes where eight are needed.
            file["User Zone"]["0008"] = "00 11 22";
            Assert.Equal("LengthError", DataProcess.DataDecoder_UserData_SQ710x(file.ToString(), ICIndex.SQ7101).ToString());
            // Eight values, but XY is not hex.
            file["User Zone"]["0008"] = "00 11 22 33 44 55 66 XY";
            Assert.Equal("FormatError", DataProcess.DataDecoder_UserData_SQ710x(file.ToString(), ICIndex.SQ7101).ToString());
        }

        /// <summary>
        /// An SQ713x file: the chip-type block (slot 0xFFFF, first byte 00 for SQ7131) and slot 1,
        /// 0x20 bytes at 0x2020.
        /// </summary>
        private static string SQ713xFile(int slotOneByteCount = 0x20)
        {
            JArray data = new JArray
            {
                new JObject { ["slot_id"] = 0xFFFF, ["write_type"] = 1, ["byte_count"] = 0x100, ["content"] = new string('0', 0x200) },
                new JObject { ["slot_id"] = 1, ["write_type"] = 1, ["byte_count"] = slotOneByteCount, ["content"] = string.Concat(Enumerable.Repeat("AB", 0x20)) },
            };
            return new JArray { new JObject { ["data"] = data } }.ToString();
        }

        [Fact]
        public void SQ713xFileGivesItsRows()
        {
            Assert.Equal("Success", DataProcess.DataDecoder_UserData_SQ713x(SQ713xFile(), ICIndex.SQ7131).ToString());
            List<MemoryDataStruct> rows = ICConfig.MemoryList_UserData;
            // 7904 / 16 = 494 rows: 16 from the 0x100-byte chip-type block at 0x0000..0x00F0, then
            // rows from 0x2020 on.
            Assert.Equal(7904 / 16, rows.Count);
            Assert.Equal(0x00F0, rows[15].Address);
            Assert.Equal(0x2020, rows[16].Address);
            // Slot 1's 0x20 bytes of 0xAB fill rows 16 and 17; row 18, after the slot, is expected
            // to be 0xFF.
            Assert.All(rows[16].Data.Concat(rows[17].Data), b => Assert.Equal(0xAB, b));
            Assert.All(rows[18].Data, b => Assert.Equal(0xFF, b));
            Assert.Equal(Crc16Ccitt.ComputeChecksumBytes(rows.SelectMany(x => x.Data).ToArray()), ICConfig.LoadUserDataCRC16);
        }

        [Fact]
        public void SQ713xFileIsRefusedForTheOtherChipOrABadRow()
        {
            Assert.Equal("ICTypeAndConfigNotMatch", DataProcess.DataDecoder_UserData_SQ713x(SQ713xFile(), ICIndex.SQ7133).ToString());
            // The byte count says 0x10 while the content holds 0x20 bytes.
            Assert.Equal("FormatError", DataProcess.DataDecoder_UserData_SQ713x(SQ713xFile(0x10), ICIndex.SQ7131).ToString());
        }
    }
}
