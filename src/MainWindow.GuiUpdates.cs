/*
 * Keeps the main window's controls in step with the configuration held in ICConfig and with work
 * done on other threads. GUI_MainPageUpdateInfo builds the localized summary labels, and
 * GUI_UpdateReadOnlyStatus locks or unlocks the configuration panels. The public log, progress,
 * tab and menu methods pass their changes through Dispatcher.Invoke so other threads can call
 * them. The checkbox handler shows warnings, links options together and sizes their canvases. The
 * text handlers filter hex input, reformat numbers and keep the caret in place, and copy each
 * unmasked key into its PasswordBox; they share TBPreText, TBPreSelectionStart and isPasswordSync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using static SWriter.ICDefine;

namespace SWriter
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each label is a localized caption, " : ", then a value from ICConfig. Numbers are scaled
        /// or formatted here: PowerOnDelayTime is divided by 100, so 150 shows as "1.5 s".
        /// OCDDelayTime is shown in ms. ProgMax gets thousands separators, or the "Unlimited" text
        /// when SetProgMax is off, followed by the counter source, Device or Dongle.
        /// </summary>
        private void GUI_MainPageUpdateInfo()
        {
            // Stays empty when no IC type is selected, so the program-action label then shows only
            // its caption.
            string ProgramAction = "";
            //--Current IC Type
            TB_Main_ICType.Text = this.FindResource("ICType")?.ToString() + " : " + (ICConfig.ICindex != ICIndex.None ? DefSup[(int)ICConfig.ICindex].Name : "");
            //--FW file
            TB_Main_FWFileName.Text = this.FindResource("FWFileName")?.ToString() + " : " + ICConfig.LoadFWFileName;
            // A null CRC array shows an empty value; otherwise the bytes become hex, for example
            // {0x1A, 0x2B} gives "1A-2B", then "0x1A2B".
            TB_Main_FWFileCRC16.Text = this.FindResource("FWFileCRC16")?.ToString() + " : " + (ICConfig.LoadFWFileCRC16 == null ? "" : ("0x" + BitConverter.ToString(ICConfig.LoadFWFileCRC16).Replace("-", "")));
            // The NVR CRC uses the same null check and hex format as the firmware CRC.
            TB_Main_PrivCfgCRC16.Text = this.FindResource("PrivCfgCRC16")?.ToString() + " : " + (ICConfig.LoadNVRCRC16 == null ? "" : ("0x" + BitConverter.ToString(ICConfig.LoadNVRCRC16).Replace("-", "")));
            //--UserData file
            TB_Main_UserDataName.Text = this.FindResource("UserDataName")?.ToString() + " : " + ICConfig.LoadUserDataName;
            // The user-data CRC uses the same null check and hex format.
            TB_Main_UserDataCRC16.Text = this.FindResource("UserDataCRC16")?.ToString() + " : " + (ICConfig.LoadUserDataCRC16 == null ? "" : ("0x" + BitConverter.ToString(ICConfig.LoadUserDataCRC16).Replace("-", "")));
            //--Boot Loader
            TB_Main_BLDisable.Text = this.FindResource("BLDisable")?.ToString() + " : " + (ICConfig.BLDisable ? this.FindResource("True") : this.FindResource("False"));
            // Password flags use the Enable/Disable texts, while the Disable flags above use
            // True/False.
            TB_Main_BLPassword.Text = this.FindResource("BLPassword")?.ToString() + " : " + (ICConfig.BLPassword ? this.FindResource("Enable") : this.FindResource("Disable"));
            //--OCD
            TB_Main_OCDDisable.Text = this.FindResource("OCDDisable")?.ToString() + " : " + (ICConfig.OCDDisable ? this.FindResource("True") : this.FindResource("False"));
            TB_Main_OCDPassword.Text = this.FindResource("OCDPassword")?.ToString() + " : " + (ICConfig.OCDPassword ? this.FindResource("Enable") : this.FindResource("Disable"));
            //--AutoDetect
            TB_Main_ADDisable.Text = this.FindResource("ADDisable")?.ToString() + " : " + (ICConfig.ADDisable ? this.FindResource("True") : this.FindResource("False"));
            TB_Main_ADPassword.Text = this.FindResource("ADPassword")?.ToString() + " : " + (ICConfig.ADPassword ? this.FindResource("Enable") : this.FindResource("Disable"));
            //--Lock
            TB_Main_LockConfiguration.Text = this.FindResource("LockConfiguration")?.ToString() + " : " + (ICConfig.LockConfiguration ? this.FindResource("Lock") : this.FindResource("Unlock"));
            TB_Main_LockKeyMemory.Text = this.FindResource("LockKeyMemory")?.ToString() + " : " + (ICConfig.LockKeyMemory ? this.FindResource("Lock") : this.FindResource("Unlock"));
            TB_Main_LockSmallZone.Text = this.FindResource("LockSmallZone")?.ToString() + " : " + (ICConfig.LockSmallZone ? this.FindResource("Lock") : this.FindResource("Unlock"));
            //--Boot selection
            TB_Main_BootOTPSelect.Text = this.FindResource("BootOTPSelect")?.ToString() + " : " + (ICConfig.BootOTPSelection ? ICConfig.BootOTPSelectionValue.GetEnumDescription() : "");
            // The boot action's enum description is shown only when its flag is set; otherwise the
            // value is empty.
            TB_Main_BootAction.Text = this.FindResource("BootAction")?.ToString() + " : " + (ICConfig.BootAction ? ICConfig.BootActionValue.GetEnumDescription() : "");
            TB_Main_BootKey.Text = this.FindResource("BootKey")?.ToString() + " : " + (ICConfig.BootKey ? this.FindResource("Enable") : this.FindResource("Disable"));
            //--Program mode
            TB_Main_ProgramMode.Text = this.FindResource("ProgramMode")?.ToString() + " : " + (ICConfig.ProgMode != ProgramMode.None ? ICConfig.ProgMode.GetEnumDescription() : "");
            //--Program action
            if (ICConfig.ICindex != ICIndex.None)
            {
                // An action is listed only when both the selected IC's DefSup entry supports it
                // and the user turned it on; each listed action adds a trailing ", ".
                ProgramAction = ((DefSup[(int)ICConfig.ICindex].BlankCheck && ICConfig.ProgAction_BlankCheck) ? this.FindResource("BlankCheck")?.ToString() + ", " : "");
                ProgramAction += ((DefSup[(int)ICConfig.ICindex].Erase && ICConfig.ProgAction_Erase) ? this.FindResource("Erase")?.ToString() + ", " : "");
                ProgramAction += ((DefSup[(int)ICConfig.ICindex].Write && ICConfig.ProgAction_Write) ? this.FindResource("Write")?.ToString() + ", " : "");
                ProgramAction += ((DefSup[(int)ICConfig.ICindex].Verify && ICConfig.ProgAction_Verify) ? this.FindResource("Verify")?.ToString() + ", " : "");
            }
            // Trim and then Trim(',') remove the last separator, for example "Erase, Write, "
            // gives "Erase, Write," and then "Erase, Write".
            TB_Main_ProgramAction.Text = this.FindResource("ProgramAction")?.ToString() + " : " + ProgramAction.Trim().Trim(',');
            //--Buzzer
            TB_Main_Buzzer.Text = this.FindResource("Buzzer")?.ToString() + " : " + (ICConfig.Buzzer ? this.FindResource("Enable") : this.FindResource("Disable"));
            //--Power-on delay time
            TB_Main_PowerOnDelay.Text = this.FindResource("PowerDelayTime")?.ToString() + " : " + (ICConfig.PowerOnDelay ? (ICConfig.PowerOnDelayTime / 100.0).ToString() + " s" : this.FindResource("Disable"));
            //--OCD timeout Detect
            TB_Main_OCDDelay.Text = this.FindResource("OCDDelayTime")?.ToString() + " : " + (ICConfig.OCDDelay ? ICConfig.OCDDelayTime.ToString() + " ms" : this.FindResource("Disable"));
            //--Set programming maximum
            TB_Main_SetProgMax.Text = this.FindResource("ProgMaximum")?.ToString() + " : " + (ICConfig.SetProgMax ? string.Format("{0:N0}", ICConfig.ProgMax) : this.FindResource("Unlimited")) + " (" + (ICConfig.ProgMax_CounterIsDevice ? this.FindResource("Device") : this.FindResource("Dongle")) + ")";
        }
        /// <summary>
        /// Every child of WP_ICConfig and WP_Option must be a Canvas, because each foreach casts
        /// every child to Canvas.
        /// </summary>
        private void GUI_UpdateReadOnlyStatus(bool isReadOnly = false,  bool isSaveAll = true)
        {
            foreach (Canvas item in WP_ICConfig.Children)
                item.IsEnabled = !isReadOnly;
            if (!isSaveAll)
            {
                // This runs after the loop above so that it wins: with isSaveAll false, the two
                // file-load canvases stay usable even in read-only mode.
                Canvas_LoadFW.IsEnabled = Canvas_LoadUserData.IsEnabled = true;
            }
            foreach (Canvas item in WP_Option.Children)
                item.IsEnabled = !isReadOnly;
            // Runs last so that its per-item enable rules override the blanket setting made by the
            // loops.
            GUI_ICConfigUpdateEnable();
        }
        private void UpdateAboutInfo()
        {
            Lab_SWversion.Content = this.FindResource("SoftwareVersion")?.ToString() + " : " + About.SWVersion;
            Lab_FWversion.Content = this.FindResource("FirmwareVersion")?.ToString() + " : " + About.FWVersion;
            Lab_HWversion.Content = this.FindResource("HardwareVersion")?.ToString() + " : " + About.HWVersion;
        }
        /// <summary>
        /// Maps a version-check result to a localized message; any value without a case, such as a
        /// success value, gives an empty string.
        /// </summary>
        private string GetVersionCheckResultString(About.VersionCheckResult checkResult )
        {
            switch (checkResult)
            {
                case About.VersionCheckResult.SWVersionAbnormal:
                    return this.FindResource("SWVerAbnormal").ToString();

                case About.VersionCheckResult.FWVersionAbnormal:
                    return this.FindResource("FWVerAbnormal").ToString();

                case About.VersionCheckResult.HWVersionAbnormal:
                    return this.FindResource("HWVerAbnormal").ToString();

                case About.VersionCheckResult.FWVersionNotMatch:
                    return this.FindResource("SWFWVerNotMatchMsg_UpFW").ToString();

                case About.VersionCheckResult.SWVersionNotMatch:
                    return this.FindResource("SWFWVerNotMatchMsg_UpSW").ToString();

                case About.VersionCheckResult.UnKnownError:
                    return this.FindResource("UnknownError").ToString();

                default:
                    return "";
            }
        }
        /// <summary>
        /// Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it is
        /// done. targetWin 0 writes to the main log, 1 to the send log and 2 to the receive log.
        /// Any other value writes nothing.
        /// </summary>
        public void AppendLog(string log, int targetWin = 0)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                if (targetWin == 0)
                {
                    TB_logBox.AppendText(log);
                    // Scrolling to the end after each append keeps the newest text in view.
                    TB_logBox.ScrollToEnd();
                }
                else if (targetWin == 1)
                {
                    // The send and receive logs are written only while CheckPrintCMDLogEnable is
                    // set, and the flag is read when the action runs on the UI thread.
                    if (CheckPrintCMDLogEnable)
                    {
                        TB_SendLog_Test.AppendText(log);
                        TB_SendLog_Test.ScrollToEnd();
                    }
                }
                else if (targetWin == 2)
                {
                    if (CheckPrintCMDLogEnable)
                    {
                        TB_RecvLog_Test.AppendText(log);
                        TB_RecvLog_Test.ScrollToEnd();
                    }
                }
            }));
        }
        /// <summary>
        /// This method and the progress methods below block their calling thread until the UI
        /// thread has applied the change.
        /// </summary>
        public void ProgressBarIsIndeterminate(bool isIndeterminate)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                ProgressBar.IsIndeterminate = isIndeterminate;
            }));
        }
        /// <summary>
        /// A WPF ProgressBar clamps Value to Maximum, so set the maximum before the values that
        /// depend on it.
        /// </summary>
        public void ProgressBarSetMaximum(double max)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                ProgressBar.Maximum = max;
            }));
        }
        public void ProgressBarSetValue(double value)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                ProgressBar.Value = value;
            }));
        }
        /// <summary>
        /// Restores the tab whose index was saved in PreTabPageIndex.
        /// </summary>
        public void BackToPreTabPage()
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                TabCon.SelectedIndex = PreTabPageIndex;
            }));
        }
        public void MenuEnable(bool enable)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                this.Menu.IsEnabled = enable;
            }));
        }
        /// <summary>
        /// Chooses its action by the control's Name. Each Disable box asks for confirmation when it
        /// is checked: Yes also clears the matching password option, and No unchecks the box again.
        /// The password canvas stays usable only while the Disable box is unchecked.
        /// </summary>
        private void CheckBox_IsCheckChanged(object sender, RoutedEventArgs e)
        {
            switch (((CheckBox)sender).Name)
            {
                case "CB_BLDisable":
                    if (((CheckBox)sender).IsChecked == true)
                    {
                        if (System.Windows.MessageBox.Show(this.FindResource("BLDisableWarning").ToString(),
                                this.FindResource("Warning").ToString(),
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            // Once the user confirms, the password option is turned off as well.
                            CB_BLPassword.IsChecked = false;
                        }
                        else
                        {
                            ((CheckBox)sender).IsChecked = false;
                        }
                    }
                    // Runs for both the checked and the unchecked state, including after a refused
                    // confirmation has reset the box to false.
                    Canvas_BLPassword.IsEnabled = !bool.Parse(((CheckBox)sender).IsChecked.ToString());
                    break;
                case "CB_OCDDisable":
                    if (((CheckBox)sender).IsChecked == true)
                    {
                        if (System.Windows.MessageBox.Show(this.FindResource("OCDDisableWarning").ToString(),
                                this.FindResource("Warning").ToString(),
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            CB_OCDPassword.IsChecked = false;
                        }
                        else
                        {
                            ((CheckBox)sender).IsChecked = false;
                        }
                    }
                    Canvas_OCDPassword.IsEnabled = !bool.Parse(((CheckBox)sender).IsChecked.ToString());
                    break;
                case "CB_ADDisable":
                    if (((CheckBox)sender).IsChecked == true)
                    {
                        if (System.Windows.MessageBox.Show(this.FindResource("ADDisableWarning").ToString(),
                                this.FindResource("Warning").ToString(),
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            CB_ADPassword.IsChecked = false;
                        }
                        else
                        {
                            ((CheckBox)sender).IsChecked = false;
                        }
                    }
                    Canvas_ADPassword.IsEnabled = !bool.Parse(((CheckBox)sender).IsChecked.ToString());
                    break;
                // A checked password option doubles the canvas height, which gives room for the
                // password entry row.
                case "CB_BLPassword":
                    if (((CheckBox)sender).IsChecked == true)
                        Canvas_BLPassword.Height = (double)this.Resources["ConfigItemHeightX2"];
                    else
                        Canvas_BLPassword.Height = (double)this.Resources["ConfigItemHeight"];
                    break;
                case "CB_OCDPassword":
                    if (((CheckBox)sender).IsChecked == true)
                        Canvas_OCDPassword.Height = (double)this.Resources["ConfigItemHeightX2"];
                    else
                        Canvas_OCDPassword.Height = (double)this.Resources["ConfigItemHeight"];
                    break;
                case "CB_ADPassword":
                    if (((CheckBox)sender).IsChecked == true)
                        Canvas_ADPassword.Height = (double)this.Resources["ConfigItemHeightX2"];
                    else
                        Canvas_ADPassword.Height = (double)this.Resources["ConfigItemHeight"];
                    break;
                // Only unchecking has an effect: Key Memory lock is cleared with Configuration
                // lock, but checking Configuration lock leaves Key Memory lock as it is.
                case "CB_LockConfiguration":
                    if (CB_LockConfiguration.IsChecked == false)
                        CB_LockKeyMemory.IsChecked = false;
                    break;
                case "CB_EncryptWriteKey":
                    if (((CheckBox)sender).IsChecked == true)
                        Canvas_EncryptWriteKey.Height = (double)this.Resources["ConfigItemHeightX2"];
                    else
                        Canvas_EncryptWriteKey.Height = (double)this.Resources["ConfigItemHeight"];
                    break;
                // The key boxes take hex, so 64 characters make a 32-byte (256-bit) key and 32
                // characters make a 16-byte key.
                case "CB_EncryptWriteKey_IsAES256":
                    if (((CheckBox)sender).IsChecked == true)
                    {
                        // The masked key is cleared before its limit changes; the unmasked box
                        // only gets a new MaxLength here and is not cleared.
                        PB_EncryptWriteKey_Mask.Clear();
                        PB_EncryptWriteKey_Mask.MaxLength = 64;
                        TB_EncryptWriteKey_UnMask.MaxLength = 64;
                    }
                    else
                    {
                        PB_EncryptWriteKey_Mask.Clear();
                        PB_EncryptWriteKey_Mask.MaxLength = 32;
                        TB_EncryptWriteKey_UnMask.MaxLength = 32;
                    }
                    break;
            }
        }

        /// <summary>
        /// The firmware canvas is one row high with no file, three rows for an IC type containing
        /// "SQ7705" (which also shows the NVR CRC), and two rows otherwise.
        /// </summary>
        private void TB_LoadFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Collapsing the NVR CRC first means it stays hidden in every case except the SQ7705
            // branch.
            TB_LoadNVRCRC16.Visibility = Visibility.Collapsed;
            if (TB_LoadFWFileName.Text == "")
                Canvas_LoadFW.Height = (double)this.Resources["ConfigItemHeight"];
            else
                if (CB_ICType.Text.Contains("SQ7705"))
            {
                Canvas_LoadFW.Height = (double)this.Resources["ConfigItemHeightX3"];
                TB_LoadNVRCRC16.Visibility = Visibility.Visible;
            }
            else
                Canvas_LoadFW.Height = (double)this.Resources["ConfigItemHeightX2"];

            // The user-data canvas is one row high without a file name and two rows with one.
            if (TB_LoadUserDataName.Text == "")
                Canvas_LoadUserData.Height = (double)this.Resources["ConfigItemHeight"];
            else
                Canvas_LoadUserData.Height = (double)this.Resources["ConfigItemHeightX2"];
        }

        /// <summary>
        /// A change to a CRC text re-runs the enable rules, which may depend on whether a file is
        /// loaded.
        /// </summary>
        private void TB_LoadFileCRC_TextChanged(object sender, TextChangedEventArgs e)
        {
            GUI_ICConfigUpdateEnable();
        }

        /// <summary>
        /// Rejects typed text that is not hex. Pasted text does not raise this event, so
        /// TextBox_TextChanged checks the text again.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !DataProcess.IsHexString(e.Text);
        }

        /// <summary>
        /// Space is blocked. Backspace or Delete with no selection steps the caret over an adjacent
        /// space or comma, so the key removes the digit beyond it. For example, with "1A2B 3C4D"
        /// and the caret just after the space, Backspace deletes "B".
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //SPEC:Prevent space input
            if (e.Key == System.Windows.Input.Key.Space)
                e.Handled = true;
            //SPEC: Ignore condition when back to 8,16 bit string
            if (e.Key == System.Windows.Input.Key.Back)
                if (((TextBox)sender).SelectionLength == 0)
                    if (((TextBox)sender).SelectionStart > 0 && (((TextBox)sender).Text.Substring(((TextBox)sender).SelectionStart - 1, 1) == " " || ((TextBox)sender).Text.Substring(((TextBox)sender).SelectionStart - 1, 1) == ","))
                        ((TextBox)sender).SelectionStart -= 1;
            // Delete is the mirror case: it steps forward over a separator that sits right after
            // the caret.
            if (e.Key == System.Windows.Input.Key.Delete)
                if (((TextBox)sender).SelectionLength == 0)
                    if (((TextBox)sender).SelectionStart < ((TextBox)sender).Text.Length && (((TextBox)sender).Text.Substring(((TextBox)sender).SelectionStart, 1) == " " || ((TextBox)sender).Text.Substring(((TextBox)sender).SelectionStart, 1) == ","))
                        ((TextBox)sender).SelectionStart += 1;
        }

        /// <summary>
        /// Checks and normalizes the text for the field named by the sender. A rejected value is
        /// replaced by TBPreText and the caret by TBPreSelectionStart. An empty text is always
        /// accepted, so any field can be cleared.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox_CheckFormatAndUpdateGUI(sender);
            //sync password
            if (isPasswordSync)
            {
                // A set isPasswordSync marks a change made by the key sync itself; it is consumed
                // once, and validation and the TBPreText update are skipped.
                isPasswordSync = false;
                return;
            }
            string str = ((TextBox)sender).Text;
            // Starts as true, so fields with no case below accept any text.
            bool isValidFormat = true;
            int value;
            switch (((TextBox)sender).Name)
            {
                case "TB_BLPassword_UnMask":
                case "TB_OCDPassword_UnMask":
                case "TB_ADPassword_UnMask":
                case "TB_BootKey_UnMask":
                // Hex keys are copied into the matching PasswordBox, found by name:
                // "TB_BootKey_UnMask" becomes "PB_BootKey_Mask".
                case "TB_EncryptWriteKey_UnMask":
                    //Hex String check
                    isValidFormat = DataProcess.IsHexString(str);
                    if (isValidFormat || str == "")
                    {
                        PasswordBox pwb = (PasswordBox)FindName(((TextBox)sender).Name.Replace("TB_", "PB_").Replace("_UnMask", "_Mask"));
                        if (pwb.Password.ToUpper() != ((TextBox)sender).Text)
                        {
                            // The flag is set before the assignment so the echo caused by setting
                            // Password is not handled as user input.
                            isPasswordSync = true;
                            pwb.Password = ((TextBox)sender).Text;
                        }
                    }
                    break;
                // Spaces are removed and the text may hold at most 32 hex digits; an invalid value
                // skips reformatting and is reverted at the end.
                case "TB_Password_ReadIC":
                    str = str.Replace(" ", "");
                    //Hex String check
                    isValidFormat = DataProcess.IsHexString(str) && str.Length <= 32;
                    if (!isValidFormat)
                        break;
                    // tmp becomes the caret's digit index, with the spaces before it removed. The
                    // new caret is tmp + tmp/4, one extra position per four digits, so digit index
                    // 9 gives 11. Setting Text raises TextChanged again, and that pass gets the
                    // already formatted text.
                    int tmp = ((TextBox)sender).SelectionStart;
                    tmp -= System.Text.RegularExpressions.Regex.Matches(((TextBox)sender).Text.Substring(0, tmp), " ").Count;
                    ((TextBox)sender).Text = DataProcess.StringSplit(str);
                    ((TextBox)sender).SelectionStart = tmp + tmp / 4;
                    break;
                // Accepts 0 to 10 inclusive with at most two decimals and no space or comma:
                // "1.25" passes, "1.255" and "10.5" fail.
                case "TB_PowerOnDelay":
                case "TB_PowerOnDelay_ReadIC":
                    // The decimal count is checked only when there is exactly one dot; text with
                    // more dots fails TryParse below.
                    if (str.Contains('.') && str.Split(new char[] { '.' }).Length == 2)
                        isValidFormat = (str.Split(new char[] { '.' })[1].Length <= 2);
                    if (!isValidFormat)
                        break;
                    double valueD;
                    isValidFormat = double.TryParse(str, out valueD) && valueD >= 0 && valueD <= 10 && !str.Contains(" ") && !str.Contains(",");
                    break;
                // Accepts whole numbers from 1 to 40.
                case "TB_OCDDelay":
                case "TB_OCDDelay_ReadIC":
                    isValidFormat = int.TryParse(str, out value) && value >= 1 && value <= 40 && !str.Contains(" ");
                    break;
                // Commas are removed before parsing; the value must be from 1 to 100,000,000, and
                // then it is shown again with thousands separators.
                case "TB_SetProgMaximum":
                    str = str.Replace(",", "");
                    isValidFormat = int.TryParse(str, out value) && value >= 1 && value <= 100000000 && !str.Contains(" ");
                    if (!isValidFormat)
                        break;
                    // tmp2 becomes the caret's digit index, with the commas before it removed and
                    // shifted left by any leading zeros the parse dropped.
                    int preLength = str.Length;
                    int tmp2 = ((TextBox)sender).SelectionStart;
                    tmp2 -= System.Text.RegularExpressions.Regex.Matches(((TextBox)sender).Text.Substring(0, tmp2), ",").Count;
                    // Leading zeros example: "0012" has preLength 4 but formats to "12", so tmp2
                    // goes down by 2.
                    tmp2 -= preLength - string.Format("{0:N0}", value).Replace(",", "").Length;
                    ((TextBox)sender).Text = string.Format("{0:N0}", value);
                    ((TextBox)sender).SelectionStart = tmp2 + (preLength - 1) / 3 - (preLength - tmp2 - 1) / 3;
                    break;
                // Accepts whole numbers from 1 to 5.
                case "TB_SetProgRetry":
                    isValidFormat = int.TryParse(str, out value) && value >= 1 && value <= 5 && !str.Contains(" ");
                    break;
                default:
                    break;
            }
            //Check format valid
            if (isValidFormat || str == "")
            {
                // The last accepted text becomes the restore point. TBPreText is one field shared
                // by every box, and GotFocus seeds it for the box being edited.
                TBPreText = ((TextBox)sender).Text;
            }
            else
            {
                ((TextBox)sender).Text = TBPreText;
                ((TextBox)sender).SelectionStart = TBPreSelectionStart;
            }
        }

        /// <summary>
        /// Records the caret on each selection change, so a rejected edit can put the caret back
        /// where it was.
        /// </summary>
        private void TextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            TBPreSelectionStart = ((TextBox)sender).SelectionStart;
        }

        /// <summary>
        /// PasswordBox and TextBox are told apart by the type name in sender.ToString().
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender.ToString().Contains("PasswordBox") == true)
            {
                // Seeds the restore point with the current password.
                TBPreText = ((PasswordBox)sender).Password;
                switch (((PasswordBox)sender).Name)
                {
                    // A password marked as loaded asks before editing. Yes wipes it, shows the
                    // mask switch button and clears the IsLoad flag so the question is not asked
                    // again. No moves focus to the related checkbox, so the box is not edited.
                    case "PB_BLPassword_Mask":
                        if (ICConfig.BLPasswordIsLoad)
                        {
                            if (System.Windows.MessageBox.Show(this.FindResource("PasswordIsLoadWarning").ToString(), this.FindResource("Warning").ToString(), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                PB_BLPassword_Mask.Password = "";
                                Btn_BLPassword_MaskSwitch.Visibility = Visibility.Visible;
                                ICConfig.BLPasswordIsLoad = false;
                            }
                            else
                                CB_BLPassword.Focus();
                        }
                        break;
                    case "PB_OCDPassword_Mask":
                        if (ICConfig.OCDPasswordIsLoad)
                        {
                            if (System.Windows.MessageBox.Show(this.FindResource("PasswordIsLoadWarning").ToString(), this.FindResource("Warning").ToString(), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                PB_OCDPassword_Mask.Password = "";
                                Btn_OCDPassword_MaskSwitch.Visibility = Visibility.Visible;
                                ICConfig.OCDPasswordIsLoad = false;
                            }
                            else
                                CB_OCDPassword.Focus();
                        }
                        break;
                    case "PB_ADPassword_Mask":
                        if (ICConfig.ADPasswordIsLoad)
                        {
                            if (System.Windows.MessageBox.Show(this.FindResource("PasswordIsLoadWarning").ToString(), this.FindResource("Warning").ToString(), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                PB_ADPassword_Mask.Password = "";
                                Btn_ADPassword_MaskSwitch.Visibility = Visibility.Visible;
                                ICConfig.ADPasswordIsLoad = false;
                            }
                            else
                                CB_ADPassword.Focus();
                        }
                        break;
                    // The boot key follows the same pattern, but on refusal focus moves to
                    // CB_BootOTPSelect.
                    case "PB_BootKey_Mask":
                        if (ICConfig.BootKeyIsLoad)
                        {
                            if (System.Windows.MessageBox.Show(this.FindResource("PasswordIsLoadWarning").ToString(), this.FindResource("Warning").ToString(), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                PB_BootKey_Mask.Password = "";
                                Btn_BootKey_MaskSwitch.Visibility = Visibility.Visible;
                                ICConfig.BootKeyIsLoad = false;
                            }
                            else
                                CB_BootOTPSelect.Focus();
                        }
                        break;
                    case "PB_EncryptWriteKey_Mask":
                        if (ICConfig.EncryptWriteKeyIsLoad)
                        {
                            if (System.Windows.MessageBox.Show(this.FindResource("PasswordIsLoadWarning").ToString(), this.FindResource("Warning").ToString(), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                PB_EncryptWriteKey_Mask.Password = "";
                                Btn_EncryptWriteKey_MaskSwitch.Visibility = Visibility.Visible;
                                ICConfig.EncryptWriteKeyIsLoad = false;
                            }
                            else
                                CB_EncryptWriteKey.Focus();
                        }
                        break;
                }
            }
            else if (sender.ToString().Contains("TextBox") == true)
            {
                // Commas are removed for editing ("1,000" becomes "1000"). The assignment gives
                // the comma-free text to both the box and TBPreText.
                TBPreText = ((TextBox)sender).Text = ((TextBox)sender).Text.Replace(",", "");
            }
        }
    }
}
