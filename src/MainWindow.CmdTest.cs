/*
 * Handles the test tab of the main window. It sends a data-integrity check command over the shared
 * `_stream` and shows the returned CRC. It copies checkbox and menu states into static flags and
 * swaps the string resource dictionary. It loads and decodes `.jsfw` files, and switches between
 * the auto-generate and load-file panels.
 */
using System;
using HidSharp;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

namespace SWriter
{
    public partial class MainWindow : Window
    {
        private void Btn_SendCheckCRCCMD_Click(object sender, RoutedEventArgs e)
        {
            // The 64-byte response buffer holds the CRC in bytes 10 and 11; byte 11 is printed
            // first, so [10]=0x34 and [11]=0x12 show "RecvCRC: 0x1234". The text box is left
            // unchanged when DoCommand returns false.
            byte[] CRC_Result = new byte[64];
            if (Command.DoCommand(_stream, Command.CMD.CheckDataIntegrity, null, null, CRC_Result))
                TB_RecvCRC16.Text = "RecvCRC: 0x" + CRC_Result[11].ToString("X2") + CRC_Result[10].ToString("X2");
        }

        private void CB_Click(object sender, RoutedEventArgs e) {
            MainWindow.CheckCMDenable = CB_CheckCMD.IsChecked.Value;
            MainWindow.CheckPrintCMDLogEnable = Menu_TestPrintCMDLog.IsChecked;

            // Replacing the application resource Source swaps the whole string dictionary at once.
            if (Menu_TestLang.IsChecked)
                Application.Current.Resources.Source = new Uri("Language/StringResources_TEST.xaml", UriKind.Relative);
            else
                Application.Current.Resources.Source = new Uri("Language/StringResources_EN.xaml", UriKind.Relative);
        }

        private void Btn_LoadFile_CMDTest_Click(object sender, RoutedEventArgs e) {
            OpenFileDialog ofd = new OpenFileDialog
            {
                Filter = "Default Files |*.hex;*.bin;*.jsfw;" + "|All Files|*.*"
            };
            if (ofd.ShowDialog() == true)
            {
                // The path is cleared before decoding, so after a failed load the box stays empty.
                TB_FilePath_CMDTest.Text = "";

                StreamReader sr = new StreamReader(ofd.FileName);
                string text = sr.ReadToEnd();
                sr.Close();

                // The extension check is case-insensitive; `.hex` and `.bin` files are read but
                // not decoded, so the path stays blank and nothing is logged.
                if (ofd.FileName.ToUpper().EndsWith(".JSFW"))
                {
                    // The text is always decoded as SQ7101 data, whichever device is in use.
                    DataProcess.DecoderResult result = DataProcess.DataDecoder_UserData_SQ710x(text, ICIndex.SQ7101);
                    if (result == DataProcess.DecoderResult.Success)
                    {
                        AppendLog($"Load file success! ({ofd.FileName})\n", AppendLogMode.Default);
                        TB_FilePath_CMDTest.Text = ofd.FileName;
                    }
                    else if (result == DataProcess.DecoderResult.LengthError)
                        AppendLog($"Load file fail, length error.\n", AppendLogMode.Default);
                    else if (result == DataProcess.DecoderResult.FormatError)
                        AppendLog($"Load file fail, format error.\n", AppendLogMode.Default);
                    else if (result == DataProcess.DecoderResult.OthersError)
                        AppendLog($"Load file fail, others error.\n", AppendLogMode.Default);
                }
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (RB_AutoGen.IsChecked == true)
            {
                // Hidden rather than Collapsed keeps the unused panel's layout space reserved.
                panel_AutoGen.Visibility = Visibility.Visible;
                panel_LoadFile.Visibility = Visibility.Hidden;
            }
            else if (RB_LoadFile.IsChecked == true)
            {
                panel_AutoGen.Visibility = Visibility.Hidden;
                panel_LoadFile.Visibility = Visibility.Visible;
            }
        }
    }
}
