/*
 * Builds and checks the fixed 64-byte frames exchanged with a HID device over a HidStream, and
 * wraps each request–reply exchange in a static method. Every outgoing frame comes from a Make*
 * method with the same layout: a two-byte length, a command byte at offset 2, six parameter bytes
 * at 3–8, data from offset 9, and a CRC-16 over everything before it in the last two bytes; the
 * length counts these 11 bytes plus the data. Exchange methods send through UsbControl.SendToUSB
 * and accept a reply only if its length field, CRC and return code at offset 9 all check out,
 * trying up to three times when MainWindow.CheckCMDenable is set and once otherwise. Multi-byte
 * fields in both directions are packed and read through MakeByteArrayByEndianness and
 * GetValueFromEndiannessData, which follow the shared static EndiannessSetting. Several exchanges
 * copy reply fields into other static state such as About, IAP and
 * EncryptUtil.FileEncryptDeviceKey.
 */
using System;
using System.ComponentModel;
using HidSharp;

namespace SWriter
{
    class Command
    {
        #region public enum

        /// <summary>
        /// In MakeReadCmd, as in MakeWriteCmd, only FWData and NVR select their own command id;
        /// every other value, SQ710xCompare included, selects the user-data command.
        /// </summary>
        public enum RWMode
        {
            FWData = 0x00,
            UserData = 0x01,
            NVR = 0x02,
            SQ710xCompare = 0x03
        }

        public enum ActionCode : int
        {
            Reserve = 0x00,
            [Description("Blank Check")]
            BlankCheck = 0x01,
            Erase = 0x02,
            Write = 0x03,
            Verify = 0x04,
            Programming = 0x05
        }

        /// <summary>
        /// Codes with a [Description] carry a display label; DongleMissing_Download and
        /// DongleMissing_Programming share the same label, so the text alone does not tell them
        /// apart.
        /// </summary>
        public enum ActionResult : int
        {
            Timeout = 0x00,
            Success = 0x01,
            Fail = 0x02,
            [Description("Download Fail")]
            DownloadFail = 0x10,
            [Description("Dongle Missing")]
            DongleMissing_Download = 0x11,
            [Description("Programming Fail")]
            ProgrammingFail = 0x20,
            [Description("Out Of Limit")]
            OutOfLimit = 0x21,
            [Description("Dongle Missing")]
            DongleMissing_Programming = 0x22,
            [Description("Admin Data Not Written")]
            AdminDataNotWritten = 0x23,
            [Description("Blank Check Fail")]
            BlankCheckFail = 0x30,
            [Description("Erase Fail")]
            EraseFail = 0x40,
            [Description("Write Fail")]
            WriteFail = 0x50,
            [Description("Verify Fail")]
            VerifyFail = 0x60,
        }

        public enum DeviceActionReport : int
        {
            None = 0x00,
            [Description("Self Test Fail")]
            SelfTestFail = 0x01,
            [Description("Programming Start")]
            ProgrammingStart = 0x20,
            [Description("Programming Success")]
            ProgrammingSuccess = 0x21,
            [Description("Programming Fail")]
            ProgrammingFail = 0x22
        }
        /// <summary>
        /// Each value is the byte the Make* methods write at frame offset 2. MakeOtherCmd casts it
        /// to a byte, so every id must stay within 0x00–0xFF.
        /// </summary>
        public enum CMD : int
        {
            WriteUserData = 0x20,
            WriteFWData = 0x21,
            WriteNVR = 0x22,
            ReadUserData = 0x30,
            ReadFWData = 0x31,
            ReadNVR = 0x32,
            SendInformation = 0x50,
            SendProtectPassword = 0x51,
            RequestFWHWVersion = 0x52,
            RequestSWriterStatus = 0x53,
            RequestDeviceKey = 0x54,
            SendECDHPublicKey = 0x55,
            SendEncryptWriteKey = 0x56,
            SendReadICInformation = 0x5A,
            SendReadSQ710xChipCodeIndex = 0x5B,
            SendReadICInformation_SQ710x_TestKey = 0x5C,
            CheckDownloadContent = 0x60,
            CheckDataIntegrity = 0x61,
            DoAction = 0x70,
            ReceiveActionResult = 0x71,
            ReceiveReadICReady = 0x7A,
            ReceiveDeviceActionReport = 0x7F,
            IAP_RequestDeviceStatus = 0xD0,
            IAP_WriteFWData = 0xD1,
            IAP_CheckFWDataIntegrity = 0xD2,
            EngineerModeToggle = 0xE0,
            EngineerModeDoTest = 0xE1,
            EngineerModeReceiveTestResult = 0xE2,
            ICSelfTest = 0xEA,
        }
        /// <summary>
        /// Byte offsets in a frame.
        /// </summary>
        public enum Index : int
        {
            /// <summary>
            /// Offset 2 holds the command id in every frame built here. In replies, DATA1 holds the
            /// ReturnCode that each exchange checks, and DATA2 is where reply payloads start:
            /// ReadData, RequestDeviceKey and SendECDHPublicKey all copy from offset 10.
            /// </summary>
            CMD1 = 2,
            DATA1 = 9,
            DATA2 = 10
        }
        public enum IAP_Device_Status : int
        {
            IAP_ENTER = 0x01
        }
        public enum StatusCode : int
        {
            Reserve = 0x00,
            Ready = 0x01,
            Busy = 0x02
        }
        /// <summary>
        /// Only Success (0x55) at reply offset 9 is accepted; any other value makes the exchange
        /// methods try again or fail.
        /// </summary>
        public enum ReturnCode : int
        {
            Success = 0x55,
            CRCError = 0x56,
            FormatError = 0x57,
            ExecuteError = 0x58
        }
        public enum ReadICResult : int
        {
            [Description("Timeout")]
            Timeout = 0x00,
            [Description("Ready")]
            Ready = 0x01,
            [Description("IC Type Not Match")]
            ICTypeNotMatch = 0x02,
            [Description("Programming Mode Error")]
            ProgramModeError = 0x03,
            [Description("Password Error")]
            PasswordError = 0x04,
            [Description("Read Data Error")]
            ReadDataError = 0x05
        }


        /// <summary>
        /// Compared with reply byte 10 in RequestFWHWVersion; only Match sets
        /// About.FWHWVersionMatch to true.
        /// </summary>
        public enum FWHWVersionMatchResult : int
        {
            Match = 0x00,
            NotMatch = 0x01
        }

        public enum ENDIANNESS : int
        {
            BIG_ENDIAN = 0x00,
            LITTLE_ENDIAN = 0x01
        }
        #endregion

        #region COMMAND ACTION

        /// <summary>
        /// Read by every frame builder and parser in this class, so it must hold the same value
        /// while a frame is sent and its reply is read. It sets the byte order of lengths,
        /// addresses, sizes and the stored CRC.
        /// </summary>
        public static Command.ENDIANNESS EndiannessSetting { get; set; } = ENDIANNESS.LITTLE_ENDIAN;

        public delegate void AddLog(string log, int targetWin);
        public static AddLog addLog;

        /// <summary>
        /// Sends one write frame and succeeds only on a 12-byte acknowledgement: the 11 framing
        /// bytes plus a one-byte return code, with a matching CRC and Success at offset 9.
        /// </summary>
        public static bool WriteData(HidStream _stream, Byte[] address, Byte[] sendBuf, RWMode wMode = RWMode.UserData)
        {
            Byte[] sendCMD = MakeWriteCmd(address, sendBuf, wMode);
            Byte[] recvCMD = new Byte[64];

            // Three attempts when MainWindow.CheckCMDenable is set, otherwise one. A failed send,
            // wrong length, bad CRC or non-Success code moves on to the next attempt.
            int sendCnt = 3;

            if (!MainWindow.CheckCMDenable)
                sendCnt = 1;

            for (int i = 0; i < sendCnt; i++)
            {
                // Cleared before each attempt so no bytes from the previous reply remain in the
                // buffer.
                Array.Clear(recvCMD, 0, 64);

                if (UsbControl.SendToUSB(_stream, sendCMD, recvCMD) == 0)
                {
                    try
                    {
                        Byte[] cmdLength = new Byte[2];

                        Array.Copy(recvCMD, 0, cmdLength, 0, 2);
                        // GetValueFromEndiannessData reverses its argument in place in
                        // little-endian mode, which is why the length bytes are first copied into
                        // their own array.
                        int iCmdLength = GetValueFromEndiannessData(cmdLength);

                        //驗證長度
                        if (iCmdLength != 12)
                            continue;

                        //驗證checksum
                        int calculateChecksum = GetValueFromEndiannessData(Crc16Ccitt.ComputeChecksumBytes(recvCMD, iCmdLength - 2), ENDIANNESS.BIG_ENDIAN);
                        // The CRC is computed over every byte before the last two and read in the
                        // order it is returned. The copy stored in the reply is read through
                        // EndiannessSetting, matching how MakeWriteCmd and the other builders
                        // place it.
                        Byte[] chkByteValue = new Byte[2];
                        Array.Copy(recvCMD, iCmdLength - 2, chkByteValue, 0, 2);

                        if (calculateChecksum != GetValueFromEndiannessData(chkByteValue))
                            continue;

                        if (recvCMD[(int)Index.DATA1] != (int)ReturnCode.Success)
                            continue;

                        return true;
                    }
                    catch
                    {
                        // Any exception, for example a copy running past the buffer, ends the
                        // exchange with false at once, without using the remaining attempts.
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Requests readSize bytes and expects a reply of exactly 12 + readSize bytes; for readSize
        /// 16 the length field must read 28. On success, the count at reply offsets 7–8 decides how
        /// many bytes, starting at offset 10, are copied into recvBuf.
        /// </summary>
        public static bool ReadData(HidStream _stream, Byte[] address, int readSize, Byte[] recvBuf, RWMode rMode = RWMode.UserData)
        {
            Byte[] sendCMD = MakeReadCmd(address, readSize, rMode);
            Byte[] recvCMD = new Byte[64];

            int sendCnt = 3;

            if (!MainWindow.CheckCMDenable)
                sendCnt = 1;

            for (int i = 0; i < sendCnt; i++)
            {
                Array.Clear(recvCMD, 0, 64);

                if (UsbControl.SendToUSB(_stream, sendCMD, recvCMD) == 0)
                {
                    try
                    {
                        Byte[] cmdLength = new Byte[2];

                        Array.Copy(recvCMD, 0, cmdLength, 0, 2);
                        int iCmdLength = GetValueFromEndiannessData(cmdLength);

                        //驗證長度
                        if (iCmdLength != 12 + readSize)
                            continue;

                        //驗證checksum
                        int calculateChecksum = GetValueFromEndiannessData(Crc16Ccitt.ComputeChecksumBytes(recvCMD, iCmdLength - 2), ENDIANNESS.BIG_ENDIAN);
                        Byte[] chkByteValue = new Byte[2];
                        Array.Copy(recvCMD, iCmdLength - 2, chkByteValue, 0, 2);

                        if (calculateChecksum != GetValueFromEndiannessData(chkByteValue))
                            continue;

                        if (recvCMD[(int)Index.DATA1] != (int)ReturnCode.Success)
                            continue;

                        // The copied amount comes from the reply's own count, not from readSize. A
                        // count larger than recvBuf makes the copy throw, and the catch returns
                        // false.
                        int status_Bytecount = GetValueFromEndiannessData(new byte[] { recvCMD[7], recvCMD[8] });
                        Array.Copy(recvCMD, 10, recvBuf, 0, status_Bytecount);

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the configuration frame built by MakeSendInfoCmd and accepts only a 12-byte
        /// Success reply, with the same retry rules as WriteData.
        /// </summary>
        public static bool SendInformation(HidStream _stream)
        {
            Byte[] sendCMD = MakeSendInfoCmd();

            Byte[] recvCMD = new Byte[64];

            int sendCnt = 3;

            if (!MainWindow.CheckCMDenable)
                sendCnt = 1;

            for (int i = 0; i < sendCnt; i++)
            {
                Array.Clear(recvCMD, 0, 64);

                if (UsbControl.SendToUSB(_stream, sendCMD, recvCMD) == 0)
                {
                    try
                    {

                        Byte[] cmdLength = new Byte[2];

                        Array.Copy(recvCMD, 0, cmdLength, 0, 2);
                        int iCmdLength = GetValueFromEndiannessData(cmdLength);

                        //驗證長度
                        if (iCmdLength != 12)
                            continue;

                        //驗證checksum
                        int calculateChecksum = GetValueFromEndiannessData(Crc16Ccitt.ComputeChecksumBytes(recvCMD, iCmdLength - 2), ENDIANNESS.BIG_ENDIAN);
                        Byte[] chkByteValue = new Byte[2];
                        Array.Copy(recvCMD, iCmdLength - 2, chkByteValue, 0, 2);

                        if (calculateChecksum != GetValueFromEndiannessData(chkByteValue))
                            continue;

                        if (recvCMD[(int)Index.DATA1] != (int)ReturnCode.Success)
                            continue;

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each of BLPasswordContent, OCDPasswordContent and ADPasswordContent is used only when it
        /// is exactly 32 characters long; otherwise 32 '0' characters take its place. The data sent
        /// is therefore always converted from a 96-character string in that order.
        /// </summary>
        public static bool SendProtectPassword(HidStream _stream)
        {
            string defaultPWD = new string('0', 32);
            string pwdValue = (ICConfig.BLPasswordContent.Length == 32 ? ICConfig.BLPasswordContent : defaultPWD)
                + (ICConfig.OCDPasswordContent.Length == 32 ? ICConfig.OCDPasswordContent : defaultPWD)
                + (ICConfig.ADPasswordContent.Length == 32 ? ICConfig.ADPasswordContent : defaultPWD);

            if (DoCommand(_stream, CMD.SendProtectPassword, null, Compute.GetByteArray(pwdValue)))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Parses one of two reply layouts, chosen by byte 8 together with the length field. Layout
        /// 0 (length 53) has the match flag at byte 10 and two 20-byte ASCII strings at offsets 11
        /// and 31. Layout 1 (length 62) adds an 8-byte ASCII string at 51 for IAP.IAPVersion and a
        /// byte at 59 for IAP.BootMode. Any other combination returns false and leaves About
        /// unchanged.
        /// </summary>
        public static bool RequestFWHWVersion(HidStream _stream)
        {
            Byte[] recvCMD = new Byte[64];

            if (DoCommand(_stream, CMD.RequestFWHWVersion, null, null, recvCMD))
            {
                Byte[] cmdLength = new Byte[2];

                Array.Copy(recvCMD, 0, cmdLength, 0, 2);

                int iCmdLength = GetValueFromEndiannessData(cmdLength);

                if(recvCMD[8] == 0 && iCmdLength == 53)
                {
                    Byte[] temp = new Byte[20];

                    Array.Copy(recvCMD, 11, temp, 0, 20);
                    About.FWVersion = System.Text.Encoding.ASCII.GetString(temp).Trim().Replace("\0", "");

                    Array.Copy(recvCMD, 31, temp, 0, 20);
                    About.HWVersion = System.Text.Encoding.ASCII.GetString(temp).Trim().Replace("\0", "");

                    About.FWHWVersionMatch = (recvCMD[10] == (int)FWHWVersionMatchResult.Match);
                    return true;
                }
                else if(recvCMD[8] == 1 && iCmdLength == 62)
                {
                    Byte[] temp = new Byte[20];
                    Byte[] temp2 = new Byte[8];

                    Array.Copy(recvCMD, 11, temp, 0, 20);
                    About.FWVersion = System.Text.Encoding.ASCII.GetString(temp).Replace("\0", "").Trim();
                    Array.Copy(recvCMD, 31, temp, 0, 20);
                    About.HWVersion = System.Text.Encoding.ASCII.GetString(temp).Replace("\0", "").Trim();
                    About.FWHWVersionMatch = (recvCMD[10] == (int)FWHWVersionMatchResult.Match);

                    Array.Copy(recvCMD, 51, temp2, 0, 8);
                    IAP.IAPVersion = System.Text.Encoding.ASCII.GetString(temp2).Replace("\0", "").Trim();
                    // The byte at offset 59 is stored as it is; the two CRC bytes follow at 60–61.
                    IAP.BootMode = recvCMD[59];

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When keySourceDevice is false, parameter byte 4 (frame offset 7) is set to 1; otherwise
        /// all six parameter bytes stay zero.
        /// </summary>
        public static bool RequestDeviceKey(HidStream _stream, bool keySourceDevice = true)
        {
            Byte[] recvCMD = new Byte[64];
            Byte[] cmdPara = new Byte[6];

            if (!keySourceDevice)
            {
                cmdPara[4] = 1;
            }

            if (DoCommand(_stream, CMD.RequestDeviceKey, cmdPara, null, recvCMD))
            {
                Byte[] cmdLength = new Byte[2];

                Array.Copy(recvCMD, 0, cmdLength, 0, 2);

                // The payload length is the length field minus the 12 framing bytes. A length of
                // 28 gives a 16-byte key, 44 gives a 32-byte key, and anything else returns false.
                int iCmdLength = GetValueFromEndiannessData(cmdLength) - 12;

                if (iCmdLength == 16 || iCmdLength == 32)
                {
                    Byte[] getKey = new Byte[iCmdLength];

                    Array.Copy(recvCMD, 10, getKey, 0, iCmdLength);

                    Array.Copy(getKey, 0, EncryptUtil.FileEncryptDeviceKey, 0, iCmdLength);

                    // A 16-byte key fills only the first half of EncryptUtil.FileEncryptDeviceKey,
                    // so the second half is filled with the first 16 bytes of the key's SHA-256
                    // hash. Either way, 32 bytes of that array are set.
                    if (iCmdLength == 16)
                        Array.Copy(EncryptUtil.ComputeSha256(getKey), 0, EncryptUtil.FileEncryptDeviceKey, 16, 16);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses its own frame builder and requires a 44-byte reply: 12 framing bytes plus a 32-byte
        /// key value, which is copied from offset 10 into recvKeyValue.
        /// </summary>
        public static bool SendECDHPublicKey(HidStream _stream, int KeyCoordinate, Byte[] KeyValue,Byte[] recvKeyValue)
        {
            Byte[] sendCMD = MakeSendECDHPublicKeyCmd(KeyCoordinate, KeyValue);
            Byte[] recvCMD = new Byte[64];

            int sendCnt = 3;

            if (!MainWindow.CheckCMDenable)
                sendCnt = 1;

            for (int i = 0; i < sendCnt; i++)
            {
                Array.Clear(recvCMD, 0, 64);

                if (UsbControl.SendToUSB(_stream, sendCMD, recvCMD) == 0)
                {
                    try
                    {
                        Byte[] cmdLength = new Byte[2];

                        Array.Copy(recvCMD, 0, cmdLength, 0, 2);
                        int iCmdLength = GetValueFromEndiannessData(cmdLength);

                        //驗證長度
                        if (iCmdLength != 44)
                            continue;

                        //驗證checksum
                        int calculateChecksum = GetValueFromEndiannessData(Crc16Ccitt.ComputeChecksumBytes(recvCMD, iCmdLength - 2),ENDIANNESS.BIG_ENDIAN);
                        Byte[] chkByteValue = new Byte[2];
                        Array.Copy(recvCMD, iCmdLength - 2, chkByteValue, 0, 2);

                        if (calculateChecksum != GetValueFromEndiannessData(chkByteValue))
                            continue;

                        if (recvCMD[(int)Index.DATA1] != (int)ReturnCode.Success)
                            continue;

                        Array.Copy(recvCMD, 10, recvKeyValue, 0, 32);

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        public static bool SendEncryptWriteKey(HidStream _stream)
        {
            Byte[] cmdPara = new Byte[6];
            // Parameter byte 5 (frame offset 8) carries half the character count of the key
            // string; a 32-character key gives 16.
            cmdPara[5] = (Byte)(ICConfig.EncryptWriteKeyContent.Length / 2);

            if (DoCommand(_stream, CMD.SendEncryptWriteKey, cmdPara, Compute.GetByteArray(ICConfig.EncryptWriteKeyContent)))
                return true;
            else
                return false;
        }

        public static bool CheckDownloadContent(HidStream _stream, byte[] recvData)
        {
            // The four CRC-16 values, each packed to two bytes, go in the data field rather than
            // the parameters, because MakeOtherCmd copies only six parameter bytes. The order is
            // user data, FW file, info, then NVR, which gives a 19-byte frame.
            Byte[] cmdPara = new Byte[8];
            Array.Copy(MakeByteArrayByEndianness(ICConfig.LoadUserDataCRC16, 2), 0, cmdPara, 0, 2);
            Array.Copy(MakeByteArrayByEndianness(ICConfig.LoadFWFileCRC16, 2), 0, cmdPara, 2, 2);
            Array.Copy(MakeByteArrayByEndianness(ICConfig.GetInfoCRC16(), 2), 0, cmdPara, 4, 2);
            Array.Copy(MakeByteArrayByEndianness(ICConfig.LoadNVRCRC16, 2), 0, cmdPara, 6, 2);


            if (!DoCommand(_stream, CMD.CheckDownloadContent, null, cmdPara, recvData))
                return false;
            else
            {
                // The reply must echo the same four values at offsets 10, 12, 14 and 16, encoded
                // the same way; the first mismatch returns false.
                Byte[] checkResult = new byte[2];
                Array.Copy(recvData, 10, checkResult, 0, 2);

                if (!Compute.ByteArrayCompare(MakeByteArrayByEndianness(ICConfig.LoadUserDataCRC16, 2), checkResult))
                    return false;

                Array.Copy(recvData, 12, checkResult, 0, 2);

                if (!Compute.ByteArrayCompare(MakeByteArrayByEndianness(ICConfig.LoadFWFileCRC16, 2), checkResult))
                {
                    return false;
                }

                Array.Copy(recvData, 14, checkResult, 0, 2);

                if (!Compute.ByteArrayCompare(MakeByteArrayByEndianness(ICConfig.GetInfoCRC16(), 2), checkResult))
                {
                    return false;
                }

                Array.Copy(recvData, 16, checkResult, 0, 2);

                if (!Compute.ByteArrayCompare(MakeByteArrayByEndianness(ICConfig.LoadNVRCRC16, 2), checkResult))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends no parameters or data, then checks the reply's values at offsets 10–17 against the
        /// same four CRCs, in the order CheckDownloadContent uses.
        /// </summary>
        public static bool CheckDataIntegrity(HidStream _stream, byte[] recvData)
        {
            if (!DoCommand(_stream, CMD.CheckDataIntegrity, null, null, recvData))
                return false;
            else
            {
                Byte[] checkResult = new byte[2];
                Array.Copy(recvData, 10, checkResult, 0, 2);

                if (!Compute.ByteArrayCompare(MakeByteArrayByEndianness(ICConfig.LoadUserDataCRC16, 2), checkResult))
                    return false;

                Array.Copy(recvData, 12, checkResult, 0, 2);

                if (!Compute.ByteArrayCompare(MakeByteArrayByEndianness(ICConfig.LoadFWFileCRC16, 2), checkResult))
                {
                    return false;
                }

                Array.Copy(recvData, 14, checkResult, 0, 2);

                if (!Compute.ByteArrayCompare(MakeByteArrayByEndianness(ICConfig.GetInfoCRC16(), 2), checkResult))
                {
                    return false;
                }

                Array.Copy(recvData, 16, checkResult, 0, 2);

                if (!Compute.ByteArrayCompare(MakeByteArrayByEndianness(ICConfig.LoadNVRCRC16, 2), checkResult))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IAP_WriteFWData(HidStream _stream, Byte[] sendBuf)
        {
            Byte[] recvBuf = new Byte[64];
            Byte[] cmdPara = new Byte[6];
            // The data length is split into high and low bytes, then packed by EndiannessSetting
            // into parameter bytes 4–5 (frame offsets 7–8). A 48-byte block gives {0x00,0x30},
            // which is stored as {0x30,0x00} in little-endian mode. sendBuf can be at most 53
            // bytes, since the frame is 64 bytes with 11 bytes of framing; a larger block throws
            // from MakeOtherCmd, which runs outside DoCommand's try block.
            Array.Copy(MakeByteArrayByEndianness(new Byte[2] { (byte)((sendBuf.Length >> 8) & 0xFF), (byte)(sendBuf.Length & 0xFF) }, 2), 0, cmdPara, 4, 2);

            if (!DoCommand(_stream, CMD.IAP_WriteFWData, cmdPara, sendBuf, recvBuf))
                return false;
            
            return true;
        }

        /// <summary>
        /// Sends the CRC packed to two bytes and succeeds only when the reply echoes the same two
        /// bytes at offset 10.
        /// </summary>
        public static bool IAP_CheckFWDataIntegrity(HidStream _stream, byte[] dataCRC)
        {
            Byte[] recvBuf = new byte[64];

            if (!DoCommand(_stream, CMD.IAP_CheckFWDataIntegrity, null, MakeByteArrayByEndianness(dataCRC, 2), recvBuf))
                return false;
            else
            {
                Byte[] receive = new byte[2];
                Array.Copy(recvBuf, 10, receive, 0, 2);

                if (!Compute.ByteArrayCompare(MakeByteArrayByEndianness(dataCRC, 2), receive))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// For callers that need only success or failure; the reply goes into a throwaway 64-byte
        /// buffer.
        /// </summary>
        public static bool DoCommand(HidStream _stream, CMD cmdID, Byte[] para, Byte[] data)
        {
            Byte[] recvBuf = new Byte[64];
            return DoCommand(_stream, cmdID, para, data, recvBuf);
        }

        /// <summary>
        /// Generic exchange behind most request methods. The frame comes from MakeOtherCmd, and any
        /// reply of at least 12 bytes with a valid CRC and Success at offset 9 is accepted,
        /// whatever its exact length. The whole 64-byte reply is then copied into recvBuf, so
        /// recvBuf must hold 64 bytes; callers read their fields from it by offset.
        /// </summary>
        public static bool DoCommand(HidStream _stream, CMD cmdID, Byte[] para, Byte[] data, Byte[] recvBuf)
        {
            Byte[] sendCMD = MakeOtherCmd(cmdID, para, data);
            Byte[] recvCMD = new Byte[64];

            int sendCnt = 3;

            if (!MainWindow.CheckCMDenable)
                sendCnt = 1;

            for (int i = 0; i < sendCnt; i++)
            {
                Array.Clear(recvCMD, 0, 64);

                if (UsbControl.SendToUSB(_stream, sendCMD, recvCMD) == 0)
                {
                    try
                    {
                        Byte[] cmdLength = new Byte[2];

                        Array.Copy(recvCMD, 0, cmdLength, 0, 2);
                        int iCmdLength = GetValueFromEndiannessData(cmdLength);

                        //驗證長度
                        if (iCmdLength < 12)
                            continue;

                        //驗證checksum
                        int calculateChecksum = GetValueFromEndiannessData(Crc16Ccitt.ComputeChecksumBytes(recvCMD, iCmdLength - 2), ENDIANNESS.BIG_ENDIAN);
                        Byte[] chkByteValue = new Byte[2];
                        Array.Copy(recvCMD, iCmdLength - 2, chkByteValue, 0, 2);

                        if (calculateChecksum != GetValueFromEndiannessData(chkByteValue))
                            continue;

                        if (recvCMD[(int)Index.DATA1] != (int)ReturnCode.Success)
                            continue;

                        Array.Copy(recvCMD, recvBuf, recvCMD.Length);

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return false;
        }
        #endregion

        #region MAKE COMMAND

        /// <summary>
        /// Builds a write frame: the address packed to four bytes at offsets 3–6, the data length
        /// at 7–8, the data from 9, and the CRC last. For 32 data bytes the length is 43, and the
        /// CRC covers bytes 0–40 and is stored at 41–42. Data longer than 53 bytes does not fit the
        /// 64-byte frame and makes Array.Copy throw.
        /// </summary>
        public static byte[] MakeWriteCmd(byte[] address, byte[] writeData, RWMode wMode = RWMode.UserData)
        {
            byte[] tmpCmd = new byte[64];
            byte[] tmpArr = new byte[2];
            byte[] chkByteValue = new byte[2];

            Array.Clear(tmpCmd, 0, 64);
            Array.Clear(tmpArr, 0, 2);
            Array.Clear(chkByteValue, 0, 2);

            int cmdLength = writeData.Length + 11;

            tmpArr[0] = Convert.ToByte((cmdLength >> 8) & 0xFF);
            tmpArr[1] = Convert.ToByte(cmdLength & 0xFF);
            Array.Copy(MakeByteArrayByEndianness(tmpArr, 2), 0, tmpCmd, 0, 2);


            // Any mode other than FWData or NVR, SQ710xCompare included, is sent as a user-data
            // write.
            if (wMode == RWMode.FWData)//FWDATA
                tmpCmd[2] = (byte)CMD.WriteFWData;
            else if (wMode == RWMode.NVR)
                tmpCmd[2] = (byte)CMD.WriteNVR;
            else//FlashData
                tmpCmd[2] = (byte)CMD.WriteUserData;

            // An address array shorter than four bytes is zero-extended, and a longer one keeps
            // only its last four bytes, as MakeByteArrayByEndianness packs them.
            Array.Copy(MakeByteArrayByEndianness(address, 4), 0, tmpCmd, 3, 4);
            tmpArr[0] = Convert.ToByte((writeData.Length >> 8) & 0xFF);
            tmpArr[1] = Convert.ToByte(writeData.Length & 0xFF);
            Array.Copy(MakeByteArrayByEndianness(tmpArr, 2), 0, tmpCmd, 7, 2);

            Array.Copy(writeData, 0, tmpCmd, 9, writeData.Length);

            chkByteValue = Crc16Ccitt.ComputeChecksumBytes(tmpCmd, cmdLength - 2);
            Array.Copy(MakeByteArrayByEndianness(chkByteValue, 2), 0, tmpCmd, cmdLength - 2, 2);

            return tmpCmd;
        }

        /// <summary>
        /// Read frames carry no data, so the length is fixed at 11 and the CRC over bytes 0–8 sits
        /// at 9–10. readSize goes at offsets 7–8, keeping only its low 16 bits.
        /// </summary>
        public static byte[] MakeReadCmd(byte[] address, int readSize, RWMode rMode = RWMode.UserData)
        {
            byte[] tmpCmd = new byte[64];
            byte[] tmpArr = new byte[2];
            byte[] chkByteValue = new byte[2];

            Array.Clear(tmpCmd, 0, 64);
            Array.Clear(tmpArr, 0, 2);
            Array.Clear(chkByteValue, 0, 2);

            tmpArr[0] = 0x00;
            tmpArr[1] = 0x0B;
            Array.Copy(MakeByteArrayByEndianness(tmpArr, 2), 0, tmpCmd, 0, 2);

            if (rMode == RWMode.FWData)//FWDATA
                tmpCmd[2] = (byte)CMD.ReadFWData;
            else if (rMode == RWMode.NVR)
                tmpCmd[2] = (byte)CMD.ReadNVR;
            else
                tmpCmd[2] = (byte)CMD.ReadUserData;
            
            Array.Copy(MakeByteArrayByEndianness(address, 4), 0, tmpCmd, 3, 4);
            tmpArr[0] = Convert.ToByte((readSize >> 8) & 0xFF);
            tmpArr[1] = Convert.ToByte(readSize & 0xFF);
            Array.Copy(MakeByteArrayByEndianness(tmpArr, 2), 0, tmpCmd, 7, 2);

            chkByteValue = Crc16Ccitt.ComputeChecksumBytes(tmpCmd, 9);
            Array.Copy(MakeByteArrayByEndianness(chkByteValue, 2), 0, tmpCmd, 9, 2);

            return tmpCmd;
        }

        /// <summary>
        /// Builds a fixed 45-byte frame: product id at offset 9, four two-byte settings from
        /// ICConfig at 10–17, then delay, limit and boot values, a 16-byte boot key at 27–42, and
        /// the CRC at 43–44. Parameter bytes 3–8 stay zero.
        /// </summary>
        public static byte[] MakeSendInfoCmd()
        {
            byte[] tmpCmd = new byte[64];
            byte[] tmpArr = new byte[2];
            byte[] chkByteValue = new byte[2];
            string defaultPWD = new string('0', 32);

            Array.Clear(tmpCmd, 0, 64);
            Array.Clear(tmpArr, 0, 2);
            Array.Clear(chkByteValue, 0, 2);

            int cmdLength = 45;
            tmpArr[0] = Convert.ToByte((cmdLength >> 8) & 0xFF);
            tmpArr[1] = Convert.ToByte(cmdLength & 0xFF);

            Array.Copy(MakeByteArrayByEndianness(tmpArr, 2), 0, tmpCmd, 0, 2);

            tmpCmd[2] = (byte)CMD.SendInformation;
            tmpCmd[9] = (byte)ICDefine.DefSup[(int)ICConfig.ICindex].ProdID;

            Array.Copy(ICConfig.GetICtypeSetting(), 0, tmpCmd, 10, 2);
            Array.Copy(ICConfig.GetProtectSetting(), 0, tmpCmd, 12, 2);
            Array.Copy(ICConfig.GetProgramSetting(), 0, tmpCmd, 14, 2);
            Array.Copy(ICConfig.GetOptionSetting(), 0, tmpCmd, 16, 2);
            // BitConverter writes in the host's byte order, not in EndiannessSetting order. Only
            // the first two bytes are kept here (the first four for ProgMax); on a little-endian
            // host these are the low-order bytes.
            Array.Copy(BitConverter.GetBytes(ICConfig.PowerOnDelayTime), 0, tmpCmd, 18, 2);
            tmpCmd[20] = (byte)ICConfig.OCDDelayTime;
            Array.Copy(BitConverter.GetBytes(ICConfig.ProgMax), 0, tmpCmd, 21, 4);

            tmpCmd[25] = (byte)ICConfig.BootOTPSelectionValue;
            tmpCmd[26] = (byte)ICConfig.BootActionValue;
            // A boot key string that is not exactly 32 characters is replaced by 32 '0'
            // characters, and 16 bytes of the converted result are copied.
            Array.Copy(Compute.GetByteArray((ICConfig.BootKeyContent.Length == 32 ? ICConfig.BootKeyContent : defaultPWD)), 0, tmpCmd, 27, 16);

            chkByteValue = Crc16Ccitt.ComputeChecksumBytes(tmpCmd, cmdLength - 2);
            Array.Copy(MakeByteArrayByEndianness(chkByteValue, 2), 0, tmpCmd, cmdLength - 2, 2);

            return tmpCmd;
        }

        /// <summary>
        /// The coordinate selector goes in the last parameter byte (offset 8) and the key bytes
        /// follow from offset 9; a 32-byte key gives a length of 43.
        /// </summary>
        public static byte[] MakeSendECDHPublicKeyCmd(int keyCoord, byte[] keyValue)
        {
            byte[] tmpCmd = new byte[64];
            byte[] tmpArr = new byte[2];
            byte[] chkByteValue = new byte[2];

            Array.Clear(tmpCmd, 0, 64);
            Array.Clear(tmpArr, 0, 2);
            Array.Clear(chkByteValue, 0, 2);

            int cmdLength = keyValue.Length + 11;
            tmpArr[0] = Convert.ToByte((cmdLength >> 8) & 0xFF);
            tmpArr[1] = Convert.ToByte(cmdLength & 0xFF);
            Array.Copy(MakeByteArrayByEndianness(tmpArr, 2), 0, tmpCmd, 0, 2);

            tmpCmd[2] = (byte)CMD.SendECDHPublicKey;
            tmpCmd[8] = (byte)keyCoord;
            Array.Copy(keyValue, 0,tmpCmd, 9, keyValue.Length);

            chkByteValue = Crc16Ccitt.ComputeChecksumBytes(tmpCmd, cmdLength - 2);
            Array.Copy(MakeByteArrayByEndianness(chkByteValue, 2), 0, tmpCmd, cmdLength - 2, 2);

            return tmpCmd;
        }
        /// <summary>
        /// Para, when given, must be at least six bytes, because exactly six are copied to offsets
        /// 3–8; without it those bytes stay zero. A null Data gives the minimum length of 11, with
        /// the CRC at 9–10.
        /// </summary>
        public static byte[] MakeOtherCmd(CMD cmdID, byte[] Para, byte[] Data)
        {
            byte[] tmpCmd = new byte[64];
            byte[] tmpArr = new byte[2];
            byte[] chkByteValue = new byte[2];

            Array.Clear(tmpCmd, 0, 64);
            Array.Clear(tmpArr, 0, 2);
            Array.Clear(chkByteValue, 0, 2);

            int cmdLength;

            if (Data == null)
                cmdLength = 11;
            else
                cmdLength = Data.Length + 11;

            tmpArr[0] = Convert.ToByte((cmdLength >> 8) & 0xFF);
            tmpArr[1] = Convert.ToByte(cmdLength & 0xFF);
            Array.Copy(MakeByteArrayByEndianness(tmpArr, 2), 0, tmpCmd, 0, 2);

            tmpCmd[2] = (byte)cmdID;
            if (Para != null)
                Array.Copy(Para, 0, tmpCmd, 3, 6);

            if (Data != null)
                Array.Copy(Data, 0, tmpCmd, 9, Data.Length);
            chkByteValue = Crc16Ccitt.ComputeChecksumBytes(tmpCmd, cmdLength - 2);
            Array.Copy(MakeByteArrayByEndianness(chkByteValue, 2), 0, tmpCmd, cmdLength - 2, 2);

            return tmpCmd;
        }

        /// <summary>
        /// Applies the same length and CRC checks as the exchange methods but ignores the return
        /// code. A length field pointing beyond the buffer throws inside the try block and yields
        /// false.
        /// </summary>
        public static bool CheckReceiveCommandFormat(byte[] RecvCMD)
        {
            try
            {
                byte[] cmdLength = new Byte[2];

                Array.Copy(RecvCMD, 0, cmdLength, 0, 2);
                int iCmdLength = GetValueFromEndiannessData(cmdLength);

                //驗證長度
                if (iCmdLength < 12)
                    return false;

                //驗證checksum
                int calculateChecksum = GetValueFromEndiannessData(Crc16Ccitt.ComputeChecksumBytes(RecvCMD, iCmdLength - 2), ENDIANNESS.BIG_ENDIAN);
                Byte[] chkByteValue = new Byte[2];
                Array.Copy(RecvCMD, iCmdLength - 2, chkByteValue, 0, 2);

                if (calculateChecksum != GetValueFromEndiannessData(chkByteValue))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region MAKE BYTEARRAY BY ENDIANNESS
        /// <summary>
        /// Packs sourceData, read as most-significant byte first, into a field of makeArrayLength
        /// bytes in EndiannessSetting order, keeping the source's last bytes. For example,
        /// {0x01,0x02,0x03} packed into 2 bytes gives {0x03,0x02} little-endian and {0x02,0x03}
        /// big-endian, while {0x12,0x34} packed into 4 gives {0x34,0x12,0,0} or {0,0,0x12,0x34}. A
        /// null source yields all zeros.
        /// </summary>
        public static byte[] MakeByteArrayByEndianness(byte[] sourceData, int makeArrayLength)
        {
            if (sourceData == null)
                return new byte[makeArrayLength];

            int specifyArrayLength;
           
            if (makeArrayLength > sourceData.Length) 
                specifyArrayLength = sourceData.Length;
            else
                specifyArrayLength = makeArrayLength;

            byte[] byteArray = new byte[makeArrayLength];
            Array.Clear(byteArray, 0, makeArrayLength);

            if (EndiannessSetting == ENDIANNESS.LITTLE_ENDIAN)
            {
                for (int i = 1; i <= specifyArrayLength; i++)
                    byteArray[i - 1] = sourceData[sourceData.Length - i];
            }
            else
            {
                for (int i = 1; i <= specifyArrayLength; i++)
                    byteArray[makeArrayLength - i] = sourceData[sourceData.Length - i];
            }
    

            return byteArray;
        }

        /// <summary>
        /// Same packing, but with an explicit byte order that ignores EndiannessSetting. Unlike the
        /// two-argument form it has no null case, so a null source throws.
        /// </summary>
        public static byte[] MakeByteArrayByEndianness(byte[] sourceData, int makeArrayLength, ENDIANNESS useEndianness)
        {
            int specifyArrayLength;

            if (makeArrayLength > sourceData.Length)
                specifyArrayLength = sourceData.Length;
            else
                specifyArrayLength = makeArrayLength;

            byte[] byteArray = new byte[makeArrayLength];
            Array.Clear(byteArray, 0, makeArrayLength);

            if (useEndianness == ENDIANNESS.LITTLE_ENDIAN)
            {
                for (int i = 1; i <= specifyArrayLength; i++)
                    byteArray[i - 1] = sourceData[sourceData.Length - i];
            }
            else
            {
                for (int i = 1; i <= specifyArrayLength; i++)
                    byteArray[makeArrayLength - i] = sourceData[sourceData.Length - i];
            }


            return byteArray;
        }
        #endregion

        #region GET VALUE TO ENDIANNESS DATA

        /// <summary>
        /// Reads an unsigned value from the bytes in EndiannessSetting order. In little-endian mode
        /// it reverses the array itself, so the caller's array is changed. For example, {0x0C,0x00}
        /// becomes {0x00,0x0C}, the hex text 000C, and the value 12.
        /// </summary>
        public static int GetValueFromEndiannessData(byte[] byteData)
        {
            if (EndiannessSetting == ENDIANNESS.LITTLE_ENDIAN)
                Array.Reverse(byteData);

            return Convert.ToInt32(BitConverter.ToString(byteData).Replace("-", ""), 16);
        }

        /// <summary>
        /// Explicit-order form used for computed CRCs. With BIG_ENDIAN the bytes are read as given
        /// and the array is not reversed.
        /// </summary>
        public static int GetValueFromEndiannessData(byte[] byteData, ENDIANNESS useEndianness)
        {
            if (useEndianness == ENDIANNESS.LITTLE_ENDIAN)
                Array.Reverse(byteData);

            return Convert.ToInt32(BitConverter.ToString(byteData).Replace("-", ""), 16);
        }

        #endregion
    }
}
