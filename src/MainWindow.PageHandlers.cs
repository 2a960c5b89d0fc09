/*
 * Event handlers for the main WPF window: field validation, tab and menu state, the Read IC page,
 * engineer-mode keywords, masked key entry and raw USB test commands. Validation marks each field
 * with a red or black border and a Fail or Pass icon, and records the result in the control's Tag
 * as "Fail" or "Pass". The paired icon, unmasked text box and switch image are all found with
 * FindName by rewriting the sender's name. Password boxes are mirrored into their unmasked text
 * boxes through the shared isPasswordSync, TBPreText and TBPreSelectionStart fields. Device work
 * goes through the shared _stream, either with Command helpers or with raw packets.
 */
using HidSharp;
using HidSharp.Experimental;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;

namespace SWriter
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox_CheckFormatAndUpdateGUI(sender);

            try {
                if ((((TextBox)sender).Name == "TB_PowerOnDelay") || (((TextBox)sender).Name == "TB_PowerOnDelay_ReadIC"))
                {
                    // PowerOnDelay 自動加上小數點兩位
                    ((TextBox)sender).Text = String.Format("{0:N2}", Convert.ToDouble(((TextBox)sender).Text));
                }
            } catch { }
        }
        /// <summary>
        /// Reuses the lost-focus path so a field is checked and reformatted as soon as it becomes
        /// visible. That path never reads its event args, so passing null is harmless.
        /// </summary>
        private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // 檢查欄位內有無非法的 0-9, A-F, a-f
            TextBox_LostFocus(sender, null);
        }
        /// <summary>
        /// Validates only the named fields; any other TextBox falls through the switch unchanged.
        /// The icon name comes from the box name, so TB_BootKey_UnMask updates Img_BootKey.
        /// </summary>
        private void TextBox_CheckFormatAndUpdateGUI(object sender)
        {
            try {
                switch (((TextBox)sender).Name)
                {
                    // Key fields pass only when their text, with spaces removed, fills MaxLength.
                    // With WPF's default MaxLength of 0 the length is never below 0, so such a
                    // field always passes.
                    case "TB_BLPassword_UnMask":
                    case "TB_OCDPassword_UnMask":
                    case "TB_ADPassword_UnMask":
                    case "TB_BootKey_UnMask":
                    case "TB_EncryptWriteKey_UnMask":
                        // 檢查欄位長度
                        if (((TextBox)sender).Text.Replace(" ", "").Length < ((TextBox)sender).MaxLength)
                        {
                            ((TextBox)sender).BorderBrush = System.Windows.Media.Brushes.Red;
                            ((System.Windows.Controls.Image)FindName(((TextBox)sender).Name.Replace("TB_", "Img_").Replace("_UnMask", ""))).Source = new BitmapImage(new Uri("Resource/Icon_Fail.png", UriKind.Relative));
                            ((TextBox)sender).Tag = "Fail";
                        }
                        else
                        {
                            ((TextBox)sender).BorderBrush = System.Windows.Media.Brushes.Black;
                            ((System.Windows.Controls.Image)FindName(((TextBox)sender).Name.Replace("TB_", "Img_").Replace("_UnMask", ""))).Source = new BitmapImage(new Uri("Resource/Icon_Pass.png", UriKind.Relative));
                            ((TextBox)sender).Tag = "Pass";
                        }
                        break;
                    // Numeric fields fail when they are empty or parse to zero. Text that is not a
                    // number throws and is marked Fail by the catch below, while a negative number
                    // passes.
                    case "TB_PowerOnDelay":
                    case "TB_OCDDelay":
                    case "TB_SetProgMaximum":
                        // 檢查內容不得等於0
                        if (((TextBox)sender).Text == "" || Convert.ToDouble(((TextBox)sender).Text) == 0)
                        {
                            ((TextBox)sender).BorderBrush = System.Windows.Media.Brushes.Red;
                            ((System.Windows.Controls.Image)FindName(((TextBox)sender).Name.Replace("TB_", "Img_"))).Source = new BitmapImage(new Uri("Resource/Icon_Fail.png", UriKind.Relative));
                            ((TextBox)sender).Tag = "Fail";
                        }
                        else
                        {
                            ((TextBox)sender).BorderBrush = System.Windows.Media.Brushes.Black;
                            ((System.Windows.Controls.Image)FindName(((TextBox)sender).Name.Replace("TB_", "Img_"))).Source = new BitmapImage(new Uri("Resource/Icon_Pass.png", UriKind.Relative));
                            ((TextBox)sender).Tag = "Pass";
                        }
                        break;
                }
            }
            catch
            {
                ((TextBox)sender).BorderBrush = System.Windows.Media.Brushes.Red;
                ((System.Windows.Controls.Image)FindName(((TextBox)sender).Name.Replace("TB_", "Img_"))).Source = new BitmapImage(new Uri("Resource/Icon_Fail.png", UriKind.Relative));
                ((TextBox)sender).Tag = "Fail";
            }
        }

        /// <summary>
        /// Resets the Back and Next buttons (hidden and enabled) and all three menu items (enabled)
        /// first, then adjusts them for the selected tab. The Save menu therefore stays usable only
        /// on the Report tab (3), since tabs 0 to 2 turn it off. PreTabPageIndex is updated only
        /// for tabs 0 to 3.
        /// </summary>
        private void TabCon_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Btn_Back.Visibility = Btn_Next.Visibility = Visibility.Hidden;
            Btn_Back.IsEnabled = Btn_Next.IsEnabled = true;
            Menu.IsEnabled = true;

            Menu_NewIC.IsEnabled = Menu_LoadFile.IsEnabled = true;
            Menu_SaveFile.IsEnabled = true;
            switch (TabCon.SelectedIndex)
            {
                // On the first tab, Back and Next appear only after an IC type is chosen, and Back
                // is disabled because there is no earlier page.
                case 0:
                    if (CB_ICType.SelectedIndex != -1)
                    {
                        Btn_Back.Visibility = Btn_Next.Visibility = Visibility.Visible;
                        Btn_Back.IsEnabled = false;
                    }

                    Menu_SaveFile.IsEnabled = false;
                    PreTabPageIndex = TabCon.SelectedIndex;
                    break;
                case 1: // Data Check
                    Btn_Back.Visibility = Btn_Next.Visibility = Visibility.Visible;
                    Menu_SaveFile.IsEnabled = false;
                    PreTabPageIndex = TabCon.SelectedIndex;
                    break;
                case 2: // Programming
                    Btn_Back.Visibility = Btn_Next.Visibility = Visibility.Visible;
                    Menu_SaveFile.IsEnabled = false;
                    PreTabPageIndex = TabCon.SelectedIndex;
                    break;
                case 3: // Report
                    Btn_Back.Visibility = Btn_Next.Visibility = Visibility.Visible;
                    Btn_Next.IsEnabled = false;
                    PreTabPageIndex = TabCon.SelectedIndex;
                    break;

                // The developer tab disables the whole menu and leaves PreTabPageIndex unchanged.
                case 8: // Developer Mode
                    Menu.IsEnabled = false;
                    break;
                // Every other tab index turns off New IC, Load and Save.
                default:
                    Menu_NewIC.IsEnabled = Menu_LoadFile.IsEnabled = false;
                    Menu_SaveFile.IsEnabled = false;
                    break;
            }
        }
        /// <summary>
        /// Swaps a button's icon when its IsHitTestVisible changes, mapping Btn_Write to Img_Write
        /// and Resource/Icon_Write.png, or Icon_Write_Dis.png when it turns false. The two enable
        /// helpers below toggle IsHitTestVisible instead of IsEnabled, which raises this event.
        /// </summary>
        private void Button_IsHitTestVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            string ImgName = ((Button)sender).Name.Replace("Btn_", "");
            // All Read IC buttons share one icon pair. For example, Btn_ReadIC_NVR sets
            // Img_ReadIC_NVR to Icon_ReadIC.png.
            string ImgName_ReadIC = ImgName.StartsWith("ReadIC") ? "ReadIC" : ImgName;

            if ((bool)e.NewValue)
                ((Image)FindName("Img_" + ImgName)).Source = new BitmapImage(new Uri("Resource/Icon_" + ImgName_ReadIC + ".png", UriKind.Relative));
            else
                ((Image)FindName("Img_" + ImgName)).Source = new BitmapImage(new Uri("Resource/Icon_" + ImgName_ReadIC + "_Dis.png", UriKind.Relative));
        }

        private void CB_ICType_ReadIC_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A SelectedIndex of -1 comes from ReadIC_ClearPage or Items.Clear and is treated like
            // an unknown type, so all Read IC controls are hidden.
            ICIndex icIndex = CB_ICType_ReadIC.SelectedIndex == -1 ? ICIndex.None : ICDefine.GetICindex(CB_ICType_ReadIC.SelectedItem.ToString());
            if (icIndex == ICIndex.None)
            {
                Btn_ReadIC_FW.Visibility = Visibility.Collapsed;
                Btn_ReadIC_UserData.Visibility = Visibility.Collapsed;
                Btn_ReadIC_NVR.Visibility = Visibility.Collapsed;
                SP_Setting_ReadIC.Visibility = Visibility.Collapsed;
                SP_SQ710xCompare_ReadIC.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Each read button appears only when the selected IC's DefSup entry defines that
                // memory range. A null range means the IC has no such area to read.
                Btn_ReadIC_FW.Visibility = ICDefine.DefSup[(int)icIndex].MemoryRange_FW == null ? Visibility.Collapsed : Visibility.Visible;
                Btn_ReadIC_UserData.Visibility = ICDefine.DefSup[(int)icIndex].MemoryRange_UserData == null ? Visibility.Collapsed : Visibility.Visible;
                Btn_ReadIC_NVR.Visibility = ICDefine.DefSup[(int)icIndex].MemoryRange_NVR == null ? Visibility.Collapsed : Visibility.Visible;

                // The settings panel is shown only for product IDs above 128.
                if ((int)ICDefine.DefSup[(int)icIndex].ProdID > 128) SP_Setting_ReadIC.Visibility = Visibility.Visible;
                else SP_Setting_ReadIC.Visibility = Visibility.Collapsed;

                if (icIndex == ICIndex.SQ7101 || icIndex == ICIndex.SQ7103) SP_SQ710xCompare_ReadIC.Visibility = Visibility.Visible;
                else SP_SQ710xCompare_ReadIC.Visibility = Visibility.Collapsed;

                // Choosing a type resets the password, power-on delay and OCD delay options to
                // their defaults. Settings from the previous IC are therefore never carried over.
                CB_Password_ReadIC.IsChecked = false;
                TB_Password_ReadIC.Text = "";
                CB_PowerOnDelay_ReadIC.IsChecked = false;
                TB_PowerOnDelay_ReadIC.Text = (1).ToString();
                CB_OCDDelay_ReadIC.IsChecked = false;
                TB_OCDDelay_ReadIC.Text = ICDefine.DefaultValue_OCDDelayTime.ToString();

                // Switch to SQ710x Compare
                if (SP_SQ710xCompare_ReadIC.Visibility == Visibility.Visible)
                {
                    // Clears any earlier compare file and result, because they were decoded
                    // against the previously selected IC type.
                    TB_SQ710xCompare_FileName.Text = "";
                    TB_SQ710xCompare_Result.Text = "";
                }
            }
        }

        /// <summary>
        /// Turns the Read IC page's controls on or off as a group. The read buttons change through
        /// IsHitTestVisible so their icons follow.
        /// </summary>
        private void GUI_ReadICPageComponentEnable(bool enable)
        {
            Menu.IsEnabled = enable;

            SP_ReadICSetting.IsEnabled = enable;

            SP_SQ710xCompare_ReadIC.IsEnabled = enable;

            Btn_ReadIC_FW.IsHitTestVisible = enable;
            Btn_ReadIC_UserData.IsHitTestVisible = enable;
            Btn_ReadIC_NVR.IsHitTestVisible = enable;

            Btn_ReadIC_Save.IsEnabled = enable;
            Btn_ReadIC_Close.IsEnabled = enable;
        }
        /// <summary>
        /// An action button is usable only when all three hold: enable is true, the selected IC
        /// supports the action, and MainPageDisableProgramAction is not set. For example, an IC
        /// whose Erase flag is false keeps Btn_Erase off even when enable is true. SelectICindex
        /// must be a valid DefSup index.
        /// </summary>
        private void GUI_MainPageComponentEnable(bool enable)
        {
            Menu.IsEnabled = enable;

            Btn_BlankCheck.IsHitTestVisible = (ICDefine.DefSup[SelectICindex].BlankCheck) && enable && !ICDefine.DefSup[SelectICindex].MainPageDisableProgramAction;
            Btn_Erase.IsHitTestVisible = (ICDefine.DefSup[SelectICindex].Erase) && enable && !ICDefine.DefSup[SelectICindex].MainPageDisableProgramAction;
            Btn_Write.IsHitTestVisible = (ICDefine.DefSup[SelectICindex].Write) && enable && !ICDefine.DefSup[SelectICindex].MainPageDisableProgramAction;
            Btn_Verify.IsHitTestVisible = (ICDefine.DefSup[SelectICindex].Verify) && enable && !ICDefine.DefSup[SelectICindex].MainPageDisableProgramAction;

            Btn_Download.IsHitTestVisible = enable;
            Btn_Programming.IsHitTestVisible = enable;

            Btn_Back.IsEnabled = enable;

        }

        private void ReadIC_SaveReadICContentToFile()
        {
            try
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Filter = "txt File|*.txt|All Files|*.*";

                // The suggested name joins the IC type and the CRC bytes in hex. For example, CRC
                // bytes {0x12, 0xAB} give "<type>_0x12AB".
                dlg.FileName = $"{ReadIC.icIndex.ToString()}_0x{BitConverter.ToString(ReadIC.ReadICDataCRC16).Replace("-", "")}";
                if (dlg.ShowDialog() == true)
                {
                    // Bit 7 (0x80) of the read settings byte records whether a password was used.
                    string passwordEN = (ReadIC.setting & 0x80) == 0x80 ? "Enable" : "Disable";

                    String dataStr = "[Information]\n";
                    dataStr += $"  IC Type      =  {ReadIC.icIndex.ToString()}\n";
                    dataStr += $"  Program Mode =  {ReadIC.progMode}\n";
                    dataStr += $"  Password     =  {passwordEN}\n";
                    dataStr += $"  Read Data    =  {ReadIC.readMode.ToString()}\n";
                    dataStr += $"  CRC16        =  0x{BitConverter.ToString(ReadIC.ReadICDataCRC16).Replace("-", "")}\n";
                    dataStr += "\n[Data]\n";
                    // Each byte is printed in a five-character column: two hex digits and three
                    // spaces. This matches the five-character "0xNN " header cells, so {0x01,
                    // 0x02} prints as "01   02" under 0x00 and 0x01.
                    dataStr += "Address 0x00 0x01 0x02 0x03 0x04 0x05 0x06 0x07 0x08 0x09 0x0A 0x0B 0x0C 0x0D 0x0E 0x0F \n";
                    dataStr += "----------------------------------------------------------------------------------------\n";
                    for (int i = 0; i < ReadIC.MemoryList_Read.Count; i++)
                    {
                        // Prints the row address as four hex digits, so address 0x10 shows as
                        // 0x0010.
                        dataStr += $" 0x{ReadIC.MemoryList_Read[i].Address.ToString("X4")}  ";
                        dataStr += $"{BitConverter.ToString(ReadIC.MemoryList_Read[i].Data).Replace("-", "   ")}\n";
                    }

                    // StreamWriter replaces any existing file of that name. Any exception in this
                    // method is shown in a message box.
                    StreamWriter fileRW = new StreamWriter(dlg.FileName);
                    fileRW.Write(dataStr);
                    fileRW.Close();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Loads a compare file for the SQ710x check and reports the decoder's result in the log.
        /// </summary>
        private void ReadIC_LoadSQ710xCompareFile()
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "User Data Files |*.jsfw";
            if (fileDialog.ShowDialog() == true)
            {
                // 讀取檔案
                FileStream fileRW = File.Open(fileDialog.FileName, FileMode.Open, FileAccess.Read);
                BinaryReader fileReader = new BinaryReader(fileRW);
                // Reads the whole file and treats it as UTF-8 text before trying to decrypt it.
                Byte[] encryptBytes = fileReader.ReadBytes((int)fileRW.Length);
                String jsonStr = Encoding.UTF8.GetString(encryptBytes);
                fileReader.Close();

                // 解析加解密
                try
                {
                    // Tries to decrypt with the default file key and PIN. If that returns null or
                    // throws, jsonStr keeps the raw file text, and the decoder receives it
                    // unchanged.
                    Byte[] decryptBytes = DataProcess.FileDecrypt(jsonStr, EncryptUtil.fileDefaultKey, EncryptUtil.fileDefaultPin);
                    if (decryptBytes != null) jsonStr = Encoding.UTF8.GetString(decryptBytes).Trim();
                }
                catch { }

                // The list is cleared before decoding, so a failed load never leaves an earlier
                // file's data behind.
                ReadIC.MemoryList_SQ710xCompare.Clear();
                DataProcess.DecoderResult result = DataProcess.DecoderResult.FormatError;
                // The result starts as FormatError, so a name without the .jsfw extension is
                // reported as a format error without being decoded.
                if (fileDialog.FileName.ToUpper().EndsWith(".JSFW"))
                {
                    // Decodes against the IC type currently selected on the page. This relies on
                    // SelectedItem being non-null, which holds while the compare panel is visible.
                    result = DataProcess.DataDecoder_SQ710xCompare_Json(jsonStr, ICDefine.GetICindex(CB_ICType_ReadIC.SelectedItem.ToString()));
                }

                if (result == DataProcess.DecoderResult.Success)
                {
                    AppendLog($"{FindResource("LoadFileSuccessMsg")?.ToString()} ({fileDialog.FileName})\n", AppendLogMode.Default);
                    // Only a successful load shows the file name. Each error result logs its own
                    // resource message instead.
                    TB_SQ710xCompare_FileName.Text = System.IO.Path.GetFileName(fileDialog.FileName);
                }
                else if (result == DataProcess.DecoderResult.LengthError)
                {
                    AppendLog($"{FindResource("LoadFileLengthErrorMsg")?.ToString()}\n");
                }
                else if (result == DataProcess.DecoderResult.FormatError)
                {
                    AppendLog($"{FindResource("LoadFileFormatErrorMsg")?.ToString()}\n");
                }
                else if (result == DataProcess.DecoderResult.AddressError)
                {
                    AppendLog($"{FindResource("LoadFileAddressErrorMsg")?.ToString()}\n");
                }
                else if (result == DataProcess.DecoderResult.OthersError)
                {
                    AppendLog($"{FindResource("LoadFileOthersErrorMsg")?.ToString()}\n");
                }
                else if (result == DataProcess.DecoderResult.ICTypeAndConfigNotMatch)
                {
                    AppendLog($"{FindResource("LoadFileICTypeAndConfigNotMatch")?.ToString()}\n");
                }
            }
        }

        /// <summary>
        /// Setting SelectedIndex to -1 raises the type selection handler, which hides the read
        /// buttons and panels.
        /// </summary>
        private void ReadIC_ClearPage()
        {
            CB_ICType_ReadIC.SelectedIndex = -1;
            Lb_ReadIC_Title.Content = "";
            TB_ReadIC_CRC.Text = "";
            DgReadIC.ItemsSource = null;
        }

        /// <summary>
        /// Enabling first requires the writer to be ready and the ECDH public key to be changed, in
        /// that order. Any failure returns false before the toggle command is sent. The payload
        /// byte is 0x01 to enter and 0x02 to leave. Leaving skips both checks.
        /// </summary>
        public static bool EngineerModeToggle(bool toggle)
        {
            if (toggle == true)
            {
                // 1. Check SWriter Status Ready
                if (CheckSWriterStatusReady() == false) return false;

                // 2. Change Public Key
                if (ChangeECDHPublicKey() == false) return false;

                byte[] data = new byte[1] { 0x01 };
                if (Command.DoCommand(_stream, Command.CMD.EngineerModeToggle, null, data) == false) return false;
            }
            else
            {
                byte[] data = new byte[1] { 0x02 };
                if (Command.DoCommand(_stream, Command.CMD.EngineerModeToggle, null, data) == false) return false;
            }

            return true;
        }

        private void TB_EngineerModeInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keywords match case-insensitively anywhere in the typed text. Clearing the text
            // raises TextChanged again with an empty string, which matches nothing. The tab
            // changes only when the device accepts engineer mode, and the keyword is ignored while
            // that tab is already open.
            if (TB_EngineerModeInput.Text.ToUpper().Contains("SWRITERENG") && TabCon.SelectedItem != Tab_EngineerMode)
            {
                TB_EngineerModeInput.Text = "";
                if (EngineerModeToggle(true))
                {
                    // Enter EngineerMode Page
                    TabCon.SelectedItem = Tab_EngineerMode;
                }
            }

            if (TB_EngineerModeInput.Text.ToUpper().Contains("SWICSELFTEST"))
            {
                TB_EngineerModeInput.Text = "";
                TabCon.SelectedItem = Tab_ICSelfTest;
            }

            if (TB_EngineerModeInput.Text.ToUpper().Contains("SWDEBUGMODE"))
            {
                TB_EngineerModeInput.Text = "";
                // Debug mode also reveals the Test menu.
                Menu_Test.Visibility = Visibility.Visible;

                // Clearing the items resets the selection to -1, so the type handler hides the
                // Read IC controls before the full list is added.
                CB_ICType_ReadIC.Items.Clear();
                // Debug mode lists every DefSup entry, readable or not.
                for (int i = 0; i < (int)ICIndex.Count; i++)
                {
                    CB_ICType_ReadIC.Items.Add(ICDefine.DefSup[i].Name);
                }
            }
        }

        /// <summary>
        /// Clears a half-typed keyword, so a keyword counts only when typed in one go.
        /// </summary>
        private void TB_EngineerModeInput_LostFocus(object sender, RoutedEventArgs e)
        {
            TB_EngineerModeInput.Text = "";
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Every bound command is always allowed to run.
            e.CanExecute = true;
        }
        /// <summary>
        /// Dispatches by the command's Text, which holds a control name. A command whose Text is
        /// "Btn_Write" calls Button_Click with that button as sender, just as a click would. Text
        /// that starts with none of the three prefixes is ignored.
        /// </summary>
        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (((RoutedUICommand)e.Command).Text.StartsWith("Btn"))
            {
                Button_Click(FindName(((RoutedUICommand)e.Command).Text), e);
            }
            else if (((RoutedUICommand)e.Command).Text.StartsWith("Menu"))
            {
                MenuItem_Click(FindName(((RoutedUICommand)e.Command).Text), e);
            }
            else if (((RoutedUICommand)e.Command).Text.StartsWith("LogWindow_Clear"))
            {
                TB_logBox.Text = "";
            }
        }

        /// <summary>
        /// Validation runs before the sync check, so every change updates the icon.
        /// </summary>
        private void PB_PasswordChanged(object sender, RoutedEventArgs e)
        {
            PB_CheckFormatAndUpdateGUI(sender);

            // isPasswordSync is set just before this handler writes to the paired TextBox. The
            // next PasswordChanged clears the flag and returns here, so one echoed update is not
            // mirrored again.
            if (isPasswordSync)
            {
                isPasswordSync = false;
                return;
            }

            // Only hex text or an empty string is accepted. TBPreText keeps the last accepted
            // value, and all password boxes share it.
            string pin = ((PasswordBox)sender).Password.ToUpper();
            if (DataProcess.IsHexString(pin) || pin == "")
            {
                TBPreText = pin;
                // The partner is found by name: PB_BootKey_Mask maps to TB_BootKey_UnMask. Text is
                // mirrored in upper case.
                TextBox UnMask = (TextBox)FindName(((PasswordBox)sender).Name.Replace("PB_", "TB_").Replace("_Mask", "_UnMask"));
                if (UnMask.Text != ((PasswordBox)sender).Password.ToUpper())
                {
                    isPasswordSync = true;
                    UnMask.Text = ((PasswordBox)sender).Password.ToUpper();
                }
            }
            else
            {
                ((PasswordBox)sender).Password = TBPreText;
                // Invalid input is undone. For example, typing "G" after "AB" restores "AB" and
                // returns the caret to the position saved before the key or mouse action.
                PB_SetSelection(((PasswordBox)sender), TBPreSelectionStart, 0);
            }
        }
        private void PB_GotMouseCapture(object sender, MouseEventArgs e)
        {
            // Saves the caret before the mouse changes it, so a rejected edit can put it back.
            TBPreSelectionStart = PB_GetSelection(((PasswordBox)sender));
        }
        private void PB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Saves the caret before the key is applied, for the same undo in PB_PasswordChanged.
            TBPreSelectionStart = PB_GetSelection(((PasswordBox)sender));
        }
        private void PB_SetSelection(PasswordBox passwordBox, int start, int length)
        {
           // PasswordBox has no public Select method, so the non-public instance method is invoked
           // by reflection. This throws if the running WPF version does not have it.
           passwordBox.GetType().GetMethod("Select", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(passwordBox, new object[] { start, length });
        }
        private int PB_GetSelection(PasswordBox passwordBox)
        {
          // Reads the caret offset through WPF internals: the non-public Selection property, then
          // its ITextRange.Start position, then that position's non-public Offset. The result is
          // the character index where the selection starts.
          var textRange = (TextSelection)typeof(PasswordBox).GetProperty("Selection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetMethod.Invoke(passwordBox, null);
          var start = textRange.GetType().GetInterfaces().Where(x => x.Name == "ITextRange").FirstOrDefault().GetProperty("Start").GetMethod.Invoke(textRange, null);
          return (int)start.GetType().GetProperty("Offset", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetMethod.Invoke(start, null);
        }
        /// <summary>
        /// Re-validates a password box when it becomes visible, so its icon reflects the current
        /// value.
        /// </summary>
        private void Password_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            PB_CheckFormatAndUpdateGUI(sender);
        }
        /// <summary>
        /// MaskEn true shows the PasswordBox and hides its TextBox partner; false does the reverse.
        /// Both the switch icon and the partner are found by name, so PB_BootKey_Mask uses
        /// Img_BootKey_MaskSwitch. Lookup failures and other exceptions are swallowed.
        /// </summary>
        private void PB_MaskSwitch(PasswordBox passwordBox, bool MaskEn = true)
        {
            try
            {
            TextBox UnMask = (TextBox)FindName(passwordBox.Name.Replace("PB_", "TB_").Replace("_Mask", "_UnMask"));
            Image MaskSwitch = (Image)FindName(passwordBox.Name.Replace("PB_", "Img_").Replace("_Mask", "_MaskSwitch"));
            if (MaskEn == true)
            {
                passwordBox.Visibility = Visibility.Visible;
                UnMask.Visibility = Visibility.Collapsed;
                MaskSwitch.Source = new BitmapImage(new Uri("Resource/Icon_PasswordMask.png", UriKind.Relative));
            }
            else
            {
                passwordBox.Visibility = Visibility.Collapsed;
                UnMask.Visibility = Visibility.Visible;
                MaskSwitch.Source = new BitmapImage(new Uri("Resource/Icon_PasswordUnMask.png", UriKind.Relative));
            }
            }
            catch { }

        }
        /// <summary>
        /// Applies the same full-length rule as the TextBox check. It sets the same Img_ icon as
        /// the unmasked partner (PB_BootKey_Mask maps to Img_BootKey), so both views share one
        /// indicator. Unlike the TextBox check, exceptions are ignored rather than marked Fail.
        /// </summary>
        private void PB_CheckFormatAndUpdateGUI(object sender)
        {
            try
            {
                switch (((PasswordBox)sender).Name)
                {
                    case "PB_BLPassword_Mask":
                    case "PB_OCDPassword_Mask":
                    case "PB_ADPassword_Mask":
                    case "PB_BootKey_Mask":
                    case "PB_EncryptWriteKey_Mask":
                        // 檢查欄位長度
                        if (((PasswordBox)sender).Password.Replace(" ", "").Length < ((PasswordBox)sender).MaxLength)
                        {
                            ((PasswordBox)sender).BorderBrush = System.Windows.Media.Brushes.Red;
                            ((System.Windows.Controls.Image)FindName(((PasswordBox)sender).Name.Replace("PB_", "Img_").Replace("_Mask", ""))).Source = new BitmapImage(new Uri("Resource/Icon_Fail.png", UriKind.Relative));
                            ((PasswordBox)sender).Tag = "Fail";
                        }
                        else
                        {
                            ((PasswordBox)sender).BorderBrush = System.Windows.Media.Brushes.Black;
                            ((System.Windows.Controls.Image)FindName(((PasswordBox)sender).Name.Replace("PB_", "Img_").Replace("_Mask", ""))).Source = new BitmapImage(new Uri("Resource/Icon_Pass.png", UriKind.Relative));
                            ((PasswordBox)sender).Tag = "Pass";
                        }
                        break;
                }
            }
            catch { }
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Hands the link to Process.Start and marks the event handled so the Hyperlink does
            // not navigate itself.
            System.Diagnostics.Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Btn_GenWriteCMD_Click(object sender, RoutedEventArgs e)
        {
            // The address is hex text with spaces removed, left-padded to eight hex digits before
            // conversion. For example, "1 00" becomes "00000100". The built packet is shown as
            // space-separated hex so it can be edited before sending.
            byte[] addr = Compute.GetByteArray(TB_AddressW.Text.ToString().Replace(" ", "").PadLeft(8, '0'));
            byte[] data = Compute.GetByteArray(TB_WriteData.Text.ToString().Replace(" ", ""));

            TB_SendData.Text = BitConverter.ToString(Command.MakeWriteCmd(addr, data, Command.RWMode.UserData)).Replace("-", " ");
        }
        private void Btn_GenReadCMD_Click(object sender, RoutedEventArgs e)
        {
            byte[] addr = Compute.GetByteArray(TB_AddressR.Text.ToString().Replace(" ", "").PadLeft(8, '0'));
            // The read size is parsed as hex, so "30" requests 48 bytes.
            int datalen = Convert.ToInt32(TB_ReadSize.Text, 16);

            TB_SendData.Text = BitConverter.ToString(Command.MakeReadCmd(addr, datalen, Command.RWMode.UserData)).Replace("-", " ");
        }
        private void Button_SendCMD_Click(object sender, RoutedEventArgs e)
        {
            byte[] SendBuff = new byte[64];
            byte[] RecvBuff = new byte[64];
            int status = 0;

            if (UsbControl.IsDeviceCanWrite(_stream))
            {
                System.Array.Clear(SendBuff, 0, 64);
                System.Array.Clear(RecvBuff, 0, 64);
                // The packet actually sent is the bytes parsed from TB_SendData. Only a failure
                // writes to the test log; success leaves it unchanged.
                SendBuff = Compute.GetByteArray(TB_SendData.Text.Replace(" ", ""));
                try
                {
                    status = UsbControl.SendToUSB(_stream, SendBuff, RecvBuff);
                }
                catch
                {
                    status = (int)UsbControl.HID_RESULT.STREAM_DEV_ERROR;
                }

                // A nonzero status means failure; a thrown exception counts as a stream error.
                if (status != 0)
                {
                    TB_SendLog_Test.Text = "send fail = " + status.ToString();
                }
            }
            else
            {
                TB_SendLog_Test.Text = "device error";
            }
        }

        private void Btn_ProgramData_Click(object sender, RoutedEventArgs e)
        {
            string CRCdata = "";

            if (CB_ClearLogBeforeProgram.IsChecked == true)
            {
                TB_logBox.Clear();
                TB_SendLog_Test.Clear();
                TB_RecvLog_Test.Clear();
            }

            if (RB_AutoGen.IsChecked == true)
            {
                int numCount = 0;
                int length = Convert.ToInt32(TB_ProgramDataLen.Text, 16);
                byte[] source = new byte[288];
                byte offset = 0;

                for (int i = 0; i < 288; i++)
                {
                    // Each source byte is the low byte of its index, so indexes 256 to 287 hold 0
                    // to 31 again.
                    source[i] = (byte)(i);
                }

                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Reset();
                stopwatch.Start();
                for (; numCount < length; numCount += 48)
                {
                    int dataLen = (length - numCount) < 48 ? (length - numCount) : 48;

                    byte[] addr = Compute.GetByteArray(Convert.ToString(numCount, 16).PadLeft(8, '0'));
                    byte[] data = new byte[dataLen];
                    Array.Copy(source, offset, data, 0, dataLen);
                    // offset is a byte and wraps at 256: 192, then 240, then 288 wraps to 32. It
                    // always stays a multiple of 16 no greater than 240, so a 48-byte copy never
                    // runs past the 288-byte source.
                    offset += (byte)dataLen;

                    Command.WriteData(_stream, addr, data, Command.RWMode.UserData);
                    // Every written chunk is added as hex to CRCdata, in write order, for the
                    // checksum below.
                    CRCdata += BitConverter.ToString(data).Replace("-", "");
                }
                stopwatch.Stop();
                AppendLog("Write Finish, total time(ms) = " + (stopwatch.Elapsed.TotalMilliseconds).ToString() + "\n");
            }

            else if (RB_LoadFile.IsChecked == true)
            {
                // File mode requires a loaded file path; otherwise it only logs a reminder.
                if (TB_FilePath_CMDTest.Text != "")
                {
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Reset();
                    stopwatch.Start();

                    for (int i = 0; i < ICConfig.MemoryList_UserData.Count; i++)
                    {
                        int writeAddr = ICConfig.MemoryList_UserData[i].Address;
                        string writeData = "";
                        writeData = BitConverter.ToString(ICConfig.MemoryList_UserData[i].Data).Replace("-", "");
                        int writeLen = writeData.Length / 2;
                        // Merges following entries while each one starts exactly where the run
                        // ends, until the run reaches 48 bytes. Entries of 16 bytes at 0x00, 0x10,
                        // 0x20 and 0x30 give one 48-byte write at 0x00, and the next write starts
                        // at 0x30. The length is checked before appending, so 32 + 32 bytes gives
                        // one 64-byte write. An address gap ends the run.
                        while (writeLen < 48)
                        {
                            if (i == ICConfig.MemoryList_UserData.Count - 1 || ICConfig.MemoryList_UserData[i + 1].Address != writeAddr + writeLen) break;
                            writeData += BitConverter.ToString(ICConfig.MemoryList_UserData[i + 1].Data).Replace("-", "");
                            writeLen = writeData.Length / 2;
                            // Advancing i here makes the outer loop skip the merged entry.
                            i++;
                        }

                        byte[] addr = Compute.GetByteArray(Convert.ToString(writeAddr, 16).PadLeft(8, '0'));
                        byte[] data = Compute.GetByteArray(writeData);
                        Command.WriteData(_stream, addr, data, Command.RWMode.UserData);
                        CRCdata += writeData;
                    }
                    stopwatch.Stop();
                    AppendLog("Write Finish, total time(ms) = " + (stopwatch.Elapsed.TotalMilliseconds).ToString() + "\n");
                    TB_logBox.ScrollToEnd();
                }
                else
                {
                    AppendLog("Please load file before program.\n");
                }
            }

            #region AllDataCRC16
            try
            {
                // Computes CRC-16/CCITT with initial value 0x0000 over every byte written, in
                // order, stores it in AllDataCRC16_Data, and shows it as four hex digits. Only a
                // successful calculation enables the check-CRC button. If neither mode is
                // selected, CRCdata is still empty at this point.
                byte[] tmpCRCdata = Compute.GetByteArray(CRCdata);
                AllDataCRC16_Data = Crc16Ccitt.ComputeChecksumBytes(tmpCRCdata, 0x0000);
                TB_AllDataCRC16.Text = "CalcCRC: 0x" + AllDataCRC16_Data[0].ToString("X2") + AllDataCRC16_Data[1].ToString("X2");
                Btn_SendCheckCRCCMD.IsEnabled = true;
            }
            catch {
                // If conversion or the checksum throws, only the label prefix is shown and the
                // check-CRC button keeps its earlier state.
                TB_AllDataCRC16.Text = $"CRC16: ";
            }
            #endregion
        }
    }
}
