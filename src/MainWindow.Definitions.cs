/*
 * Adds to the MainWindow partial class a static two-byte buffer, a static selected index starting
 * at -1, an enumeration of outcomes from checking configuration content, and a delegate type that
 * takes a single bool.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using System.Windows.Threading;

using HidSharp;
using System.Windows.Forms;

namespace SWriter
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        public static byte[] AllDataCRC16_FW = new byte[2];
        /// <summary>
        /// The starting value -1 equals ICIndex.None.
        /// </summary>
        public static int SelectICindex = -1;

        public enum CheckConfigContentResult
        {
            Pass,
            ICTypeNull,
            FWFileNull,
            UserDataFileNull,
            BothFileNull,
            BLPasswordNG,
            OCDPasswordNG,
            ADPasswordNG,
            BootKeyNG,
            EncryptWriteKeyNG_16Byte,
            EncryptWriteKeyNG_32Byte,
            PowerOnDelayNG,
            OCDDelayNG,
            SetProgMaxNG,
            NoSelProgramAction,
        }
        public delegate void GUI_IAPOperationareaEnable(bool enable);
    }
}
