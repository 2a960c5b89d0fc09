/*
 * Exchanges 64-byte reports with one USB HID device, found by a fixed vendor and product ID,
 * through HidSharp streams. SendToUSB writes a request and then busy-waits on the shared static
 * usbListenStatus until it is set to Responded or Error outside these methods, with the reply in
 * responseData_Listen. ListenUSB's blocking read can serve such a listener. Most commands are
 * AES-encrypted with EncryptUtil.ECDHSecretKey, so the key exchange must happen first. The status,
 * stopwatch and reply buffer are shared statics, so only one exchange can be in flight at a time,
 * and addLog must be assigned before any send or receive.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using HidSharp;
using System.Windows;
using System.Diagnostics;

namespace SWriter
{
    internal class UsbControl
    {
        public static int Vid = 0x2CCB;
        public static int Pid = 0x6750;

        /// <summary>
        /// targetWin is 1 for sent bytes and 2 for received bytes. The delegate is invoked without
        /// a null check.
        /// </summary>
        public delegate void AddLog(string log, int targetWin);
        public static AddLog addLog;

        /// <summary>
        /// Values are milliseconds. WRITE_TIMEOUT is set on the stream, while the READ values only
        /// bound the busy-wait loops and are not stream timeouts.
        /// </summary>
        static int WRITE_TIMEOUT = 300;
        static int READ_TIMEOUT = 2500;
        static int READ_FW_VERSION_TIMEOUT = 7000;


        public enum HID_RESULT
        {
           RECV_NORMAL=0,
           WRITE_TIMEOUT,
           READ_TIMEOUT,
           NOT_VALID_DEV,
           STREAM_DEV_ERROR,
        }

        /// <summary>
        /// The state goes Normal, then WaitResponse before a write, then Responded or Error set
        /// elsewhere. Every exit from a wait loop returns it to Normal so the next exchange starts
        /// clean.
        /// </summary>
        public enum USBListenStatus
        {
            Normal,
            WaitResponse,
            Responded,
            Error,
        }

        /// <summary>
        /// Restarted by both wait loops, so overlapping calls would reset each other's timing.
        /// </summary>
        public static Stopwatch Stopwatch = new Stopwatch();

        public static USBListenStatus usbListenStatus = USBListenStatus.Normal;

        public static byte[] responseData_Listen = new byte[64];

        /// <summary>
        /// Returns a HID_RESULT as int. Plain bytes are logged first, then encrypted, written,
        /// awaited, decrypted and logged again. recvBuf must hold at least 64 bytes.
        /// </summary>
        public static int SendToUSB(HidStream _stream, byte[] sendBuf, byte[] recvBuf)
        {
            if (_stream == null)
            {
                return (int)HID_RESULT.STREAM_DEV_ERROR;
            }
            // Byte 0 is the HID report ID, left zero, and the payload starts at byte 1. The
            // possibly encrypted sendBuf must be 64 bytes or fewer or Array.Copy throws.
            byte[] sendBuf_64 = new byte[65];
            bool crypto = false;
            TimeSpan timeSpan;


            addLog(BitConverter.ToString(sendBuf).Replace("-", " ") + "\n", 1);
            // These four commands go out in plain text; every other command is AES-encrypted with
            // the ECDH-derived key, and its reply is decrypted with the same key.
            if (sendBuf[2] != (byte)Command.CMD.SendECDHPublicKey && sendBuf[2] != (byte)Command.CMD.RequestFWHWVersion && sendBuf[2] != (byte)Command.CMD.RequestSWriterStatus && sendBuf[2] != (byte)Command.CMD.IAP_RequestDeviceStatus)
            {
                crypto = true;
                sendBuf = EncryptUtil.EncryptAES128(sendBuf, EncryptUtil.ECDHSecretKey);
            }

            if (_stream != null && _stream.CanWrite)
            {
                _stream.WriteTimeout = WRITE_TIMEOUT;
                // RequestFWHWVersion is one of the unencrypted commands, so byte 2 still holds its
                // code here and the 7000 ms wait applies. Every other command waits 2500 ms.
                int maxTimeout = (sendBuf[2] == (byte)Command.CMD.RequestFWHWVersion) ? READ_FW_VERSION_TIMEOUT : READ_TIMEOUT;
                Array.Clear(sendBuf_64, 0, 65);
                Array.Copy(sendBuf, 0, sendBuf_64, 1, sendBuf.Length);
                try
                {
                    // Set before Write so that a reply flagged Responded right after the write is
                    // not overwritten by a later assignment.
                    usbListenStatus = USBListenStatus.WaitResponse;  // 準備響應收到 开始计时
                    _stream.Write(sendBuf_64);
                }
                catch
                {
                    // Reset so that a failed write does not leave WaitResponse behind for the next
                    // exchange.
                    usbListenStatus = USBListenStatus.Normal;
                    return (int)HID_RESULT.STREAM_DEV_ERROR;
                }


                Stopwatch.Restart();
                // Spins without sleeping until the limit passes or the status becomes Responded or
                // Error.
                do
                {
                    timeSpan = Stopwatch.Elapsed;
                } while (timeSpan.TotalMilliseconds < maxTimeout && (usbListenStatus != USBListenStatus.Responded && usbListenStatus != USBListenStatus.Error));

                Stopwatch.Stop();
                // The reply is copied out before the status returns to Normal, which lets the
                // listener fill responseData_Listen again.
                if (usbListenStatus == USBListenStatus.Responded)
                {
                    Array.Copy(responseData_Listen, 0, recvBuf, 0, 64);
                    usbListenStatus = USBListenStatus.Normal;
                }
                else
                {
                    if (usbListenStatus == USBListenStatus.Error)
                    {
                        usbListenStatus = USBListenStatus.Normal;
                        return (int)HID_RESULT.STREAM_DEV_ERROR;
                    }
                    usbListenStatus = USBListenStatus.Normal;
                    return (int)HID_RESULT.READ_TIMEOUT;
                }



                //将recvBuf的64字节数据复制到recv的0-63位置
                if (crypto)
                {
                    // Only replies to encrypted commands are decrypted, and the decrypted result
                    // must hold at least 64 bytes.
                    Array.Copy(EncryptUtil.DecryptAES128(recvBuf, EncryptUtil.ECDHSecretKey), 0, recvBuf, 0, 64);
                }
                addLog(BitConverter.ToString(recvBuf).Replace("-", " ") + "\n", 2);

                return (int)HID_RESULT.RECV_NORMAL;

            }
            return (int)HID_RESULT.STREAM_DEV_ERROR;
        }

        /// <summary>
        /// Waits for a further reply without sending anything, 10000 ms by default. Unlike
        /// SendToUSB it always decrypts, and it resets the status to Normal on every path,
        /// including a null stream.
        /// </summary>
        public static int RecvFromUSB(HidStream _stream, byte[] recvBuf, int timeout_ms = 10000)
        {
            if (_stream == null)
            {
                usbListenStatus = USBListenStatus.Normal;
                return (int)HID_RESULT.STREAM_DEV_ERROR;
            }
            if (_stream != null && _stream.CanRead)
            {
                Stopwatch.Restart();
                TimeSpan timeSpan;
                do
                {
                    timeSpan = Stopwatch.Elapsed;
                }
                while (timeSpan.TotalMilliseconds < timeout_ms && (usbListenStatus != USBListenStatus.Responded && usbListenStatus != USBListenStatus.Error));
                Stopwatch.Stop();
                if (usbListenStatus == USBListenStatus.Responded)
                {
                    Array.Copy(responseData_Listen, 0, recvBuf, 0, 64);
                    usbListenStatus = USBListenStatus.Normal;
                }
                else
                {
                    if (usbListenStatus == USBListenStatus.Error)
                    {
                        usbListenStatus = USBListenStatus.Normal;
                        return (int)HID_RESULT.STREAM_DEV_ERROR;
                    }
                    usbListenStatus = USBListenStatus.Normal;
                    return (int)HID_RESULT.READ_TIMEOUT;
                }

                //将recvBuf的64字节数据复制到recv的0-63位置
                Array.Copy(EncryptUtil.DecryptAES128(recvBuf, EncryptUtil.ECDHSecretKey), 0, recvBuf, 0, 64);
                addLog(BitConverter.ToString(recvBuf).Replace("-", " ") + "\n", 2);

                return (int)HID_RESULT.RECV_NORMAL;
            }
            usbListenStatus = USBListenStatus.Normal;
            return (int)HID_RESULT.STREAM_DEV_ERROR;
        }

        /// <summary>
        /// ReadTimeout of -1 makes the read block until a report arrives. The leading report-ID
        /// byte is dropped and the next 64 bytes are copied, and usbListenStatus is not touched
        /// here.
        /// </summary>
        public static int ListenUSB(HidStream _stream, byte[] recvBuf)
        {
            if (_stream == null)
            {
                return (int)HID_RESULT.STREAM_DEV_ERROR;
            }

            if (_stream != null && _stream.CanRead)
            {
                _stream.ReadTimeout = -1;
                byte[] getRx;
                try
                {
                    getRx = _stream.Read();
                }
                catch
                {
                    return (int)HID_RESULT.STREAM_DEV_ERROR;
                }
                Array.Copy(getRx, 1, recvBuf, 0, 64);
                return (int)HID_RESULT.RECV_NORMAL;
            }

            return (int)HID_RESULT.STREAM_DEV_ERROR;
        }

        /// <summary>
        /// Only the first matching device is tried: if it cannot be opened, null is returned
        /// without trying any other match.
        /// </summary>
        public static HidStream GetHidStream()
        {
            var deviceList = DeviceList.Local.GetHidDevices(Vid, Pid);
            var deviceCollection = deviceList.ToList();
            if (deviceCollection.Count() != 0) {
                foreach (var device in deviceCollection)
                {
                    if (device.TryOpen(out var stream))
                    {
                        return stream;
                    }
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the stream by ref so the caller's variable becomes null, and a second call then
        /// does nothing.
        /// </summary>
        public static void CloseHidStream(ref HidStream _stream)
        {
            if (_stream != null)
            {
                _stream.Close();
                _stream.Dispose();
                _stream = null;
            }
        }

        /// <summary>
        /// Drains queued input reports by reading with a 10 ms timeout until a TimeoutException
        /// ends the loop. Other exceptions propagate, and ReadTimeout stays at 10 afterwards.
        /// </summary>
        public static void ClearHidStreamBuffer(HidStream _stream)
        {
            if (_stream != null && _stream.CanRead)
            {
                _stream.ReadTimeout = 10;
                try
                {
                    while(true)
                    {
                        _stream.Read();
                    }
                } 
                catch(TimeoutException) {}
            }

        }

        /// <summary>
        /// Checks only that the stream exists and reports CanWrite. It does not test whether the
        /// device still responds.
        /// </summary>
        public static bool IsDeviceCanWrite(HidStream _stream)
        {
            if (_stream != null && _stream.CanWrite)
            {
                return true;
            }
            return false;
        }

    }
}
