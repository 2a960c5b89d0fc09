/*
 * Runs one engineer-mode test or output action per button click over MainWindow._stream and shows
 * its outcome. A click turns the button's name into a TestItem kept in nowTestItem. A
 * BackgroundWorker then sends the item code as an EngineerModeDoTest command and, for test items,
 * waits for a reply that sets testResult and testResultStr. The completion handler, back on the UI
 * thread, re-enables the canvas and writes Pass, Fail or a voltage into the TextBox named TB_ plus
 * the item name. The static delegates come from outside and must be assigned before any click.
 */
using HidSharp;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace SWriter
{
    /// <summary>
    /// EngineerMode.xaml 的互動邏輯
    /// </summary>
    public partial class EngineerMode : UserControl
    {
        public delegate void ProgressBarIndeter(bool isIndeterminate);
        public static ProgressBarIndeter ProgressBarIndeterminate;

        public delegate void BacktoPreTabPage();
        public static BacktoPreTabPage BackToPrePage;

        /// <summary>
        /// Every call here keeps the default targetWin of 0 and ends its message with a newline.
        /// </summary>
        public delegate void AddLog(string log, int targetWin = 0);
        public static AddLog addLog;

        /// <summary>
        /// Set on click, then read by the worker thread and the completion handler, so it must not
        /// change during a run.
        /// </summary>
        TestItem nowTestItem;
        bool testResult = false;
        string testResultStr = "";

        public EngineerMode()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only the clear button is matched by name; any other button routed here leaves
            // engineer mode and returns to the previous tab.
            if (((Button)sender).Name == "Btn_Clear_EngineerMode")
            {
                ClearTestResult();
            }
            else
            {
                MainWindow.EngineerModeToggle(false);
                BackToPrePage();
            }
        }

        private void Btn_DoTestClick(object sender, RoutedEventArgs e)
        {
            // The name minus its Btn_ prefix must spell a TestItem exactly, so Btn_X gives
            // TestItem.X; Enum.Parse throws on any other name.
            nowTestItem = (TestItem)Enum.Parse(typeof(TestItem), ((Button)sender).Name.Replace("Btn_", ""));
            if (nowTestItem != TestItem.None)
            {
                DoTest();
            }
        }

        private void DoTest()
        {
            // Resetting to false means any early return in the worker shows as Fail for a test
            // item.
            testResult = false;
            testResultStr = "";
            if (!TestItemIsOnlyAction(nowTestItem))
            {
                ((TextBox)this.FindName("TB_" + nowTestItem.ToString())).Text = "";
            }
            // The whole canvas is disabled while a test or action runs, so a second click cannot
            // overwrite nowTestItem before the worker finishes.
            GUI_EngineerModeComponentEnable(false);
            ProgressBarIndeterminate(true);
            BackgroundWorker bgwDoTest = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            bgwDoTest.DoWork += new DoWorkEventHandler(BGW_DoTest_DoWork);
            bgwDoTest.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGW_DoTest_RunWorkerCompleted);
            bgwDoTest.RunWorkerAsync();
        }

        private void BGW_DoTest_DoWork(object sender, DoWorkEventArgs e)
        {
            byte[] cmdParamArray = new byte[6];
            // Bytes 0 to 3 stay zero; the item value is split high byte first, e.g. 0x0102 gives
            // {0x01, 0x02}, passed through MakeByteArrayByEndianness and copied into bytes 4 and
            // 5.
            Array.Copy(Command.MakeByteArrayByEndianness(new byte[] { (byte)(((int)nowTestItem >> 8) & 0xff), (byte)((int)nowTestItem & 0xff) }, 2), 0, cmdParamArray, 4, 2);
            if (!Command.DoCommand(MainWindow._stream, Command.CMD.EngineerModeDoTest, cmdParamArray, null))
            {
                addLog("Do Test Command Fail\n");
                return;
            }
            if (!TestItemIsOnlyAction(nowTestItem))
            {
                // A test item expects one 64-byte reply within the 3000 timeout; a nonzero receive
                // code is logged by its HID_RESULT name.
                byte[] recvData = new byte[64];
                int recvResult = UsbControl.RecvFromUSB(MainWindow._stream, recvData, 3000);
                if (recvResult != 0)
                {
                    addLog("Wait Test Reult : " + ((UsbControl.HID_RESULT)recvResult).ToString() + "\n");
                    return;
                }
                // The reply must pass the frame check and carry EngineerModeReceiveTestResult in
                // byte 2; the outcome is in byte 9.
                if (!Command.CheckReceiveCommandFormat(recvData) || recvData[2] != (byte)Command.CMD.EngineerModeReceiveTestResult)
                {
                    addLog("Test Reult Command Format Abnoraml\n");
                    return;
                }
                // For the three voltage items, byte 9 is a raw reading kept as text, and any reply
                // counts as success; for the rest, only 1 passes.
                if (nowTestItem == TestItem.VDD_EXT_DET || nowTestItem == TestItem.DUT_PWR_DET || nowTestItem == TestItem.VIN_DET)
                {
                    testResultStr = recvData[9].ToString();
                    testResult = true;
                }
                else
                {
                    testResult = recvData[9] == 1;
                }
            }
            else
            {
                testResult = true;
            }
        }

        private void BGW_DoTest_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Action items have no result box, so they return once the canvas is re-enabled.
            ProgressBarIndeterminate(false);
            GUI_EngineerModeComponentEnable(true);
            // A worker exception is only logged; the result box below is still written from
            // testResult.
            if (e.Error != null)
            {
                addLog(e.Error.Message + "\n");
            }
            if (TestItemIsOnlyAction(nowTestItem))
            {
                return;
            }
            if (testResult)
            {
                // The stored byte is divided by 10, so 33 shows as 3.3V in black.
                if (nowTestItem == TestItem.VDD_EXT_DET || nowTestItem == TestItem.DUT_PWR_DET || nowTestItem == TestItem.VIN_DET)
                {
                    ((TextBox)this.FindName("TB_" + nowTestItem.ToString())).Foreground = Brushes.Black;
                    ((TextBox)this.FindName("TB_" + nowTestItem.ToString())).Text = (Convert.ToDouble(testResultStr) / 10).ToString() + "V";
                }
                else
                {
                    ((TextBox)this.FindName("TB_" + nowTestItem.ToString())).Foreground = Brushes.Green;
                    ((TextBox)this.FindName("TB_" + nowTestItem.ToString())).Text = "Pass";
                }
            }
            else
            {
                ((TextBox)this.FindName("TB_" + nowTestItem.ToString())).Foreground = Brushes.Red;
                ((TextBox)this.FindName("TB_" + nowTestItem.ToString())).Text = "Fail";
            }
        }

        /// <summary>
        /// Empties the result boxes but leaves their colours, which the next result overwrites.
        /// </summary>
        private void ClearTestResult()
        {
            TB_VDD_EXT_DET.Text = "";
            TB_DUT_PWR_DET.Text = "";
            TB_VIN_DET.Text = "";
            TB_USART3_TX_RX.Text = "";
            TB_I2C1_SDA_SCL.Text = "";
            TB_USART1_TX_RX.Text = "";
            TB_SPI3_MOSI_MISO.Text = "";
            TB_SPI3_SCK_NSS.Text = "";
            TB_Internal_Flash.Text = "";
            TB_Internal_SQ7101.Text = "";
            TB_Internal_ATECC608B.Text = "";
            TB_BLE.Text = "";
            TB_WIFI.Text = "";
            TB_Dongle_SQ7101.Text = "";
            TB_Dongle_EEPROM.Text = "";
        }

        private void GUI_EngineerModeComponentEnable(bool enable)
        {
            Canvas_EngineerMode.IsEnabled = enable;
        }

        /// <summary>
        /// Items from Power_CurrMax_ON on only switch an output (power, display, LED, buzzer) and
        /// return no result, so they have no result box and skip the reply wait.
        /// </summary>
        private bool TestItemIsOnlyAction(TestItem testItem)
        {
            // This rests on declaration order: every TestItem at or after Power_CurrMax_ON is an
            // action, so a new item with a result box must be declared before it.
            if (testItem >= TestItem.Power_CurrMax_ON)
            {
                return true;
            }
            return false;
        }
    }
}
