/*
 * Starts the updater: reads the firmware package into Common before the page exists, records the
 * -synapse switch, runs the update page until its window closes, then shows the congratulation
 * message if the page chose that as the next page. LoadPackage turns the string entries of a
 * .resources file into UpdateInfo fields.
 */
using System;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("CustomerFWUCallarioHeadset.Tests")]

namespace CustomerFWUCallarioHeadset
{
    static class Program
    {
        /// <summary>
        /// Loads the firmware package beside the program and runs the update page. "-synapse"
        /// starts it as another program's helper.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Loaded before the page is created so the page finds updateInfo filled; a missing or
            // unreadable package throws here, before any window opens.
            LoadPackage(AppDomain.CurrentDomain.BaseDirectory + "firmware.resources");
            Common.synapse = args.Contains("-synapse");
            Application.Run(new FormUpdateFW());
            if (Common.NextPage == PageIndex.FormCongratulation)
            {
                MessageBox.Show(Properties.Resources.congratulations, Common.updateInfo.ProductName);
            }
        }

        /// <summary>
        /// Sets Common.resfile and fills Common.updateInfo, fordummy and retailfw from the
        /// package's keys, which are named as the members. Ids and TargetFWVer are hex.
        /// </summary>
        public static void LoadPackage(string path)
        {
            Common.resfile = path;
            using (ResourceSet package = new ResourceSet(path))
            {
                // Missing keys become empty strings; an entry that is not a string makes GetString
                // throw.
                Func<string, string> get = key => package.GetString(key) ?? "";
                // Any case of "true" counts; any other text, or a missing key, is false.
                Func<string, bool> flag = key => get(key).ToLower() == "true";
                // Empty gives 0; otherwise "0105" with radix 16 gives 261 and "2" with radix 10
                // gives 2. Non-digits, or a value above 0xFFFF, throw.
                Func<string, int, ushort> number = (key, radix) => get(key) == "" ? (ushort)0 : Convert.ToUInt16(get(key), radix);
                // Filling a new object and assigning it only at the end means a conversion that
                // throws leaves the previous updateInfo untouched.
                Common.UpdateInfo info = new Common.UpdateInfo();
                info.VID = get("VID");
                info.PID = get("PID");
                info.ROMVID = get("ROMVID");
                info.ROMPID = get("ROMPID");
                info.NXPVID = get("NXPVID");
                info.NXPPID = get("NXPPID");
                info.NXPBLVID = get("NXPBLVID");
                info.NXPBLPID = get("NXPBLPID");
                info.ProductName = get("ProductName");
                info.CHSProductName = get("CHSProductName");
                info.TargetFWVer = number("TargetFWVer", 16);
                info.NXPNewVer = get("NXPNewVer");
                info.UpdateNXP = flag("UpdateNXP");
                info.FWType = number("FWType", 10);
                info.PageSize = number("PageSize", 10);
                info.DataPacketSize = number("DataPacketSize", 10);
                Common.updateInfo = info;
                Common.fordummy = flag("fordummy");
                Common.retailfw = flag("retailfw");
            }
        }
    }
}
