/*
 * Handles the main window's button clicks, USB plug events and device traffic, and runs IC memory
 * reads on a background worker. Button_Click routes each button by its Name to config, file, read
 * and action helpers, and lets device actions run only from the Main tab. A background thread
 * reads 64-byte USB packets, logs device action reports, and passes replies to waiting commands
 * through UsbControl's shared status and buffer. DoReadIC checks the inputs, fills the shared
 * ReadIC settings and starts a worker. The worker reads or compares IC memory, and its completion
 * handler logs the result and fills the grid. isActionBusy, isActionResult and NowActionResultStr
 * carry state between the UI thread and the workers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SWriter
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        //按鈕事件處理
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            //按鈕禁用或不可觸發，不進行處理
            if (!((Button)sender).IsEnabled || !((Button)sender).IsHitTestVisible)
                return;

            // Buttons are matched by their x:Name string. A button renamed in XAML without a
            // matching case here falls to the default branch, which only returns to the previous
            // tab page.
            switch (((Button)sender).Name)
            {
                case "Btn_NewICConfig":
                    NewICConfiguration();
                    break;
                case "Btn_LoadICConfigFile":
                    // After a successful load, the Main tab is shown when
                    // DataProcess.LoadFile_SaveAllEnable is true; otherwise the IC config tab is
                    // shown.
                    if (LoadICconfigFromFile())
                    {
                        if (DataProcess.LoadFile_SaveAllEnable)
                            TabCon.SelectedItem = Tab_Main;
                        else
                            TabCon.SelectedItem = Tab_ICConfig;
                    }
                    break;
                case "Btn_LoadFW":
                    ICConfig_LoadFWFile();
                    break;
                case "Btn_LoadUserData":
                    ICConfig_LoadUserDataFile();
                    break;
                // The text boxes and the ICConfig name, CRC and memory list are cleared together,
                // so the GUI and the config saved later stay in step.
                case "Btn_LoadFWClear":
                    TB_LoadFWFileName.Text = string.Empty;
                    TB_LoadFWFileCRC16.Text = string.Empty;
                    ICConfig.LoadFWFileName = string.Empty;
                    ICConfig.LoadFWFileCRC16 = null;
                    ICConfig.MemoryList_FW.Clear();
                    //特定IC NVR資料和UserData資料一同刪除
                    if (SelectICindex == (int)ICIndex.SQ7705_ADM || SelectICindex == (int)ICIndex.SQ7705_USR)
                    {
                        // For the two SQ7705 IC indexes, NVR and user data are cleared along with
                        // the firmware. For any other IC, user data is kept and is cleared only by
                        // its own button.
                        TB_LoadNVRCRC16.Text = string.Empty;
                        ICConfig.LoadNVRCRC16 = null;
                        ICConfig.MemoryList_NVR.Clear();
                        TB_LoadUserDataName.Text = string.Empty;
                        TB_LoadUserDataCRC16.Text = string.Empty;
                        ICConfig.LoadUserDataName = string.Empty;
                        ICConfig.LoadUserDataCRC16 = null;
                        ICConfig.MemoryList_UserData.Clear();
                    }
                    break;
                case "Btn_LoadUserDataClear":
                    TB_LoadUserDataName.Text = string.Empty;
                    TB_LoadUserDataCRC16.Text = string.Empty;
                    ICConfig.LoadUserDataName = string.Empty;
                    ICConfig.LoadUserDataCRC16 = null;
                    ICConfig.MemoryList_UserData.Clear();
                    break;
                // Each mask switch flips the flag in ICConfig first and then passes the new value
                // to PB_MaskSwitch, so the stored flag and the password box display always agree.
                case "Btn_BLPassword_MaskSwitch":
                    ICConfig.BLPasswordContentMask = !ICConfig.BLPasswordContentMask;
                    PB_MaskSwitch(PB_BLPassword_Mask, ICConfig.BLPasswordContentMask);
                    break;
                case "Btn_OCDPassword_MaskSwitch":
                    ICConfig.OCDPasswordContentMask = !ICConfig.OCDPasswordContentMask;
                    PB_MaskSwitch(PB_OCDPassword_Mask, ICConfig.OCDPasswordContentMask);
                    break;
                case "Btn_ADPassword_MaskSwitch":
                    ICConfig.ADPasswordContentMask = !ICConfig.ADPasswordContentMask;
                    PB_MaskSwitch(PB_ADPassword_Mask, ICConfig.ADPasswordContentMask);
                    break;
                case "Btn_BootKey_MaskSwitch":
                    ICConfig.BootKeyContentMask = !ICConfig.BootKeyContentMask;
                    PB_MaskSwitch(PB_BootKey_Mask, ICConfig.BootKeyContentMask);
                    break;
                case "Btn_EncryptWriteKey_MaskSwitch":
                    ICConfig.EncryptWriteKeyContentMask = !ICConfig.EncryptWriteKeyContentMask;
                    PB_MaskSwitch(PB_EncryptWriteKey_Mask, ICConfig.EncryptWriteKeyContentMask);
                    break;
                case "Btn_BlankCheck":
                    // Device actions start only while the Main tab is selected; the same click
                    // from any other tab does nothing.
                    if (TabCon.SelectedItem == Tab_Main)
                        DoAction(Command.ActionCode.BlankCheck);
                    break;
                case "Btn_Erase":
                    if (TabCon.SelectedItem == Tab_Main)
                        DoAction(Command.ActionCode.Erase);
                    break;
                case "Btn_Write":
                    if (TabCon.SelectedItem == Tab_Main)
                        DoAction(Command.ActionCode.Write);
                    break;
                case "Btn_Verify":
                    if (TabCon.SelectedItem == Tab_Main)
                        DoAction(Command.ActionCode.Verify);
                    break;
                case "Btn_Download":
                    if (TabCon.SelectedItem == Tab_Main)
                        DoDownload();
                    break;
                case "Btn_Programming":
                    if (TabCon.SelectedItem == Tab_Main)
                        DoAction(Command.ActionCode.Programming);
                    break;
                // Each read button sets the title, blanks the previous CRC and picks readMode
                // before calling DoReadIC, because DoReadIC and its worker choose the address
                // range and progress size from ReadIC.readMode.
                case "Btn_ReadIC_FW":
                    Lb_ReadIC_Title.Content = "FW Data";
                    TB_ReadIC_CRC.Text = "";
                    ReadIC.readMode = Command.RWMode.FWData;
                    DoReadIC();
                    break;
                case "Btn_ReadIC_UserData":
                    Lb_ReadIC_Title.Content = "User Data";
                    TB_ReadIC_CRC.Text = "";
                    ReadIC.readMode = Command.RWMode.UserData;
                    DoReadIC();
                    break;
                case "Btn_ReadIC_NVR":
                    Lb_ReadIC_Title.Content = "NVR";
                    TB_ReadIC_CRC.Text = "";
                    ReadIC.readMode = Command.RWMode.NVR;
                    DoReadIC();
                    break;
                case "Btn_ReadIC_Save":
                    ReadIC_SaveReadICContentToFile();
                    break;
                case "Btn_SQ710xCompare_LoadFile":
                    ReadIC_LoadSQ710xCompareFile();
                    break;
                // The compare runs through DoReadIC as well, but in this mode DoReadIC uses fixed
                // settings instead of the read page's program mode, password and delay options.
                case "Btn_SQ710xCompare_StartCompare":
                    Lb_ReadIC_Title.Content = "User Data";
                    TB_ReadIC_CRC.Text = "";
                    ReadIC.readMode = Command.RWMode.SQ710xCompare;
                    DoReadIC();
                    break;
                case "Btn_SaveFile":
                    // After saving, the tab returns to the page stored in PreTabPageIndex whether
                    // or not the save succeeded.
                    SaveICconfigToFile(RB_SaveContent_All.IsChecked.Value, RB_Permissions_ReadOnly.IsChecked.Value, RB_SaveMode_Protect.IsChecked.Value, RB_KeySource_Device.IsChecked.Value);
                    TabCon.SelectedIndex = PreTabPageIndex;
                    break;
                case "Btn_Back":
                    // Back stops at the first tab. Next below stops at index 3, so the two buttons
                    // only move within tabs 0 to 3.
                    if (TabCon.SelectedIndex > 0)
                        TabCon.SelectedIndex -= 1;
                    break;
                case "Btn_Next":
                    // Next moves on only when the config check passes. Leaving the Option tab
                    // first copies the GUI into ICConfig and then refreshes the Main page, so the
                    // Main page shows the values just set.
                    CheckConfigContentResult CheckResult = GUI_CheckUserConfigContentFormat();
                    if (CheckResult == CheckConfigContentResult.Pass)
                    {
                        if (TabCon.SelectedItem == Tab_Option)
                        {
                            //設定ICConfig
                            SetICConfigFromGUI();
                            //更新選項內容
                            GUI_MainPageUpdateInfo();
                        }
                        if (TabCon.SelectedIndex < 3)
                            TabCon.SelectedIndex += 1;
                    }
                    else
                    {
                        // The failing result's enum name is used as a resource key for the
                        // message. FindResource throws when the key is missing, and the empty
                        // catch then leaves the log unchanged.
                        try
                        {
                            AppendLog(this.FindResource(CheckResult.ToString())?.ToString() + "\n", AppendLogMode.Default);
                        }
                        catch { }
                    }
                    break;
                case "Btn_ClearAll":
                    TB_SendData.Text = "";
                    TB_SendLog_Test.Text = "";
                    TB_RecvLog_Test.Text = "";
                    TB_logBox.Text = "";
                    break;
                // Any button name not listed above only returns to the stored previous tab.
                default:
                    TabCon.SelectedIndex = PreTabPageIndex;
                    break;
            }
        }

             
        //USB監看USB事件
        private void UsbMonitor_UsbUpdate(object sender, UsbMonitor.UsbEventArgs e)
        {
          
                
                #region 抓取USB改變時接收的字串
                // The event text is searched as a plain string for the HID marker, the device ids
                // and the event kind.
                string usbEventText = e.ToString();
                #endregion

                #region 判斷是不是接收到是自己設定的USB_VID和_USB_PID
                // Ids are written as four uppercase hex digits, so Vid 0x1A2B with Pid 0x0C
                // matches text containing "VID_1A2B&PID_000C"; events from other devices are
                // ignored. On removal, the engineer-mode page is left and the stream is closed. On
                // arrival, a new stream is opened. The device check runs after either event.
                if (usbEventText.Contains("HID") && usbEventText.Contains("VID_" + UsbControl.Vid.ToString("X4") + "&PID_" + UsbControl.Pid.ToString("X4")))
                #endregion
                {
                    #region 接收到移除裝置指令時,關掉 HID 串流連接
                    //接收到移除裝置指令時
                    if (usbEventText.Contains("RemoveComplete"))
                    {
                        //工程模式中拔出
                        if (TabCon.SelectedItem == Tab_EngineerMode)
                        {
                            //跳回上一頁
                            BackToPreTabPage();
                        }
                        //關閉HID串流
                        UsbControl.CloseHidStream(ref _stream);
                    }
                    #endregion

                    #region 判斷裝置插上時,開啟USB Stream
                    //偵測硬體裝置插上判斷
                    else if (usbEventText.Contains("Arrival"))
                    {
                        //讀取 HID 串流資訊
                        _stream = UsbControl.GetHidStream();
                    }
                    #endregion

                    //檢查接上的裝置是否可用
                    CheckDeviceConnectAndVersion();
                }
            }
            
        /*
        * 執行緒：接收USB訊息
        * 
        * 回傳：        無
        * 
        */
        private void RunThread_USBListen()
        {
            // The thread loops forever and is marked as a background thread, so it does not keep
            // the process alive. It reads only while _stream is set by the USB arrival handler;
            // while the stream is null it keeps looping without reading.
            Thread_USBListen = new Thread(() =>
            {
                while (true)
                {
                    if (_stream != null)
                    {
                        // A new 64-byte buffer is made for each read, so a buffer already handed
                        // to UsbControl.responseData_Listen is not overwritten by the next packet.
                        byte[] recvData = new byte[64];

                        //接收USB資料
                        if (UsbControl.ListenUSB(_stream, recvData) != 0)
                        {
                            // A failed read sets the listen status to Error and skips the rest of
                            // this pass.
                            UsbControl.usbListenStatus = UsbControl.USBListenStatus.Error;
                            continue;
                        }

                        //處理預設監聽指令
                        if (recvData[2] == (byte)Command.CMD.ReceiveDeviceActionReport && Command.CheckReceiveCommandFormat(recvData))
                        {
                            // Byte 2 holds the command code and byte 9 the report code. Device
                            // action reports are handled before anything else, so they are logged
                            // even while a command waits for its reply. Invoke runs the logging on
                            // the UI thread, and any exception from the description lookup or the
                            // log is swallowed.
                            this.Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    AppendLog(((Command.DeviceActionReport)(recvData[9])).GetEnumDescription() + "\n", AppendLogMode.Default);
                                }
                                catch { }
                            });
                            continue;
                        }

                        //處理使用者指令的自動接收
                        if (UsbControl.usbListenStatus == UsbControl.USBListenStatus.WaitResponse)
                        {
                            // While a command is waiting, the next other packet is taken as its
                            // reply without decryption, and the status moves from WaitResponse to
                            // Responded.
                            UsbControl.responseData_Listen = recvData;
                            UsbControl.usbListenStatus = UsbControl.USBListenStatus.Responded;
                            continue;
                        }

                        //處理加密封包
                        //解密：AES-128
                        byte[] decrypt_responseData_Listen = EncryptUtil.DecryptAES128(recvData, EncryptUtil.ECDHSecretKey);
                        // Any other packet is decrypted with EncryptUtil.ECDHSecretKey. Only the
                        // six listed command codes go on; packets with any other code are dropped.
                        if (decrypt_responseData_Listen[2] != (byte)Command.CMD.SendReadICInformation && decrypt_responseData_Listen[2] != (byte)Command.CMD.SendReadSQ710xChipCodeIndex && decrypt_responseData_Listen[2] != (byte)Command.CMD.SendReadICInformation_SQ710x_TestKey
                            && decrypt_responseData_Listen[2] != (byte)Command.CMD.DoAction && decrypt_responseData_Listen[2] != (byte)Command.CMD.EngineerModeReceiveTestResult && decrypt_responseData_Listen[2] != (byte)Command.CMD.ICSelfTest)
                            continue;
                        if (Command.CheckReceiveCommandFormat(decrypt_responseData_Listen))
                        {
                            // The format check runs on the decrypted copy, while the buffer handed
                            // on is recvData exactly as received.
                            UsbControl.responseData_Listen = recvData;
                            UsbControl.usbListenStatus = UsbControl.USBListenStatus.Responded;
                        }
                    }
                }
            })
            { IsBackground = true };

            Thread_USBListen.Start();
        }

        //按下創建設定檔按鈕
        private void NewICConfiguration()
        {
            // Confirmation is asked only when an IC type is already selected; with none selected,
            // the new config starts at once. Answering No leaves the config and GUI unchanged.
            if (CB_ICType.SelectedIndex != -1)
            {
                if (System.Windows.MessageBox.Show(this.FindResource("NewICConfigWarning").ToString(), this.FindResource("NewICConfig").ToString(), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            // The read-only flag and ICConfig are reset before the GUI is rebuilt from them and
            // unlocked. The user then lands on the IC config tab.
            isLoadFileReadOnly = false;
            ICConfig.Clear();
            //清除GUI設置
            GUI_ICConfigItemInit(false);
            //更新Main頁面
            GUI_MainPageUpdateInfo();
            //解鎖各物件
            GUI_UpdateReadOnlyStatus(false, true);
            //移動到選項頁面
            TabCon.SelectedItem = Tab_ICConfig;
        }


        //按下 Btn_ReadIC 執行觸發
        private void DoReadIC()
        {
            //判斷是否已連線
            if (_stream == null)
            {
                // The checks run in order and stop at the first failure: no stream, failed version
                // check, no IC type, bad password length, delay out of range, busy. Only the
                // version failure is also written to the log.
                System.Windows.MessageBox.Show(this.FindResource("DeviceNotExist").ToString());
                return;
            }

            //檢查版本檢查結果
            if (About.SWFWVersionCheckResult != About.VersionCheckResult.Pass)
            {
                AppendLog(GetVersionCheckResultString(About.SWFWVersionCheckResult) + "\n", AppendLogMode.Default);
                System.Windows.MessageBox.Show(GetVersionCheckResultString(About.SWFWVersionCheckResult));
                return;
            }

            //檢查CB_ICType是否有設定值
            if (CB_ICType_ReadIC.SelectedIndex < 0)
            {
                System.Windows.MessageBox.Show(this.FindResource("SetICMsg").ToString());
                return;
            }

            //若有啟用password，則檢查長度是否為32
            if (CB_Password_ReadIC.IsChecked == true && TB_Password_ReadIC.Text.Replace(" ", "").Length != 32)
            {
                // Spaces are removed before counting, so a password typed as spaced hex pairs
                // passes when it holds exactly 32 characters.
                System.Windows.MessageBox.Show(this.FindResource("ReadIC_PasswordLengErr").ToString());
                return;
            }

            //電源上升至初始化完成時間(需介於0.01~10秒)
            if (CB_PowerOnDelay_ReadIC.IsChecked == true)
            {
                // The power-on delay must be 0.01 to 10 inclusive. The negated comparisons also
                // reject NaN, because every comparison with NaN is false.
                if (!double.TryParse(TB_PowerOnDelay_ReadIC.Text, out double PowerOnDelay) || !(PowerOnDelay >= 0.01) || !(PowerOnDelay <= 10))
                {
                    System.Windows.MessageBox.Show(this.FindResource("PowerOnDelayNG").ToString());
                    return;
                }
            }

            //OCD Reset時間(需介於1~40ms)
            if (CB_OCDDelay_ReadIC.IsChecked == true)
            {
                // The OCD delay must be a whole number from 1 to 40 inclusive.
                if (!int.TryParse(TB_OCDDelay_ReadIC.Text, out int OCDDelay) || OCDDelay < 1 || OCDDelay > 40)
                {
                    System.Windows.MessageBox.Show(this.FindResource("OCDDelayNG").ToString());
                    return;
                }
            }

            //檢查是否忙碌中
            if (isActionBusy)
            {
                // Busy is checked after input validation, so clicking during a running action
                // still reports input errors first.
                System.Windows.MessageBox.Show(this.FindResource("BusyNowMsg").ToString());
                return;
            }

            //設定ReadIC參數
            if (ReadIC.readMode == Command.RWMode.SQ710xCompare)
            {
                // The compare uses fixed values. Setting 0x20 sets only bit 5, inside the
                // read-mode bits, with no program-mode or password bit. The password is 32 zeros
                // and both delays are 0. The result starts false, so only a compare that finishes
                // sets it true.
                ReadIC.icIndex = CB_ICType_ReadIC.SelectedIndex == -1 ? ICIndex.None : ICDefine.GetICindex(CB_ICType_ReadIC.SelectedItem.ToString());
                ReadIC.progMode = "";
                ReadIC.setting = 0x20;
                ReadIC.password = "00000000000000000000000000000000";
                ReadIC.PowerOnDelayTime = 0;
                ReadIC.OCDDelayTime = 0;
                ReadIC.SQ710xCompareResult = false;
            }
            else
            {
                ReadIC.icIndex = CB_ICType_ReadIC.SelectedIndex == -1 ? ICIndex.None : ICDefine.GetICindex(CB_ICType_ReadIC.SelectedItem.ToString());
                ReadIC.progMode = ICDefine.GetProgramMode(CB_ProgramMode_ReadIC.SelectedItem.ToString()).GetEnumDescription();
                // The program-mode index picks bit 0 or 1, and readMode shifted by 4 picks a bit
                // from 4 to 6. For example, index 1 with a readMode value of 2 gives 0x02 | 0x40 =
                // 0x42, or 0xC2 with the password enabled.
                ReadIC.setting = (byte)(1 << CB_ProgramMode_ReadIC.SelectedIndex);    //bit0~bit1 為燒錄模式
                ReadIC.setting |= (byte)(1 << ((int)ReadIC.readMode + 4));    //bit4~bit6為讀取模式
                if (CB_Password_ReadIC.IsChecked == true)
                    ReadIC.setting |= 0x80;  //bit7 為是否密碼開啟
                // The password text is used even when the password box is unchecked. It is
                // right-padded with '0' to 32 characters, so an empty box becomes 32 zeros.
                ReadIC.password = TB_Password_ReadIC.Text.Replace(" ", "").PadRight(32, '0');
                // The power-on delay is stored in hundredths of a second: "0.5" becomes 50 and the
                // maximum 10 becomes 1000. The text is parsed again here only when checked, after
                // TryParse above has already accepted it.
                ReadIC.PowerOnDelayTime = CB_PowerOnDelay_ReadIC.IsChecked == true ? (int)(Convert.ToDouble(TB_PowerOnDelay_ReadIC.Text) * 100) : 0;
                ReadIC.OCDDelayTime = CB_OCDDelay_ReadIC.IsChecked == true ? Convert.ToInt32(TB_OCDDelay_ReadIC.Text) : 0;
            }

            //初始化狀態
            ReadIC.MemoryList_Read.Clear();
            // Nulling the CRC keeps the completion handler from showing the previous read's CRC
            // when this read fails.
            ReadIC.ReadICDataCRC16 = null;

            //依選擇的項目設定進度條資訊
            if (ReadIC.readMode == Command.RWMode.FWData)
            {
                // The progress maximum counts 16-byte rows, so a range of 0x10000 bytes gives
                // 4096. For SQ7705 the worker recomputes it after reading the NVR. For the compare
                // it is the number of source lines.
                progressBarMax = ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_FW.Size / 16;
                ProgressBar.Maximum = progressBarMax;
            }
            else if (ReadIC.readMode == Command.RWMode.UserData)
            {
                progressBarMax = ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_UserData.Size / 16;
                ProgressBar.Maximum = progressBarMax;
            }
            else if (ReadIC.readMode == Command.RWMode.NVR)
            {
                progressBarMax = ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_NVR.Size / 16;
                ProgressBar.Maximum = progressBarMax;
            }
            else if (ReadIC.readMode == Command.RWMode.SQ710xCompare)
            {
                progressBarMax = ReadIC.MemoryList_SQ710xCompare.Count;
                ProgressBar.Maximum = progressBarMax;
            }

            //DataGrid清空
            DgReadIC.ItemsSource = null;

            //初始化狀態
            NowActionResultStr = "";

            //執行動作觸發旗標
            isActionBusy = true;
            // isActionResult stays false until the worker reaches its end. isActionBusy set to
            // true makes any further read or download stop at the busy check until the completion
            // handler clears it.
            isActionResult = false;

            //啟用或停用ReadIC頁面物件
            GUI_ReadICPageComponentEnable(!isActionBusy);
            //移動到ReadIC頁面
            TabCon.SelectedItem = Tab_ReadIC;
            //開啟背景執行緒
            BackgroundWorker BGW = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            // A new worker is created for each read. Because it is started on the UI thread,
            // BackgroundWorker raises ProgressChanged and RunWorkerCompleted back on that thread.
            BGW.DoWork += BGW_ReadIC_DoWork;//定義DoWork事件
            BGW.RunWorkerCompleted += BGW_ReadIC_WorkCompleted;//定義完成事件
            BGW.ProgressChanged += BGW_ProgressChanged;//當呼叫ReportProgress觸發此事件
            BGW.RunWorkerAsync();
        }


        //動作執行序列實作
        private void BGW_ReadIC_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker is taken from sender so progress can be reported through it.
            BackgroundWorker BGW = sender as BackgroundWorker;
            //開始計時
            Stopwatch.Restart();

            //檢查SWriter狀態
            //檢查狀態是否Ready
            if (!CheckSWriterStatusReady())
            {
                // Each early return leaves isActionResult false. Returns that set
                // NowActionResultStr log that text with the failure; returns that don't set it log
                // a plain failure.
                NowActionResultStr = this.FindResource("StatusNotReadyMsg").ToString();
                return;
            }

            //ECDH金鑰交換
            if (!ChangeECDHPublicKey())
            {
                // A key exchange runs before every read command. If it fails, no command is sent.
                NowActionResultStr = this.FindResource("ECDHErrorMsg").ToString();
                return;
            }

            //送出ReadIC指令
            //封包內容 ProdID + 設定選項 + 密碼 + 上升時間 + OCD時間
            byte[] cmdContent = new byte[21];
            // The packet is 21 bytes. Byte 0 is the ProdID and byte 1 the setting. Bytes 2 to 17
            // are the first 16 bytes converted from the 32-character password. Bytes 18 and 19
            // hold the power-on delay; its maximum, 1000, fits two bytes. Byte 20 holds the OCD
            // delay, at most 40.
            cmdContent[0] = (byte)ICDefine.DefSup[(int)ReadIC.icIndex].ProdID;
            cmdContent[1] = ReadIC.setting;
            Array.Copy(Compute.GetByteArray(ReadIC.password), 0, cmdContent, 2, 16);
            // BitConverter follows the machine's byte order. On a little-endian machine a delay of
            // 50 is sent as 0x32 then 0x00.
            Array.Copy(BitConverter.GetBytes(ReadIC.PowerOnDelayTime), 0, cmdContent, 18, 2);
            cmdContent[20] = (byte)ReadIC.OCDDelayTime;

            // If the command cannot be sent, the worker stops with the communication failure
            // message before waiting for any reply.
            if (!Command.DoCommand(_stream, Command.CMD.SendReadICInformation, null, cmdContent))
            {
                NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                return;
            }

            //接收動作回復封包
            ProgressBarIsIndeterminate(true);
            byte[] receiveData = new byte[64];
            // The reply timeout grows with the power-on delay: 10000 plus ten times the stored
            // value, so 50 gives 10500. The progress bar is indeterminate only during this wait.
            int result = UsbControl.RecvFromUSB(_stream, receiveData, 10000 + ReadIC.PowerOnDelayTime * 10);
            ProgressBarIsIndeterminate(false);

            if (result != 0)
            {
                NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                return;
            }
            // The reply must pass the format check and echo the ReadIC command code in byte 2;
            // otherwise it counts as a communication failure.
            if (!Command.CheckReceiveCommandFormat(receiveData) || receiveData[2] != (byte)Command.CMD.SendReadICInformation)
            {
                NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                return;
            }

            //檢查動作執行結果
            if (receiveData[9] != (byte)Command.ReadICResult.Ready)
            {
                //顯示執行狀態(或類型)
                try
                {
                    // Any status in byte 9 other than Ready ends the read, with the status
                    // description as the message, or an empty message when the lookup throws.
                    NowActionResultStr = ((Command.ReadICResult)receiveData[9]).GetEnumDescription();
                }
                catch
                {
                    NowActionResultStr = "";
                }
                return;
            }

            //依照不同ReadIC種類進行動作
            //SQ7705 ADM/USR先讀取NVR以取得FW/User Data範圍
            if (ReadIC.icIndex == ICIndex.SQ7705_ADM || ReadIC.icIndex == ICIndex.SQ7705_USR)
            {
                //NVR狀態位址
                byte[] Address = Compute.GetByteArray(Convert.ToString(0x8000, 16).PadLeft(8, '0'));
                //先讀取NVR
                byte[] StatusNVR = new byte[64];
                // For SQ7705 ADM and USR, 16 bytes of NVR at 0x8000 give the region sizes: byte 0
                // times 512 for firmware and byte 1 times 128 for user data. For example, 0x20 and
                // 0x04 give 16384 and 512.
                if (Command.ReadData(_stream, Address, 16, StatusNVR, Command.RWMode.NVR))
                {
                    //從NVR狀態中解析FW/UserData範圍
                    int FW_size = StatusNVR[0] * 512;
                    // 0x10000 and 7680 are the firmware and user-data totals that ADM and USR
                    // share. Larger sizes end the worker without a message, so a plain failure is
                    // logged.
                    int UserData_size = StatusNVR[1] * 128;
                    //檢查大小是否超出範圍
                    if (FW_size > 0x10000 || UserData_size > 7680)
                        return;

                    //根據品號調整FW/UserData範圍
                    if (ReadIC.icIndex == ICIndex.SQ7705_ADM)
                    {
                        //Code大小為FW_size
                        ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_FW.Size = FW_size;
                        //UserData大小為UserData選項
                        ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_UserData.Size = UserData_size;
                    }
                    // ICDefine.DefSup is changed in place, so these ranges stay in effect for
                    // later reads and for any other code using DefSup. With FW_size 16384, the USR
                    // firmware starts 16384 after ADM's start and holds 49152 bytes. With user
                    // data 512, the USR user data holds 7168 bytes.
                    if (ReadIC.icIndex == ICIndex.SQ7705_USR)
                    {
                        //Code範圍接在ADM區域之後
                        ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_FW.StartAddress = ICDefine.DefSup[(int)ICIndex.SQ7705_ADM].MemoryRange_FW.StartAddress + FW_size;
                        ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_FW.Size = 0x10000 - FW_size;
                        //UserData範圍接在ADM區域之後
                        ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_UserData.StartAddress = ICDefine.DefSup[(int)ICIndex.SQ7705_ADM].MemoryRange_UserData.StartAddress + UserData_size;
                        ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_UserData.Size = 7680 - UserData_size;
                    }

                    //更新進度條長度
                    if (ReadIC.readMode == Command.RWMode.FWData)
                    {
                        // Only the firmware and user-data progress sizes depend on the NVR values,
                        // so NVR mode keeps the maximum set in DoReadIC.
                        progressBarMax = ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_FW.Size / 16;
                    }
                    else if (ReadIC.readMode == Command.RWMode.UserData)
                    {
                        progressBarMax = ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_UserData.Size / 16;
                    }

                    //更新進度條
                    ProgressBarSetMaximum(progressBarMax);
                }
                else
                {
                    // A failed NVR read stops the worker before any data read, with the
                    // communication failure message.
                    NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                    return;
                }
            }

            //開始讀取IC Data
            if (ReadIC.readMode == Command.RWMode.SQ710xCompare)
            {
                //開始進行SQ710x比對檔案
                byte[] readCmdData = Enumerable.Repeat<byte>(0, 16).ToArray();
                // The loop walks the source lines. line can also advance inside the loop when
                // lines are merged, so one pass may cover several lines and the next pass starts
                // after them.
                for (int line = 0; line < ReadIC.MemoryList_SQ710xCompare.Count; line++)
                {
                    string Compare_buffer = "";
                    //決定讀取起始位置
                    int startAddress = ReadIC.MemoryList_SQ710xCompare[line].Address;
                    // The source data becomes uppercase hex without dashes, and getsize is its
                    // byte count, half the text length.
                    string content = BitConverter.ToString(ReadIC.MemoryList_SQ710xCompare[line].Data).Replace("-", "");
                    int getsize = content.Length / 2;
                    //一般區資料
                    if (startAddress < 0xF200)
                    {
                        //若有符合連續條件的下一行資料
                        while (getsize < 48)
                        {
                            // Below 0xF200, the following lines are merged while they start right
                            // at the end of the current data and the total is under 48.
                            // Sixteen-byte lines at 0x2000, 0x2010 and 0x2020 become one 48-byte
                            // read. Merging stops at an address gap or at the last line.
                            if (line != (ReadIC.MemoryList_SQ710xCompare.Count - 1) && ReadIC.MemoryList_SQ710xCompare[line + 1].Address == startAddress + getsize)
                            {
                                //下一行資料加入
                                content += BitConverter.ToString(ReadIC.MemoryList_SQ710xCompare[line + 1].Data).Replace("-", "");
                                getsize = content.Length / 2;
                                line++;
                                continue;
                            }
                            break;
                        }
                    }
                    else  //校驗區資料
                    {
                        //若有符合校驗區條件區塊
                        try
                        {
                            // From 0xF200 up, the flag index is the 16-byte block offset, so
                            // 0xF230 uses flag 3. When that flag is set, the next line's data is
                            // appended and that line is consumed. Any exception, such as an index
                            // out of range, ends the worker with the compare left false.
                            if (ReadIC.SQ710xCompareKeyAES256[(startAddress - 0xF200) / 16])  //AES-256
                            {
                                //下一行資料加入
                                content += BitConverter.ToString(ReadIC.MemoryList_SQ710xCompare[line + 1].Data).Replace("-", "");
                                line++;
                            }
                        }
                        catch
                        {
                            //檢查資料內容異常
                            return;
                        }
                    }


                    //讀取該區塊資料
                    byte[] Address = Compute.GetByteArray(Convert.ToString(startAddress, 16).PadLeft(8, '0'));
                    // The device is read through the user-data mode at the block's address, for
                    // getsize bytes.
                    byte[] StatusData = new byte[64];
                    if (Command.ReadData(_stream, Address, getsize, StatusData, Command.RWMode.UserData))
                    {
                        //比較資料內容
                        for (int i = 0; i < getsize; i += 16)
                        {
                            // Each 16-byte row is copied out. Only rows below 0xF200 are added to
                            // the grid, while every row is appended as hex to Compare_buffer for
                            // the comparison.
                            byte[] data = new byte[16];
                            Array.Copy(StatusData, i, data, 0, 16);

                            if (startAddress < 0xF200)
                            {
                                //一般區
                                //顯示於DataGrid
                                ReadIC.MemoryList_Read.Add(new MemoryDataStruct(startAddress + i, data));
                            }
                            Compare_buffer += BitConverter.ToString(data).Replace("-", "");
                        }
                    }
                    else
                    {
                        NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                        return;
                    }

                    //比對內容是否與來源檔相同
                    if (startAddress < 0xF200)
                    {
                        // A mismatch ends the worker with the compare left false. For the block at
                        // 0x1000, the first 64 hex characters, that is the first 32 bytes, are
                        // dropped from both sides before comparing.
                        if (content != Compare_buffer)
                        {
                            //位址0x1000區塊的前32個byte不列入比對
                            if (startAddress == 0x1000)
                            {
                                if (content.Remove(0, 64) != Compare_buffer.Remove(0, 64))
                                    return;
                            }
                            else //其他區塊直接不一
                            {
                                return;
                            };
                        }
                    }
                    else
                    {
                        //校驗區以全零金鑰加密來源資料後進行比對
                        try
                        {
                            // For check-area blocks, the source content is encrypted with
                            // readCmdData, using AES-256 or AES-128 as chosen by the same flag.
                            // The result must equal the device data as hex; a mismatch or an
                            // encryption error ends the worker.
                            string content_buffer;

                            //依照flag決定加密演算法
                            if (ReadIC.SQ710xCompareKeyAES256[(startAddress - 0xF200) / 16])  //AES-256
                                content_buffer = BitConverter.ToString(EncryptUtil.EncryptAES256(readCmdData, Compute.GetByteArray(content))).Replace("-", "");
                            else //AES-128
                                content_buffer = BitConverter.ToString(EncryptUtil.EncryptAES128(readCmdData, Compute.GetByteArray(content))).Replace("-", "");

                            //若加密內容不同表示校驗資料錯誤
                            if (content_buffer != Compare_buffer)
                                return;
                        }
                        catch
                        {
                            //加密失敗
                            return;
                        }
                    }

                    //呼叫通知進度條更新資訊
                    BGW.ReportProgress(line);
                }
                //比對完成
                ReadIC.SQ710xCompareResult = true;
            }
            else
            {
                //讀取IC指定資料更新到DataGrid
                string readCrc16Buffer = "";
                // The start address follows readMode; any other mode keeps 0.
                int startAddress = 0;
                if (ReadIC.readMode == Command.RWMode.FWData)
                {
                    startAddress = ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_FW.StartAddress;
                }
                else if (ReadIC.readMode == Command.RWMode.UserData)
                {
                    startAddress = ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_UserData.StartAddress;
                }
                else if (ReadIC.readMode == Command.RWMode.NVR)
                {
                    startAddress = ICDefine.DefSup[(int)ReadIC.icIndex].MemoryRange_NVR.StartAddress;
                }
                byte[] Address;
                // Data is read 48 bytes, three rows, per request, with a shorter last request. For
                // 100 rows there are 33 reads of 48 bytes and then one of 16. With a maximum of 0
                // no read happens and the CRC is computed over empty input.
                for (int count = 0; count < progressBarMax;)
                {
                    // nowAddress is taken before count advances, so the rows of this request are
                    // numbered from its own start address.
                    int nowAddress = startAddress + count * 16;
                    Address = Compute.GetByteArray(Convert.ToString(nowAddress, 16).PadLeft(8, '0'));
                    int getsize = 48;
                    //最後若剩不足48個byte
                    if (progressBarMax - count < 3)
                        getsize = (progressBarMax - count) * 16;
                    count += getsize / 16;

                    byte[] StatusData = new byte[64];
                    if (Command.ReadData(_stream, Address, getsize, StatusData, ReadIC.readMode))
                    {
                        for (int i = 0; i < getsize; i += 16)
                        {
                            byte[] data = new byte[16];
                            Array.Copy(StatusData, i, data, 0, 16);
                            //顯示於DataGrid
                            ReadIC.MemoryList_Read.Add(new MemoryDataStruct(nowAddress + i, data));
                            // The hex of every row is appended in read order, so the CRC covers
                            // the whole range as one contiguous block.
                            readCrc16Buffer += BitConverter.ToString(data).Replace("-", "");
                        }
                    }
                    else
                    {
                        NowActionResultStr = this.FindResource("CommandCommunicationFail").ToString();
                        return;
                    }

                    //呼叫通知進度條更新資訊
                    BGW.ReportProgress(count);
                }
                // The SQ7705 family uses the Crc16Ccitt_FFFF variant; every other IC uses
                // Crc16Ccitt. Either result is shown by the completion handler.
                var readCRC16tmp = Compute.GetByteArray(readCrc16Buffer);
                //SQ7705系列使用Crc16Ccitt_FFFF計算CRC
                if (ReadIC.icIndex == ICIndex.SQ7705_ADM || ReadIC.icIndex == ICIndex.SQ7705_USR)
                {
                    ReadIC.ReadICDataCRC16 = Crc16Ccitt_FFFF.ComputeChecksumBytes(readCRC16tmp, 0);
                }
                else
                {
                    ReadIC.ReadICDataCRC16 = Crc16Ccitt.ComputeChecksumBytes(readCRC16tmp, 0);
                }
            }

            //更新動作狀態
            isActionResult = true;

            //更新進度條
            BGW.ReportProgress(progressBarMax);
        }


        /// <summary>
        /// Runs on the UI thread after the worker ends in any way. It stops the timer, resets the
        /// bar, logs one of three messages, shows the rows and CRC, and then clears the busy flag.
        /// </summary>
        private void BGW_ReadIC_WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //停止計時
            Stopwatch.Stop();

            //重置進度條
            ProgressBar.Value = 0;

            //顯示動作結果
            if (isActionResult)
            {
                // On success the log shows the elapsed time in milliseconds measured by Stopwatch.
                AppendLog(this.FindResource("ReadICSuccess")?.ToString() + "  (" + Stopwatch.Elapsed.TotalMilliseconds + " ms" + ")" + "\n", AppendLogMode.Default);
            }
            else if (NowActionResultStr != "")
            {
                AppendLog(this.FindResource("ReadICFail")?.ToString() + "  (" + NowActionResultStr + ")" + "\n", AppendLogMode.Default);
            }
            else
            {
                AppendLog(this.FindResource("ReadICFail")?.ToString() + "\n", AppendLogMode.Default);
            }
            // The list is bound even after a failure, so rows read before the failure still appear
            // in the grid.
            DgReadIC.ItemsSource = ReadIC.MemoryList_Read;

            //更新CRC16資訊
            TB_ReadIC_CRC.Text = ReadIC.ReadICDataCRC16 != null ? " CRC16: 0x" + BitConverter.ToString(ReadIC.ReadICDataCRC16).Replace("-", "") : "";

            //SQ710x比對結果
            if (ReadIC.readMode == Command.RWMode.SQ710xCompare)
            {
                // The compare shows Pass only when the worker set SQ710xCompareResult, which
                // happens only after every block matched.
                TB_SQ710xCompare_Result.Text = ReadIC.SQ710xCompareResult == true ? "Compare Pass" : "Compare Fail";
            }

            //執行動作解除旗標
            isActionBusy = false;
            //啟用或停用ReadIC頁面物件
            GUI_ReadICPageComponentEnable(!isActionBusy);
            //移動到ReadIC頁面
            TabCon.SelectedItem = Tab_ReadIC;
        }

        //按下 Btn_Download 執行觸發
        private void DoDownload()
        {
            //判斷是否已連線
            if (_stream == null)
            {
                // Download uses the same checks as the read, but takes the IC from
                // ICConfig.ICindex instead of the read page's combo box.
                System.Windows.MessageBox.Show(this.FindResource("DeviceNotExist").ToString());
                return;
            }

            //檢查版本檢查結果
            if (About.SWFWVersionCheckResult != About.VersionCheckResult.Pass)
            {
                AppendLog(GetVersionCheckResultString(About.SWFWVersionCheckResult) + "\n", AppendLogMode.Default);
                System.Windows.MessageBox.Show(GetVersionCheckResultString(About.SWFWVersionCheckResult));
                return;
            }

            //檢查ICType是否有設定值
            if (ICConfig.ICindex < 0)
            {
                System.Windows.MessageBox.Show(this.FindResource("SetICMsg").ToString());
                return;
            }

            //檢查是否忙碌中
            if (isActionBusy)
            {
                System.Windows.MessageBox.Show(this.FindResource("BusyNowMsg").ToString());
                return;
            }

            //初始化狀態
            ProgressBar.Maximum = ICConfig.MemoryList_FW.Count + ICConfig.MemoryList_UserData.Count;
            // The progress counts lines in the firmware list plus lines in the user-data list, and
            // progressBarCount starts from 0 for this run.
            progressBarMax = ICConfig.MemoryList_FW.Count + ICConfig.MemoryList_UserData.Count;
            progressBarCount = 0;
            NowActionResultStr = "";

            //執行動作觸發旗標
            isActionResult = false;
            // Setting busy before disabling the Main page means another click on an action button
            // stops at the busy check.
            isActionBusy = true;
            //啟用或停用Main頁面物件
            GUI_MainPageComponentEnable(!isActionBusy);
            //啟用背景執行緒
            BackgroundWorker BGW = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            // The download worker shares BGW_ProgressChanged with the read worker, so both drive
            // the same progress bar.
            BGW.DoWork += BGW_Download_DoWork;//定義DoWork事件
            BGW.RunWorkerCompleted += BGW_Download_WorkCompleted;//定義完成事件
            BGW.ProgressChanged += BGW_ProgressChanged;//當呼叫ReportProgress觸發此事件
            BGW.RunWorkerAsync();
        }
    }
}
