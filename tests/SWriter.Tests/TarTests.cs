/*
 * Builds ustar archives with System.Formats.Tar and passes them to Tar.GetFileInfo. A folder entry
 * plus three hex members must give three files, found by ADM, USR and PrivCfg, with the ADM
 * content unchanged. The sizes must be 8 * 512 and 16 * 128, read from the private config. A
 * missing USR member, a flipped header byte and an archive cut short must each return false.
 */
using System.Formats.Tar;
using System.IO;
using System.Text;
using Xunit;

namespace SWriter.Tests
{
    public class TarTests
    {
        private const string AdmHex = ":0400000001020304F2\n:00000001FF\n";
        // The private config's first two bytes: 8 pages of 512 and 16 pages of 128.
        private const string PrivCfgHex = ":02800000081066\n:00000001FF\n";

        private static byte[] MakeTar(params string[] names)
        {
            MemoryStream stream = new MemoryStream();
            // Disposing the writer appends the two zero 512-byte blocks that end the archive,
            // before ToArray reads the stream.
            using (TarWriter writer = new TarWriter(stream, TarEntryFormat.Ustar, true))
            {
                // A folder entry, which GetFileInfo passes over, so only the three files are
                // counted.
                writer.WriteEntry(new UstarTarEntry(TarEntryType.Directory, "pkg/"));
                foreach (string name in names)
                {
                    UstarTarEntry entry = new UstarTarEntry(TarEntryType.RegularFile, name);
                    entry.DataStream = new MemoryStream(Encoding.ASCII.GetBytes(name.Contains("PrivCfg") ? PrivCfgHex : AdmHex));
                    writer.WriteEntry(entry);
                }
            }
            return stream.ToArray();
        }

        [Fact]
        public void GetFileInfoReadsThePackage()
        {
            Assert.True(Tar.GetFileInfo(MakeTar("pkg/SQ7705_ADM.hex", "pkg/SQ7705_USR.hex", "pkg/SQ7705_PrivCfg.hex")));
            Assert.Equal(3, Tar.TarFileList.Count);
            Assert.Equal("pkg/SQ7705_ADM.hex", Tar.TarInfo.ADM_FW_Name);
            Assert.Equal("pkg/SQ7705_USR.hex", Tar.TarInfo.USR_FW_Name);
            Assert.Equal("pkg/SQ7705_PrivCfg.hex", Tar.TarInfo.PrivCfg_Name);
            Assert.Equal(AdmHex, Tar.TarFileList.Find(x => x.FileName == Tar.TarInfo.ADM_FW_Name).FileContent);
            Assert.Equal(8 * 512, Tar.TarInfo.ADM_FW_SIZE);
            Assert.Equal(16 * 128, Tar.TarInfo.ADM_EEPROM_SIZE);
        }

        [Fact]
        public void GetFileInfoRefusesAMissingMemberOrABrokenArchive()
        {
            Assert.False(Tar.GetFileInfo(MakeTar("pkg/SQ7705_ADM.hex", "pkg/SQ7705_PrivCfg.hex")));
            byte[] tar = MakeTar("pkg/SQ7705_ADM.hex", "pkg/SQ7705_USR.hex", "pkg/SQ7705_PrivCfg.hex");
            // Byte 600 is offset 88 of the second header, a NUL in the ADM file's name field;
            // making it 01 changes the header sum, so the checksum fails.
            tar[600] ^= 0x01;
            Assert.False(Tar.GetFileInfo(tar));
            // A full archive is 512 for the folder + 3 × 1024 for the files + 1024 closing bytes =
            // 4608; cutting 1536 keeps the PrivCfg header but drops its data block, so the size
            // check fails.
            byte[] cut = new byte[tar.Length - 1024 - 512];
            System.Array.Copy(MakeTar("pkg/SQ7705_ADM.hex", "pkg/SQ7705_USR.hex", "pkg/SQ7705_PrivCfg.hex"), cut, cut.Length);
            Assert.False(Tar.GetFileInfo(cut));
        }
    }
}
