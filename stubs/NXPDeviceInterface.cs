// STAND-IN for the headset's second controller, its bootloader and their vendor library: it
// answers from the simulated headset (SimulatedHeadset.cs), whose controller flash is 64 KiB.
using System;
using System.Threading;

namespace CustomerFWUCallarioHeadset
{
    public class NXPDeviceInterface
    {
        const byte WRITE = 0x81, ERASE = 0x82, VERIFY = 0x87, STATUS = 0x8F;
        // Whether the bootloader's last erase, write or verify succeeded.
        static bool lastOk;

        public IntPtr OpenDev(uint vid, uint pid, ushort runningPid, float fversion, int interfaceNumber, int reportLength, int reserved1, int reserved2)
        {
            return SimulatedHeadset.IsAttached(vid, pid) ? new IntPtr(2) : IntPtr.Zero;
        }

        public IntPtr OpenBootloader(uint vid, uint pid, ushort runningPid, float fversion)
        {
            return BootloaderAnswers() && SimulatedHeadset.IsAttached(vid, pid) ? new IntPtr(3) : IntPtr.Zero;
        }

        static bool BootloaderAnswers(string request = "")
        {
            return SimulatedHeadset.Plugged && SimulatedHeadset.InBootloader && (request == "" || request != SimulatedHeadset.StopAnswering);
        }

        public void CloseDev(IntPtr handle)
        {
        }

        public void Delay(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public string GetDevFWVer(IntPtr handle, bool running)
        {
            return handle == IntPtr.Zero ? "" : SimulatedHeadset.ControllerVersion();
        }

        public bool GetEID(IntPtr handle, ref int edition)
        {
            edition = SimulatedHeadset.Edition;
            return handle != IntPtr.Zero;
        }

        public void EnterDevMode(IntPtr handle, int mode)
        {
            SimulatedHeadset.EnterBootloader();
        }

        public void ExitBL(IntPtr handle, float fversion)
        {
            SimulatedHeadset.ExitBootloader();
        }

        /// <summary>ERASE clears the pages from value to index; STATUS reads 0x01 or 0xFF.</summary>
        public bool WinUSB_ControlIn(IntPtr handle, byte request, ushort value, ushort index, ushort length, byte[] data)
        {
            lock (SimulatedHeadset.Sync)
            {
                if (!BootloaderAnswers(request == ERASE ? "erase" : ""))
                    return false;
                if (request == STATUS)
                {
                    data[0] = lastOk ? (byte)0x01 : (byte)0xFF;
                    return true;
                }
                if (request != ERASE)
                    return false;
                lastOk = value <= index;
                for (int address = value; lastOk && address <= index; address++)
                    SimulatedHeadset.Flash[address] = 0xFF;
                SimulatedHeadset.Save();
                return true;
            }
        }

        /// <summary>WRITE stores, and VERIFY compares, length bytes from value to the last address index.</summary>
        public bool WinUSB_ControlOut(IntPtr handle, byte request, ushort value, ushort index, ushort length, byte[] data)
        {
            lock (SimulatedHeadset.Sync)
            {
                if (!BootloaderAnswers(request == WRITE ? "write" : "verify") || (request != WRITE && request != VERIFY))
                    return false;
                lastOk = length > 0 && value + length - 1 == index;
                for (int i = 0; lastOk && i < length; i++)
                {
                    if (request == WRITE)
                        SimulatedHeadset.Flash[value + i] = data[i];
                    else
                        lastOk = SimulatedHeadset.Flash[value + i] == data[i];
                }
                SimulatedHeadset.Save();
                return true;
            }
        }

        // The members below serve only the fversion 2, 3.0 and 1.1 branches, which never run
        // because the page fixes fversion at 1.
        public int EraseFW(IntPtr handle, uint startAddress, uint endAddress)
        {
            throw new NotSupportedException();
        }

        public int ProgramFW(IntPtr handle, byte length, uint address, int timeout, byte[] data)
        {
            throw new NotSupportedException();
        }

        public int VerifyFW(IntPtr handle, byte length, uint address, int timeout, byte[] data)
        {
            throw new NotSupportedException();
        }

        public bool GetPipeID(IntPtr handle, ref byte inPipeID, ref byte outPipeID)
        {
            throw new NotSupportedException();
        }

        public bool ReadPipe(IntPtr handle, byte pipeID, byte[] buffer, int length)
        {
            throw new NotSupportedException();
        }

        public bool WritePipe(IntPtr handle, byte pipeID, byte[] buffer, int length)
        {
            throw new NotSupportedException();
        }
    }
}
