/*
 * A dialog window that can be created on its own or centered over a given owner window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace SWriter
{
    /// <summary>
    /// DeviceConnectWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class DeviceConnectWindow : Window
    {
        public DeviceConnectWindow()
        {
            InitializeComponent();
        }

        public DeviceConnectWindow(Window win)
        {
            InitializeComponent();
            // CenterOwner only works once Owner is set, which the next line does before the window
            // is shown.
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = win;
        }
    }
}
