/*
 * Holds what the program shares through static fields: the package's description of the update in
 * updateInfo, connection flags for the headset's parts, the page chosen after the update page
 * closes, and layout sizes and colours. Program.LoadPackage replaces updateInfo with a newly
 * filled instance, so a reference taken to the old instance keeps the old values. Main reads
 * NextPage only after the page's message loop has ended. VidPid upper-cases both ids once, when it
 * is built, so its comparisons need no case handling later.
 */
using System;
using System.Drawing;

namespace CustomerFWUCallarioHeadset
{
    /// <summary>
    /// Close is the zero value, so NextPage stays Close unless something sets it; only
    /// FormCongratulation makes Main show its message.
    /// </summary>
    public enum PageIndex
    {
        Close,
        FormCongratulation
    }

    /// <summary>
    /// Stages of an update. STATE_IDLE, the zero value, means that no update has started.
    /// </summary>
    public enum eState
    {
        STATE_IDLE,
        CHECKFW,
        UPDATEING,
        DEVRESET,
        FAILED,
        STATE_FAILED,
        STATE_ENTER_BL,
        STATE_WAITING_BOOTLOADER,
        STATE_PROCESSING_DATA,
        STATE_PROCESSING_DATA_PASS,
        STATE_PROCESSINGDATA_FAIL,
        STATE_ERASING_FLASH,
        STATE_ERASING_FLASH_PASS,
        STATE_ERASING_FLASH_FAIL,
        STATE_DOWNLOADING_DATA,
        STATE_DOWNLOADING_DATA_PASS,
        STATE_DOWNLOADING_DATA_FAIL,
        STATE_VERIFYING_FIRMWARE,
        STATE_VERIFYING_FIRMWARE_PASS,
        STATE_VERIFYING_FIRMWARE_FAIL,
        STATE_EXIT_BL,
        STATE_EXIT_NordicBL
    }

    /// <summary>
    /// State shared by the start and the update page. Program fills updateInfo from the firmware
    /// package before the page is created.
    /// </summary>
    public static class Common
    {
        public class UpdateInfo
        {
            public string VID = "", PID = "", ROMVID = "", ROMPID = "";
            public string NXPVID = "", NXPPID = "", NXPBLVID = "", NXPBLPID = "";
            public string ProductName = "", CHSProductName = "";
            /// <summary>
            /// LoadPackage parses TargetFWVer as hex, so a package value of "0105" gives 0x0105,
            /// which is 261.
            /// </summary>
            public ushort TargetFWVer, ActFWVer;
            public string NXPNewVer = "", ActNXPFWVer = "";
            public bool VerSame, NxpVerSame, UpdateNXP;
            public int FWType;
            public ushort PageSize, DataPacketSize;
        }

        /// <summary>
        /// A USB vendor and product id pair, as hex strings. Two pairs are equal when both ids
        /// are, whatever their case.
        /// </summary>
        public class VidPid
        {
            public readonly string Vid, Pid;
            public readonly bool Connected;

            public VidPid(string vid, string pid, bool connected)
            {
                // Upper-casing here is what lets == ignore case: "0b01" and "0B01" end up as equal
                // strings. A null vid or pid throws here.
                Vid = vid.ToUpper();
                Pid = pid.ToUpper();
                Connected = connected;
            }

            public static bool operator ==(VidPid a, VidPid b)
            {
                // ReferenceEquals keeps this check from calling the operator again; two nulls are
                // equal, one null and one pair are not.
                if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                    return ReferenceEquals(a, b);
                return a.Vid == b.Vid && a.Pid == b.Pid;
            }

            public static bool operator !=(VidPid a, VidPid b)
            {
                return !(a == b);
            }

            public override bool Equals(object obj)
            {
                // An object that is not a VidPid becomes null under as, and a pair never equals
                // null, so Equals returns false for it.
                return this == obj as VidPid;
            }

            public override int GetHashCode()
            {
                // Built from the same upper-cased strings that == compares, so equal pairs always
                // hash alike.
                return (Vid + Pid).GetHashCode();
            }
        }

        public static UpdateInfo updateInfo = new UpdateInfo();
        public static bool synapse, fordummy, retailfw;
        public static bool deviceconnected, romdevconnected, nxpdevconnected, nxpbldevconnected;
        public static bool NXPFWNeedUpdate, CXFWNeedUpdate;
        public static string resfile = "";
        public static PageIndex NextPage;
        public static uint StartAddr, EndAddr;
        public static long filelen;
        public static int devedition;

        public const int PAGESIZE = 512;
        public const int PACKLEN = 64;
        public const int MAX_RETRY = 3;
        public const int logowidth = 120;
        public const int hspacebtnbottom = 30;
        public const int wspacebutton = 10;

        public static readonly Color lightgray = Color.LightGray;
        public static readonly Color greendarktheme = Color.FromArgb(68, 214, 44);
    }
}
