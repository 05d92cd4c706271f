/*
 * Turns Windows device-change messages into events for watched USB vendor and product id pairs.
 * Callers add pairs with AddDevice, call Start with the window handle to register for
 * notifications, then hand each message from that window's WndProc to Process. Process reads the
 * broadcast structure in lParam, takes the ids from the interface name and raises RaiseDeviceEvent
 * when the pair was added.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CustomerFWUCallarioHeadset
{
    /// <summary>
    /// Raised for an arrival or removal of a watched vendor and product id pair.
    /// </summary>
    public class DeviceListenerEvent : EventArgs
    {
        readonly Common.VidPid vidPid;

        public DeviceListenerEvent(Common.VidPid vidPid)
        {
            this.vidPid = vidPid;
        }

        public Common.VidPid GetVidPid()
        {
            return vidPid;
        }

        public bool IsConnected()
        {
            return vidPid.Connected;
        }
    }

    /// <summary>
    /// Watches WM_DEVICECHANGE messages for device interfaces whose name carries VID_xxxx&amp;PID_xxxx
    /// and raises RaiseDeviceEvent for the pairs added with AddDevice.
    /// </summary>
    public class DeviceListener
    {
        const int WM_DEVICECHANGE = 0x0219;
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        // DEV_BROADCAST_DEVICEINTERFACE: size, device type, reserved, class guid, then the name.
        const int NAME_OFFSET = 28;

        readonly List<Common.VidPid> devices = new List<Common.VidPid>();

        public event EventHandler<DeviceListenerEvent> RaiseDeviceEvent;

        public void AddDevice(Common.VidPid vidPid)
        {
            devices.Add(vidPid);
        }

        public void Start(IntPtr windowHandle)
        {
            DeviceNotification.Register(windowHandle);
        }

        public void Process(ref Message m)
        {
            // Messages with no broadcast in lParam are skipped, since the structure is read below.
            if (m.Msg != WM_DEVICECHANGE || m.LParam == IntPtr.Zero)
                return;
            int change = m.WParam.ToInt32();
            if (change != DBT_DEVICEARRIVAL && change != DBT_DEVICEREMOVECOMPLETE)
                return;
            // Offset 4 holds the device type; only interface broadcasts carry a name at
            // NAME_OFFSET.
            if (Marshal.ReadInt32(m.LParam, 4) != DBT_DEVTYP_DEVICEINTERFACE)
                return;
            // 28 is 4 + 4 + 4 + 16 bytes for the class guid; the name is null-terminated UTF-16.
            string name = Marshal.PtrToStringUni(IntPtr.Add(m.LParam, NAME_OFFSET));
            // For example "\\?\USB#VID_1209&PID_0527#..." yields groups "1209" and "0527", with
            // the case kept as written.
            Match match = Regex.Match(name, "VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            if (!match.Success)
                return;
            // Connected is true for an arrival and false for a completed removal.
            Common.VidPid vidPid = new Common.VidPid(match.Groups[1].Value, match.Groups[2].Value, change == DBT_DEVICEARRIVAL);
            if (devices.Contains(vidPid) && RaiseDeviceEvent != null)
            {
                RaiseDeviceEvent(this, new DeviceListenerEvent(vidPid));
            }
        }
    }
}
