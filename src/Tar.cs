using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SWriter
{
    /// <summary>
    /// Reads the SQ7705 firmware package: a ustar archive holding the admin firmware ("ADM"),
    /// the user firmware ("USR") and the private config ("PrivCfg"), each as Intel hex.
    /// </summary>
    class Tar
    {
        public class TarFile
        {
            public string FileName { get; set; }
            public string FileContent { get; set; }
        }

        public static class TarInfo
        {
            public static string ADM_FW_Name = "";
            public static string USR_FW_Name = "";
            public static string PrivCfg_Name = "";
            public static int ADM_FW_SIZE = 0;
            public static int ADM_EEPROM_SIZE = 0;
        }

        public static List<TarFile> TarFileList = new List<TarFile>();

        /// <summary>
        /// Fills TarFileList and TarInfo; false for a malformed archive or a missing member.
        /// </summary>
        public static bool GetFileInfo(byte[] data)
        {
            TarFileList.Clear();
            TarInfo.ADM_FW_Name = TarInfo.USR_FW_Name = TarInfo.PrivCfg_Name = "";
            TarInfo.ADM_FW_SIZE = TarInfo.ADM_EEPROM_SIZE = 0;
            try
            {
                int offset = 0;
                // Each member is a 512-byte header and its data padded to 512 bytes; an all-zero
                // header ends the archive.
                while (offset + 512 <= data.Length && data.Skip(offset).Take(512).Any(b => b != 0))
                {
                    // The checksum is the sum of the header bytes with its own field as spaces.
                    int sum = data.Skip(offset).Take(512).Select((b, i) => (i >= 148 && i < 156) ? 0x20 : (int)b).Sum();
                    if (sum != Convert.ToInt32(Field(data, offset + 148, 8), 8))
                    {
                        return false;
                    }
                    int size = Convert.ToInt32(Field(data, offset + 124, 12), 8);
                    if (offset + 512 + size > data.Length)
                    {
                        return false;
                    }
                    // Type '0' or NUL is a regular file; folders and other entries are passed over.
                    if (data[offset + 156] == '0' || data[offset + 156] == 0)
                    {
                        TarFileList.Add(new TarFile()
                        {
                            FileName = Field(data, offset, 100),
                            FileContent = Encoding.ASCII.GetString(data, offset + 512, size)
                        });
                    }
                    offset += 512 + (size + 511) / 512 * 512;
                }

                TarFile admFW = TarFileList.Find(x => x.FileName.Contains("ADM"));
                TarFile usrFW = TarFileList.Find(x => x.FileName.Contains("USR"));
                TarFile privCfg = TarFileList.Find(x => x.FileName.Contains("PrivCfg"));
                if (admFW == null || usrFW == null || privCfg == null)
                {
                    return false;
                }
                TarInfo.ADM_FW_Name = admFW.FileName;
                TarInfo.USR_FW_Name = usrFW.FileName;
                TarInfo.PrivCfg_Name = privCfg.FileName;

                // The sizes are the private config's first two data bytes, as the NVR is read
                // from a chip: byte 0 in 512-byte pages, byte 1 in 128-byte pages.
                string record = privCfg.FileContent.Split('\n').Select(x => x.Trim()).First(x => x.StartsWith(":") && x.Substring(7, 2) == "00");
                byte[] nvr = Compute.GetByteArray(record.Substring(9, 4));
                TarInfo.ADM_FW_SIZE = nvr[0] * 512;
                TarInfo.ADM_EEPROM_SIZE = nvr[1] * 128;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A header field as text, up to its first NUL, without spaces around it.
        /// </summary>
        private static string Field(byte[] data, int offset, int length)
        {
            return Encoding.ASCII.GetString(data, offset, length).Split('\0')[0].Trim();
        }
    }
}
