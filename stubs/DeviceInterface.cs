// STAND-IN for the headset's audio chip and its vendor library: it answers from the simulated
// headset (SimulatedHeadset.cs), whose chip memory holds the image last written.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace CustomerFWUCallarioHeadset
{
    public class DeviceInterface
    {
        static int progress;

        public bool IsExist(uint vid, uint pid)
        {
            return SimulatedHeadset.IsAttached(vid, pid);
        }

        public IntPtr OpenDev(uint vid, uint pid, int interfaceNumber, int reserved1, int reserved2, int reportLength)
        {
            return IsExist(vid, pid) ? new IntPtr(1) : IntPtr.Zero;
        }

        /// <summary>Driving the write-protect pin (true) protects the chip; false releases it.</summary>
        public bool SetwpPinDiretion(IntPtr handle, bool output)
        {
            if (handle == IntPtr.Zero)
                return false;
            SimulatedHeadset.WriteProtect = output;
            SimulatedHeadset.Save();
            return true;
        }

        /// <summary>The version of the image in the chip's memory, or 0 when none answers.</summary>
        public ushort GetCXFirmwareVer(string vid, string pid)
        {
            if (!IsExist(Convert.ToUInt32(vid, 16), Convert.ToUInt32(pid, 16)))
                return 0;
            return SimulatedHeadset.ChipVersion();
        }

        /// <summary>
        /// Compares the file with the chip's memory, or writes it there unless the chip is
        /// write-protected. The progress rises from 0 to 100 while it works.
        /// </summary>
        public bool UpdateCXFW(string vid, string pid, bool verifyonly, string path)
        {
            if (!IsExist(Convert.ToUInt32(vid, 16), Convert.ToUInt32(pid, 16)))
                return false;
            byte[] image = File.ReadAllBytes(path);
            if (!verifyonly && SimulatedHeadset.WriteProtect)
                return false;
            for (progress = 0; progress < 100; progress += 2)
                Thread.Sleep(20);
            progress = 100;
            if (verifyonly)
                return SimulatedHeadset.Chip != null && SimulatedHeadset.Chip.SequenceEqual(image);
            SimulatedHeadset.Chip = image;
            SimulatedHeadset.Save();
            return true;
        }

        public int GetCXFWupdateProgress()
        {
            return progress;
        }

        public void ResetCXFWProgress()
        {
            progress = 0;
        }
    }
}
