/*
 * Runs the writer's download and single-action operations on background workers, and drives the IC
 * configuration panel. DoAction checks the device, version, IC and busy state on the UI thread
 * before starting the action worker. Each worker body first confirms the writer is Ready and
 * redoes the ECDH key exchange before any other command on the shared _stream. The download path
 * sends setup commands, writes NVR, firmware and user-data blocks, checks the content and waits
 * for the device's result. Workers pass results back only through NowActionResultStr and
 * isActionResult, which the completion handlers log before clearing isActionBusy. The IC type
 * selection decides which options are shown, and loading a firmware file refills the memory lists
 * and CRC text that unlock the protection options.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Concurrent;

namespace SWriter
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        #region "BGW_Download"
        /// <summary>
        /// Stops at the first failing step and leaves the reason in NowActionResultStr; only
        /// reaching the end sets isActionResult. The order matters: the status check, key exchange,
        /// information, protect password and optional encrypted write key all come before any data
        /// write, and the content check and result wait come after every write.
        /// </summary>
        private void BGW_Download_DoWork(object sender, DoWorkEventArgs e)
        {
            // The sender is cast rather than read from a field, so this body reports progress on
            // whichever BackgroundWorker raised it.
            BackgroundWorker worker = sender as BackgroundWorker;
            // Restarted here and stopped in BGW_Download_WorkCompleted, so the logged time covers
            // the whole download, including the final wait.
            Stopwatch.Restart();

            //Check SWriter Status = Ready
            if (!CheckSWriterStatusReady())
            {
                NowActionResultStr = this.FindResource("StatusNotReadyMsg").ToString();
                return;
            }

            //Change ECDH Publick Key
            if (!ChangeECDHPublicKey())
            {
                NowActionResultStr = this.FindResource("ECDHErrorMsg").ToString();
                return;
            }

            //Send Information
            if (!Command.SendInformation(_stream))
            {
                NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                return;
            }

            //Send Protect Password
            if (!Command.SendProtectPassword(_stream))
            {
                NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                return;
            }

            // The encrypted write key is sent only when that option is set; otherwise the sequence
            // goes straight to the data writes.
            if (ICConfig.EncryptWriteKey)
            {
                //Send Encrypt WriteKey
                if (!Command.SendEncryptWriteKey(_stream))
                {
                    NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                    return;
                }
            }

            //Write private Config
            if (ICConfig.LoadNVRCRC16 != null)
            {
                // NVR (private config) blocks are written only for the SQ7705 ADM/USR types, and
                // only when loading produced an NVR CRC. ICConfig_LoadFWFile clears that CRC
                // before each load.
                if (ICConfig.ICindex == ICIndex.SQ7705_ADM || ICConfig.ICindex == ICIndex.SQ7705_USR)
                {
                    // i is also advanced inside the merge loop, so it ends on the last entry
                    // merged into this write and the next pass starts after it.
                    for (int i = 0; i < ICConfig.MemoryList_NVR.Count; i++)
                    {
                        int address = ICConfig.MemoryList_NVR[i].Address;
                        string data = BitConverter.ToString(ICConfig.MemoryList_NVR[i].Data).Replace("-", "");
                        // Length is in bytes, at two hex characters per byte; a 16-byte entry
                        // gives a 32-character string and a length of 16.
                        int length = data.Length / 2;

                        //Merge In The Continuous Address
                        while (length < 48)
                        {
                            // Merging stops at the last entry or at an address gap. For example,
                            // with a 16-byte entry at 0x100, the next entry is appended only if it
                            // starts at 0x110. The limit is checked before appending, so one write
                            // can exceed 48 bytes: 40 + 16 gives 56.
                            if (i == ICConfig.MemoryList_NVR.Count - 1 || ICConfig.MemoryList_NVR[i + 1].Address != (address + length))
                            {
                                break;
                            }
                            data = data + BitConverter.ToString(ICConfig.MemoryList_NVR[i + 1].Data).Replace("-", "");
                            length = data.Length / 2;
                            i++;
                        }

                        //Write
                        byte[] addressArray = Compute.GetByteArray(Convert.ToString(address, 16).PadLeft(8, '0'));
                        byte[] dataArray = Compute.GetByteArray(data);
                        // The address goes out as an eight-digit hex string (0x1F00 becomes
                        // "00001F00") and the data as the joined hex text. Both pass through
                        // Compute.GetByteArray before the write in NVR mode.
                        if (!Command.WriteData(_stream, addressArray, dataArray, Command.RWMode.NVR))
                        {
                            NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                            return;
                        }

                        //Update UI
                        worker.ReportProgress(i);
                        // Progress is the entry index, not a percent. progressBarCount is
                        // overwritten by the firmware loop, and the user-data loop adds its own
                        // index to whatever value was left.
                        progressBarCount = i;
                    }
                }
            }

            //Write FW
            if (ICConfig.LoadFWFileName != "")
            {
                // Firmware is written only when a successful load recorded a file name. It uses
                // the same merge-and-write pattern as the NVR loop, in FWData mode.
                for (int i = 0; i < ICConfig.MemoryList_FW.Count; i++)
                {
                    int address = ICConfig.MemoryList_FW[i].Address;
                    string data = BitConverter.ToString(ICConfig.MemoryList_FW[i].Data).Replace("-", "");
                    int length = data.Length / 2;

                    //Merge In The Continuous Address
                    while (length < 48)
                    {
                        if (i == ICConfig.MemoryList_FW.Count - 1 || ICConfig.MemoryList_FW[i + 1].Address != (address + length))
                        {
                            break;
                        }
                        data += BitConverter.ToString(ICConfig.MemoryList_FW[i + 1].Data).Replace("-", "");
                        length = data.Length / 2;
                        i++;
                    }

                    //Write
                    byte[] addressArray = Compute.GetByteArray(Convert.ToString(address, 16).PadLeft(8, '0'));
                    byte[] dataArray = Compute.GetByteArray(data);
                    if (!Command.WriteData(_stream, addressArray, dataArray, Command.RWMode.FWData))
                    {
                        NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                        return;
                    }

                    //Update UI
                    worker.ReportProgress(i);
                    progressBarCount = i;
                }
            }

            //Write UserData
            if (ICConfig.LoadUserDataName != "")
            {
                // User data follows the same pattern in UserData mode. Its progress is offset by
                // progressBarCount, and this loop does not update that field.
                for (int i = 0; i < ICConfig.MemoryList_UserData.Count; i++)
                {
                    int address = ICConfig.MemoryList_UserData[i].Address;
                    string data = BitConverter.ToString(ICConfig.MemoryList_UserData[i].Data).Replace("-", "");
                    int length = data.Length / 2;

                    //Merge In The Continuous Address
                    while (length < 48)
                    {
                        if (i == ICConfig.MemoryList_UserData.Count - 1 || ICConfig.MemoryList_UserData[i + 1].Address != (address + length))
                        {
                            break;
                        }
                        data = data + BitConverter.ToString(ICConfig.MemoryList_UserData[i + 1].Data).Replace("-", "");
                        length = data.Length / 2;
                        i++;
                    }

                    //Write
                    byte[] addressArray = Compute.GetByteArray(Convert.ToString(address, 16).PadLeft(8, '0'));
                    byte[] dataArray = Compute.GetByteArray(data);
                    if (!Command.WriteData(_stream, addressArray, dataArray, Command.RWMode.UserData))
                    {
                        NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                        return;
                    }

                    //Update UI
                    worker.ReportProgress(progressBarCount + i);
                }
            }


            //Recv
            byte[] recv = new byte[64];

            //Check Download Content
            if (!Command.CheckDownloadContent(_stream, recv))
            {
                // A failed content check is reported as a data integrity failure rather than a
                // communication failure.
                NowActionResultStr = this.FindResource("CheckDataIntegrityFail").ToString();
                return;
            }

            // Once the content check passes, the bar switches to indeterminate because the
            // remaining wait has no countable steps.
            ProgressBarIsIndeterminate(true);

            //Wait Action Result
            recv = new byte[64];
            int result;
            // With the power-on delay enabled, the wait is 10000 plus ten times PowerOnDelayTime,
            // in RecvFromUSB's timeout units. For example, a PowerOnDelayTime of 150 gives 11500.
            if (ICConfig.PowerOnDelay)
            {
                result = UsbControl.RecvFromUSB(_stream, recv, 10000 + (ICConfig.PowerOnDelayTime * 10));
            }
            else
            {
                result = UsbControl.RecvFromUSB(_stream, recv, 10000);
            }
            // Any non-zero result but a read timeout is a communication failure.
            if (result == (int)UsbControl.HID_RESULT.READ_TIMEOUT)
            {
                NowActionResultStr = this.FindResource("Timeout").ToString();
                return;
            }
            else if (result != 0)
            {
                NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                return;
            }

            // The reply must be a well-formed frame that echoes DoAction in CMD1; anything else
            // counts as a communication failure.
            if (!Command.CheckReceiveCommandFormat(recv) || recv[(int)Command.Index.CMD1] != (byte)Command.CMD.DoAction)
            {
                NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                return;
            }

            // Only failure codes strictly between 16 and 32 are shown by their enum description.
            // Any other failure code leaves NowActionResultStr empty, so the completion handler
            // logs a bare fail line.
            if (recv[(int)Command.Index.DATA1] != (int)Command.ActionResult.Success)
            {
                if (recv[(int)Command.Index.DATA1] > 16 && recv[(int)Command.Index.DATA1] < 32)
                {
                    NowActionResultStr = ((Command.ActionResult)recv[(int)Command.Index.DATA1]).GetEnumDescription();
                }
                return;
            }

            // On success the bar jumps to progressBarMax, the only progress value not taken from a
            // loop index.
            isActionResult = true;
            worker.ReportProgress(progressBarMax);
        }
        /// <summary>
        /// Runs after the worker returns. It logs success with the time if isActionResult is set,
        /// else the stored reason, else a bare fail line. Clearing isActionBusy here is what lets
        /// DoAction accept the next request.
        /// </summary>
        private void BGW_Download_WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Stopwatch.Stop();
            ProgressBarIsIndeterminate(false);
            // The bar is reset after indeterminate mode is switched off, so the next operation
            // starts from zero.
            ProgressBar.Value = 0;

            if (isActionResult)
            {
                AppendLog(this.FindResource("DownloadSuccess").ToString() + "  (" + Stopwatch.Elapsed.TotalMilliseconds.ToString() + " ms)\n");
            }
            else if (NowActionResultStr != "")
            {
                AppendLog(this.FindResource("DownloadFail").ToString() + "  (" + NowActionResultStr + ")\n");
            }
            else
            {
                AppendLog(this.FindResource("DownloadFail").ToString() + "\n");
            }

            isActionBusy = false;
            GUI_MainPageComponentEnable(!isActionBusy);
        }


        #endregion

        #region "BGW_Action"
        /// <summary>
        /// The guards run in order, and any failure shows a message without touching the busy flag
        /// or the result fields. A negative ICindex counts as no IC set. Busy is set before the
        /// worker starts, so a second call is rejected until the completion handler clears it.
        /// </summary>
        private void DoAction(Command.ActionCode actionCode)
        {
            //Device check
            if (_stream == null)
            {
                System.Windows.MessageBox.Show(this.FindResource("DeviceNotExist").ToString());
                return;
            }
            //Software/Firmware version check
            if (About.SWFWVersionCheckResult != About.VersionCheckResult.Pass)
            {
                AppendLog(GetVersionCheckResultString(About.SWFWVersionCheckResult) + "\n");
                System.Windows.MessageBox.Show(GetVersionCheckResultString(About.SWFWVersionCheckResult));
                return;
            }
            //IC Check
            if (ICConfig.ICindex < 0)
            {
                System.Windows.MessageBox.Show(this.FindResource("SetICMsg").ToString());
                return;
            }
            //Busy Check
            if (isActionBusy)
            {
                System.Windows.MessageBox.Show(this.FindResource("BusyNowMsg").ToString());
                return;
            }

            NowActionCode = actionCode;
            NowActionResultStr = "";
            isActionResult = false;
            isActionBusy = true;

            GUI_MainPageComponentEnable(!isActionBusy);
            ProgressBarIsIndeterminate(isActionBusy);

            // A new worker is created for each action. It has no progress handler, so the bar
            // stays indeterminate until BGW_Action_WorkCompleted turns it off.
            BackgroundWorker BGW_Action = new BackgroundWorker();
            BGW_Action.DoWork += new DoWorkEventHandler(BGW_Action_DoWork);
            BGW_Action.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGW_Action_WorkCompleted);
            BGW_Action.RunWorkerAsync();
        }
        /// <summary>
        /// Uses the same status and key-exchange handshake as the download, then asks the device to
        /// confirm the stored data before the action is sent. The result goes back only through
        /// NowActionResultStr and isActionResult.
        /// </summary>
        private void BGW_Action_DoWork(object sender, DoWorkEventArgs e)
        {
            Stopwatch.Restart();

            //Check SWriter Status = Ready
            if (!CheckSWriterStatusReady())
            {
                NowActionResultStr = this.FindResource("StatusNotReadyMsg").ToString();
                return;
            }

            //Change ECDH Public Key
            if (!ChangeECDHPublicKey())
            {
                NowActionResultStr = this.FindResource("ECDHErrorMsg").ToString();
                return;
            }

            //Check Data Integrity
            byte[] recv = new byte[64];
            // A failed integrity check also shows a message box with the PleaseDownloadFirst text,
            // as well as storing the reason for the log.
            if (!Command.CheckDataIntegrity(_stream, recv))
            {
                NowActionResultStr = this.FindResource("CheckDataIntegrityFail").ToString();
                System.Windows.MessageBox.Show(this.FindResource("CheckDataIntegrityFail").ToString() + "\n" + this.FindResource("PleaseDownloadFirst").ToString());
                return;
            }


            //Do Action Command
            //Data = Action Code
            byte[] data = new byte[1] { ((byte)NowActionCode) };
            // The single data byte is the action code that DoAction stored; no address is sent.
            if (!Command.DoCommand(_stream, Command.CMD.DoAction, null, data))
            {
                NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                return;
            }


            //Wait Action Result
            recv = new byte[64];
            int result;
            // The timeout is computed the same way as in the download path: 10000, plus ten times
            // PowerOnDelayTime when the delay is enabled.
            if (ICConfig.PowerOnDelay)
            {
                result = UsbControl.RecvFromUSB(_stream, recv, 10000 + (ICConfig.PowerOnDelayTime * 10));
            }
            else
            {
                result = UsbControl.RecvFromUSB(_stream, recv, 10000);
            }
            if (result == (int)UsbControl.HID_RESULT.READ_TIMEOUT)
            {
                NowActionResultStr = this.FindResource("Timeout").ToString();
                return;
            }
            else if (result != 0)
            {
                NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                return;
            }

            if (!Command.CheckReceiveCommandFormat(recv) || recv[(int)Command.Index.CMD1] != (byte)Command.CMD.DoAction)
            {
                NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                return;
            }

            if (recv[(int)Command.Index.DATA1] != (int)Command.ActionResult.Success)
            {
                // Unlike the download check, any failure code above 32 that is not a multiple of
                // 16 gets its description: 33 qualifies but 48 does not. Codes of 32 and below
                // leave the reason empty.
                if (recv[(int)Command.Index.DATA1] > 32 && recv[(int)Command.Index.DATA1] % 16 != 0)
                {
                    NowActionResultStr = ((Command.ActionResult)recv[(int)Command.Index.DATA1]).GetEnumDescription();
                }
                return;
            }

            isActionResult = true;
        }
        /// <summary>
        /// Logs the action's description with the elapsed time or the failure reason, then clears
        /// busy and the indeterminate bar that DoAction set.
        /// </summary>
        private void BGW_Action_WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Stopwatch.Stop();
            if (isActionResult)
            {
                AppendLog(NowActionCode.GetEnumDescription() + " " + this.FindResource("Success").ToString() + "  (" + Stopwatch.Elapsed.TotalMilliseconds.ToString() + " ms)\n");
            }
            else
            {
                // If building the detailed failure line throws, the catch logs the same line
                // without the reason.
                try
                {
                    if (NowActionResultStr != "")
                    {
                        AppendLog(NowActionCode.GetEnumDescription() + " " + this.FindResource("Fail").ToString() + "  (" + NowActionResultStr + ")\n");
                    }
                    else
                    {
                        AppendLog(NowActionCode.GetEnumDescription() + " " + this.FindResource("Fail").ToString() + "\n");
                    }
                }
                catch
                {
                    AppendLog(NowActionCode.GetEnumDescription() + " " + this.FindResource("Fail").ToString() + "\n");
                }
            }

            isActionBusy = false;
            GUI_MainPageComponentEnable(!isActionBusy);
            ProgressBarIsIndeterminate(isActionBusy);
        }
        #endregion

        /// <summary>
        /// The value is applied as is, so it is a raw entry index or progressBarMax, not a 0–100
        /// percent.
        /// </summary>
        private void BGW_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressBar.Value = e.ProgressPercentage;
        }

        #region "Function"

        /// <summary>
        /// Change The ECDH Public Key, Do Key Exchange
        /// </summary>
        /// <returns></returns>
        public static bool ChangeECDHPublicKey()
        {
            // A fresh key pair is made on every call, so each operation gets a new shared key. X
            // and Y are sent as separate commands numbered 1 and 2, and each reply fills the
            // matching 32-byte peer coordinate buffer. Any exception, including one from the
            // shared-secret step, returns false.
            try
            {
                byte[] peerPubKeyX = new byte[32];
                byte[] peerPubKeyY = new byte[32];

                EncryptUtil.ECDH_GenerateKeyPair();
                //Send ECDH PubKeyX
                if (!Command.SendECDHPublicKey(_stream, 1, EncryptUtil.ECDH_PubKeyX, peerPubKeyX))
                {
                    return false;
                }

                //Send ECDH PubKeyY
                if (!Command.SendECDHPublicKey(_stream, 2, EncryptUtil.ECDH_PubKeyY, peerPubKeyY))
                {
                    return false;
                }

                //Create ECDH Share Key
                byte[] tempKey = EncryptUtil.ECDH_CalculateShareSecret(peerPubKeyX, peerPubKeyY);
                // Only the first 16 bytes of the shared secret become ECDHSecretKey. If tempKey is
                // shorter than 16 bytes, Array.Copy throws and the catch returns false.
                Array.Copy(tempKey, 0, EncryptUtil.ECDHSecretKey, 0, 16);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check SWriter Status Is Ready
        /// </summary>
        /// <returns></returns>
        public static bool CheckSWriterStatusReady()
        {
            // The reply lands in this 64-byte buffer. Ready means DATA2 equals StatusCode.Ready; a
            // failed command or any other status gives false.
            byte[] recv = new byte[64];

            //Send To Check Status
            if (!Command.DoCommand(_stream, Command.CMD.RequestSWriterStatus, null, null, recv))
            {
                return false;
            }

            if (recv[(int)Command.Index.DATA2] == (int)Command.StatusCode.Ready)
            {
                return true;
            }
            return false;
        }

        #endregion

        #region "ICConfig"
        /// <summary>
        /// Passing true keeps the new selection, because resetting SelectedIndex to -1 here would
        /// clear the choice just made. Values are reset before display and enable states are
        /// recalculated.
        /// </summary>
        private void CB_ICType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GUI_ICConfigItemInit(true);
            GUI_ICConfigUpdateDisplay();
            GUI_ICConfigUpdateEnable();
        }
        /// <summary>
        /// Returns every option to its default. Each password clears both its masked and unmasked
        /// boxes and re-masks. Program actions default on, while delays and the program maximum
        /// default off with their default values. The dongle radio is set to the opposite of the
        /// device radio.
        /// </summary>
        private void GUI_ICConfigItemInit(bool skipIndex = false)
        {
            if (skipIndex == false)
            {
                CB_ICType.SelectedIndex = -1;
            }
            CB_BLDisable.IsChecked = false;
            CB_BLPassword.IsChecked = false;
            PB_BLPassword_Mask.Password = "";
            TB_BLPassword_UnMask.Text = "";
            PB_MaskSwitch(PB_BLPassword_Mask, true);
            Btn_BLPassword_MaskSwitch.Visibility = System.Windows.Visibility.Visible;
            CB_OCDDisable.IsChecked = false;
            CB_OCDPassword.IsChecked = false;
            PB_OCDPassword_Mask.Password = "";
            TB_OCDPassword_UnMask.Text = "";
            PB_MaskSwitch(PB_OCDPassword_Mask, true);
            Btn_OCDPassword_MaskSwitch.Visibility = System.Windows.Visibility.Visible;
            CB_ADDisable.IsChecked = false;
            CB_ADPassword.IsChecked = false;
            PB_ADPassword_Mask.Password = "";
            TB_ADPassword_UnMask.Text = "";
            PB_MaskSwitch(PB_ADPassword_Mask, true);
            Btn_ADPassword_MaskSwitch.Visibility = System.Windows.Visibility.Visible;
            CB_LockConfiguration.IsChecked = false;
            CB_LockKeyMemory.IsChecked = false;
            CB_LockSmallZone.IsChecked = false;
            CB_BootOTPSelect.SelectedItem = BootOTPSelection.FWBootKey.GetEnumDescription();
            CB_BootAction.SelectedItem = BootAction.ResetMCU.GetEnumDescription();
            PB_BootKey_Mask.Password = "";
            TB_BootKey_UnMask.Text = "";
            PB_MaskSwitch(PB_BootKey_Mask, true);
            CB_EncryptWriteKey.IsChecked = false;
            PB_EncryptWriteKey_Mask.Password = "";
            TB_EncryptWriteKey_UnMask.Text = "";
            PB_MaskSwitch(PB_EncryptWriteKey_Mask, true);
            Btn_EncryptWriteKey_MaskSwitch.Visibility = System.Windows.Visibility.Visible;
            TB_LoadFWFileName.Text = "";
            TB_LoadFWFileCRC16.Text = "";
            TB_LoadUserDataName.Text = "";
            TB_LoadUserDataCRC16.Text = "";
            TB_LoadNVRCRC16.Text = "";
            CB_ProgMode.SelectedItem = ProgramMode.OCD_4Wire.GetEnumDescription();
            CB_BlankCheck.IsChecked = true;
            CB_Erase.IsChecked = true;
            CB_Write.IsChecked = true;
            CB_Verify.IsChecked = true;
            CB_Buzzer.IsChecked = false;
            CB_PowerOnDelay.IsChecked = false;
            TB_PowerOnDelay.Text = (1.0).ToString();
            CB_OCDDelay.IsChecked = false;
            TB_OCDDelay.Text = ICDefine.DefaultValue_OCDDelayTime.ToString();
            CB_SetProgMaximum.IsChecked = false;
            TB_SetProgMaximum.Text = ICDefine.DefaultValue_ProgramMax.ToString();
            RB_SetProgMax_Device.IsChecked = true;
            RB_SetProgMax_Dongle.IsChecked = !RB_SetProgMax_Device.IsChecked;
        }
        /// <summary>
        /// Derives SelectICindex from the combo's text and uses that IC's DefSup row to show or
        /// collapse each option. Program-action buttons are clickable only when the action is
        /// supported and MainPageDisableProgramAction is false. The action group shows if any of
        /// the four actions is supported.
        /// </summary>
        private void GUI_ICConfigUpdateDisplay()
        {
            SelectICindex = (int)((CB_ICType.SelectedItem != null) ? ICDefine.GetICindex(CB_ICType.SelectedItem.ToString()) : ICIndex.None);
            if (SelectICindex != (int)ICIndex.None)
            {
                Canvas_BLDisable.Visibility = (ICDefine.DefSup[SelectICindex].BLDisable ? Visibility.Visible : Visibility.Collapsed);
                Canvas_BLPassword.Visibility = (ICDefine.DefSup[SelectICindex].BLPassword ? Visibility.Visible : Visibility.Collapsed);
                Canvas_OCDDisable.Visibility = (ICDefine.DefSup[SelectICindex].OCDDisable ? Visibility.Visible : Visibility.Collapsed);
                Canvas_OCDPassword.Visibility = (ICDefine.DefSup[SelectICindex].OCDPassword ? Visibility.Visible : Visibility.Collapsed);
                Canvas_ADDisable.Visibility = (ICDefine.DefSup[SelectICindex].ADDisable ? Visibility.Visible : Visibility.Collapsed);
                Canvas_ADPassword.Visibility = (ICDefine.DefSup[SelectICindex].ADPassword ? Visibility.Visible : Visibility.Collapsed);
                Canvas_LockConfiguration.Visibility = (ICDefine.DefSup[SelectICindex].LockConfiguration ? Visibility.Visible : Visibility.Collapsed);
                Canvas_LockKeyMemory.Visibility = (ICDefine.DefSup[SelectICindex].LockKeyMemory ? Visibility.Visible : Visibility.Collapsed);
                Canvas_LockSmallZone.Visibility = (ICDefine.DefSup[SelectICindex].LockSmallZone ? Visibility.Visible : Visibility.Collapsed);
                Canvas_LoadFW.Visibility = (ICDefine.DefSup[SelectICindex].LoadFWFile ? Visibility.Visible : Visibility.Collapsed);
                Canvas_LoadUserData.Visibility = (ICDefine.DefSup[SelectICindex].LoadUserData ? Visibility.Visible : Visibility.Collapsed);
                Canvas_BootOTPSelect.Visibility = (ICDefine.DefSup[SelectICindex].BootOTPSelection ? Visibility.Visible : Visibility.Collapsed);
                Canvas_BootAction.Visibility = (ICDefine.DefSup[SelectICindex].BootAction ? Visibility.Visible : Visibility.Collapsed);
                Canvas_BootKey.Visibility = (ICDefine.DefSup[SelectICindex].BootKey ? Visibility.Visible : Visibility.Collapsed);
                Canvas_EncryptWriteKey.Visibility = (ICDefine.DefSup[SelectICindex].EncryptWriteKey ? Visibility.Visible : Visibility.Collapsed);
                Btn_BlankCheck.IsHitTestVisible = ICDefine.DefSup[SelectICindex].BlankCheck && !ICDefine.DefSup[SelectICindex].MainPageDisableProgramAction;
                Btn_Erase.IsHitTestVisible = ICDefine.DefSup[SelectICindex].Erase && !ICDefine.DefSup[SelectICindex].MainPageDisableProgramAction;
                Btn_Write.IsHitTestVisible = ICDefine.DefSup[SelectICindex].Write && !ICDefine.DefSup[SelectICindex].MainPageDisableProgramAction;
                Btn_Verify.IsHitTestVisible = ICDefine.DefSup[SelectICindex].Verify && !ICDefine.DefSup[SelectICindex].MainPageDisableProgramAction;
                Canvas_ProgramMode.Visibility = (ICDefine.DefSup[SelectICindex].ProgramModeEnable ? Visibility.Visible : Visibility.Collapsed);
                Canvas_ProgramAction.Visibility = ((ICDefine.DefSup[SelectICindex].BlankCheck || ICDefine.DefSup[SelectICindex].Erase || ICDefine.DefSup[SelectICindex].Write || ICDefine.DefSup[SelectICindex].Verify) ? Visibility.Visible : Visibility.Collapsed);
                CB_BlankCheck.Visibility = (ICDefine.DefSup[SelectICindex].BlankCheck ? Visibility.Visible : Visibility.Collapsed);
                CB_Erase.Visibility = (ICDefine.DefSup[SelectICindex].Erase ? Visibility.Visible : Visibility.Collapsed);
                CB_Write.Visibility = (ICDefine.DefSup[SelectICindex].Write ? Visibility.Visible : Visibility.Collapsed);
                CB_Verify.Visibility = (ICDefine.DefSup[SelectICindex].Verify ? Visibility.Visible : Visibility.Collapsed);
                return;
            }
            // With no IC, every child of WP_ICConfig is hidden, so each child must be a Canvas or
            // the cast throws. The type selector is then shown again so an IC can still be picked.
            // Hidden keeps layout space, unlike the Collapsed used above.
            foreach (object obj in WP_ICConfig.Children)
            {
                ((Canvas)obj).Visibility = Visibility.Hidden;
            }
            Canvas_ICType.Visibility = Visibility.Visible;
            Btn_BlankCheck.IsHitTestVisible = false;
            Btn_Erase.IsHitTestVisible = false;
            Btn_Write.IsHitTestVisible = false;
            Btn_Verify.IsHitTestVisible = false;
            Canvas_ProgramMode.Visibility = Visibility.Hidden;
            Canvas_ProgramAction.Visibility = Visibility.Hidden;
            CB_BlankCheck.Visibility = Visibility.Hidden;
            CB_Erase.Visibility = Visibility.Hidden;
            CB_Write.Visibility = Visibility.Hidden;
            CB_Verify.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// A non-empty CRC text box means the matching file loaded, since those boxes are filled
        /// only on a successful load and emptied on reset. In read-only mode nothing here changes.
        /// </summary>
        private void GUI_ICConfigUpdateEnable()
        {
            if (!isLoadFileReadOnly)
            {
                // For SQ7708_C, the boot-loader and OCD options unlock with either file, and the
                // AD options keep their current state. Other types need the firmware file.
                if (SelectICindex == (int)ICIndex.SQ7708_C)
                {
                    Canvas_BLDisable.IsEnabled = (TB_LoadFWFileCRC16.Text != "" || TB_LoadUserDataCRC16.Text != "");
                    Canvas_BLPassword.IsEnabled = (TB_LoadFWFileCRC16.Text != "" || TB_LoadUserDataCRC16.Text != "");
                    Canvas_OCDDisable.IsEnabled = (TB_LoadFWFileCRC16.Text != "" || TB_LoadUserDataCRC16.Text != "");
                    Canvas_OCDPassword.IsEnabled = (TB_LoadFWFileCRC16.Text != "" || TB_LoadUserDataCRC16.Text != "");
                }
                else
                {
                    Canvas_BLDisable.IsEnabled = TB_LoadFWFileCRC16.Text != "";
                    Canvas_BLPassword.IsEnabled = TB_LoadFWFileCRC16.Text != "";
                    Canvas_OCDDisable.IsEnabled = TB_LoadFWFileCRC16.Text != "";
                    Canvas_OCDPassword.IsEnabled = TB_LoadFWFileCRC16.Text != "";
                    Canvas_ADDisable.IsEnabled = TB_LoadFWFileCRC16.Text != "";
                    Canvas_ADPassword.IsEnabled = TB_LoadFWFileCRC16.Text != "";
                }
                // The lock options and the encrypted write key need user data to be loaded.
                Canvas_LockConfiguration.IsEnabled = TB_LoadUserDataCRC16.Text != "";
                Canvas_LockKeyMemory.IsEnabled = TB_LoadUserDataCRC16.Text != "";
                Canvas_LockSmallZone.IsEnabled = TB_LoadUserDataCRC16.Text != "";
                Canvas_EncryptWriteKey.IsEnabled = TB_LoadUserDataCRC16.Text != "";

                // For the SQ7710 and SQ7711 USR types, user data can be loaded only after
                // firmware.
                if (SelectICindex == (int)ICIndex.SQ7710_USR || SelectICindex == (int)ICIndex.SQ7711_USR)
                {
                    Canvas_LoadUserData.IsEnabled = TB_LoadFWFileCRC16.Text != "";
                }
                else
                {
                    Canvas_LoadUserData.IsEnabled = true;
                }
            }
        }
        /// <summary>
        /// Lets the user pick a file, clears the previous firmware and NVR state, and decodes the
        /// file. On success it shows the name and CRCs; on failure the state stays cleared and the
        /// reason is logged.
        /// </summary>
        private void ICConfig_LoadFWFile()
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            // SQ7705 types take tar archives; other types take the Intel hex variants.
            if (CB_ICType.Text.Contains("SQ7705"))
            {
                openFileDialog.Filter = "Tar Files |*.tar";
            }
            else
            {
                openFileDialog.Filter = "Intel Hex File |*.h16;*.h128;*.h240";
            }
            if (openFileDialog.ShowDialog() == true)
            {
                // Cleared before decoding so a failed load cannot leave an earlier file's data,
                // name or CRC behind.
                TB_LoadFWFileName.Text = TB_LoadFWFileCRC16.Text = TB_LoadNVRCRC16.Text = "";
                ICConfig.LoadFWFileName = "";
                ICConfig.LoadFWFileCRC16 = null;
                ICConfig.LoadNVRCRC16 = null;
                ICConfig.MemoryList_FW.Clear();
                ICConfig.MemoryList_NVR.Clear();

                byte[] raw;
                DataProcess.DecoderResult dataDecoderResult = DataProcess.DecoderResult.OthersError;
                FileStream fileStream = File.Open(openFileDialog.FileName, FileMode.Open, FileAccess.Read);
                BinaryReader binaryReader = new BinaryReader(fileStream);
                // The whole file is read, and a UTF-8 text copy is kept for the hex decoder; the
                // tar decoder uses the bytes.
                byte[] byteData = binaryReader.ReadBytes((int)fileStream.Length);
                string fileData = Encoding.UTF8.GetString(byteData);
                binaryReader.Close();

                try
                {
                    // Decryption is tried with the default key and pin. If it returns data, both
                    // the byte and text forms are replaced, with the text trimmed. A null result
                    // or an exception keeps the file contents as read.
                    raw = DataProcess.FileDecrypt(fileData, EncryptUtil.fileDefaultKey, EncryptUtil.fileDefaultPin);
                    if (raw != null)
                    {
                        byteData = raw;
                        fileData = Encoding.UTF8.GetString(raw).Trim();
                    }
                }
                catch
                {

                }

                // The decoder is chosen by extension, compared in upper case so letter case does
                // not matter; an unknown extension is a format error.
                if (openFileDialog.FileName.ToUpper().EndsWith(".H16") || openFileDialog.FileName.ToUpper().EndsWith(".H128") || openFileDialog.FileName.ToUpper().EndsWith(".H240"))
                {
                    dataDecoderResult = DataProcess.DataDecoder_Hex(fileData);
                }
                else if (openFileDialog.FileName.ToUpper().EndsWith(".TAR"))
                {
                    dataDecoderResult = DataProcess.DataDecoder_Tar(byteData);
                }
                else
                {
                    dataDecoderResult = DataProcess.DecoderResult.FormatError;
                }

                if (dataDecoderResult == DataProcess.DecoderResult.Success)
                {
                    AppendLog(this.FindResource("LoadFileSuccessMsg").ToString() + " (" + openFileDialog.FileName + ")\n");
                    TB_LoadFWFileName.Text = ICConfig.LoadFWFileName = System.IO.Path.GetFileName(openFileDialog.FileName);
                    // The CRC fields were cleared above, so any value shown here was set during
                    // the decode; a null CRC leaves its text box empty.
                    TB_LoadFWFileCRC16.Text = ((ICConfig.LoadFWFileCRC16 != null) ? (" CRC16: 0x" + BitConverter.ToString(ICConfig.LoadFWFileCRC16).Replace("-", "")) : "");
                    TB_LoadNVRCRC16.Text = ((ICConfig.LoadNVRCRC16 != null) ? (this.FindResource("PrivCfgCRC16").ToString() + ": 0x" + BitConverter.ToString(ICConfig.LoadNVRCRC16).Replace("-", "")) : "");
                }
                else if (dataDecoderResult == DataProcess.DecoderResult.LengthError)
                {
                    AppendLog(this.FindResource("LoadFileLengthErrorMsg").ToString() + "\n");
                }
                else if (dataDecoderResult == DataProcess.DecoderResult.FormatError)
                {
                    AppendLog(this.FindResource("LoadFileFormatErrorMsg").ToString() + "\n");
                }
                else if (dataDecoderResult == DataProcess.DecoderResult.OthersError)
                {
                    AppendLog(this.FindResource("LoadFileOthersErrorMsg").ToString() + "\n");
                }
            }
        }
        #endregion
    }
}
