/*
 * WPF control for in-application firmware upgrade: the user picks a .bin file, LoadFWFile
 * validates and decodes it, and DoUpgrade streams the payload to the device on a BackgroundWorker.
 * LoadFWFile checks an encrypted 32-byte header (a 30-byte hash plus a CRC16), unwraps a key chain
 * to read version strings, and rejects files older than the device firmware. The worker checks
 * that the device is in IAP mode and refreshes the ECDH key through MainWindow. It then writes
 * 48-byte chunks and asks the device to verify the CRC16. The static delegates must be assigned
 * before these paths invoke them.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace SWriter
{
    public partial class IAP : UserControl
    {
        /// <summary>
        /// Read only by GUI_ShowDeviceName in this class, for the version label.
        /// </summary>
        public static string IAPVersion = "";
        /// <summary>
        /// Compared with IAP_GUI_Ctrl.IAPBootMode.FW_upgrade to decide whether an upgrade device is
        /// shown; GUI_IAPOperationAreaEnable resets it to 0 when the area is disabled.
        /// </summary>
        public static int BootMode = 0;
        /// <summary>
        /// Progress is counted in 16-byte units: DoUpgrade sets the maximum to IAP_FWData.Length /
        /// 16, and the worker reports offset / 16.
        /// </summary>
        public delegate void ProgressBarSetMax(double max);
        public static ProgressBarSetMax ProgressBarSetMaximum;
        public delegate void ProgressBarSetvalue(double value);
        public static ProgressBarSetvalue ProgressBarSetValue;

        /// <summary>
        /// Invoked for any button other than load and upgrade.
        /// </summary>
        public delegate void BacktoPreTabPage();
        public static BacktoPreTabPage BackToPrePage;

        /// <summary>
        /// Receives the upgrade result line from RunWorkerCompleted; calls here leave targetWin at
        /// its default.
        /// </summary>
        public delegate void AddLog(string log, int targetWin = 0);
        public static AddLog addLog;

        /// <summary>
        /// Switched together with the control's own enabled state by GUI_IAPComponentEnable.
        /// </summary>
        public delegate void MenuBarEnable(bool enable);
        public static MenuBarEnable MenuEnable;

        /// <summary>
        /// Firmware payload, which is the file minus its 32-byte header; null when no accepted file
        /// is loaded, and DoUpgrade then does nothing.
        /// </summary>
        private byte[] IAP_FWData;
        /// <summary>
        /// 2-byte CRC16 from the decrypted header, displayed to the user and sent to the device for
        /// the final integrity check.
        /// </summary>
        private byte[] IAP_FWCRC16;
        /// <summary>
        /// Set true only at the very end of a fully successful worker run; RunWorkerCompleted reads
        /// it.
        /// </summary>
        private bool isUpgradeResult = false;
        private Stopwatch Stopwatch = new Stopwatch();
        private string IAP_LoadFW_HWVer = "";
        private string IAP_LoadFW_FWVer = "";
        /// <summary>
        /// Failure reason filled on the worker thread and logged in RunWorkerCompleted; empty means
        /// no specific reason was recorded.
        /// </summary>
        private string NowUpgradeResultStr = "";
        public IAP()
        {
            InitializeComponent();
            // Publishes GUI_IAPOperationAreaEnable through a static MainWindow field so other code
            // can call it.
            MainWindow.GUI_IAPOperationAreaEnable = GUI_IAPOperationAreaEnable;
            // Runs the handler once so the upgrade button's enabled state matches the CRC text box
            // from the start.
            TB_TextChanged(null, null);
        }

        /// <summary>
        /// Forgets the loaded file, so DoUpgrade has nothing to send until a new file is accepted.
        /// </summary>
        private void Clear()
        {
            TB_IAP_FWFileName.Text = "";
            TB_IAP_FWFileCRC16.Text = "";
            IAP_FWData = null;
            IAP_FWCRC16 = null;
            IAP_LoadFW_HWVer = "";
            IAP_LoadFW_FWVer = "";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Dispatches on the button's XAML name; any name other than the two cases goes back to
            // the previous page.
            string btnName = (sender as Button).Name;
            switch (btnName)
            {
                case "Btn_IAP_LoadFile":
                    LoadFWFile();
                    break;
                case "Btn_IAP_Upgrade":
                    DoUpgrade();
                    break;
                default:
                    BackToPrePage();
                    break;
            }
        }

        private void LoadFWFile()
        {
            Microsoft.Win32.OpenFileDialog openFileDlg = new Microsoft.Win32.OpenFileDialog();
            openFileDlg.Filter = "Bin File |*.bin;";
            if (openFileDlg.ShowDialog() == true)
            {
                // The previous file is dropped before parsing, so a failed load leaves nothing
                // loaded.
                Clear();
                try
                {
                    FileStream fs = File.Open(openFileDlg.FileName, FileMode.Open, FileAccess.Read);
                    BinaryReader br = new BinaryReader(fs);
                    byte[] TmpIAP_FWData = br.ReadBytes((int)fs.Length);
                    br.Close();
                    // A file shorter than 32 bytes makes this length negative and throws, which
                    // the catch reports as a format failure.
                    IAP_FWData = new byte[TmpIAP_FWData.Length - 32];
                    IAP_FWCRC16 = new byte[2];

                    byte[] TmpInfo = new byte[32];
                    byte[] FileHash = new byte[30];
                    byte[] DataHash = new byte[30];
                    byte[] InfoECDHKey = new byte[2] { 0x00, 0x00 };
                    byte[] Data1 = new byte[256];
                    byte[] IV = new byte[16];
                    byte[] AESKey = new byte[16];
                    byte[] Data1AESKey = new byte[16];

                    Array.Copy(TmpIAP_FWData, 0, TmpInfo, 0, 32);
                    // The decrypted 32-byte header holds a 30-byte hash followed by the 2-byte
                    // CRC16.
                    byte[] TmpDecrypt = EncryptUtil.DecryptAES128_CBC(TmpInfo, EncryptUtil.fileDefaultKey);
                    Array.Copy(TmpDecrypt, 0, FileHash, 0, 30);
                    Array.Copy(TmpDecrypt, 30, IAP_FWCRC16, 0, 2);
                    Array.Copy(TmpIAP_FWData, 32, IAP_FWData, 0, TmpIAP_FWData.Length - 32);
                    // SHA-256 over InfoECDHKey followed by the payload, cut to 30 bytes, must
                    // equal the hash from the header.
                    Array.Copy(EncryptUtil.ComputeSha256(InfoECDHKey.Concat(IAP_FWData).ToArray()), 0, DataHash, 0, 30);

                    if (Compute.ByteArrayCompare(FileHash, DataHash) == false)
                    {
                        MessageBox.Show(this.FindResource("IAPCheckFWFileFormatFail").ToString());
                        return;
                    }

                    // Payload layout: bytes 0 to 255 are an encrypted info block, 256 to 271 a
                    // wrapped key, and 272 to 287 the key that unwraps it. A shorter payload
                    // throws here and is reported as a format failure.
                    Array.Copy(IAP_FWData, 0, Data1, 0, 256);
                    Array.Copy(IAP_FWData, 256, AESKey, 0, 16);
                    Array.Copy(IAP_FWData, 272, Data1AESKey, 0, 16);
                    // The CRC16 of InfoECDHKey plus the info block is byte-reversed and hashed
                    // with SHA-256. Bytes 4 to 19 of that hash become the key named IV, and bytes
                    // 0 and 1 must match the first two bytes of Data1AESKey.
                    byte[] ChecksumBytes = Crc16Ccitt.ComputeChecksumBytes(InfoECDHKey.Concat(Data1).ToArray(), 0);
                    Array.Reverse(ChecksumBytes);
                    byte[] EncryptFWKey = EncryptUtil.ComputeSha256(ChecksumBytes);
                    Array.Copy(EncryptFWKey, 4, IV, 0, 16);
                    if (EncryptFWKey[0] != Data1AESKey[0] || EncryptFWKey[1] != Data1AESKey[1])
                    {
                        MessageBox.Show(this.FindResource("IAPCheckFWFileFormatFail").ToString());
                        return;
                    }

                    // Two-layer unwrap: AESKey is decrypted with Data1AESKey, and the result is
                    // decrypted again with IV, giving the key for the 256-byte info block.
                    byte[] ECDHKey = EncryptUtil.DecryptAES128_CBC(EncryptUtil.DecryptAES128_CBC(AESKey, Data1AESKey), IV);
                    byte[] DecryptData = EncryptUtil.DecryptAES128_CBC(Data1, ECDHKey);

                    byte[] tmpBytes = new byte[32];
                    Array.Copy(DecryptData, 0, tmpBytes, 0, 32);
                    // Bytes 0 to 31 of the decrypted block hold the hardware version and bytes 32
                    // to 63 the firmware version, as zero-padded ASCII; nulls are removed and
                    // whitespace is trimmed.
                    IAP_LoadFW_HWVer = Encoding.ASCII.GetString(tmpBytes).Replace("\0", "").Trim();
                    Array.Copy(DecryptData, 32, tmpBytes, 0, 32);
                    IAP_LoadFW_FWVer = Encoding.ASCII.GetString(tmpBytes).Replace("\0", "").Trim();

                    if (CheckFWUpgradeVersion() == false)
                    {
                        // A rejected version clears the loaded state, so this file cannot be
                        // flashed.
                        Clear();
                        return;
                    }
                }
                catch
                {
                    MessageBox.Show(this.FindResource("IAPCheckFWFileFormatFail").ToString());
                    return;
                }
                // Reached only for an accepted file; e.g. CRC bytes {0x12,0xAB} display as "CRC16
                // : 0x12AB".
                TB_IAP_FWFileName.Text = "File Name : " + System.IO.Path.GetFileName(openFileDlg.FileName);
                TB_IAP_FWFileCRC16.Text = "CRC16 : 0x" + BitConverter.ToString(IAP_FWCRC16).Replace("-", "");
            }
        }

        private void DoUpgrade()
        {
            if (IAP_FWData == null)
                return;

            // Runs on the UI thread: it resets progress and result state, disables the controls,
            // and starts a new BackgroundWorker on each call.
            ProgressBarSetMaximum(IAP_FWData.Length / 16);
            ProgressBarSetValue(0);
            isUpgradeResult = false;
            NowUpgradeResultStr = "";

            GUI_IAPComponentEnable(false);
            BackgroundWorker BGW_DoUpgrade = new BackgroundWorker();
            BGW_DoUpgrade.WorkerReportsProgress = true;
            BGW_DoUpgrade.WorkerSupportsCancellation = true;
            BGW_DoUpgrade.DoWork += BGW_DoUpgrade_DoWork;
            BGW_DoUpgrade.RunWorkerCompleted += BGW_DoUpgrade_RunWorkerCompleted;
            BGW_DoUpgrade.ProgressChanged += BGW_DoUpgrade_ProgressChanged;
            BGW_DoUpgrade.RunWorkerAsync();
        }

        private void BGW_DoUpgrade_DoWork(object sender, DoWorkEventArgs e)
        {
            var work = sender as BackgroundWorker;
            // The timer covers the whole worker run, including the status and key checks, and is
            // read in RunWorkerCompleted.
            Stopwatch.Restart();

            // Check Device status
            if (CheckIAPStatus() == false)
            {
                // Each failed step stores a reason and returns, leaving isUpgradeResult false.
                NowUpgradeResultStr = this.FindResource("IAPCheckStatusFail").ToString();
                return;
            }

            // Change ECDH public key
            if (MainWindow.ChangeECDHPublicKey() == false)
            {
                NowUpgradeResultStr = this.FindResource("ECDHErrorMsg").ToString();
                return;
            }

            // Write Firmware
            int offset = 0;
            while (offset < IAP_FWData.Length)
            {
                // Chunks are 48 bytes with a shorter last one: a 100-byte payload goes out as 48,
                // 48 and 4 bytes, reporting progress 3, 6 and 6.
                int length = (IAP_FWData.Length - offset >= 48) ? 48 : IAP_FWData.Length - offset;
                byte[] tmpBytes = new byte[length];
                Array.Copy(IAP_FWData, offset, tmpBytes, 0, length);

                // A failed chunk stops the transfer; chunks already sent are not undone here.
                if (Command.IAP_WriteFWData(MainWindow._stream, tmpBytes) == false)
                {
                    NowUpgradeResultStr = this.FindResource("CommandCommunicationFail").ToString();
                    return;
                }
                offset += length;
                // The reported value is a block count rather than a percentage, matching the
                // maximum that DoUpgrade set.
                work.ReportProgress(offset / 16);
            }

            // Check Firmware
            if (Command.IAP_CheckFWDataIntegrity(MainWindow._stream, IAP_FWCRC16) == false)
            {
                NowUpgradeResultStr = this.FindResource("CheckDataIntegrityFail").ToString();
                return;
            }

            isUpgradeResult = true;
        }

        private void BGW_DoUpgrade_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after the worker ends. An exception inside DoWork also lands here, with
            // isUpgradeResult false and possibly no reason text, which gives the third log branch.
            Stopwatch.Stop();
            ProgressBarSetValue(0);
            if (isUpgradeResult)
            {
                addLog(this.FindResource("IAPUpgradeSuccess") + "  (" + Stopwatch.Elapsed.TotalMilliseconds.ToString() + " ms)\n");
            }
            else if (NowUpgradeResultStr != "")
            {
                addLog(this.FindResource("IAPUpgradeFail") + "  (" + NowUpgradeResultStr + ")\n");
            }
            else
            {
                addLog(this.FindResource("IAPUpgradeFail") + "\n");
            }
            GUI_IAPComponentEnable(true);
        }

        private void BGW_DoUpgrade_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressBarSetValue(e.ProgressPercentage);
        }

        private bool CheckIAPStatus()
        {
            byte[] recvCmdResult = new byte[64];
            if (Command.DoCommand(MainWindow._stream, Command.CMD.IAP_RequestDeviceStatus, null, null, recvCmdResult) == false)
                return false;

            // Byte 10 of the 64-byte reply holds the device state; only IAP_ENTER counts as ready.
            if (recvCmdResult[10] == (byte)Command.IAP_Device_Status.IAP_ENTER)
                return true;
            else
                return false;
        }

        private bool CheckFWUpgradeVersion()
        {
            try
            {
                // Versions are a one-character prefix followed by a number, with an optional
                // "(...)" suffix that is cut off. Example: device "V1.20(abc)" against file
                // "V1.10" compares 1.20 > 1.10, so the file is rejected as older; equal versions
                // pass.
                string DeviceFWVer = About.FWVersion.Contains("(") ? About.FWVersion.Split('(')[0] : About.FWVersion;
                string LoadFWFWVer = IAP_LoadFW_FWVer.Contains("(") ? IAP_LoadFW_FWVer.Split('(')[0] : IAP_LoadFW_FWVer;

                // A device version containing "?????" skips every check and accepts the file.
                if (About.FWVersion.Contains("?????"))
                    return true;
                if (About.FWVersion == "" || DataProcess.IsDouble(DeviceFWVer.Remove(0, 1)) == false)
                {
                    MessageBox.Show(this.FindResource("IAPCheckDeviceFWVersionFail").ToString());
                    return false;
                }

                if (DataProcess.IsDouble(LoadFWFWVer.Remove(0, 1)) == false)
                {
                    MessageBox.Show(this.FindResource("IAPCheckFWFileFormatFail").ToString());
                    return false;
                }

                // Compared as invariant-culture doubles, so "1.9" counts as newer than "1.10".
                if (Convert.ToDouble(DeviceFWVer.Remove(0, 1), CultureInfo.InvariantCulture) > Convert.ToDouble(LoadFWFWVer.Remove(0, 1), CultureInfo.InvariantCulture))
                {
                    MessageBox.Show(this.FindResource("IAPCheckFWFileVersionOld").ToString());
                    return false;
                }

                return true;
            }
            catch
            {
                // Any exception, such as Remove on an empty file version, is reported as a version
                // check failure.
                MessageBox.Show(this.FindResource("IAPCheckVersionFail").ToString());
                return false;
            }
            
        }

        private void GUI_IAPComponentEnable(bool enable)
        {
            // While an upgrade runs, this disables the canvas and menu and shows the warning
            // label; it reverses all three afterwards.
            Canvas_IAP.IsEnabled = enable;
            Lab_IAP_UpgradeWarning.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
            MenuEnable(enable);
        }

        public void GUI_IAPOperationAreaEnable(bool enable)
        {
            // Clears any loaded file and updates the device label before setting the panel's
            // enabled state through the Dispatcher.
            Clear();
            // Disabling resets BootMode, so the label falls back to the not-found message.
            if (enable == false) BootMode = 0;
            GUI_ShowDeviceName();
            this.Dispatcher.Invoke(() =>
            {
                SP_IAP_OperationArea.IsEnabled = enable;
            });
        }

        private void GUI_ShowDeviceName()
        {
            // Only the upgrade boot mode shows the device name and IAP version; any other value
            // shows the not-found message.
            if (BootMode == (int)IAP_GUI_Ctrl.IAPBootMode.FW_upgrade)
            {
                TB_IAP_DeviceName.Text = this.FindResource("IAPDeviceNameTitle") + " : Secure Writer Device";
                TB_IAP_DeviceName.HorizontalContentAlignment = HorizontalAlignment.Left;
                TB_IAP_Version.Text = "IAP Version : " + IAPVersion;
            }
            else
            {
                TB_IAP_DeviceName.Text = this.FindResource("IAPNoDeviceFound") + ", " + this.FindResource("IAPCheckDeviceMsg");
                TB_IAP_DeviceName.HorizontalContentAlignment = HorizontalAlignment.Center;
                TB_IAP_Version.Text = "";
            }
        }

        private void TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The upgrade button is enabled exactly when a CRC is displayed, which LoadFWFile does
            // only for an accepted file.
            Btn_IAP_Upgrade.IsEnabled = TB_IAP_FWFileCRC16.Text != "";
        }
    }
}

namespace SWriter
{
    /// <summary>
    /// Holds the boot-mode values that IAP compares against its BootMode field.
    /// </summary>
    class IAP_GUI_Ctrl
    {
        /// <summary>
        /// IAP.BootMode, byte 59 of the version reply.
        /// </summary>
        public enum IAPBootMode
        {
            /// <summary>
            /// The only value GUI_ShowDeviceName treats as an attached device ready for upgrade.
            /// </summary>
            FW_upgrade = 2
        }
    }
}
