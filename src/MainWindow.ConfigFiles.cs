/*
 * Manages IC configuration in the main window. It loads user-data files into the shared ICConfig
 * object and copies ICConfig to and from the GUI controls in both directions. It also checks the
 * form on the selected tab and saves and loads encrypted .swcf configuration files. A saved file
 * is the DoSaveFileEncoder output plus a 64-hex-character random trailer whose low bits carry four
 * flags, all AES-256-CBC encrypted under fileDefaultKey and written as hex. Loading reverses this,
 * and in protect mode it also needs a connected device, a PIN, an ECDH key change and a device or
 * dongle key in FileEncryptDeviceKey. A device version check runs on a BackgroundWorker while a
 * modal connection window is shown.
 */
using System;
using System.Dynamic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows.Markup;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using static SWriter.IAP;
using static SWriter.DataProcess;
using static SWriter.ICDefine;
using static SWriter.Command;
using static SWriter.EncryptUtil;
using static SWriter.SQLog;
using static SWriter.IAP_GUI_Ctrl;
using System.ComponentModel.Design;
using System.Security.Principal;
using System.Windows.Controls.Primitives;
using System.Windows.Automation.Peers;
using HidSharp;
using System.Runtime.CompilerServices;
using static SWriter.MainWindow;
using static System.Net.Mime.MediaTypeNames;
using System.Data;
using System.Runtime.Versioning;
using System.Security.Policy;
using Microsoft.Win32;

namespace SWriter
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loads a user-data file into ICConfig.MemoryList_UserData. SQ7101/7103/7515 and
        /// SQ7131/7133/7135 types offer *.jsfw, and every other type offers *.txt. The content is
        /// first decrypted with the default key and PIN. If that returns null or throws, the raw
        /// text is used as read. The decoder is chosen by file extension, and the DecoderResult
        /// picks which log message is written. The file name and CRC16 are shown only on success.
        /// </summary>
        private void ICConfig_LoadUserDataFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            if (CB_ICType.Text.Contains(ICIndex.SQ7101.ToString()) || CB_ICType.Text.Contains(ICIndex.SQ7103.ToString()) || CB_ICType.Text.Contains(ICIndex.SQ7515.ToString()))
            {
                openFileDialog.Filter = "User Data Files |*.jsfw";
            }
            else if (CB_ICType.Text.Contains(ICIndex.SQ7131.ToString()) || CB_ICType.Text.Contains(ICIndex.SQ7133.ToString()) || CB_ICType.Text.Contains(ICIndex.SQ7135.ToString()))
            {
                openFileDialog.Filter = "User Data Files |*.jsfw";
            }
            else
            {
                openFileDialog.Filter = "User Data Files |*.txt";
            }

            if (openFileDialog.ShowDialog() == true)
            {
                // Earlier user-data state is cleared before the new file is read, so a failed
                // decode leaves no stale data or CRC behind.
                TB_LoadUserDataName.Text = "";
                TB_LoadUserDataCRC16.Text = "";
                ICConfig.LoadUserDataName = "";
                ICConfig.LoadUserDataCRC16 = null;
                ICConfig.MemoryList_UserData.Clear();

                FileStream stream = File.Open(openFileDialog.FileName, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(stream);
                // Reads the whole file at once; the long length is cast to int for ReadBytes.
                byte[] fileData = reader.ReadBytes((int)(stream.Length));
                string content = Encoding.UTF8.GetString(fileData);
                reader.Close();

                // Decryption errors are swallowed on purpose, so content that is not encrypted
                // continues as the plain UTF-8 text read above.
                try
                {
                    byte[]? decryptData = FileDecrypt(content, fileDefaultKey, fileDefaultPin);
                    if (decryptData != null)
                    {
                        content = Encoding.UTF8.GetString(decryptData).Trim();
                    }
                }
                catch { }

                // Starts as FormatError, so a file whose name ends in neither .jsfw nor .txt is
                // reported as a format error without being decoded.
                DecoderResult ret = DecoderResult.FormatError;
                if (openFileDialog.FileName.ToUpper().EndsWith(".JSFW"))
                {
                    // A .jsfw file goes to the SQ713x decoder only for SQ7131/7133/7135. Every
                    // other IC type, including ones the filter did not offer .jsfw for, uses the
                    // SQ710x decoder.
                    if (CB_ICType.Text.Contains(ICIndex.SQ7131.ToString()) || CB_ICType.Text.Contains(ICIndex.SQ7133.ToString()) || CB_ICType.Text.Contains(ICIndex.SQ7135.ToString()))
                    {
                        ret = DataDecoder_UserData_SQ713x(content, GetICindex(CB_ICType.SelectedItem.ToString()));
                    }
                    else
                    {
                        ret = DataDecoder_UserData_SQ710x(content, GetICindex(CB_ICType.SelectedItem.ToString()));
                    }
                }
                else if (openFileDialog.FileName.ToUpper().EndsWith(".TXT"))
                {
                    ret = DataDecoder_UserData_Txt(content);
                }

                if (ret == DecoderResult.Success)
                {
                    AppendLog(this.FindResource("LoadFileSuccessMsg")?.ToString() + " (" + openFileDialog.FileName + ")\n", (int)LogLevel.Info);
                    TB_LoadUserDataName.Text = ICConfig.LoadUserDataName = Path.GetFileName(openFileDialog.FileName);
                    // The CRC bytes are shown as hex with the dashes removed, so {0x12, 0xAB}
                    // becomes " CRC16: 0x12AB". An empty text means no user data is loaded, and
                    // SetICConfigFromGUI and GUI_CheckUserConfigContentFormat both test for that.
                    TB_LoadUserDataCRC16.Text = ICConfig.LoadUserDataCRC16 != null ? " CRC16: 0x" + BitConverter.ToString(ICConfig.LoadUserDataCRC16).Replace("-", "") : "";
                }
                else if (ret == DecoderResult.LengthError)
                {
                    AppendLog(this.FindResource("LoadFileLengthErrorMsg")?.ToString() + "\n", (int)LogLevel.Info);
                }
                else if (ret == DecoderResult.FormatError)
                {
                    AppendLog(this.FindResource("LoadFileFormatErrorMsg")?.ToString() + "\n", (int)LogLevel.Info);
                }
                else if(ret == DecoderResult.AddressError)
                {
                    AppendLog(this.FindResource("LoadFileAddressErrorMsg")?.ToString() + "\n", (int)LogLevel.Info);
                }
                else if (ret == DecoderResult.OthersError)
                {
                    AppendLog(this.FindResource("LoadFileOthersErrorMsg")?.ToString() + "\n", (int)LogLevel.Info);
                }
                else if (ret == DecoderResult.ICTypeAndConfigNotMatch)
                {
                    AppendLog(this.FindResource("LoadFileICTypeAndConfigNotMatch")?.ToString() + "\n", (int)LogLevel.Info);
                }
            }
        }

        /// <summary>
        /// Copies the GUI into ICConfig. Each IC feature is read from its control only when the
        /// DefineSupport entry for the selected IC allows it. Otherwise it is forced to false, None
        /// or an empty string, so settings for unsupported features never reach ICConfig. With no
        /// IC selected, the whole config is cleared and nothing else is read.
        /// </summary>
        private void SetICConfigFromGUI()
        {
            if (CB_ICType.SelectedItem == null)
            {
                ICConfig.Clear();
                return;
            }

            //Get Value
            ICConfig.ICindex = GetICindex(CB_ICType.SelectedItem.ToString());
            // Support flags for the selected IC, indexed by the ICIndex value; every gated field
            // below depends on this entry.
            DefineSupport DefSup = ICDefine.DefSup[(int)ICConfig.ICindex];
            ICConfig.BLDisable = DefSup.BLDisable ? CB_BLDisable.IsChecked.Value : false;
            ICConfig.BLPassword = DefSup.BLPassword ? CB_BLPassword.IsChecked.Value : false;
            // Password text is stored upper-cased and only when its checkbox is on. An unchecked
            // password always stores an empty string.
            ICConfig.BLPasswordContent = ICConfig.BLPassword ? PB_BLPassword_Mask.Password.ToUpper() : "";
            ICConfig.OCDDisable = DefSup.OCDDisable ? CB_OCDDisable.IsChecked.Value : false;
            ICConfig.OCDPassword = DefSup.OCDPassword ? CB_OCDPassword.IsChecked.Value : false;
            ICConfig.OCDPasswordContent = ICConfig.OCDPassword ? PB_OCDPassword_Mask.Password.ToUpper() : "";
            ICConfig.ADDisable = DefSup.ADDisable ? CB_ADDisable.IsChecked.Value : false;
            ICConfig.ADPassword = DefSup.ADPassword ? CB_ADPassword.IsChecked.Value : false;
            ICConfig.ADPasswordContent = ICConfig.ADPassword ? PB_ADPassword_Mask.Password.ToUpper() : "";
            ICConfig.LockConfiguration = DefSup.LockConfiguration ? CB_LockConfiguration.IsChecked.Value : false;
            ICConfig.LockKeyMemory = DefSup.LockKeyMemory ? CB_LockKeyMemory.IsChecked.Value : false;
            ICConfig.LockSmallZone = DefSup.LockSmallZone ? CB_LockSmallZone.IsChecked.Value : false;
            // The boot OTP, boot action and boot key flags come straight from the support table,
            // not from a checkbox, so they are on whenever the IC supports them.
            ICConfig.BootOTPSelection = DefSup.BootOTPSelection;
            // SelectedItem.ToString() throws if the combo box has no selection while the IC
            // supports this feature.
            ICConfig.BootOTPSelectionValue = ICConfig.BootOTPSelection ? GetBootOTPSelection(CB_BootOTPSelect.SelectedItem.ToString()) : BootOTPSelection.None;
            ICConfig.BootAction = DefSup.BootAction;
            ICConfig.BootActionValue = ICConfig.BootAction ? GetBootAction(CB_BootAction.SelectedItem.ToString()) : BootAction.None;
            ICConfig.BootKey = DefSup.BootKey;
            ICConfig.BootKeyContent = ICConfig.BootKey ? PB_BootKey_Mask.Password.ToUpper() : "";
            ICConfig.EncryptWriteKey = DefSup.EncryptWriteKey ? CB_EncryptWriteKey.IsChecked.Value : false;
            ICConfig.EncryptWriteKeyContent = ICConfig.EncryptWriteKey ? PB_EncryptWriteKey_Mask.Password.ToUpper() : "";
            // An empty FW CRC text box is the signal that no firmware file is loaded. The FW and
            // NVR memory lists, file name and both CRCs are then dropped from ICConfig.
            if (TB_LoadFWFileCRC16.Text == "")
            {
                ICConfig.MemoryList_FW.Clear();
                ICConfig.MemoryList_NVR.Clear();
                ICConfig.LoadFWFileName = "";
                ICConfig.LoadFWFileCRC16 = null;
                ICConfig.LoadNVRCRC16 = null;
            }
            // Same rule for user data: no CRC text means no loaded user-data file.
            if (TB_LoadUserDataCRC16.Text == "")
            {
                ICConfig.MemoryList_UserData.Clear();
                ICConfig.LoadUserDataName = "";
                ICConfig.LoadUserDataCRC16 = null;
            }
            // This is None when the IC has no program mode. The reverse mapping in
            // SetGUIFromICConfig shows an empty selection for ProgramMode.None.
            ICConfig.ProgMode = DefSup.ProgramModeEnable ? GetProgramMode(CB_ProgMode.SelectedItem.ToString()) : ProgramMode.None;
            ICConfig.ProgAction_BlankCheck =   DefSup.BlankCheck ? CB_BlankCheck.IsChecked.Value : false;
            ICConfig.ProgAction_Erase =        DefSup.Erase              ? CB_Erase.IsChecked.Value      : false;
            ICConfig.ProgAction_Write =        DefSup.Write              ? CB_Write.IsChecked.Value      : false;
            ICConfig.ProgAction_Verify =       DefSup.Verify             ? CB_Verify.IsChecked.Value     : false;
            // Buzzer and the delay/limit options are not gated by the support table and are always
            // taken from their controls.
            ICConfig.Buzzer =                  CB_Buzzer.IsChecked.Value;
            ICConfig.PowerOnDelay =            CB_PowerOnDelay.IsChecked.Value;
            ICConfig.PowerOnDelayTime =        ICConfig.PowerOnDelay ? (Int32)(Convert.ToDouble(TB_PowerOnDelay.Text) * 100) : DefaultValue_PoweronDelayTime;
            ICConfig.OCDDelay =                CB_OCDDelay.IsChecked.Value;
            ICConfig.OCDDelayTime =            ICConfig.OCDDelay ? Convert.ToInt32(TB_OCDDelay.Text) : DefaultValue_OCDDelayTime;
            ICConfig.SetProgMax =              CB_SetProgMaximum.IsChecked.Value;
            // Thousands separators are removed before parsing, so "1,000" is stored as 1000.
            ICConfig.ProgMax =                 ICConfig.SetProgMax ? Convert.ToInt32(TB_SetProgMaximum.Text.Replace(",","")) : DefaultValue_ProgramMax;
            // When no program limit is set, the counter source is stored as device.
            ICConfig.ProgMax_CounterIsDevice = ICConfig.SetProgMax ? (bool)RB_SetProgMax_Device.IsChecked : true;
        }

        /// <summary>
        /// Writes every ICConfig field back into the controls, the reverse of SetICConfigFromGUI.
        /// It is used after a config file is loaded. Each password box is filled and then passed to
        /// PB_MaskSwitch. Its show/hide button is collapsed when the matching IsLoad flag is set.
        /// </summary>
        private void SetGUIFromICConfig()
        {
            // The IC combo box is selected by the Name from the support table for
            // ICConfig.ICindex.
            CB_ICType.SelectedItem = DefSup[(int)ICConfig.ICindex].Name;

            PB_BLPassword_Mask.Password = ICConfig.BLPasswordContent;
            PB_MaskSwitch(PB_BLPassword_Mask);
            // The mask switch button is hidden for a password that came from a loaded file, and
            // shown otherwise.
            Btn_BLPassword_MaskSwitch.Visibility = (ICConfig.BLPasswordIsLoad) ? Visibility.Collapsed : Visibility.Visible;
            CB_BLDisable.IsChecked = ICConfig.BLDisable;
            CB_BLPassword.IsChecked = ICConfig.BLPassword;

            PB_OCDPassword_Mask.Password = ICConfig.OCDPasswordContent;
            PB_MaskSwitch(PB_OCDPassword_Mask);
            Btn_OCDPassword_MaskSwitch.Visibility = (ICConfig.OCDPasswordIsLoad) ? Visibility.Collapsed : Visibility.Visible;
            CB_OCDDisable.IsChecked = ICConfig.OCDDisable;
            CB_OCDPassword.IsChecked = ICConfig.OCDPassword;

            PB_ADPassword_Mask.Password = ICConfig.ADPasswordContent;
            PB_MaskSwitch(PB_ADPassword_Mask);
            Btn_ADPassword_MaskSwitch.Visibility = (ICConfig.ADPasswordIsLoad) ? Visibility.Collapsed : Visibility.Visible;
            CB_ADDisable.IsChecked = ICConfig.ADDisable;
            CB_ADPassword.IsChecked = ICConfig.ADPassword;

            CB_LockConfiguration.IsChecked = ICConfig.LockConfiguration;
            CB_LockKeyMemory.IsChecked = ICConfig.LockKeyMemory;
            CB_LockSmallZone.IsChecked = ICConfig.LockSmallZone;

            // The boot combo boxes are selected by the enum description text, so the items must
            // match GetEnumDescription output exactly.
            CB_BootOTPSelect.SelectedItem = ICConfig.BootOTPSelectionValue.GetEnumDescription();
            CB_BootAction.SelectedItem = ICConfig.BootActionValue.GetEnumDescription();
            PB_BootKey_Mask.Password = ICConfig.BootKeyContent;
            PB_MaskSwitch(PB_BootKey_Mask);
            Btn_BootKey_MaskSwitch.Visibility = (ICConfig.BootKeyIsLoad) ? Visibility.Collapsed : Visibility.Visible;

            // The AES-256 checkbox is set only when the key text is 64 characters (32 bytes at two
            // characters each). A 32-character key leaves it unchecked, and the form check then
            // treats it as the 16-byte case.
            CB_EncryptWriteKey_IsAES256.IsChecked = (ICConfig.EncryptWriteKeyContent.Length == 32 * 2);
            PB_EncryptWriteKey_Mask.Password = ICConfig.EncryptWriteKeyContent;
            PB_MaskSwitch(PB_EncryptWriteKey_Mask);
            Btn_EncryptWriteKey_MaskSwitch.Visibility = (ICConfig.EncryptWriteKeyIsLoad) ? Visibility.Collapsed : Visibility.Visible;
            CB_EncryptWriteKey.IsChecked = ICConfig.EncryptWriteKey;

            TB_LoadFWFileName.Text = ICConfig.LoadFWFileName;
            TB_LoadFWFileCRC16.Text = ICConfig.LoadFWFileCRC16 != null ? " CRC16: 0x" + BitConverter.ToString(ICConfig.LoadFWFileCRC16).Replace("-", "") : "";
            TB_LoadUserDataName.Text = ICConfig.LoadUserDataName;
            TB_LoadUserDataCRC16.Text = ICConfig.LoadUserDataCRC16 != null ? " CRC16: 0x" + BitConverter.ToString(ICConfig.LoadUserDataCRC16).Replace("-", "") : "";
            // The NVR CRC uses a resource label instead of the fixed " CRC16" prefix; a null CRC
            // gives empty text.
            TB_LoadNVRCRC16.Text = ICConfig.LoadNVRCRC16 != null ? this.FindResource("PrivCfgCRC16")?.ToString() + ": 0x" + BitConverter.ToString(ICConfig.LoadNVRCRC16).Replace("-", "") : "";

            CB_ProgMode.SelectedItem = ICConfig.ProgMode != ProgramMode.None ? ICConfig.ProgMode.GetEnumDescription() : "";
            CB_BlankCheck.IsChecked = ICConfig.ProgAction_BlankCheck;
            CB_Erase.IsChecked = ICConfig.ProgAction_Erase;
            CB_Write.IsChecked = ICConfig.ProgAction_Write;
            CB_Verify.IsChecked = ICConfig.ProgAction_Verify;
            CB_Buzzer.IsChecked = ICConfig.Buzzer;
            // Reverses the ×100 scaling, for example 150 is shown as "1.5".
            TB_PowerOnDelay.Text = (ICConfig.PowerOnDelayTime / 100.0).ToString();
            CB_PowerOnDelay.IsChecked = ICConfig.PowerOnDelay;
            TB_OCDDelay.Text = ICConfig.OCDDelayTime.ToString();
            CB_OCDDelay.IsChecked = ICConfig.OCDDelay;
            TB_SetProgMaximum.Text = ICConfig.ProgMax.ToString();
            CB_SetProgMaximum.IsChecked = ICConfig.SetProgMax;
            RB_SetProgMax_Device.IsChecked = ICConfig.ProgMax_CounterIsDevice;
            // The dongle radio button is set to the opposite of the device button. A null device
            // state is copied as null instead of being inverted.
            RB_SetProgMax_Dongle.IsChecked = (RB_SetProgMax_Device.IsChecked == null) ? null : !((bool)RB_SetProgMax_Device.IsChecked);
        }

        /// <summary>
        /// Checks the form on the selected tab only and returns the first rule that fails, or Pass.
        /// Any other tab always passes. Input controls are expected to hold the string "Pass" in
        /// Tag when their content is valid. A null Tag on a checked control throws at ToString.
        /// </summary>
        private CheckConfigContentResult GUI_CheckUserConfigContentFormat()
        {
            if (TabCon.SelectedItem == Tab_ICConfig)
            {
                if (CB_ICType.SelectedIndex == -1)
                {
                    return CheckConfigContentResult.ICTypeNull;
                }
                else if (CB_BLPassword.IsChecked == true && PB_BLPassword_Mask.Tag.ToString() != "Pass")
                {
                    return CheckConfigContentResult.BLPasswordNG;
                }
                else if (CB_OCDPassword.IsChecked == true && PB_OCDPassword_Mask.Tag.ToString() != "Pass")
                {
                    return CheckConfigContentResult.OCDPasswordNG;
                }
                else if (CB_ADPassword.IsChecked == true && PB_ADPassword_Mask.Tag.ToString() != "Pass")
                {
                    return CheckConfigContentResult.ADPasswordNG;
                }
                else if (CB_ICType.Text.Contains("SQ7705") && PB_BootKey_Mask.Tag.ToString() != "Pass")
                {
                    return CheckConfigContentResult.BootKeyNG;
                }
                else if (CB_EncryptWriteKey.IsChecked == true && PB_EncryptWriteKey_Mask.Tag.ToString() != "Pass")
                {
                    // The error names the required key length from the AES-256 checkbox: 32 bytes
                    // when checked, 16 bytes otherwise.
                    if (CB_EncryptWriteKey_IsAES256.IsChecked == true)
                    {
                        return CheckConfigContentResult.EncryptWriteKeyNG_32Byte;
                    }
                    else  //AES128
                    {
                        return CheckConfigContentResult.EncryptWriteKeyNG_16Byte;
                    }
                }
                else if (TB_LoadFWFileCRC16.Text == string.Empty && TB_LoadUserDataCRC16.Text == string.Empty)
                {
                    if (Canvas_LoadFW.Visibility == Visibility.Visible && Canvas_LoadUserData.Visibility == Visibility.Visible)
                    {
                        return CheckConfigContentResult.BothFileNull;
                    }
                    else if (Canvas_LoadFW.Visibility == Visibility.Visible)
                    {
                        return CheckConfigContentResult.FWFileNull;
                    }
                    else if (Canvas_LoadUserData.Visibility == Visibility.Visible)
                    {
                        return CheckConfigContentResult.UserDataFileNull;
                    }
                }
            }
            else if (TabCon.SelectedItem == Tab_Option)
            {
                if (CB_PowerOnDelay.IsChecked == true && TB_PowerOnDelay.Tag.ToString() != "Pass")
                {
                    return CheckConfigContentResult.PowerOnDelayNG;
                }
                else if (CB_OCDDelay.IsChecked == true && TB_OCDDelay.Tag.ToString() != "Pass")
                {
                    return CheckConfigContentResult.OCDDelayNG;
                }
                else if (CB_SetProgMaximum.IsChecked == true && TB_SetProgMaximum.Tag.ToString() != "Pass")
                {
                    return CheckConfigContentResult.SetProgMaxNG;
                }
                else if (Canvas_ProgramAction.Visibility == Visibility.Visible)
                {
                    // A hidden action checkbox counts as not selected. The error is returned only
                    // when no visible action is checked.
                    if ((CB_BlankCheck.IsChecked == false || CB_BlankCheck.Visibility != Visibility.Visible) &&
                        (CB_Erase.IsChecked == false || CB_Erase.Visibility != Visibility.Visible) &&
                        (CB_Write.IsChecked == false || CB_Write.Visibility != Visibility.Visible) &&
                        (CB_Verify.IsChecked == false || CB_Verify.Visibility != Visibility.Visible))
                    {
                        return CheckConfigContentResult.NoSelProgramAction;
                    }
                }
            }
            return CheckConfigContentResult.Pass;
        }


        /// <summary>
        /// Saves ICconfig to a .swcf file. Protect mode needs a connected device. It then takes a
        /// file name, a PIN, an ECDH key change and a key from the device or dongle, in that order,
        /// and encodes with that key and PIN. Otherwise the default key and PIN are used. Any
        /// cancel or failure logs a message and returns before anything is written.
        /// </summary>
        private void SaveICconfigToFile(bool saveAll = false, bool readOnly = false, bool protectMode = false, bool keySourceIsDevice = true)
        {
            string saveString ;
            object? title = saveAll ? this.FindResource("SaveAll") : this.FindResource("SaveConfig");
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Config File" + "|*.swcf",
                Title = title.ToString()
            };

            if (protectMode)
            {
                // Protect mode stops here without a dialog when no device stream is open, since
                // the key must be fetched from the device.
                if (_stream == null)
                {
                    MessageBox.Show(this.FindResource("DeviceNotExist").ToString());
                    return;
                }
                if (saveFileDialog.ShowDialog() == true)
                {
                    PinWin = new PinInput(this, true);
                    if (PinWin.ShowDialog() != true)
                    {
                        AppendLog(title?.ToString() + " " + this.FindResource("Cancel")?.ToString() + "\n", (int)LogLevel.Info);
                        return;
                    }
                }
                else
                {
                    AppendLog(title?.ToString() + " " + this.FindResource("Cancel")?.ToString() + "\n", (int)LogLevel.Info);
                    return;
                }

                // The ECDH key change comes before the key request; if it fails, no key is
                // requested.
                if (!ChangeECDHPublicKey())
                {
                    AppendLog(this.FindResource("ECDHErrorMsg").ToString() + "\n", (int)LogLevel.Info);
                    return;
                }
                if (!GetDeviceKey(keySourceIsDevice))
                {
                    if (keySourceIsDevice)
                    {
                        AppendLog(this.FindResource("GetDeviceKeyFail")?.ToString() + "\n", (int)LogLevel.Info);
                    }
                    else
                    {
                        AppendLog(this.FindResource("GetDongleKeyFail")?.ToString() + "\n", (int)LogLevel.Info);
                    }
                    return;
                }

                // Encodes with the key fetched above and the PIN entered in the PinInput window.
                saveString = DoSaveFileEncoder(FileEncryptDeviceKey, PinInput.PinCode, saveAll);
            }
            else
            {
                if (saveFileDialog.ShowDialog() == true)
                {
                    saveString = DoSaveFileEncoder(fileDefaultKey, fileDefaultPin, saveAll);
                }
                else
                {
                    AppendLog(title?.ToString() + " " + this.FindResource("Cancel")?.ToString() + "\n", (int)LogLevel.Info);
                    return;
                }
            }

            // The trailer is 32 random bytes. Bit 0 of bytes 28 to 31 is replaced by saveAll,
            // readOnly, protectMode and keySourceIsDevice, and the other bits stay random. For
            // example, random 0x3B in byte 29 with readOnly false becomes 0x3A.
            byte[] extendInfo = new byte[32];
            GenerateRandomNum(extendInfo);
            extendInfo[28] = (byte)((extendInfo[28] & (0xFE)) | (saveAll ? 0x1 : 0x0));
            extendInfo[29] = (byte)((extendInfo[29] & (0xFE)) | (readOnly ? 0x1 : 0x0));
            extendInfo[30] = (byte)((extendInfo[30] & (0xFE)) | (protectMode ? 0x1 : 0x0));
            extendInfo[31] = (byte)((extendInfo[31] & (0xFE)) | (keySourceIsDevice ? 0x1 : 0x0));
            // 32 bytes give 64 hex characters, so the whole trailer is appended. Its last 8
            // characters are bytes 28 to 31, which LoadICconfigFromFile reads as extendInfo[0] to
            // [3].
            saveString += BitConverter.ToString(extendInfo).Replace("-", "").Substring(0, 64);
            // The encoded text and trailer are converted with Compute.GetByteArray, encrypted with
            // AES-256-CBC under fileDefaultKey, and written as a hex string without dashes.
            saveString = BitConverter.ToString(EncryptAES256_CBC(Compute.GetByteArray(saveString), fileDefaultKey)).Replace("-", "");

            StreamWriter SR = new StreamWriter(saveFileDialog.FileName);
            SR.Write(saveString);
            SR.Close();
            // The 32-byte device key buffer is zeroed after the file is written, in both modes.
            Array.Clear(FileEncryptDeviceKey, 0, 32);
            AppendLog(title?.ToString() + " " + this.FindResource("Success")?.ToString() + "\n", (int)LogLevel.Info);
        }


        /// <summary>
        /// Loads a .swcf file in reverse order to SaveICconfigToFile. It decrypts with
        /// fileDefaultKey, reads the four flags from the trailer, strips the trailer and decodes.
        /// In protect mode the device key and PIN are used for decoding. On success it refreshes
        /// the GUI and read-only state. On a decode failure it counts errors and closes the window
        /// after three close together. Returns true only on success.
        /// </summary>
        private bool LoadICconfigFromFile()
        {
            string content;
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Default Files " + "|*.swcf",
                Title = this.FindResource("LoadFile").ToString()
            };

            if (openFileDialog.ShowDialog() == true)
            {
                StreamReader SR = new StreamReader(openFileDialog.FileName);
                content = SR.ReadToEnd();
                SR.Close();
            }
            else
            {
                AppendLog(this.FindResource("LoadFile")?.ToString() + " " + this.FindResource("Cancel")?.ToString() + "\n", (int)LogLevel.Info);
                return false;
            }

            bool checkProtectMode;
            bool keySrcDevice;
            LoadFileResult loadFileResult;
            try
            {
                // A wrong or damaged file usually throws here or while parsing the flags, and the
                // catch turns that into LoadError.
                content = BitConverter.ToString(DecryptAES256_CBC(Compute.GetByteArray(content), fileDefaultKey)).Replace("-", "");
                //檢查檔案是否讀寫權限
                byte[] extendInfo = Compute.GetByteArray(content.Substring(content.Length - 8, 8));
                // The save-all and read-only flags go into fields that GUI_UpdateReadOnlyStatus
                // uses later. They are set even if decoding fails afterwards.
                isLoadFileSaveAll = ((extendInfo[0] & 0x01) == 0x01) ? true : false;
                isLoadFileReadOnly = ((extendInfo[1] & 0x01) == 0x01) ? true : false;
                checkProtectMode = ((extendInfo[2] & 0x01) == 0x01) ? true : false;
                keySrcDevice = ((extendInfo[3] & 0x01) == 0x01) ? true : false;
            }
            catch
            {
                AppendLog(this.FindResource("LoadError")?.ToString() + "\n", (int)LogLevel.Info);
                return false;
            }

            //remove extend info
            content = content.Substring(0, content.Length - 64);

            // Both protect mode and the key source come from the file's trailer, not from the
            // current GUI state.
            if (checkProtectMode)
            {
                if (_stream == null)
                {
                    MessageBox.Show(this.FindResource("DeviceNotExist").ToString());
                    return false;
                }

                PinWin = new PinInput(this, false);
                if (PinWin.ShowDialog() != true)
                {
                    AppendLog(this.FindResource("LoadFile")?.ToString() + " " + this.FindResource("Cancel")?.ToString() + "\n", (int)LogLevel.Info);
                    return false;
                }

                if (!ChangeECDHPublicKey())
                {
                    AppendLog(this.FindResource("ECDHErrorMsg").ToString() + "\n", (int)LogLevel.Info);
                    return false;
                }
                if (!GetDeviceKey(keySrcDevice))
                {
                    if (keySrcDevice)
                        AppendLog(this.FindResource("GetDeviceKeyFail")?.ToString() + "\n", (int)LogLevel.Info);
                    else
                        AppendLog(this.FindResource("GetDongleKeyFail")?.ToString() + "\n", (int)LogLevel.Info);
                    return false;
                }

                // Decodes with the key just fetched and the PIN typed in the PinInput window.
                loadFileResult = DoLoadFileDecoder(content, FileEncryptDeviceKey, PinInput.PinCode);
            }
            else
            {
                loadFileResult = DoLoadFileDecoder(content, fileDefaultKey, fileDefaultPin);
            }
            // The key buffer is zeroed whatever the decode result was.
            Array.Clear(FileEncryptDeviceKey, 0, 32);
            AppendLog(this.FindResource("LoadFile")?.ToString() + " " + loadFileResult.ToString() + "\n", (int)LogLevel.Info);
            if (loadFileResult == LoadFileResult.Success)
            {
                SetGUIFromICConfig();
                GUI_MainPageUpdateInfo();
                GUI_UpdateReadOnlyStatus(isLoadFileReadOnly, isLoadFileSaveAll);
                loadFileErrorCount = 0;
                return true;
            }

            // Only decoder failures reach this point; cancels, missing devices and decryption
            // errors return earlier. The stopwatch measures time since the previous failure.
            // Failures at 0 s, 60 s and 120 s count 1, 2, 3 and close the window. A failure more
            // than 180 s after the last one restarts the count at 1.
            if (LoadFileErrorWatch.IsRunning)
            {
                if (LoadFileErrorWatch.Elapsed.TotalSeconds < 180)      //3min = 180sec
                    loadFileErrorCount++;
                else
                    loadFileErrorCount = 1;
                LoadFileErrorWatch.Restart();
            }
            else
            {
                loadFileErrorCount++;
                LoadFileErrorWatch.Restart();
            }

            // More than 2 means the third counted failure, after which the program is closed.
            if (loadFileErrorCount > 2)
            {
                MessageBox.Show(this.FindResource("ProgramCloseMsg").ToString(), this.FindResource("LoadError").ToString());
                this.Close();
            }
            return false;
        }

        /// <summary>
        /// Asks the connected device for the file key through RequestDeviceKey on _stream.
        /// keySrcDevice chooses device or dongle as the source, and callers then use
        /// FileEncryptDeviceKey.
        /// </summary>
        private bool GetDeviceKey(bool keySrcDevice = true)
        {
            if (RequestDeviceKey(_stream, keySrcDevice))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Disables the IAP area and starts the version check on a background worker. When a device
        /// stream exists, it shows the DeviceConnectWindow modally, and that call blocks until
        /// BGW_CheckVersion_WorkCompleted closes the window.
        /// </summary>
        private void CheckDeviceConnectAndVersion()
        {
            GUI_IAPOperationAreaEnable(false);
            BackgroundWorker BGW_CheckVersion = new BackgroundWorker();
            BGW_CheckVersion.WorkerSupportsCancellation = true;
            BGW_CheckVersion.DoWork += new DoWorkEventHandler(BGW_CheckVersion_DoWork);
            BGW_CheckVersion.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGW_CheckVersion_WorkCompleted);
            BGW_CheckVersion.RunWorkerAsync();

            if(_stream != null)
            {
                DeviceConnectWin = new DeviceConnectWindow(this);
                DeviceConnectWin.ShowDialog();
            }
        }
        /// <summary>
        /// Runs on the worker thread. It logs whether a device is connected, requests firmware and
        /// hardware versions, and stops at the first problem: FW upgrade boot mode, version check
        /// failure, or FW/HW mismatch. When the request fails or no device is present, the About
        /// version data is reset.
        /// </summary>
        private void BGW_CheckVersion_DoWork(object sender, DoWorkEventArgs e)
        {
            if (_stream != null)
            {
                AppendLog(this.FindResource("DeviceConnected")?.ToString() + "\n", (int)LogLevel.Info);

                if (RequestFWHWVersion(_stream))
                {
                    AppendLog(this.FindResource("SecureWriter")?.ToString() + " " +
                        this.FindResource("SoftwareVersion")?.ToString() + " = " + About.SWVersion + ", " +
                        this.FindResource("FirmwareVersion")?.ToString() + " = " + About.FWVersion + ", " +
                        this.FindResource("HardwareVersion")?.ToString() + " = " + About.HWVersion + "\n", (int)LogLevel.Info);

                    // In firmware upgrade boot mode the version compatibility checks are skipped.
                    if (IAP.BootMode == (int)IAPBootMode.FW_upgrade)
                    {
                        AppendLog(this.FindResource("IAPEnterFWUpgradeMode")?.ToString() + "\n", (int)LogLevel.Info);
                        return;
                    }

                    if (!About.CheckVersion())
                    {
                        AppendLog(GetVersionCheckResultString(About.SWFWVersionCheckResult) + "\n", (int)LogLevel.Info);
                        return;
                    }

                    if (!About.FWHWVersionMatch)
                    {
                        AppendLog(this.FindResource("FWHWVerNotMatchMsg")?.ToString() + "\n", (int)LogLevel.Info);
                        return;
                    }
                }
                else
                {
                    AppendLog(this.FindResource("CheckVersionFail")?.ToString() + "\n", (int)LogLevel.Info);
                    About.InitialVersion();
                    return;
                }
            }
            else
            {
                AppendLog(this.FindResource("DeviceDisconnected")?.ToString() + "\n", (int)LogLevel.Info);
                About.InitialVersion();
            }
        }

        /// <summary>
        /// Runs after the worker finishes. It closes the connection window, refreshes the About
        /// data and shows the writer image only while a stream is open. The IAP area is enabled
        /// again here only in firmware upgrade boot mode.
        /// </summary>
        private void BGW_CheckVersion_WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (DeviceConnectWin != null)
            {
                DeviceConnectWin.Close();
            }

            UpdateAboutInfo();
            Img_writer.Visibility = _stream != null ? Visibility.Visible : Visibility.Hidden;
            if (IAP.BootMode == (int)IAPBootMode.FW_upgrade)   //120623 增加只有Bootloader時也可啟動IAP功能
            {
                GUI_IAPOperationAreaEnable(true);
            }
            this.Focus();
        }
    }
}
