/*
 * Sets up and drives the application's main window. The constructor points the static log,
 * progress and navigation delegates of Command, UsbControl, IAP, EngineerMode and ICSelfTest at
 * this window's methods. It also starts USB monitoring and a listener thread, fills the IC-type,
 * programming-mode and boot combo boxes, loads the English string dictionary and opens the HID
 * stream. Window_Closed leaves engineer mode if that tab is showing and ends the process while the
 * listener thread is alive. MenuItem_Click dispatches on the clicked item's Name to tab changes,
 * file loading, exit or colour-changing test items that replace window resources.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UsbMonitor;

namespace SWriter
{
    public partial class MainWindow : Window
    {
        // == start USB monitor ==
        private Thread Thread_USBListen;
        /// <summary>
        /// Created in the constructor with this window as its first argument, and its
        /// UsbDeviceInterface event is routed to UsbMonitor_UsbUpdate.
        /// </summary>
        private UsbMonitorManager UsbMonitor;
        // == end USB monitor ==

        public static HidSharp.HidStream _stream = null;

        private PinInput PinWin = null;
        private DeviceConnectWindow DeviceConnectWin = null;
        private System.Diagnostics.Stopwatch Stopwatch = new System.Diagnostics.Stopwatch();
        private System.Diagnostics.Stopwatch LoadFileErrorWatch = new System.Diagnostics.Stopwatch();

        private Command.ActionCode NowActionCode;
        private string NowActionResultStr = "";
        
        private int loadFileErrorCount = 0;
        private bool isActionBusy = false;
        private bool isActionResult = false;
        private int progressBarCount;
        private int progressBarMax;
       
        /// <summary>
        /// Two bytes, sized for one 16-bit value.
        /// </summary>
        private byte[] AllDataCRC16_Data = new byte[2];

        private string TBPreText;
        private int TBPreSelectionStart = 0;
        private bool isPasswordSync = false;

        private int PreTabPageIndex;
        private bool isLoadFileReadOnly = false;
        private bool isLoadFileSaveAll = false;

        /// <summary>
        /// Both flags are copied from their menu or checkbox state in the constructor and are
        /// static so they can be read without a window instance.
        /// </summary>
        public static bool CheckCMDenable;
        public static bool CheckPrintCMDLogEnable;

        private System.Windows.Forms.ColorDialog colorDialog_CB = new System.Windows.Forms.ColorDialog();
        private System.Windows.Forms.ColorDialog colorDialog_BT = new System.Windows.Forms.ColorDialog();
        private System.Windows.Forms.ColorDialog colorDialog_BG = new System.Windows.Forms.ColorDialog();

        public static GUI_IAPOperationareaEnable GUI_IAPOperationAreaEnable;

        public MainWindow()
        {
            InitializeComponent();

            // These delegate assignments must come before any step below that may log or report
            // progress, such as UsbControl.GetHidStream(), or those messages would not reach this
            // window.
            Command.addLog = AppendLog;
            UsbControl.addLog = AppendLog;

            IAP.ProgressBarSetMaximum = ProgressBarSetMaximum;
            IAP.ProgressBarSetValue = ProgressBarSetValue;
            IAP.BackToPrePage = BackToPreTabPage;
            IAP.MenuEnable = MenuEnable;
            IAP.addLog = AppendLog;

            EngineerMode.ProgressBarIndeterminate = ProgressBarIsIndeterminate;
            EngineerMode.BackToPrePage = BackToPreTabPage;
            EngineerMode.addLog = AppendLog;

            ICSelfTest.ProgressBarIndeterminate = ProgressBarIsIndeterminate;
            ICSelfTest.BackToPrePage = BackToPreTabPage;

            UsbMonitor = new UsbMonitorManager(this, true);
            UsbMonitor.UsbDeviceInterface += UsbMonitor_UsbUpdate;

            // Every ICDefine.DefSup entry, one per ICIndex before Count, is listed.
            for (int i = 0; i < (int)ICIndex.Count; i++)
            {
                // Indexing DefSup by 0..Count-1 requires DefSup to hold at least ICIndex.Count
                // entries.
                CB_ICType.Items.Add(ICDefine.DefSup[i].Name);
                // Only types whose ProdID has the high bit set go into the read-IC list: 0x85 &
                // 0x80 = 0x80 is listed, while 0x05 & 0x80 = 0 is not.
                if (((byte)ICDefine.DefSup[i].ProdID & 0x80) == 0x80)
                {
                    CB_ICType_ReadIC.Items.Add(ICDefine.DefSup[i].Name);
                }
            }

            // OCD_4Wire is the only mode added, and it is preselected in both combo boxes so
            // neither starts empty.
            CB_ProgMode.Items.Add(ProgramMode.OCD_4Wire.GetEnumDescription());
            CB_ProgramMode_ReadIC.Items.Add(ProgramMode.OCD_4Wire.GetEnumDescription());
            CB_ProgMode.SelectedItem = ProgramMode.OCD_4Wire.GetEnumDescription();
            CB_ProgramMode_ReadIC.SelectedItem = ProgramMode.OCD_4Wire.GetEnumDescription();

            // Both loops start at 1 and stop before Count, so enum value 0 and Count itself never
            // appear as choices.
            for (int i = 1; i < (int)BootOTPSelection.Count; i++)
                CB_BootOTPSelect.Items.Add(((BootOTPSelection)i).GetEnumDescription());

            for (int i = 1; i < (int)BootAction.Count; i++) 
                CB_BootAction.Items.Add(((BootAction)i).GetEnumDescription());

            // Runs both selection handlers once by hand with null arguments so the controls that
            // depend on them match the initial selection; the handlers therefore must not use
            // sender or e.
            CB_ICType_SelectionChanged(null, null);
            CB_ICType_ReadIC_SelectionChanged(null, null);

            RunThread_USBListen();

            Application.Current.Resources.Source = new Uri("Language/StringResources_EN.xaml", UriKind.Relative);

            _stream = UsbControl.GetHidStream();
            // The check may open DeviceConnectWindow owned by this window, which WPF allows only
            // once this window is shown.
            ContentRendered += (sender, e) => CheckDeviceConnectAndVersion();
            RB_AutoGen.IsChecked = true;
            TB_FilePath_CMDTest.Text = "";
            Btn_SendCheckCRCCMD.IsEnabled = false;
            // The cast from bool? requires IsChecked to be non-null, so these two controls must
            // not be left in an indeterminate state.
            CheckCMDenable = (bool)CB_CheckCMD.IsChecked;
            CheckPrintCMDLogEnable= (bool)Menu_TestPrintCMDLog.IsChecked;

            // Each chained assignment gives all three dialogs the same value; they open fully
            // expanded, without Help, starting from white.
            colorDialog_CB.AllowFullOpen = colorDialog_BT.AllowFullOpen = colorDialog_BG.AllowFullOpen = true;
            colorDialog_CB.FullOpen = colorDialog_BT.FullOpen = colorDialog_BG.FullOpen = true;
            colorDialog_CB.ShowHelp = colorDialog_BT.ShowHelp = colorDialog_BG.ShowHelp = false;
            colorDialog_CB.Color = colorDialog_BT.Color = colorDialog_BG.Color = System.Drawing.Color.White;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (TabCon.SelectedItem is TabItem tab)
            {
                // Engineer mode is switched off only when its tab is the one selected at close.
                if (tab == Tab_EngineerMode)
                {
                    EngineerModeToggle(false);
                }
            }

            if (Thread_USBListen != null)
            {
                if (Thread_USBListen.IsAlive)
                {
                    // Environment.Exit ends the whole process, listener thread included; if the
                    // thread has already stopped, closing continues normally instead.
                    System.Environment.Exit(0);
                }
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Guards against handling a click from a disabled item.
            if (((MenuItem)sender).IsEnabled == false)
            {
                return;
            }

            // Dispatch is by the XAML x:Name string, so renaming a menu item without updating its
            // case makes the click fall into default and do nothing.
            string SenderName = ((MenuItem)sender).Name;

            switch (SenderName)
            {
                case "Menu_NewIC":
                    NewICConfiguration();
                    break;
                case "Menu_SaveFile":
                    TabCon.SelectedItem = Tab_SaveFile;
                    break;
                case "Menu_LoadFile":
                    // The tab changes only when loading succeeds;
                    // DataProcess.LoadFile_SaveAllEnable then picks Tab_Main over Tab_ICConfig.
                    if (LoadICconfigFromFile())
                    {
                        if (DataProcess.LoadFile_SaveAllEnable)
                        {
                            TabCon.SelectedItem = Tab_Main;
                        }
                        else
                        {
                            TabCon.SelectedItem = Tab_ICConfig;
                        }
                    }
                    break;
                case "Menu_ReadIC":
                    // The read page is cleared only when arriving from another tab, so clicking
                    // the item again while on it keeps the current results.
                    if (TabCon.SelectedItem != Tab_ReadIC)
                    {
                        ReadIC_ClearPage();
                        TabCon.SelectedItem = Tab_ReadIC;
                    }
                    break;
                case "Menu_About":
                    TabCon.SelectedItem = Tab_About;
                    break;
                case "Menu_Exit":
                    this.Close();
                    break;
                case "Menu_TestCMD":
                    TabCon.SelectedItem = Tab_CMDTest;
                    break;
                case "Menu_IAP":
                    TabCon.SelectedItem = Tab_IAP;
                    break;
                case "Menu_TestChangeCheckBoxColor":
                    if (colorDialog_CB.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // A style that is already in use is sealed and cannot take new setters, so
                        // a new style based on the current one is built and swapped in under the
                        // same key.
                        Style checkBoxStyle = this.Resources["CheckBoxStyle"] as Style;

                        Style newCheckBoxStyle = new Style(typeof(CheckBox))
                        {
                            BasedOn = checkBoxStyle,
                        };

                        // Converts the WinForms System.Drawing.Color to a WPF Color channel by
                        // channel, alpha included.
                        Color SelectColor = System.Windows.Media.Color.FromArgb(
                            colorDialog_CB.Color.A,
                            colorDialog_CB.Color.R,
                            colorDialog_CB.Color.G,
                            colorDialog_CB.Color.B
                            );

                        newCheckBoxStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(SelectColor)));
                        // Each later pick builds on the style stored here, so repeated changes
                        // form a BasedOn chain whose newest Background setter wins.
                        this.Resources["CheckBoxStyle"] = newCheckBoxStyle;
                    }
                    break;
                case "Menu_TestChangeButtonColor":
                    if (colorDialog_BT.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Style ButtonStyle = this.Resources["ButtonStyle"] as Style;

                        Style newButtonStyle = new Style(typeof(Button))
                        {
                            BasedOn = ButtonStyle,
                        };

                        Color SelectColor = System.Windows.Media.Color.FromArgb(
                            colorDialog_BT.Color.A,
                            colorDialog_BT.Color.R,
                            colorDialog_BT.Color.G,
                            colorDialog_BT.Color.B
                            );

                        newButtonStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(SelectColor)));
                        this.Resources["ButtonStyle"] = newButtonStyle;
                    }
                    break;
                case "Menu_TestChangeBackgroundColor":
                    if (colorDialog_BG.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Color SelectColor = System.Windows.Media.Color.FromArgb(
                            colorDialog_BG.Color.A,
                            colorDialog_BG.Color.R,
                            colorDialog_BG.Color.G,
                            colorDialog_BG.Color.B
                            );

                        // Only these two controls get the new brush directly; no style is changed,
                        // so other elements keep their background.
                        this.TabCon.Background = new SolidColorBrush(SelectColor);
                        this.TB_logBox.Background = new SolidColorBrush(SelectColor);
                    }
                    break;
                // Unlisted names, including the colour items when their dialog is cancelled, leave
                // the window unchanged.
                default:
                    break;
            }
        }
    }
}
