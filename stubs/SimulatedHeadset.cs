// STAND-IN: a simulated USB headset, in place of the real device that can't be had here, and of
// the OS's device notification that announces it (DeviceNotification below).
//
// The headset keeps its state in files beside the program, read at start and written on every
// change, so what was written stays for the next run:
//   headset.txt        key=value lines: plugged, writeprotect, bootloader,
//                      ignorebootloaderrequest, stopanswering (erase, write or verify: the
//                      bootloader stops answering those requests), exitdelay (milliseconds the
//                      controller takes to come back after leaving its bootloader), edition,
//                      and the ids chipvid, chippid, romvid, rompid, controllervid,
//                      controllerpid, bootloadervid, bootloaderpid.
//                      Changing "plugged" while the program runs plugs or unplugs the headset.
//   headset-chip.bin   the audio chip's memory: the image last written. Without it the chip
//                      has no firmware and shows under its ROM ids.
//   headset-flash.bin  the second controller's 64 KiB flash (0xFF where erased).
// Versions are computed from what was written into each part:
//   the chip: a text image starts with its version as four hex digits ("0105..."); otherwise
//   the image's first two bytes are the version, high byte first.
//   the controller: the text at the start of its flash, up to the first 0x00 or 0xFF byte.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CustomerFWUCallarioHeadset
{
    public static class SimulatedHeadset
    {
        public static readonly object Sync = new object();
        public static bool Plugged, WriteProtect, InBootloader, IgnoreBootloaderRequest;
        public static int Edition, ExitDelay;
        public static string StopAnswering;
        public static string ChipVid, ChipPid, RomVid, RomPid, ControllerVid, ControllerPid, BootloaderVid, BootloaderPid;
        /// <summary>The chip's memory, or null when nothing was written.</summary>
        public static byte[] Chip;
        public static byte[] Flash = new byte[0x10000];
        // The chip shows its running ids only from the plug-in after a write.
        static bool chipRunning;
        static string pluggedInFile;
        static System.Threading.Timer watcher, restart;

        static string Folder { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        static string StatePath { get { return Path.Combine(Folder, "headset.txt"); } }
        static string ChipPath { get { return Path.Combine(Folder, "headset-chip.bin"); } }
        static string FlashPath { get { return Path.Combine(Folder, "headset-flash.bin"); } }

        static SimulatedHeadset()
        {
            Load();
        }

        /// <summary>
        /// Reads the headset from its files. Without headset.txt it is the sample package's
        /// headset, plugged in, with an older chip image and controller version.
        /// </summary>
        public static void Load()
        {
            lock (Sync)
            {
                bool fresh = !File.Exists(StatePath);
                Dictionary<string, string> state = fresh ? new Dictionary<string, string>() : ReadState();
                Func<string, string, string> get = (key, fallback) => state.ContainsKey(key) ? state[key] : fallback;
                Plugged = get("plugged", "1") == "1";
                WriteProtect = get("writeprotect", "1") == "1";
                InBootloader = get("bootloader", "0") == "1";
                IgnoreBootloaderRequest = get("ignorebootloaderrequest", "0") == "1";
                StopAnswering = get("stopanswering", "");
                ExitDelay = int.Parse(get("exitdelay", "0"));
                Edition = int.Parse(get("edition", "0"));
                ChipVid = get("chipvid", "1209");
                ChipPid = get("chippid", "0527");
                RomVid = get("romvid", "1209");
                RomPid = get("rompid", "0B01");
                ControllerVid = get("controllervid", "1209");
                ControllerPid = get("controllerpid", "007E");
                BootloaderVid = get("bootloadervid", "1209");
                BootloaderPid = get("bootloaderpid", "0B02");
                Chip = fresh ? Encoding.ASCII.GetBytes("0104\r\n") : File.Exists(ChipPath) ? File.ReadAllBytes(ChipPath) : null;
                byte[] flash = fresh ? Encoding.ASCII.GetBytes("1.01.00") : File.Exists(FlashPath) ? File.ReadAllBytes(FlashPath) : new byte[0];
                Flash = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
                Array.Copy(flash, Flash, Math.Min(flash.Length, Flash.Length));
                chipRunning = Chip != null;
                Save();
            }
        }

        static Dictionary<string, string> ReadState()
        {
            return File.ReadAllLines(StatePath).Select(line => line.Split('='))
                .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        }

        public static void Save()
        {
            lock (Sync)
            {
                pluggedInFile = Plugged ? "1" : "0";
                File.WriteAllLines(StatePath, new[]
                {
                    "plugged=" + pluggedInFile, "writeprotect=" + (WriteProtect ? 1 : 0),
                    "bootloader=" + (InBootloader ? 1 : 0), "ignorebootloaderrequest=" + (IgnoreBootloaderRequest ? 1 : 0),
                    "stopanswering=" + StopAnswering, "exitdelay=" + ExitDelay, "edition=" + Edition, "chipvid=" + ChipVid, "chippid=" + ChipPid, "romvid=" + RomVid, "rompid=" + RomPid,
                    "controllervid=" + ControllerVid, "controllerpid=" + ControllerPid,
                    "bootloadervid=" + BootloaderVid, "bootloaderpid=" + BootloaderPid
                });
                if (Chip == null)
                    File.Delete(ChipPath);
                else
                    File.WriteAllBytes(ChipPath, Chip);
                File.WriteAllBytes(FlashPath, Flash);
            }
        }

        /// <summary>
        /// Watches headset.txt for a person changing "plugged" while the program runs.
        /// </summary>
        public static void WatchStateFile()
        {
            lock (Sync)
            {
                if (watcher != null)
                    return;
                watcher = new System.Threading.Timer(delegate
                {
                    try
                    {
                        lock (Sync)
                        {
                            string plugged;
                            if (ReadState().TryGetValue("plugged", out plugged) && plugged != pluggedInFile)
                                SetPlugged(plugged == "1");
                        }
                    }
                    catch (IOException)
                    {
                        // Read again on the next tick while the file is being written.
                    }
                }, null, 500, 500);
            }
        }

        static string ChipId(bool vid)
        {
            return chipRunning ? (vid ? ChipVid : ChipPid) : (vid ? RomVid : RomPid);
        }

        static string ControllerId(bool vid)
        {
            return InBootloader ? (vid ? BootloaderVid : BootloaderPid) : (vid ? ControllerVid : ControllerPid);
        }

        /// <summary>True when a part of the plugged headset shows under these ids.</summary>
        public static bool IsAttached(uint vid, uint pid)
        {
            Func<string, uint> id = text => Convert.ToUInt32(text, 16);
            return Plugged && ((vid == id(ChipId(true)) && pid == id(ChipId(false)))
                || (vid == id(ControllerId(true)) && pid == id(ControllerId(false))));
        }

        public static void SetPlugged(bool plugged)
        {
            lock (Sync)
            {
                if (Plugged == plugged)
                    return;
                if (plugged)
                    chipRunning = Chip != null;
                Plugged = plugged;
                Save();
                DeviceNotification.Deliver(ChipId(true), ChipId(false), plugged);
                DeviceNotification.Deliver(ControllerId(true), ControllerId(false), plugged);
            }
        }

        /// <summary>The running controller leaves and its bootloader arrives.</summary>
        public static void EnterBootloader()
        {
            lock (Sync)
            {
                if (!Plugged || InBootloader || IgnoreBootloaderRequest)
                    return;
                DeviceNotification.Deliver(ControllerVid, ControllerPid, false);
                InBootloader = true;
                Save();
                DeviceNotification.Deliver(BootloaderVid, BootloaderPid, true);
            }
        }

        /// <summary>The bootloader leaves and, after ExitDelay, the controller arrives running.</summary>
        public static void ExitBootloader()
        {
            lock (Sync)
            {
                if (!Plugged || !InBootloader)
                    return;
                DeviceNotification.Deliver(BootloaderVid, BootloaderPid, false);
                InBootloader = false;
                Save();
                restart = new System.Threading.Timer(delegate
                {
                    lock (Sync)
                        DeviceNotification.Deliver(ControllerVid, ControllerPid, true);
                }, null, ExitDelay, Timeout.Infinite);
            }
        }

        public static ushort ChipVersion()
        {
            if (Chip == null || Chip.Length < 2)
                return 0;
            string head = Encoding.ASCII.GetString(Chip, 0, Math.Min(4, Chip.Length));
            if (head.Length == 4 && head.All(Uri.IsHexDigit))
                return Convert.ToUInt16(head, 16);
            return (ushort)(Chip[0] << 8 | Chip[1]);
        }

        public static string ControllerVersion()
        {
            return Encoding.ASCII.GetString(Flash.TakeWhile(b => b != 0x00 && b != 0xFF).ToArray());
        }
    }

    /// <summary>
    /// STAND-IN for the OS's device notification: it records the windows that register and
    /// delivers WM_DEVICECHANGE, with a DEV_BROADCAST_DEVICEINTERFACE in lParam, to their WndProc
    /// on their UI thread when a part of the simulated headset arrives or leaves.
    /// </summary>
    public static class DeviceNotification
    {
        static readonly List<IntPtr> windows = new List<IntPtr>();
        static readonly MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Register(IntPtr window)
        {
            lock (windows)
                windows.Add(window);
            SimulatedHeadset.WatchStateFile();
        }

        public static void Deliver(string vid, string pid, bool arrived)
        {
            string name = "\\\\?\\USB#VID_" + vid + "&PID_" + pid + "#SIM0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
            IntPtr[] targets;
            lock (windows)
                targets = windows.ToArray();
            foreach (IntPtr handle in targets)
            {
                Control window = Control.FromHandle(handle);
                if (window == null || window.IsDisposed || !window.IsHandleCreated)
                    continue;
                byte[] text = Encoding.Unicode.GetBytes(name + "\0");
                IntPtr broadcast = Marshal.AllocHGlobal(28 + text.Length);
                Marshal.WriteInt32(broadcast, 0, 28 + text.Length);
                Marshal.WriteInt32(broadcast, 4, 5);
                Marshal.WriteInt32(broadcast, 8, 0);
                Marshal.Copy(new Guid("a5dcbf10-6530-11d2-901f-00c04fb951ed").ToByteArray(), 0, IntPtr.Add(broadcast, 12), 16);
                Marshal.Copy(text, 0, IntPtr.Add(broadcast, 28), text.Length);
                window.BeginInvoke((MethodInvoker)delegate
                {
                    Message m = Message.Create(handle, 0x0219, new IntPtr(arrived ? 0x8000 : 0x8004), broadcast);
                    wndProc.Invoke(window, new object[] { m });
                    Marshal.FreeHGlobal(broadcast);
                });
            }
        }
    }
}
