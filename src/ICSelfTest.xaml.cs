/*
 * Runs the chip self-test from a page. The Run button starts a BackgroundWorker that checks the
 * writer is ready, changes the ECDH public key, sends the ICSelfTest command over
 * MainWindow._stream and parses the 64-byte reply into testResult. The completion handler then
 * shows the status in green or red, along with the data bytes. The static ProgressBarIndeterminate
 * delegate must be assigned before a test starts, and BackToPrePage before the other button is
 * clicked, or the call throws. testResult is written on the worker thread and read only after the
 * work completes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SWriter
{
    /// <summary>
    /// The IC self-test page: asks the programmer to test the chip and shows its result.
    /// </summary>
    public partial class ICSelfTest : UserControl
    {
        /// <summary>
        /// Static, so one handler is shared by every instance of the page.
        /// </summary>
        public delegate void ProgressBarIndeter(bool isIndeterminate);
        public static ProgressBarIndeter ProgressBarIndeterminate;

        public delegate void BacktoPreTabPage();
        public static BacktoPreTabPage BackToPrePage;

        STResult_SQ713x testResult;

        public ICSelfTest()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Any button other than the Run button goes back a page.
            if (((Button)sender).Name == "Btn_ICSelfTest_Run")
            {
                DoTest();
            }
            else
            {
                BackToPrePage();
            }
        }

        private void DoTest()
        {
            // testResult starts as Fail with no data, so each early return in the worker leaves
            // the page showing Fail.
            testResult = new STResult_SQ713x() { stStatus = "Fail", stData = "" };
            TB_ICSelfTest_Status.Text = "";
            TB_ICSelfTest_Data.Text = "";
            Canvas_ICSelfTest.IsEnabled = false;
            ProgressBarIndeterminate(true);
            BackgroundWorker bgwDoTest = new BackgroundWorker();
            bgwDoTest.DoWork += new DoWorkEventHandler(BGW_DoTest_DoWork);
            bgwDoTest.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGW_DoTest_RunWorkerCompleted);
            bgwDoTest.RunWorkerAsync();
        }

        private void BGW_DoTest_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each step returns at its first failure; with the short-circuit ||,
            // ChangeECDHPublicKey is not called when the status check fails.
            if (!MainWindow.CheckSWriterStatusReady() || !MainWindow.ChangeECDHPublicKey())
            {
                return;
            }
            if (!Command.DoCommand(MainWindow._stream, Command.CMD.ICSelfTest, null, null))
            {
                return;
            }
            byte[] recvData = new byte[64];
            // A nonzero return counts as a failed receive.
            if (UsbControl.RecvFromUSB(MainWindow._stream, recvData) != 0)
            {
                return;
            }
            // The reply must pass the frame check and echo the ICSelfTest code in byte 2.
            if (!Command.CheckReceiveCommandFormat(recvData) || recvData[2] != (byte)Command.CMD.ICSelfTest)
            {
                return;
            }
            // Byte 9 is the result, 1 for pass; the data runs from byte 10 up to the CRC.
            testResult.stStatus = recvData[9] == 1 ? "Pass" : "Fail";
            // Bytes 0-1 give the frame length in the configured byte order; the data is that
            // length minus the 10 header bytes and the 2 CRC bytes, e.g. a length of 20 gives 8
            // data bytes at 10..17.
            int length = Command.GetValueFromEndiannessData(new byte[] { recvData[0], recvData[1] });
            // BitConverter gives "AB-CD"; replacing the dashes shows "AB CD".
            testResult.stData = BitConverter.ToString(recvData, 10, length - 12).Replace("-", " ");
        }

        private void BGW_DoTest_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // RunWorkerCompleted runs on the thread that started the worker, here the UI thread,
            // so the controls are touched here and not in DoWork.
            ProgressBarIndeterminate(false);
            Canvas_ICSelfTest.IsEnabled = true;
            TB_ICSelfTest_Status.Foreground = testResult.stStatus == "Pass" ? Brushes.Green : Brushes.Red;
            TB_ICSelfTest_Status.Text = testResult.stStatus;
            TB_ICSelfTest_Data.Text = testResult.stData;
        }
    }
}
