// Stand-in for the UsbMonitor library, which no package registry serves: only the members that
// MainWindow calls. It watches the HID devices through HidSharp and reports each one that
// arrives or leaves, with the words MainWindow.UsbMonitor_UsbUpdate looks for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using HidSharp;

namespace UsbMonitor
{
    public class UsbEventArgs : EventArgs
    {
        private readonly string text;

        public UsbEventArgs(string text)
        {
            this.text = text;
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class UsbMonitorManager
    {
        public event EventHandler<UsbEventArgs> UsbDeviceInterface;

        private readonly Window window;
        private Dictionary<string, HidDevice> devices;

        public UsbMonitorManager(Window window, bool start)
        {
            this.window = window;
            devices = CurrentDevices();
            if (start)
            {
                DeviceList.Local.Changed += DeviceList_Changed;
            }
        }

        private static Dictionary<string, HidDevice> CurrentDevices()
        {
            Dictionary<string, HidDevice> list = new Dictionary<string, HidDevice>();
            foreach (HidDevice device in DeviceList.Local.GetHidDevices())
            {
                list[device.DevicePath] = device;
            }
            return list;
        }

        private void DeviceList_Changed(object sender, DeviceListChangedEventArgs e)
        {
            Dictionary<string, HidDevice> now = CurrentDevices();
            Dictionary<string, HidDevice> before = devices;
            devices = now;
            foreach (HidDevice device in now.Values.Where(d => !before.ContainsKey(d.DevicePath)))
            {
                Raise(device, "Arrival");
            }
            foreach (HidDevice device in before.Values.Where(d => !now.ContainsKey(d.DevicePath)))
            {
                Raise(device, "RemoveComplete");
            }
        }

        private void Raise(HidDevice device, string change)
        {
            UsbEventArgs args = new UsbEventArgs("HID VID_" + device.VendorID.ToString("X4") + "&PID_" + device.ProductID.ToString("X4") + " " + change);
            window.Dispatcher.BeginInvoke(new Action(() => UsbDeviceInterface?.Invoke(this, args)));
        }
    }
}
