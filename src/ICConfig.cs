/*
 * Keeps one process-wide device configuration in static fields and packs groups of its flags into
 * two-byte bit fields, which the matching Set methods unpack again. GetInfoCRC16 builds one record
 * from the product ID, all four packed settings, the numeric options and the key and password
 * strings, and returns its CRC-16 CCITT. Clear must keep giving each field the same value as its
 * initializer, because both describe the default state. The Set methods restore only flag bits,
 * never contents, lists or CRCs, so those fields have to be loaded separately before GetInfoCRC16
 * gives a matching checksum.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;

namespace SWriter
{
    internal class ICConfig
    {
        /// <summary>
        /// Cast to int and used to index ICDefine.DefSup in GetInfoCRC16. The two SQ7705 values
        /// also change how GetProgramSetting encodes the mode.
        /// </summary>
        public static ICIndex ICindex = ICIndex.None;

        /// <summary>
        /// Only Disable and Password are packed by GetProtectSetting. Content goes into the
        /// checksum record only while Password is true.
        /// </summary>
        public static Boolean BLDisable = false;
        public static Boolean BLPassword = false;
        public static String BLPasswordContent = "";
        public static Boolean BLPasswordContentMask = true;
        public static Boolean BLPasswordIsLoad = false;


        public static Boolean OCDDisable = false;
        public static Boolean OCDPassword = false;
        public static String OCDPasswordContent = "";
        public static Boolean OCDPasswordContentMask = true;
        public static Boolean OCDPasswordIsLoad = false;


        public static Boolean ADDisable = false;
        public static Boolean ADPassword = false;
        public static String ADPasswordContent = "";
        public static Boolean ADPasswordContentMask = true;
        public static Boolean ADPasswordIsLoad = false;

        public static Boolean LockConfiguration = false;
        public static Boolean LockKeyMemory = false;
        public static Boolean LockSmallZone = false;


        public static Boolean BootOTPSelection = false;
        public static SWriter.BootOTPSelection BootOTPSelectionValue = SWriter.BootOTPSelection.FWBootKey;


        public static Boolean BootAction = false;
        public static SWriter.BootAction BootActionValue = SWriter.BootAction.ResetMCU;

        public static Boolean BootKey = false;
        public static String BootKeyContent = "";
        public static Boolean BootKeyContentMask = true;
        public static Boolean BootKeyIsLoad = false;

        public static Boolean EncryptWriteKey = false;
        public static String EncryptWriteKeyContent = "";
        public static Boolean EncryptWriteKeyContentMask = true;
        public static Boolean EncryptWriteKeyIsLoad = false;

        /// <summary>
        /// A non-null LoadFWFileCRC16 sets bit 3 of the IC-type byte. The same holds for the
        /// user-data CRC at bit 4 and the NVR CRC at bit 5.
        /// </summary>
        public static List<MemoryDataStruct> MemoryList_FW = new List<MemoryDataStruct>();
        public static string LoadFWFileName = "";
        public static byte[] LoadFWFileCRC16 = null;


        public static List<MemoryDataStruct> MemoryList_UserData = new List<MemoryDataStruct>();
        public static string LoadUserDataName = "";
        public static byte[] LoadUserDataCRC16 = null;


        public static List<MemoryDataStruct> MemoryList_NVR = new List<MemoryDataStruct>();
        public static byte[] LoadNVRCRC16 = null;

        /// <summary>
        /// Packed as a single set bit in buf[1] of GetProgramSetting and decoded from its low three
        /// bits in SetProgramSetting.
        /// </summary>
        public static ProgramMode ProgMode = ProgramMode.None;
        public static Boolean ProgAction_BlankCheck = true;
        public static Boolean ProgAction_Erase = true;
        public static Boolean ProgAction_Write = true;
        public static Boolean ProgAction_Verify  = true;

        public static Boolean Buzzer = false;
        public static Boolean PowerOnDelay = false;
        /// <summary>
        /// Only the low two bytes of PowerOnDelayTime and the low byte of OCDDelayTime reach the
        /// checksum record. Larger values are cut off there, not rejected.
        /// </summary>
        public static int PowerOnDelayTime = ICDefine.DefaultValue_PoweronDelayTime;
        public static Boolean OCDDelay = false;
        public static int OCDDelayTime = ICDefine.DefaultValue_OCDDelayTime;
        public static Boolean SetProgMax = false;
        public static int ProgMax = ICDefine.DefaultValue_ProgramMax;
        public static Boolean ProgMax_CounterIsDevice = true;


        /// <summary>
        /// The three memory lists are emptied in place rather than replaced, so any other holder of
        /// the same list object also sees it empty.
        /// </summary>
        public static void Clear()
        {
            ICindex = ICIndex.None;

            BLDisable = false;
            BLPassword = false;
            BLPasswordContent = "";
            BLPasswordContentMask = true;
            BLPasswordIsLoad = false;


            OCDDisable = false;
            OCDPassword = false;
            OCDPasswordContent = "";
            OCDPasswordContentMask = true;
            OCDPasswordIsLoad = false;


            ADDisable = false;
            ADPassword = false;
            ADPasswordContent = "";
            ADPasswordContentMask = true;
            ADPasswordIsLoad = false;

            LockConfiguration = false;
            LockKeyMemory = false;
            LockSmallZone = false;


            BootOTPSelection = false;
            BootOTPSelectionValue = SWriter.BootOTPSelection.FWBootKey;


            BootAction = false;
            BootActionValue = SWriter.BootAction.ResetMCU;

            BootKey = false;
            BootKeyContent = "";
            BootKeyContentMask = true;
            BootKeyIsLoad = false;

            EncryptWriteKey = false;
            EncryptWriteKeyContent = "";
            EncryptWriteKeyContentMask = true;
            EncryptWriteKeyIsLoad = false;

            MemoryList_FW.Clear();
            LoadFWFileName = "";
            LoadFWFileCRC16 = null;

            MemoryList_UserData.Clear();
            LoadUserDataName = "";
            LoadUserDataCRC16 = null;

            MemoryList_NVR.Clear();
            LoadNVRCRC16 = null;

            ProgMode = ProgramMode.None;
            ProgAction_BlankCheck = true;
            ProgAction_Erase = true;
            ProgAction_Write = true;
            ProgAction_Verify = true;

            Buzzer = false;
            PowerOnDelay = false;
            PowerOnDelayTime = ICDefine.DefaultValue_PoweronDelayTime;
            OCDDelay = false;
            OCDDelayTime = ICDefine.DefaultValue_OCDDelayTime;
            SetProgMax = false;
            ProgMax = ICDefine.DefaultValue_ProgramMax;
            ProgMax_CounterIsDevice = true;
        }

        public static byte[] GetICtypeSetting()
        {
            // Only buf[0] is used and buf[1] stays zero. Bits 0–2 are the lock flags and bits 3–5
            // show which CRCs are non-null, e.g. a locked configuration with only the FW CRC set
            // gives 0b00001001.
            byte[] buf = new byte[2];
            buf[0] |= (byte)(LockConfiguration ? 0b00000001 : 0b00000000);
            buf[0] |= (byte)(LockKeyMemory ? 0b00000010 : 0b00000000);
            buf[0] |= (byte)(LockSmallZone ? 0b00000100 : 0b00000000);
            buf[0] |= (byte)(LoadFWFileCRC16 != null ? 0b00001000 : 0b00000000);
            buf[0] |= (byte)(LoadUserDataCRC16 != null ? 0b00010000 : 0b00000000);
            buf[0] |= (byte)(LoadNVRCRC16 != null ? 0b00100000 : 0b00000000);
            return buf;
        }

        /// <summary>
        /// Restores bits 0–2 only. Bits 3–5 are ignored because they come from the CRC fields, not
        /// from stored flags, and tmp must hold at least one byte.
        /// </summary>
        public static void SetICtypeSetting(byte[] tmp)
        {
            LockConfiguration = (tmp[0] & 0b00000001) == 0b00000001 ? true : false;
            LockKeyMemory = (((tmp[0] >> 1) & 0b00000001) == 0b00000001) ? true : false;
            LockSmallZone = (((tmp[0] >> 2) & 0b00000001) == 0b00000001) ? true : false;
        }

        /// <summary>
        /// Packs ten flags: eight in buf[0], then BootKey in bit 0 and EncryptWriteKey in bit 1 of
        /// buf[1]. For example, BLDisable with BootKey gives {0x01, 0x01}.
        /// </summary>
        public static byte[] GetProtectSetting()
        {
            byte[] buf = new byte[2];
            buf[0] |= (byte)(BLDisable ? 0b00000001 : 0b00000000);
            buf[0] |= (byte)(BLPassword ? 0b00000010 : 0b00000000);
            buf[0] |= (byte)(OCDDisable ? 0b00000100 : 0b00000000);
            buf[0] |= (byte)(OCDPassword ? 0b00001000 : 0b00000000);
            buf[0] |= (byte)(ADDisable ? 0b00010000 : 0b00000000);
            buf[0] |= (byte)(ADPassword ? 0b00100000 : 0b00000000);
            buf[0] |= (byte)(BootOTPSelection ? 0b01000000 : 0b00000000);
            buf[0] |= (byte)(BootAction ? 0b10000000 : 0b00000000);
            buf[1] |= (byte)(BootKey ? 0b00000001 : 0b00000000);
            buf[1] |= (byte)(EncryptWriteKey ? 0b00000010 : 0b00000000);
            return buf;
        }

        /// <summary>
        /// Exact inverse of GetProtectSetting, and tmp needs at least two bytes. Bits 2–7 of tmp[1]
        /// are ignored.
        /// </summary>
        public static void SetProtectSetting(byte[] tmp)
        {
            BLDisable = (tmp[0] & 0b00000001) == 0b00000001 ? true : false;
            BLPassword = (((tmp[0] >> 1) & 0b00000001) == 0b00000001) ? true : false;
            OCDDisable = (((tmp[0] >> 2) & 0b00000001) == 0b00000001) ? true : false;
            OCDPassword = (((tmp[0] >> 3) & 0b00000001) == 0b00000001) ? true : false;
            ADDisable = (((tmp[0] >> 4) & 0b00000001) == 0b00000001) ? true : false;
            ADPassword = (((tmp[0] >> 5) & 0b00000001) == 0b00000001) ? true : false;
            BootOTPSelection = (((tmp[0] >> 6) & 0b00000001) == 0b00000001) ? true : false;
            BootAction = (((tmp[0] >> 7) & 0b00000001) == 0b00000001) ? true : false;
            BootKey = (tmp[1] & 0b00000001) == 0b00000001 ? true : false;
            EncryptWriteKey = (((tmp[1] >> 1) & 0b00000001) == 0b00000001) ? true : false;
        }

        public static byte[] GetProgramSetting()
        {
            byte[] buf = new byte[2];
            buf[0] |= (byte)(ProgAction_BlankCheck ? 0b00000001 : 0b00000000);
            buf[0] |= (byte)(ProgAction_Erase ? 0b00000010 : 0b00000000);
            buf[0] |= (byte)(ProgAction_Write ? 0b00000100 : 0b00000000);
            buf[0] |= (byte)(ProgAction_Verify ? 0b00001000 : 0b00000000);
            // For most ICs the mode becomes one shifted bit, so a mode whose numeric value is 2
            // gives 0b100. For the two SQ7705 indexes, BootLoader's numeric value is ORed in
            // unshifted, whatever ProgMode holds.
            if (ProgMode != ProgramMode.None)
            {
                if (ICindex == ICIndex.SQ7705_ADM || ICindex == ICIndex.SQ7705_USR)
                    buf[1] |= (byte)ProgramMode.BootLoader;
                else
                    buf[1] |= (byte)(1 << (int)ProgMode);
            }
            return buf;
        }

        public static void SetProgramSetting(byte[] tmp)
        {
            ProgAction_BlankCheck = (tmp[0] & 0b00000001) == 0b00000001 ? true : false;
            ProgAction_Erase = (((tmp[0] >> 1) & 0b00000001) == 0b00000001) ? true : false;
            ProgAction_Write = (((tmp[0] >> 2) & 0b00000001) == 0b00000001) ? true : false;
            ProgAction_Verify = (((tmp[0] >> 3) & 0b00000001) == 0b00000001) ? true : false;
            // Only the low three bits count, and the lowest set bit wins: 0b110 decodes as
            // OCD_4Wire and 0 decodes as None.
            byte _ProgMode = (byte)(tmp[1] & 0b00000111);

            if ((_ProgMode & 0b00000001) == 0b00000001) ProgMode = ProgramMode.BootLoader;
            else if (((_ProgMode >> 1) & 0b00000001) == 0b00000001) ProgMode = ProgramMode.OCD_4Wire;
            else if (((_ProgMode >> 2) & 0b00000001) == 0b00000001) ProgMode = ProgramMode.OCD_5Wire;
            else ProgMode = ProgramMode.None;
        }

        /// <summary>
        /// Bit 1 is never set. Bits 4 and 5 are exclusive: bit 4 marks a device counter, bit 5 the
        /// other kind, and neither is set while SetProgMax is false. Buzzer with a non-device
        /// ProgMax gives 0b00100001.
        /// </summary>
        public static byte[] GetOptionSetting()
        {
            byte[] buf = new byte[2];

            buf[0] |= (byte)(Buzzer ? 0b00000001 : 0b00000000);
            buf[0] |= (byte)(PowerOnDelay ? 0b00000100 : 0b00000000);
            buf[0] |= (byte)(OCDDelay ? 0b00001000 : 0b00000000);
            if(SetProgMax)
                buf[0] |= (byte)(ProgMax_CounterIsDevice ? 0b00010000 : 0b00100000);

            return buf;
        }

        /// <summary>
        /// Either bit 4 or bit 5 turns SetProgMax on, and if both are set bit 4 wins. With neither
        /// set, ProgMax_CounterIsDevice goes back to its default of true so that a later Get emits
        /// nothing stale.
        /// </summary>
        public static void SetOptionSetting(byte[] tmp)
        {
            Buzzer = ((tmp[0] & 0b00000001) == 0b00000001) ? true : false;
            PowerOnDelay = (((tmp[0] >> 2) & 0b00000001) == 0b00000001) ? true : false;
            OCDDelay = (((tmp[0] >> 3) & 0b00000001) == 0b00000001) ? true : false;
            if (((tmp[0] >> 4) & 0b00000001) == 0b00000001 || ((tmp[0] >> 5) & 0b00000001) == 0b00000001)
            {
                SetProgMax = true;
                ProgMax_CounterIsDevice = ((tmp[0] >> 4) & 0b00000001) == 0b00000001;
            }
            else
            {
                SetProgMax = false;
                ProgMax_CounterIsDevice = true;
            }
        }

        /// <summary>
        /// Layout: [0] product ID, 1–8 the four packed settings, 9–10 power-on delay, 11 OCD delay,
        /// 12–15 ProgMax in BitConverter host byte order, 16 left zero, 17–32, 33–48 and 49–64 the
        /// BL, OCD and AD passwords, 65–66 boot OTP selection and action, 67–82 boot key. A
        /// disabled password leaves its 16 bytes zero.
        /// </summary>
        public static byte[] GetInfoCRC16()
        {
            byte[] info = new byte[83];

            // Product ID comes from the DefSup entry at ICindex, and the boot-key check below
            // compares against this byte rather than against ICindex.
            info[0] = (byte)ICDefine.DefSup[(int)ICindex].ProdID;
            Array.Copy(GetICtypeSetting(), 0, info, 1, 2);
            Array.Copy(GetProtectSetting(), 0, info, 3, 2);
            Array.Copy(GetProgramSetting(), 0, info, 5, 2);
            Array.Copy(GetOptionSetting(), 0, info, 7, 2);
            Array.Copy(BitConverter.GetBytes(PowerOnDelayTime), 0, info, 9, 2);
            info[11] = (byte)OCDDelayTime;
            Array.Copy(BitConverter.GetBytes(ProgMax), 0, info, 12, 4);

            // Each Array.Copy takes 16 bytes, so the array converted from a password must hold at
            // least 16 or the copy throws.
            if (BLPassword)
                Array.Copy(Compute.GetByteArray(BLPasswordContent), 0, info, 17, 16);
            if (OCDPassword)
                Array.Copy(Compute.GetByteArray(OCDPasswordContent), 0, info, 33, 16);
            if (ADPassword)
                Array.Copy(Compute.GetByteArray(ADPasswordContent), 0, info, 49, 16);

            info[65] = (byte)BootOTPSelectionValue;
            info[66] = (byte)BootActionValue;
            // The boot key is included only for the two SQ7705 product IDs, whatever BootKey says.
            if (info[0] == (byte)ProductID.SQ7705_ADM || info[0] == (byte)ProductID.SQ7705_USR)
                Array.Copy(Compute.GetByteArray(BootKeyContent), 0, info, 67, 16);

            // With the key disabled, a string of 32 '0' characters is converted instead, so some
            // key bytes are always appended after the 83 fixed bytes.
            String EncryptWriteKeyStr = EncryptWriteKey ? EncryptWriteKeyContent : new string('0', 32);
            info = info.Concat(Compute.GetByteArray(EncryptWriteKeyStr)).ToArray();

            // The CRC covers the fixed record and the appended key bytes together, so changing any
            // flag, content or value changes the result.
            return Crc16Ccitt.ComputeChecksumBytes(info);
        }
    }
}
