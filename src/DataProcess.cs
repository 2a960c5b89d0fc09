/*
 * Turns memory images for several IC families, read as text dumps, Intel HEX, tar archives or
 * JSON, into 16-byte MemoryDataStruct rows in the static lists of ICConfig (or ReadIC for
 * comparison), and records a CRC16 of each image in ICConfig. Each decoder clears its target list
 * first and picks its ranges from MainWindow.SelectICindex or an ICIndex argument; for the two
 * SQ7705 halves the text and tar decoders also write the computed ranges back into
 * ICDefine.DefSup. A saved project file is hex text built by DoSaveFileEncoder: a 128-byte
 * settings header, optional file names and 32-byte memory records, an inner hash, AES layers keyed
 * from a random IV, the PIN and the connection Key, then a PIN-and-Key hash and an outer hash.
 * DoLoadFileDecoder and FileDecrypt peel these layers off in reverse order, and DoLoadFileDecoder
 * refills ICConfig through the SetLoadText helpers. Small helpers test hex and double strings,
 * group hex into four-character words and compute a CRC over a row list.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SWriter
{
    /// <summary>
    /// 資料處理
    /// </summary>
    class DataProcess
    {
        /// <summary>
        /// Set by DoLoadFileDecoder from the saveAll flag byte of a loaded file's header; true
        /// means the file also carried file names and memory records, and these were loaded into
        /// ICConfig.
        /// </summary>
        public static bool LoadFile_SaveAllEnable
        {
            get; set;
        }

        /// <summary>
        /// Result of the memory-image decoders. They wrap their parsing in catch-all handlers that
        /// return FormatError, so that value covers both malformed text and any exception such as
        /// an out-of-range copy or a missing JSON property.
        /// </summary>
        public enum DecoderResult
        {
            Success = 0,       //成功
            FormatError = 1,   //格式錯誤
            LengthError = 2,   //長度錯誤
            AddressError = 3,  //位置錯誤
            OthersError = 4,   //其他錯誤
            ICTypeAndConfigNotMatch = 5, //IC類型與配置不匹配
        }

        /// <summary>
        /// Result of DoLoadFileDecoder. ContentAbnormal means a too-short file or a failed outer or
        /// inner SHA-256 check, VerifyFail a PIN-and-Key hash mismatch, and DataError a header or
        /// file-name block rejected by its SetLoadText helper.
        /// </summary>
        public enum LoadFileResult
        {
            Success = 0,            //成功
            ContentAbnormal = 1,    //內容異常
            VerifyFail = 2,         //驗證錯誤
            DataError = 3,          //資料錯誤
        }

        /// <summary>
        /// Written as byte 1 of every 32-byte memory record in a saved file and matched again on
        /// load. The numbers are part of the stored format, so renumbering them would sort records
        /// from existing files into the wrong lists.
        /// </summary>
        public enum RecordDataType
        {
            FWData = 0,    //韌體
            UserData = 1,   //UserData
            NVRData = 2,    //NVR
        }

        /// <summary>
        /// 使用者資料解碼器 - txt
        /// </summary>
        /// <param name="sourceData"></param>
        /// <returns></returns>
        public static DecoderResult DataDecoder_UserData_Txt(string sourceData)
        {
            try
            {
                // Reads a text dump in which a line starting with '#' sets the current address and
                // each following line gives 16 bytes as 32 hex digits, with the address advancing
                // by 16 per line. The bytes go into an 0xFF-filled image of the selected IC's
                // user-data range, which is then CRC'd and cut into 16-byte rows.
                ICConfig.MemoryList_UserData.Clear();
                int startAddress;
                int size;
                // The two SQ7705 entries split one 7680-byte user area. ADM keeps its start and
                // takes ADM_EEPROM_SIZE bytes, and USR starts right after it with the rest. Both
                // results are written back into ICDefine.DefSup, so later readers of those ranges
                // see the same split. Example: with ADM_EEPROM_SIZE 1024, USR gets 6656 bytes,
                // starting 1024 bytes after the ADM start.
                if (MainWindow.SelectICindex == (int)ICIndex.SQ7705_ADM)
                {
                    startAddress = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_UserData.StartAddress;
                    size = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_UserData.Size = Tar.TarInfo.ADM_EEPROM_SIZE;
                }
                else if (MainWindow.SelectICindex == (int)ICIndex.SQ7705_USR)
                {
                    startAddress = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_UserData.StartAddress = ICDefine.DefSup[(int)ICIndex.SQ7705_ADM].MemoryRange_UserData.StartAddress + Tar.TarInfo.ADM_EEPROM_SIZE;
                    size = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_UserData.Size = 7680 - Tar.TarInfo.ADM_EEPROM_SIZE;
                }
                else
                {
                    startAddress = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_UserData.StartAddress;
                    size = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_UserData.Size;
                }
                // Unwritten bytes stay 0xFF, and the CRC below covers the whole image, gaps
                // included. The row split at the end copies 16 bytes at a time, so a size that is
                // not a multiple of 16 ends in an exception and a FormatError.
                byte[] tempData = Enumerable.ToArray(Enumerable.Repeat((byte)0xFF, size));
                System.IO.StringReader reader = new System.IO.StringReader(sourceData);
                // Data lines that come before any '#' line use address 0. They pass the range
                // check only when the range itself starts at 0.
                int titleAddress = 0;
                while (reader.Peek() >= 0)
                {
                    string text = reader.ReadLine().Trim();
                    // The line is trimmed first, so indented separator lines and whitespace-only
                    // lines are skipped as well.
                    if (!text.StartsWith("##########") && !(text.Replace(" ", "") == ""))
                    {
                        if (text.StartsWith("#"))
                        {
                            //取出地址
                            string titleAddressString = text.Split(':')[0].Replace(" ", "").Replace("#", "").Replace("0x", "").Trim();
                            // The address is the part before ':', with spaces, '#' and '0x'
                            // removed and read as hex. Example: '# 0x1A0:' becomes '1A0', giving
                            // 0x1A0. An empty or non-hex result fails the whole decode.
                            if (!IsHexString(titleAddressString))
                            {
                                return DecoderResult.FormatError;
                            }
                            titleAddress = Convert.ToInt32(titleAddressString, 16);
                        }
                        else
                        {
                            string tempText = text.Replace(" ", "");
                            if (!IsHexString(tempText))
                            {
                                return DecoderResult.FormatError;
                            }
                            // Each line must be exactly one 16-byte row. Odd characters were
                            // already rejected by the hex test above, so only a wrong digit count
                            // reaches LengthError.
                            if (tempText.Length != 32)
                            {
                                return DecoderResult.LengthError;
                            }
                            // The whole 16-byte row must fit inside the range: with start 0x1000
                            // and size 0x200, the last allowed address is 0x11F0. The address is
                            // not required to be a multiple of 16, so one line can straddle two of
                            // the output rows.
                            if (titleAddress < startAddress || titleAddress > startAddress + size - 16)
                            {
                                return DecoderResult.FormatError;
                            }
                            Array.Copy(Compute.GetByteArray(tempText), 0, tempData, titleAddress - startAddress, 16);
                            // Consecutive data lines fill consecutive 16-byte blocks until the
                            // next '#' line resets the address.
                            titleAddress += 16;
                        }
                    }
                }
                // SQ7705 images use the Crc16Ccitt_FFFF variant and all other ICs use Crc16Ccitt.
                // GetAllDataCRC makes the same split, but it decides by ICConfig.ICindex, while
                // this decoder decides by MainWindow.SelectICindex.
                if (MainWindow.SelectICindex == (int)ICIndex.SQ7705_ADM || MainWindow.SelectICindex == (int)ICIndex.SQ7705_USR)
                {
                    ICConfig.LoadUserDataCRC16 = Crc16Ccitt_FFFF.ComputeChecksumBytes(tempData);
                }
                else
                {
                    ICConfig.LoadUserDataCRC16 = Crc16Ccitt.ComputeChecksumBytes(tempData);
                }
                //轉換成memoryDataList以方便存或比較時取得
                for (int i = 0; i < tempData.Length; i += 16)
                {
                    byte[] rowData = new byte[16];
                    Array.Copy(tempData, i, rowData, 0, 16);
                    // Row addresses are absolute: the range start plus the image offset, so the
                    // first row carries startAddress itself.
                    ICConfig.MemoryList_UserData.Add(new MemoryDataStruct(startAddress + i, rowData));
                }
                return DecoderResult.Success;
            }
            catch
            {
                // Any exception, such as a failed hex conversion or an Array.Copy past the image,
                // is reported as FormatError.
                return DecoderResult.FormatError;
            }
        }

        /// <summary>
        /// 使用者資料解碼器-Json
        /// </summary>
        /// <param name="sourceData"></param>
        /// <returns></returns>
        public static DecoderResult DataDecoder_UserData_SQ710x(string sourceData, ICIndex nowIC = ICIndex.SQ7101)
        {
            try
            {
                // Expects a JSON object with the sections 'User Zone', 'Configuration', 'Counter
                // Zone', 'Small Zone' and 'Keys'. Their properties are merged into one object, so
                // every lookup below goes by property name across all sections. A missing section
                // throws on Children(), and Newtonsoft rejects a property name that is already
                // present, so a name repeated across sections also ends in FormatError.
                ICConfig.MemoryList_UserData.Clear();
                JObject data = JObject.Parse(sourceData);
                JObject childrenData = new JObject();
                childrenData.Add(data["User Zone"].Children());
                childrenData.Add(data["Configuration"].Children());
                childrenData.Add(data["Counter Zone"].Children());
                childrenData.Add(data["Small Zone"].Children());
                childrenData.Add(data["Keys"].Children());
                // Property '1020' is a configuration row, and bit 0 of its fourth byte must match
                // the chosen IC: set for SQ7101 and SQ7515, clear for SQ7103. Any other nowIC
                // skips the check.
                byte[] checkArr = Compute.GetByteArray(childrenData["1020"].ToString().Replace(" ", ""));

                if (nowIC == ICIndex.SQ7101 || nowIC == ICIndex.SQ7515)
                {
                    if ((checkArr[3] & 0x01) == 0x00)
                    {
                        return DecoderResult.ICTypeAndConfigNotMatch;
                    }
                }
                if (nowIC == ICIndex.SQ7103)
                {
                    if ((checkArr[3] & 0x01) == 0x01)
                    {
                        return DecoderResult.ICTypeAndConfigNotMatch;
                    }
                }
                // Carries the second half of an AES-256 key into a later loop pass. When a key
                // entry has AES256 true, hex digits 32..63 of its keyValue become the content of
                // the next 'Key' property visited, and that property's own keyValue and AES256 are
                // ignored. Properties are visited in JSON order, so the slot after an AES-256 key
                // receives its upper half.
                bool keyAES256 = false;
                string keyAES256_Other = "";
                foreach (KeyValuePair<string, JToken> item in childrenData)
                {
                    string key = item.Key;

                    if (key.Contains("Key"))
                    {
                        try
                        {
                            // Key slots start at 0xF200 (61952) and are 16 bytes each, numbered by
                            // the decimal suffix of the name. Example: 'Key3' lands at 0xF230. A
                            // non-numeric suffix throws, and the inner catch returns FormatError.
                            int address = 61952 + Convert.ToInt32(key.Replace("Key", "")) * 16;
                            string keyText = "";
                            if (keyAES256)
                            {
                                keyText = keyAES256_Other;
                                keyAES256 = false;
                                keyAES256_Other = "";
                            }
                            else
                            {
                                // Takes the first 16 bytes of keyValue. A value shorter than 32
                                // hex digits, or shorter than 64 when AES256 is true, makes
                                // Substring throw and ends in FormatError. AES256 must be present
                                // and boolean for the cast to succeed.
                                keyText = item.Value["keyValue"].ToString().Replace(" ", "").Substring(0, 32);
                                keyAES256 = (bool)item.Value["AES256"];
                                if (keyAES256)
                                {
                                    keyAES256_Other = item.Value["keyValue"].ToString().Replace(" ", "").Substring(32, 32);
                                }
                            }
                            if (!IsHexString(keyText))
                            {
                                return DecoderResult.FormatError;
                            }
                            if (keyText.Length != 32)
                            {
                                return DecoderResult.LengthError;
                            }
                            // Each key slot becomes one 16-byte row at its slot address.
                            ICConfig.MemoryList_UserData.Add(new MemoryDataStruct(address, Compute.GetByteArray(keyText)));
                        }
                        catch
                        {
                            return DecoderResult.FormatError;
                        }
                    }
                    else if (key.EndsWith("0"))
                    {
                        // Non-key rows are stored as 8-byte halves. A name ending in '0', such as
                        // '1020', is joined with the matching name ending in '8' ('1028') to form
                        // one 16-byte row at the hex address given by the first name. Names ending
                        // in '8' are read only as partners, and names ending in any other
                        // character are ignored. A missing partner gives a null lookup, which
                        // throws and returns FormatError.
                        string text = item.Value.ToString().Replace(" ", "");
                        text += childrenData[key.Substring(0, key.Length - 1) + "8"].ToString().Replace(" ", "");
                        if (!IsHexString(text))
                        {
                            return DecoderResult.FormatError;
                        }
                        if (text.Length != 32)
                        {
                            return DecoderResult.LengthError;
                        }
                        ICConfig.MemoryList_UserData.Add(new MemoryDataStruct(Convert.ToInt32(key, 16), Compute.GetByteArray(text)));
                    }
                }
                //資料固定為116筆
                if (ICConfig.MemoryList_UserData.Count != 116)
                {
                    // The five ranges accepted by Check_SQ710x_Json_Address hold 16 + 28 + 8 + 48
                    // + 16 = 116 rows, so this is the count produced by a file that covers every
                    // zone.
                    return DecoderResult.LengthError;
                }
                //檢查Address是否正確
                if (!Check_SQ710x_Json_Address(ICConfig.MemoryList_UserData))
                {
                    return DecoderResult.AddressError;
                }
                // The CRC runs over the rows in the order they were added, which follows the JSON
                // property order. GetAllDataCRC chooses its CRC variant from ICConfig.ICindex, not
                // from nowIC.
                ICConfig.LoadUserDataCRC16 = GetAllDataCRC(ICConfig.MemoryList_UserData);
                return DecoderResult.Success;
            }
            catch
            {
                return DecoderResult.FormatError;
            }
        }

        /// <summary>
        /// 使用者資料解碼器-SQ713x
        /// </summary>
        /// <param name="sourceData"></param>
        /// <returns></returns>
        public static DecoderResult DataDecoder_UserData_SQ713x(string sourceData, ICIndex nowIC = ICIndex.SQ7131)
        {
            try
            {
                // Accepts either a JSON array of blocks or a single block object. Each block's
                // 'data' array lists slot entries with slot_id, write_type, byte_count and content
                // given as hex. Entries are applied in order to one image, so a later entry for
                // the same slot overwrites an earlier one. The image is then cut into 16-byte rows
                // and CRC'd with Crc16Ccitt.
                ICConfig.MemoryList_UserData.Clear();
                JArray items;
                try
                {
                    // Text that is not an array is parsed again as a single object. If that also
                    // fails, the outer catch returns FormatError.
                    items = JArray.Parse(sourceData); //多區塊陣列
                }
                catch
                {
                    JObject item = JObject.Parse(sourceData); //單一區塊
                    items = new JArray();
                    items.Add(item);
                }
                // Indexing the children by 'data' gathers that property from every block. It is a
                // format error when no data is found at all, or when 'slot_id' does not appear
                // anywhere in the text.
                var childrenData = items.Children();
                //判斷是否正確內容
                if (childrenData["data"].Count() == 0 || !items.ToString().Contains("slot_id"))
                {
                    return DecoderResult.FormatError;
                }
                // Image layout: offsets 0x000-0x0FF hold the IC-type block, and offsets from 0x100
                // hold slot data for device addresses from 0x2020. 7904 bytes is 0x100 + 0x1DE0,
                // which covers device addresses up to 0x3DFF. Bytes that no entry touches stay
                // 0xFF.
                var tempArray = Enumerable.ToArray(Enumerable.Repeat((byte)0xFF, 7904));
                childrenData = items.Children();
                foreach (var item in childrenData["data"].Children())
                {
                    int slot_id = Convert.ToInt32(item["slot_id"].ToString());
                    int write_type = Convert.ToInt32(item["write_type"].ToString());
                    int byte_count = Convert.ToInt32(item["byte_count"].ToString());
                    string content = item["content"].ToString();
                    int offsetAddress = 0;
                    //只有IC類型
                    if (slot_id == 0xFFFF)
                    {
                        // The IC-type block (slot_id 0xFFFF) must be exactly the size of entry 0
                        // of SQ713x_MemoryRangeArray, with two hex digits per byte. Its first byte
                        // then names the part: 00 for SQ7131, 01 for SQ7133, 02 for SQ7135. Any
                        // other nowIC skips that check.
                        if (byte_count != ICDefine.SQ713x_MemoryRangeArray[0].Size || byte_count * 2 != content.Length)
                        {
                            return DecoderResult.FormatError;
                        }
                        if (nowIC == ICIndex.SQ7131 && (!content.StartsWith("00")))
                        {
                            return DecoderResult.ICTypeAndConfigNotMatch;
                        }
                        else if (nowIC == ICIndex.SQ7133 && (!content.StartsWith("01")))
                        {
                            return DecoderResult.ICTypeAndConfigNotMatch;
                        }
                        else if (nowIC == ICIndex.SQ7135 && (!content.StartsWith("02")))
                        {
                            return DecoderResult.ICTypeAndConfigNotMatch;
                        }
                        offsetAddress = 0;
                    }
                    else
                    {
                        if (write_type != 2) //刪除不會顯示實際大小
                        {
                            if (byte_count != ICDefine.SQ713x_MemoryRangeArray[slot_id].Size || byte_count * 2 != content.Length)
                            {
                                return DecoderResult.FormatError;
                            }
                        }
                        // Maps the slot's device address into the image, so that 0x2020 lands at
                        // offset 0x100. Example: a slot starting at 0x2100 is written from offset
                        // 0x200. A slot_id beyond the table throws and gives FormatError.
                        offsetAddress = ICDefine.SQ713x_MemoryRangeArray[slot_id].StartAddress - 0x2020 + 0x100;
                    }
                    //刪除區塊
                    if (write_type == 2)
                    {
                        // Deleting fills the slot's full table size with 0x00, not with the 0xFF
                        // used for bytes that no entry mentions. A deleted slot and an untouched
                        // slot therefore produce different rows and CRCs.
                        Array.Copy(Enumerable.ToArray(Enumerable.Repeat((byte)0x00, ICDefine.SQ713x_MemoryRangeArray[slot_id].Size)), 0, tempArray, offsetAddress, ICDefine.SQ713x_MemoryRangeArray[slot_id].Size);
                    }
                    //新增或更新
                    else
                    {
                        // Copies byte_count bytes; the check above tied that count to both the
                        // slot size and the content length.
                        Array.Copy(Compute.GetByteArray(content), 0, tempArray, offsetAddress, byte_count);
                    }
                }
                for (int i = 0; i < tempArray.Length; i += 16)
                {
                    int startAddress = 0;
                    byte[] data = new byte[16];
                    // Reverses the image mapping. Offsets below 0x100 are their own addresses, and
                    // later offsets shift back to device space. Example: offset 0x110 becomes row
                    // address 0x2030.
                    if (i < 0x100)
                    {
                        startAddress = i;
                    }
                    else
                    {
                        startAddress = i - 0x100 + 0x2020;
                    }
                    Array.Copy(tempArray, i, data, 0, 16);
                    ICConfig.MemoryList_UserData.Add(new MemoryDataStruct(startAddress, data));
                }
                // The CRC covers the whole 7904-byte image, including bytes still at 0xFF.
                ICConfig.LoadUserDataCRC16 = Crc16Ccitt.ComputeChecksumBytes(tempArray);
                return DecoderResult.Success;
            }
            catch
            {
                return DecoderResult.FormatError;
            }
        }

        /// <summary>
        /// 韌體與NVR資料解碼器 - hex
        /// </summary>
        /// <param name="sourceData"></param>
        /// <returns></returns>
        public static DecoderResult DataDecoder_Hex(string sourceData)
        {
            // Decodes Intel HEX text into an 0xFF-filled image of the selected IC's firmware
            // range. Every line must begin with ':' and parsing stops at the end-of-file record.
            // The list is cleared and the image allocated before the try, so an exception there
            // reaches the caller instead of becoming FormatError.
            ICConfig.MemoryList_FW.Clear();
            int startAddress = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_FW.StartAddress;
            int size = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_FW.Size;
            byte[] tempData = Enumerable.ToArray(Enumerable.Repeat((byte)0xFF, size));

            System.IO.StringReader reader = new System.IO.StringReader(sourceData);
            try
            {
                int extendedAddress = 0;
                while (reader.Peek() >= 0)
                {
                    string text = reader.ReadLine();
                    if (!text.StartsWith(":"))
                    {
                        return DecoderResult.FormatError;
                    }
                    if (text.StartsWith(":00000001FF"))
                    {
                        break;
                    }
                    // Fields are read from fixed positions in ':LLAAAATT...': characters 1-2 hold
                    // the byte count, 3-6 the 16-bit offset, 7-8 the record type, and data starts
                    // at 9.
                    int dataType = Convert.ToInt32(text.Substring(7, 2), 16);
                    int dataLength = Convert.ToInt32(text.Substring(1, 2), 16);
                    int dataAddress = Convert.ToInt32(text.Substring(3, 4), 16);
                    // Types 02 and 04 set the upper address bits; no record but type 00 holds data.
                    if (dataType == 2 || dataType == 4)
                    {
                        // Example: a type 04 record with data '0001' sets the base to 0x10000. A
                        // type 02 record with '1000' also gives 0x10000, because segment values
                        // shift by only 4 bits.
                        extendedAddress = Convert.ToInt32(text.Substring(9, 4), 16) << (dataType == 2 ? 4 : 16);
                    }
                    if (dataType != 0)
                    {
                        continue;
                    }
                    // The destination is base plus offset, minus the range start. Example: base
                    // 0x10000, offset 0x0020 and range start 0x10000 give image offset 0x20. A
                    // record outside the image makes Array.Copy throw, which returns FormatError.
                    Array.Copy(Compute.GetByteArray(text.Substring(9, dataLength * 2)), 0, tempData, extendedAddress + dataAddress - startAddress, dataLength);
                }
                // This path uses plain Crc16Ccitt whatever the IC, and it leaves the NVR list as
                // it was.
                ICConfig.LoadFWFileCRC16 = Crc16Ccitt.ComputeChecksumBytes(tempData);

                //轉換成memoryDataList以方便存或比較時取得
                for (int i = 0; i < tempData.Length; i += 16)
                {
                    byte[] rowData = new byte[16];
                    Array.Copy(tempData, i, rowData, 0, 16);
                    ICConfig.MemoryList_FW.Add(new MemoryDataStruct(startAddress + i, rowData));
                }
                return DecoderResult.Success;
            }
            catch
            {
                return DecoderResult.FormatError;
            }
        }

        /// <summary>
        /// 韌體與NVR資料解碼器 - tar
        /// </summary>
        /// <param name="fileData"></param>
        /// <returns></returns>
        public static DecoderResult DataDecoder_Tar(byte[] fileData)
        {
            try
            {
                // Reads a tar through Tar.GetFileInfo, then decodes the firmware hex file for the
                // selected SQ7705 half and the private-config hex file as NVR. Each goes into an
                // 0xFF-filled image that is CRC'd with Crc16Ccitt_FFFF and cut into 16-byte rows.
                // Only SQ7705_ADM and SQ7705_USR are accepted; any other selection returns
                // FormatError after both lists were already cleared.
                ICConfig.MemoryList_FW.Clear();
                ICConfig.MemoryList_NVR.Clear();
                if (!Tar.GetFileInfo(fileData))
                {
                    return DecoderResult.FormatError;
                }
                //取得資訊
                //韌體
                int fw_startAddress;
                int fw_size;
                System.IO.StringReader fw_reader;
                // As with the user data, ADM and USR split one 65536-byte firmware span at
                // ADM_FW_SIZE, and the computed start and size are written back into
                // ICDefine.DefSup.
                if (MainWindow.SelectICindex == (int)ICIndex.SQ7705_ADM)
                {
                    fw_startAddress = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_FW.StartAddress;
                    fw_size = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_FW.Size = Tar.TarInfo.ADM_FW_SIZE;
                    fw_reader = new System.IO.StringReader(Tar.TarFileList.Find(x => x.FileName == Tar.TarInfo.ADM_FW_Name).FileContent);
                }
                else if (MainWindow.SelectICindex == (int)ICIndex.SQ7705_USR)
                {
                    fw_startAddress = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_FW.StartAddress = ICDefine.DefSup[(int)ICIndex.SQ7705_ADM].MemoryRange_FW.StartAddress + Tar.TarInfo.ADM_FW_SIZE;
                    fw_size = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_FW.Size = 65536 - Tar.TarInfo.ADM_FW_SIZE;
                    fw_reader = new System.IO.StringReader(Tar.TarFileList.Find(x => x.FileName == Tar.TarInfo.USR_FW_Name).FileContent);
                }
                else
                {
                    return DecoderResult.FormatError;
                }
                //NVR
                System.IO.StringReader nvr_reader = new System.IO.StringReader(Tar.TarFileList.Find(x => x.FileName == Tar.TarInfo.PrivCfg_Name).FileContent);
                // The NVR range is taken unchanged from the IC table for either half.
                int nvr_startAddress = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_NVR.StartAddress;
                int nvr_size = ICDefine.DefSup[MainWindow.SelectICindex].MemoryRange_NVR.Size;


                byte[] tempData_fw = Enumerable.ToArray(Enumerable.Repeat((byte)0xFF, fw_size));
                byte[] tempData_nvr = Enumerable.ToArray(Enumerable.Repeat((byte)0xFF, nvr_size));
                //FW
                int extendedAddress = 0;
                // Uses the same record handling as DataDecoder_Hex: stop at the end-of-file
                // record, take the upper address from types 02 and 04, and copy only type 00 data.
                while (fw_reader.Peek() >= 0)
                {
                    string text = fw_reader.ReadLine();
                    if (!text.StartsWith(":"))
                    {
                        return DecoderResult.FormatError;
                    }
                    if (text.StartsWith(":00000001FF"))
                    {
                        break;
                    }
                    int dataType = Convert.ToInt32(text.Substring(7, 2), 16);
                    int dataLength = Convert.ToInt32(text.Substring(1, 2), 16);
                    int dataAddress = Convert.ToInt32(text.Substring(3, 4), 16);
                    // Types 02 and 04 set the upper address bits; no record but type 00 holds data.
                    if (dataType == 2 || dataType == 4)
                    {
                        extendedAddress = Convert.ToInt32(text.Substring(9, 4), 16) << (dataType == 2 ? 4 : 16);
                    }
                    if (dataType != 0)
                    {
                        continue;
                    }
                    Array.Copy(Compute.GetByteArray(text.Substring(9, dataLength * 2)), 0, tempData_fw, extendedAddress + dataAddress - fw_startAddress, dataLength);
                }
                //NVR
                extendedAddress = 0;
                // extendedAddress was set back to 0 just above, so a base left over from the
                // firmware file cannot shift the NVR records.
                while (nvr_reader.Peek() >= 0)
                {
                    string text = nvr_reader.ReadLine();
                    if (!text.StartsWith(":"))
                    {
                        return DecoderResult.FormatError;
                    }
                    if (text.StartsWith(":00000001FF"))
                    {
                        break;
                    }
                    int dataType = Convert.ToInt32(text.Substring(7, 2), 16);
                    int dataLength = Convert.ToInt32(text.Substring(1, 2), 16);
                    int dataAddress = Convert.ToInt32(text.Substring(3, 4), 16);
                    // Types 02 and 04 set the upper address bits; no record but type 00 holds data.
                    if (dataType == 2 || dataType == 4)
                    {
                        extendedAddress = Convert.ToInt32(text.Substring(9, 4), 16) << (dataType == 2 ? 4 : 16);
                    }
                    if (dataType != 0)
                    {
                        continue;
                    }
                    // NVR records are placed relative to the NVR range start. A record outside
                    // that range throws, and the whole tar decode then reports FormatError before
                    // either list is filled.
                    Array.Copy(Compute.GetByteArray(text.Substring(9, dataLength * 2)), 0, tempData_nvr, extendedAddress + dataAddress - nvr_startAddress, dataLength);
                }
                // Both images use the Crc16Ccitt_FFFF variant, which is also the one GetAllDataCRC
                // picks for SQ7705 parts.
                ICConfig.LoadFWFileCRC16 = Crc16Ccitt_FFFF.ComputeChecksumBytes(tempData_fw);
                ICConfig.LoadNVRCRC16 = Crc16Ccitt_FFFF.ComputeChecksumBytes(tempData_nvr);
                //轉換成memoryDataList以方便存或比較時取得
                for (int i = 0; i < tempData_fw.Length; i += 16)
                {
                    byte[] rowData = new byte[16];
                    Array.Copy(tempData_fw, i, rowData, 0, 16);
                    ICConfig.MemoryList_FW.Add(new MemoryDataStruct(fw_startAddress + i, rowData));
                }
                //轉換成memoryDataList以方便存或比較時取得
                for (int i = 0; i < tempData_nvr.Length; i += 16)
                {
                    byte[] rowData = new byte[16];
                    Array.Copy(tempData_nvr, i, rowData, 0, 16);
                    ICConfig.MemoryList_NVR.Add(new MemoryDataStruct(nvr_startAddress + i, rowData));
                }
                return DecoderResult.Success;
            }
            catch
            {
                return DecoderResult.FormatError;
            }
        }

        /// <summary>
        /// SQ710X比對資料解碼器-Json
        /// </summary>
        /// <param name="sourceData"></param>
        /// <returns></returns>
        public static DecoderResult DataDecoder_SQ710xCompare_Json(string sourceData, ICIndex nowIC = ICIndex.SQ7101)
        {
            try
            {
                // Parses the same SQ710x JSON layout as DataDecoder_UserData_SQ710x but fills
                // ReadIC.MemoryList_SQ710xCompare and computes no CRC. The IC check covers SQ7101
                // and SQ7103 only. Each first-half key's AES256 flag is stored by key number, and
                // a row count other than 116 returns FormatError rather than LengthError.
                ReadIC.MemoryList_SQ710xCompare.Clear();
                JObject data = JObject.Parse(sourceData);
                JObject childrenData = new JObject();
                childrenData.Add(data["User Zone"].Children());
                childrenData.Add(data["Configuration"].Children());
                childrenData.Add(data["Counter Zone"].Children());
                childrenData.Add(data["Small Zone"].Children());
                childrenData.Add(data["Keys"].Children());

                byte[] checkArr = Compute.GetByteArray(childrenData["1020"].ToString().Replace(" ", ""));
                if (nowIC == ICIndex.SQ7101)
                {
                    if ((checkArr[3] & 0x01) == 0x00)
                    {
                        return DecoderResult.ICTypeAndConfigNotMatch;
                    }
                }
                if (nowIC == ICIndex.SQ7103)
                {
                    if ((checkArr[3] & 0x01) == 0x01)
                    {
                        return DecoderResult.ICTypeAndConfigNotMatch;
                    }
                }
                bool keyAES256 = false;
                string keyAES256_Other = "";
                foreach (KeyValuePair<string, JToken> item in childrenData)
                {
                    string key = item.Key;

                    if (key.Contains("Key"))
                    {
                        int address = 61952 + Convert.ToInt32(key.Replace("Key", "")) * 16;
                        string keyText = "";
                        if (keyAES256)
                        {
                            keyText = keyAES256_Other;
                            keyAES256 = false;
                            keyAES256_Other = "";
                        }
                        else
                        {
                            keyText = item.Value["keyValue"].ToString().Replace(" ", "").Substring(0, 32);
                            keyAES256 = (bool)item.Value["AES256"];
                            // Only the slot holding the first half of a key gets a flag here. The
                            // following slot, which receives the second half, is not written by
                            // this loop.
                            ReadIC.SQ710xCompareKeyAES256[Convert.ToInt32(key.Replace("Key", ""))] = (bool)item.Value["AES256"];
                            if (keyAES256)
                            {
                                keyAES256_Other = item.Value["keyValue"].ToString().Replace(" ", "").Substring(32, 32);
                            }
                        }
                        if (!IsHexString(keyText))
                        {
                            return DecoderResult.FormatError;
                        }
                        if (keyText.Length != 32)
                        {
                            return DecoderResult.LengthError;
                        }
                        // Key rows land at 0xF200 + 16 × key number, the same as in the user-data
                        // decoder.
                        ReadIC.MemoryList_SQ710xCompare.Add(new MemoryDataStruct(address, Compute.GetByteArray(keyText)));
                    }
                    else if (key.EndsWith("0"))
                    {
                        string text = item.Value.ToString().Replace(" ", "");
                        text += childrenData[key.Substring(0, key.Length - 1) + "8"].ToString().Replace(" ", "");
                        if (!IsHexString(text))
                        {
                            return DecoderResult.FormatError;
                        }
                        if (text.Length != 32)
                        {
                            return DecoderResult.LengthError;
                        }
                        ReadIC.MemoryList_SQ710xCompare.Add(new MemoryDataStruct(Convert.ToInt32(key, 16), Compute.GetByteArray(text)));
                    }
                }
                //資料固定為116筆
                if (ReadIC.MemoryList_SQ710xCompare.Count != 116)
                {
                    return DecoderResult.FormatError;
                }
                //檢查Address是否正確
                if (!Check_SQ710x_Json_Address(ReadIC.MemoryList_SQ710xCompare))
                {
                    return DecoderResult.AddressError;
                }
                return DecoderResult.Success;
            }
            catch
            {
                return DecoderResult.FormatError;
            }
        }

        /// <summary>
        /// 儲存檔案編碼器
        /// <para>資料包含IC設定，saveAll時另含檔名與使用者資料、韌體、NVR</para>
        /// <para>Key為連線的Key，第一次燒錄SQ7705需要經過lock指令會變動，但之後都不會在改變</para>
        ///目前僅7705版本有使用到
        /// </summary>
        public static string DoSaveFileEncoder(byte[] Key, string pin, bool saveAll = false)
        {
            // Builds the saved-file hex text in layers. The inner plaintext is the 128-byte
            // settings header, plus file names and memory records when saveAll is set, followed by
            // its own SHA-256. That is encrypted with SHA-256(IV + PIN + Key) as the key. Then
            // come the IV encrypted under a fresh random 16-byte key, that key in clear hex,
            // SHA-256(PIN + Key), and finally SHA-256 of everything before it. Each hash is taken
            // over the bytes the hex text encodes.
            byte[] iv = new byte[16];
            EncryptUtil.GenerateRandomNum(iv); //產生一個亂數IV
            // The same PIN bytes feed both the data key and the PIN-and-Key hash that
            // DoLoadFileDecoder checks before decrypting.
            byte[] pinNum = System.Text.Encoding.ASCII.GetBytes(pin); //將PIN碼轉換為byte array
            byte[] merge = new byte[iv.Length + pinNum.Length + Key.Length];
            Buffer.BlockCopy(iv, 0, merge, 0, iv.Length);
            Buffer.BlockCopy(pinNum, 0, merge, iv.Length, pinNum.Length);
            Buffer.BlockCopy(Key, 0, merge, iv.Length + pinNum.Length, Key.Length);
            byte[] sha = EncryptUtil.ComputeSha256(merge); //將IV、PIN、Key進行SHA運算

            string text = GetSaveText_ICConfig(saveAll);
            if (saveAll)
            {
                text += GetSaveText_FileName();
                text += GetSaveText_FileData();
            }
            // The inner hash is appended as 64 hex digits; the loader strips and checks it after
            // decryption.
            text += BitConverter.ToString(EncryptUtil.ComputeSha256(Compute.GetByteArray(text))).Replace("-", ""); //datasha
            // From here on, text holds the ciphertext as hex, so no setting is readable in the
            // saved file.
            text = BitConverter.ToString(EncryptUtil.EncryptAES256_CBC(Compute.GetByteArray(text), sha)).Replace("-", "");
            //以上為data，以下為AES的Key
            //所以在此需要放的資料為data(text)+加密IV+AESkey+SHA(PIN+Key)
            byte[] aesKey = new byte[16];
            EncryptUtil.GenerateRandomNum(aesKey); //產生AES key
            // Appends the encrypted IV followed by the 32 hex digits of the random key.
            // DoLoadFileDecoder reads the last 64 digits in this order: it decrypts the first 32
            // with the second 32 as the key to recover the IV.
            text += BitConverter.ToString(EncryptUtil.EncryptAES256_CBC(iv, aesKey)).Replace("-", "") + BitConverter.ToString(aesKey).Replace("-", "");
            byte[] pinKey = new byte[pinNum.Length + Key.Length];
            Buffer.BlockCopy(pinNum, 0, pinKey, 0, pinNum.Length);
            Buffer.BlockCopy(Key, 0, pinKey, pinNum.Length, Key.Length);
            // The PIN-and-Key hash lets the loader reject a wrong PIN or Key with VerifyFail
            // before any decryption.
            text += BitConverter.ToString(EncryptUtil.ComputeSha256(pinKey)).Replace("-", "");

            // The outer hash covers all preceding text. The loader checks it first and reports
            // ContentAbnormal on a mismatch.
            text += BitConverter.ToString(EncryptUtil.ComputeSha256(Compute.GetByteArray(text))).Replace("-", ""); //datasha
            return text;
        }

        /// <summary>
        /// 儲存檔案解碼器
        /// <para>Key為連線的Key，第一次燒錄SQ7705需要經過lock指令會變動，但之後都不會在改變</para>
        ///目前僅7705版本有使用到
        /// </summary>
        public static LoadFileResult DoLoadFileDecoder(string loadText, byte[] Key, string pin)
        {
            // Undoes DoSaveFileEncoder from the end: the outer hash, the PIN-and-Key hash, the key
            // material, then decryption and the inner hash. After that it reads the 256-digit
            // settings header and, when the header's saveAll flag is set, the file-name block and
            // the memory records. ICConfig is cleared first, so any failure leaves it cleared or
            // only partly loaded.
            ICConfig.Clear();
            // 320 hex digits is more than the three 64-digit tail fields, so the Substring calls
            // that cut those fields off always have enough text.
            if (loadText.Length < 320)
            {
                return LoadFileResult.ContentAbnormal;
            }
            string hash_last = loadText.Substring(loadText.Length - 64);
            loadText = loadText.Remove(loadText.Length - 64);
            if (hash_last != BitConverter.ToString(EncryptUtil.ComputeSha256(Compute.GetByteArray(loadText))).Replace("-", ""))
            {
                return LoadFileResult.ContentAbnormal;
            }

            byte[] pinNum = System.Text.Encoding.ASCII.GetBytes(pin); //將PIN碼轉換為byte array
            byte[] pinKey = new byte[pinNum.Length + Key.Length];
            Buffer.BlockCopy(pinNum, 0, pinKey, 0, pinNum.Length);
            Buffer.BlockCopy(Key, 0, pinKey, pinNum.Length, Key.Length);
            string pinHash = loadText.Substring(loadText.Length - 64);
            loadText = loadText.Remove(loadText.Length - 64);
            if (pinHash != BitConverter.ToString(EncryptUtil.ComputeSha256(pinKey)).Replace("-", ""))
            {
                return LoadFileResult.VerifyFail;
            }

            // The last 64 digits are the encrypted IV followed by the random key, and the variable
            // names are used the other way round here. 'aesKey' first holds the encrypted IV and
            // 'iv' holds the random key; after the decrypt call, aesKey holds the recovered IV.
            byte[] aesKey = Compute.GetByteArray(loadText.Substring(loadText.Length - 64, 32));
            byte[] iv = Compute.GetByteArray(loadText.Substring(loadText.Length - 32, 32));
            aesKey = EncryptUtil.DecryptAES128(aesKey, iv);
            loadText = loadText.Remove(loadText.Length - 64);

            byte[] merge = new byte[aesKey.Length + pinNum.Length + Key.Length];
            Buffer.BlockCopy(aesKey, 0, merge, 0, aesKey.Length);
            Buffer.BlockCopy(pinNum, 0, merge, aesKey.Length, pinNum.Length);
            Buffer.BlockCopy(Key, 0, merge, aesKey.Length + pinNum.Length, Key.Length);
            // Rebuilds SHA-256(IV + PIN + Key), the key the encoder used. A wrong PIN or Key has
            // already failed the VerifyFail check above.
            byte[] sha = EncryptUtil.ComputeSha256(merge);
            // The plaintext is turned back into hex text so that the hash check and field slicing
            // below work on digits.
            string dataText = BitConverter.ToString(EncryptUtil.DecryptAES256_CBC(Compute.GetByteArray(loadText), sha)).Replace("-", "");

            // The inner hash catches a wrong decryption key or damaged ciphertext that still
            // passed the outer hash.
            string dataSha = dataText.Substring(dataText.Length - 64);
            dataText = dataText.Remove(dataText.Length - 64);
            if (dataSha != BitConverter.ToString(EncryptUtil.ComputeSha256(Compute.GetByteArray(dataText))).Replace("-", ""))
            {
                return LoadFileResult.ContentAbnormal;
            }

            // The first 256 digits (128 bytes) are the header written by GetSaveText_ICConfig. Its
            // byte 2, read here as digits 4-5, is the saveAll flag.
            string temp_ICConfig = dataText.Substring(0, 256);
            if (!SetLoadText_ICConfig(temp_ICConfig))
            {
                return LoadFileResult.DataError;
            }

            LoadFile_SaveAllEnable = temp_ICConfig.Substring(4, 2) == "01";
            dataText = dataText.Remove(0, 256);
            if (LoadFile_SaveAllEnable)
            {
                int fileNameDataLength = (Convert.ToInt32(dataText.Substring(0, 4), 16) + Convert.ToInt32(dataText.Substring(4, 4), 16) + 4); //檔名+檔名大小(文字)
                // Only the digits covered by the two counts are passed, so the random padding is
                // never parsed.
                if (!SetLoadText_FileName(dataText.Substring(0, fileNameDataLength * 2)))
                {
                    return LoadFileResult.DataError;
                }
                // The block was padded to a multiple of 32 bytes. Example: names of 10 and 7 bytes
                // give 21 bytes, which round up to 32, so 64 digits are removed.
                int fileNameRound = (int)Math.Ceiling((double)fileNameDataLength / 32) * 32;
                dataText = dataText.Remove(0, fileNameRound * 2);
                // The rest is a run of 32-byte records, 64 digits each. A trailing partial record
                // is dropped by the integer division.
                string[] dataList = new string[dataText.Length / 64];
                for (int i = 0; i < dataList.Length; ++i)
                {
                    dataList[i] = dataText.Substring(i * 64, 64);
                }
                // Replaces the three memory lists and their CRCs with the content of the records.
                if (!SetLoadText_FileData(dataList))
                {
                    return LoadFileResult.DataError;
                }
            }
            return LoadFileResult.Success;
        }

        /// <summary>
        /// Peels the same outer hash, PIN-and-Key hash and key-material layers as
        /// DoLoadFileDecoder. It returns the bytes of the decrypted plaintext without its trailing
        /// hash, or null when any hash check fails. It has no length floor, leaves ICConfig
        /// untouched, and calls DecryptAES128_CBC for both the IV and the data.
        /// </summary>
        public static byte[] FileDecrypt(string loadText, byte[] Key, string pin)
        {
            string hash_last = loadText.Substring(loadText.Length - 64);
            loadText = loadText.Remove(loadText.Length - 64);
            if (hash_last != BitConverter.ToString(EncryptUtil.ComputeSha256(Compute.GetByteArray(loadText))).Replace("-", ""))
            {
                return null;
            }

            byte[] pinNum = System.Text.Encoding.ASCII.GetBytes(pin); //將PIN碼轉換為byte array
            byte[] pinKey = new byte[pinNum.Length + Key.Length];
            Buffer.BlockCopy(pinNum, 0, pinKey, 0, pinNum.Length);
            Buffer.BlockCopy(Key, 0, pinKey, pinNum.Length, Key.Length);
            string pinHash = loadText.Substring(loadText.Length - 64);
            loadText = loadText.Remove(loadText.Length - 64);
            if (pinHash != BitConverter.ToString(EncryptUtil.ComputeSha256(pinKey)).Replace("-", ""))
            {
                return null;
            }

            byte[] aesKey = Compute.GetByteArray(loadText.Substring(loadText.Length - 64, 32));
            byte[] iv = Compute.GetByteArray(loadText.Substring(loadText.Length - 32, 32));
            aesKey = EncryptUtil.DecryptAES128_CBC(aesKey, iv);
            loadText = loadText.Remove(loadText.Length - 64);

            byte[] merge = new byte[aesKey.Length + pinNum.Length + Key.Length];
            Buffer.BlockCopy(aesKey, 0, merge, 0, aesKey.Length);
            Buffer.BlockCopy(pinNum, 0, merge, aesKey.Length, pinNum.Length);
            Buffer.BlockCopy(Key, 0, merge, aesKey.Length + pinNum.Length, Key.Length);
            byte[] sha = EncryptUtil.ComputeSha256(merge);
            string dataText = BitConverter.ToString(EncryptUtil.DecryptAES128_CBC(Compute.GetByteArray(loadText), sha)).Replace("-", "");

            string dataSha = dataText.Substring(dataText.Length - 64);
            dataText = dataText.Remove(dataText.Length - 64);
            if (dataSha != BitConverter.ToString(EncryptUtil.ComputeSha256(Compute.GetByteArray(dataText))).Replace("-", ""))
            {
                return null;
            }

            return Compute.GetByteArray(dataText);
        }

        /// <summary>
        /// Parses the 128-byte header built by GetSaveText_ICConfig. Byte 0 must be 0x15 and byte 3
        /// is the product ID. Bytes 4-11 are four 2-byte settings, followed by power-on delay
        /// (12-13), OCD delay (14), program max (15-18), boot OTP selection (19), boot action (20)
        /// and the encrypt-write-key length (21). Passwords and keys are read as hex text starting
        /// at digits 64, 96, 128, 160 and 192.
        /// </summary>
        private static bool SetLoadText_ICConfig(string data)
        {
            byte[] tempData = Compute.GetByteArray(data);
            if (tempData[0] != 0x15)
            {
                return false;
            }
            ICConfig.ICindex = ICDefine.GetICindex((ProductID)tempData[3]);
            ICConfig.SetICtypeSetting(new byte[] { tempData[4], tempData[5] });
            ICConfig.SetProtectSetting(new byte[] { tempData[6], tempData[7] });
            ICConfig.SetProgramSetting(new byte[] { tempData[8], tempData[9] });
            ICConfig.SetOptionSetting(new byte[] { tempData[10], tempData[11] });
            // Each optional value is taken from the header only when its ICConfig flag is true;
            // otherwise the ICDefine default is used. The multi-byte values go through
            // Command.GetValueFromEndiannessData.
            ICConfig.PowerOnDelayTime = (ICConfig.PowerOnDelay == true) ? Command.GetValueFromEndiannessData(new byte[] { tempData[12], tempData[13] }) : ICDefine.DefaultValue_PoweronDelayTime;
            ICConfig.OCDDelayTime = (ICConfig.OCDDelay == true) ? tempData[14] : ICDefine.DefaultValue_OCDDelayTime;
            ICConfig.ProgMax = (ICConfig.SetProgMax == true) ? Command.GetValueFromEndiannessData(new byte[] { tempData[15], tempData[16], tempData[17], tempData[18] }) : ICDefine.DefaultValue_ProgramMax;
            ICConfig.BootOTPSelectionValue = (ICConfig.BootOTPSelection == true) ? (BootOTPSelection)tempData[19] : ICDefine.DefaultValue_BootOTPSelection;
            ICConfig.BootActionValue = (ICConfig.BootAction == true) ? (BootAction)tempData[20] : ICDefine.DefaultValue_BootAction;
            int encryptKeyLength = (ICConfig.EncryptWriteKey == true) ? tempData[21] : 0x00;
            // Each IsLoad flag records whether the matching content came from the file; content
            // whose flag is false is set to an empty string.
            ICConfig.BLPasswordContent = (ICConfig.BLPassword == true) ? data.Substring(64, 32) : "";
            ICConfig.BLPasswordIsLoad = ICConfig.BLPassword;
            ICConfig.OCDPasswordContent = (ICConfig.OCDPassword == true) ? data.Substring(96, 32) : "";
            ICConfig.OCDPasswordIsLoad = ICConfig.OCDPassword;
            ICConfig.ADPasswordContent = (ICConfig.ADPassword == true) ? data.Substring(128, 32) : "";
            ICConfig.ADPasswordIsLoad = ICConfig.ADPassword;
            ICConfig.BootKeyContent = (ICConfig.BootKey == true) ? data.Substring(160, 32) : "";
            ICConfig.BootKeyIsLoad = ICConfig.BootKey;
            // The stored length is in bytes, so it is doubled to a digit count. The writer pads
            // this field to 64 digits.
            ICConfig.EncryptWriteKeyContent = (ICConfig.EncryptWriteKey == true) ? data.Substring(192, encryptKeyLength * 2) : "";
            ICConfig.EncryptWriteKeyIsLoad = ICConfig.EncryptWriteKey;
            return true;
        }

        /// <summary>
        /// Writes the 256-digit header read by SetLoadText_ICConfig. The fields fill 22 bytes (44
        /// digits); 32 random bytes are appended and the text is cut to 64 digits, so bytes 22-31
        /// are random filler. Then come four 16-byte password and key fields and the encrypt-write
        /// key padded with '0' to 64 digits.
        /// </summary>
        private static string GetSaveText_ICConfig(bool saveAll = false)
        {
            byte[] randomArray = new byte[32];
            EncryptUtil.GenerateRandomNum(randomArray);
            // Header bytes 0-3 are the 0x15 byte checked on load, a zero byte, the saveAll flag
            // (01 or 00) and the product ID of the current ICindex.
            string text = 0x15.ToString("X2") + "00" + (saveAll == true ? "01" : "00") + ((byte)ICDefine.DefSup[(int)ICConfig.ICindex].ProdID).ToString("X2");
            text += BitConverter.ToString(ICConfig.GetICtypeSetting()).Replace("-", "");
            text += BitConverter.ToString(ICConfig.GetProtectSetting()).Replace("-", "");
            text += BitConverter.ToString(ICConfig.GetProgramSetting()).Replace("-", "");
            text += BitConverter.ToString(ICConfig.GetOptionSetting()).Replace("-", "");
            // BitConverter.GetBytes gives the value in the machine's byte order. Only the first 2
            // bytes (4 digits) are kept here, and only the first 4 bytes for ProgMax below.
            text += BitConverter.ToString(BitConverter.GetBytes(ICConfig.PowerOnDelayTime)).Replace("-", "").Substring(0, 4);
            text += ICConfig.OCDDelayTime.ToString("X2");
            text += BitConverter.ToString(BitConverter.GetBytes(ICConfig.ProgMax)).Replace("-", "").Substring(0, 8);
            text += ((int)ICConfig.BootOTPSelectionValue).ToString("X2");
            text += ((int)ICConfig.BootActionValue).ToString("X2");
            // The key length is stored in bytes, which is half the digit count of
            // EncryptWriteKeyContent.
            text += ICConfig.EncryptWriteKey ? (ICConfig.EncryptWriteKeyContent.Length / 2).ToString("X2") : 0.ToString("X2");
            text += BitConverter.ToString(randomArray).Replace("-", "");
            // 32 zero digits, written for any password or key whose content is not exactly 32
            // digits long.
            string temp = 0.ToString("X32");
            text = text.Substring(0, 64) +
                  ((ICConfig.BLPasswordContent.Length == 32) ? ICConfig.BLPasswordContent : temp) +
                  ((ICConfig.OCDPasswordContent.Length == 32) ? ICConfig.OCDPasswordContent : temp) +
                  ((ICConfig.ADPasswordContent.Length == 32) ? ICConfig.ADPasswordContent : temp) +
                  ((ICConfig.BootKeyContent.Length == 32) ? ICConfig.BootKeyContent : temp) +
                  ICConfig.EncryptWriteKeyContent.PadRight(64, '0');
            return text;
        }

        /// <summary>
        /// Reads the block written by GetSaveText_FileName: two 4-digit byte counts, then the
        /// firmware and user-data names as UTF-8 hex. The counts are doubled to digit counts; text
        /// too short for them throws and returns false.
        /// </summary>
        private static bool SetLoadText_FileName(string data)
        {
            try
            {
                int fwLength = Convert.ToInt32(data.Substring(0, 4), 16) * 2;
                int userDataLength = Convert.ToInt32(data.Substring(4, 4), 16) * 2;
                byte[] fwNameData = Compute.GetByteArray(data.Substring(8, fwLength));
                ICConfig.LoadFWFileName = System.Text.Encoding.UTF8.GetString(fwNameData);
                byte[] userDataNameData = Compute.GetByteArray(data.Substring(8 + fwLength, userDataLength));
                ICConfig.LoadUserDataName = System.Text.Encoding.UTF8.GetString(userDataNameData);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pads the block with random bytes to a multiple of 32 bytes, so the memory records that
        /// follow start on a 32-byte boundary, matching the rounding in DoLoadFileDecoder. Example:
        /// names of 10 and 7 bytes make 21 bytes with the counts, so 11 random bytes are added.
        /// </summary>
        private static string GetSaveText_FileName()
        {
            string data;
            byte[] fwName = System.Text.Encoding.UTF8.GetBytes(ICConfig.LoadFWFileName);
            byte[] userDataName = System.Text.Encoding.UTF8.GetBytes(ICConfig.LoadUserDataName);
            data = (fwName.Length).ToString("X4");
            data += (userDataName.Length).ToString("X4");
            data += BitConverter.ToString(fwName).Replace("-", "");
            data += BitConverter.ToString(userDataName).Replace("-", "");
            int mod = (fwName.Length + userDataName.Length + 4) % 32;
            if (mod % 32 != 0)
            {
                byte[] b = new byte[32 - mod];
                EncryptUtil.GenerateRandomNum(b);
                data += BitConverter.ToString(b).Replace("-", "");
            }
            return data;
        }

        /// <summary>
        /// Each 64-digit record holds the data length in byte 0, the RecordDataType in byte 1, the
        /// address in bytes 2-5 and data from byte 6, followed by filler. Records are sorted into
        /// the FW, user-data or NVR list by type, and other types are skipped.
        /// </summary>
        private static bool SetLoadText_FileData(string[] data)
        {
            ICConfig.MemoryList_FW.Clear();
            ICConfig.MemoryList_UserData.Clear();
            ICConfig.MemoryList_NVR.Clear();
            for (int j = 0; j < data.Length; j++)
            {
                byte[] Info = Compute.GetByteArray(data[j]);
                // BitConverter.ToString keeps the stored byte order, so parsing the result as one
                // hex number reads the address big-endian. This is the inverse of the X8 format
                // used when saving.
                int Address = Convert.ToInt32(BitConverter.ToString(Info, 2, 4).Replace("-", ""), 16);
                int Length = Info[0];
                byte[] writedataHex = new byte[Length];
                System.Array.Copy(Info, 6, writedataHex, 0, Length);
                if (Info[1] == (int)RecordDataType.FWData)
                {
                    ICConfig.MemoryList_FW.Add(new MemoryDataStruct(Address, writedataHex));
                }
                else if (Info[1] == (int)RecordDataType.UserData)
                {
                    ICConfig.MemoryList_UserData.Add(new MemoryDataStruct(Address, writedataHex));
                }
                else if (Info[1] == (int)RecordDataType.NVRData)
                {
                    ICConfig.MemoryList_NVR.Add(new MemoryDataStruct(Address, writedataHex));
                }
            }
            // A list left empty gets a null CRC. GetAllDataCRC picks its variant from
            // ICConfig.ICindex, which SetLoadText_ICConfig has already set from the header, so the
            // header must be loaded before the records.
            ICConfig.LoadFWFileCRC16 = ICConfig.MemoryList_FW.Count == 0 ? null : GetAllDataCRC(ICConfig.MemoryList_FW);
            ICConfig.LoadUserDataCRC16 = ICConfig.MemoryList_UserData.Count == 0 ? null : GetAllDataCRC(ICConfig.MemoryList_UserData);
            ICConfig.LoadNVRCRC16 = ICConfig.MemoryList_NVR.Count == 0 ? null : GetAllDataCRC(ICConfig.MemoryList_NVR);
            return true;
        }

        /// <summary>
        /// Emits one 64-digit record per row, with FW rows first, then user data, then NVR. Each
        /// record is the length, the type, an 8-digit address, the data and random digits, cut to
        /// 32 bytes. With 16-byte rows that is 6 header bytes, 16 data bytes and 10 random bytes.
        /// </summary>
        private static string GetSaveText_FileData()
        {
            string data = "";
            string text;
            byte[] randomArray = new byte[32];
            for (int i = 0; i < ICConfig.MemoryList_FW.Count; i++)
            {
                text = ICConfig.MemoryList_FW[i].Data.Length.ToString("X2");
                text += ((int)RecordDataType.FWData).ToString("X2");
                text += ICConfig.MemoryList_FW[i].Address.ToString("X8") + BitConverter.ToString(ICConfig.MemoryList_FW[i].Data).Replace("-", "");
                EncryptUtil.GenerateRandomNum(randomArray);
                text += BitConverter.ToString(randomArray).Replace("-", "");
                data += text.Substring(0, 64);
            }
            for (int i = 0; i < ICConfig.MemoryList_UserData.Count; i++)
            {
                text = ICConfig.MemoryList_UserData[i].Data.Length.ToString("X2");
                text += ((int)RecordDataType.UserData).ToString("X2");
                text += ICConfig.MemoryList_UserData[i].Address.ToString("X8") + BitConverter.ToString(ICConfig.MemoryList_UserData[i].Data).Replace("-", "");
                EncryptUtil.GenerateRandomNum(randomArray);
                text += BitConverter.ToString(randomArray).Replace("-", "");
                data += text.Substring(0, 64);
            }
            for (int i = 0; i < ICConfig.MemoryList_NVR.Count; i++)
            {
                text = ICConfig.MemoryList_NVR[i].Data.Length.ToString("X2");
                text += ((int)RecordDataType.NVRData).ToString("X2");
                text += ICConfig.MemoryList_NVR[i].Address.ToString("X8") + BitConverter.ToString(ICConfig.MemoryList_NVR[i].Data).Replace("-", "");
                EncryptUtil.GenerateRandomNum(randomArray);
                text += BitConverter.ToString(randomArray).Replace("-", "");
                data += text.Substring(0, 64);
            }
            return data;
        }

        /// <summary>
        /// Accepts a list only when every row's start address lies in one of the five SQ710x zones;
        /// an empty list passes. Only the start address is tested, not where the row ends.
        /// </summary>
        private static bool Check_SQ710x_Json_Address(List<MemoryDataStruct> sourceData)
        {
            for (int i = 0; i < sourceData.Count; i++)
            {
                int address = sourceData[i].Address;
                if ((address >= 0 && address < 256) || //UserData_Zone
                    (address >= 0x1000 && address < 0x11C0) || //Configuration
                    (address >= 0x1200 && address < 0x1280) || //Counter Zone
                    (address >= 0x1300 && address < 0x1600) || //Small Zone
                    (address >= 0xF200 && address < 0xF300))//Keys
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// 計算出全部CRC16的值
        /// </summary>
        /// <param name="sourceData"></param>
        /// <returns></returns>
        public static byte[] GetAllDataCRC(List<MemoryDataStruct> sourceData)
        {
            // Concatenates the first 16 bytes of each row in list order and takes the CRC of the
            // result. A row shorter than 16 bytes makes BlockCopy throw, and an empty list gives
            // the CRC of an empty array. The variant follows ICConfig.ICindex: Crc16Ccitt_FFFF for
            // either SQ7705 half, Crc16Ccitt otherwise.
            byte[] checkRFbyteData = new byte[sourceData.Count * 16];
            for (int i = 0; i < sourceData.Count; ++i)
            {
                Buffer.BlockCopy(sourceData[i].Data, 0, checkRFbyteData, i * 16, 16);
            }
            byte[] crc16data;
            if (ICConfig.ICindex == ICDefine.GetICindex(ProductID.SQ7705_ADM) || ICConfig.ICindex == ICDefine.GetICindex(ProductID.SQ7705_USR))
            {
                crc16data = Crc16Ccitt_FFFF.ComputeChecksumBytes(checkRFbyteData);
            }
            else
            {
                crc16data = Crc16Ccitt.ComputeChecksumBytes(checkRFbyteData);
            }
            return crc16data;
        }

        /// <summary>
        /// 字串為Hex的格式回傳肯定值
        /// </summary>
        /// <param name="testStr"></param>
        /// <returns></returns>
        public static bool IsHexString(string testStr)
        {
            // Anchored match of one or more hex digits. An empty string, embedded spaces or an
            // '0x' prefix fail, while a single trailing newline still passes because \Z matches
            // before it. Odd digit counts pass, and a null argument makes Regex.IsMatch throw.
            return Regex.IsMatch(testStr, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /// <summary>
        /// 字串為double的格式回傳肯定值
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool IsDouble(string val)
        {
            try
            {
                // Parsing uses the invariant culture, so '.' is the decimal point on any machine.
                // A null string converts to 0 and therefore counts as a double.
                Convert.ToDouble(val, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        public static string StringSplit(string inStr)
        {
            // Inserts a space after every 4 characters and upper-cases the result. theCount walks
            // through 4, 9, 14, because each insertion shifts the text by one. Example:
            // '0123456789abc' becomes '0123 4567 89AB C'. For '0123456789ab' the space added after
            // the last full group is removed by Trim.
            int theCount = -1;
            for (int i = inStr.Length / 4, j = 0; j < i; j++)
            {
                theCount += 5;
                inStr = inStr.Insert(theCount, " ");
            }
            inStr = inStr.Trim();
            inStr = inStr.ToUpper();
            return inStr;
        }
    }
}
