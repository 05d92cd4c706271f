/*
 * Drives the update page against the simulated headset along the controller's firmware path:
 * offering an outdated controller, writing it through its bootloader and then the chip, and
 * turning a package's Intel HEX lines into packets and an erase range. Each test loads a package
 * first, through Page.Load or LoadHex. It then lays the headset down with Page.Headset, which
 * takes the chip PID from the loaded package, and only then opens a Page. Results are read back
 * from the simulated flash, the versions the headset reports, the page's labels and
 * Common.NextPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CustomerFWUCallarioHeadset.Tests
{
    /// <summary>The second controller's update through its bootloader, with the sample package.</summary>
    public class NxpTests
    {
        /// <summary>
        /// Skip and Take stop quietly at the end of the flash, so a read past it comes back short
        /// and fails the byte comparison instead of throwing.
        /// </summary>
        static byte[] Flash(int address, int length)
        {
            return SimulatedHeadset.Flash.Skip(address).Take(length).ToArray();
        }

        /// <summary>A sample package with these Intel HEX lines and a page size of 0x100.</summary>
        static void LoadHex(int packetSize, params string[] lines)
        {
            // The sample package is loaded first, and its entries are read back from
            // Common.resfile. They form the base that the keys below override.
            Page.Load();
            Dictionary<string, object> keys = new Dictionary<string, object>();
            using (System.Resources.ResourceSet sample = new System.Resources.ResourceSet(Common.resfile))
            {
                foreach (System.Collections.DictionaryEntry entry in sample)
                    keys[(string)entry.Key] = entry.Value;
            }
            // PageSize 256 is the 0x100 page that the erase is rounded to, and DataPacketSize caps
            // the data bytes in each packet. NXPFWLineNum has to match the number of NXPFWLine
            // keys written after it.
            keys["PageSize"] = "256";
            keys["DataPacketSize"] = packetSize.ToString();
            keys["NXPFWLineNum"] = lines.Length.ToString();
            for (int i = 0; i < lines.Length; i++)
                keys["NXPFWLine" + i] = lines[i];
            // The merged keys go to a fresh package file, as with every key set Page.Load is
            // given.
            Page.Load(keys);
        }

        /// <summary>
        /// The chip already holds the sample's 0105 and the controller holds 1.01.00, so the
        /// controller update is offered and the label joins the two as 1.01.00.0105.
        /// </summary>
        [Fact]
        public void OutdatedControllerIsOfferedBeforeCurrentChip()
        {
            Page.Load();
            Page.Headset(chip: Page.SampleChip, controller: "1.01.00");
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                Assert.Equal(Properties.Resources.devicever + "1.01.00.0105", page.Text("labelCurFWver"));
            }
        }

        // "0" is no answer: it is read again a second apart, 15 times, and the check goes on.
        [Fact]
        public void ControllerAnsweringZeroEndsTheCheck()
        {
            Page.Load();
            Page.Headset(chip: Encoding.ASCII.GetBytes("0104\r\n"), controller: "0");
            using (Page page = new Page())
            {
                // The 40-second wait leaves room for the 15 re-reads a second apart before the
                // check goes on.
                page.WaitFor(() => page.Offered(), 40);
                Assert.Equal(Properties.Resources.devicever + "0.0104", page.Text("labelCurFWver"));
            }
        }

        [Fact]
        public void ControllerThenOutdatedChipAreWrittenAndFinish()
        {
            Page.Load();
            // Both the chip at 0104 and the controller at 1.01.00 are behind the sample, so both
            // are written in turn.
            Page.Headset(chip: Encoding.ASCII.GetBytes("0104\r\n"), writeProtect: true, controller: "1.01.00");
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                // The handler is attached before the click, so every progress text shown during
                // the update is captured.
                List<string> progress = page.RecordProgress();
                page.Click("buttonUpdate");
                page.WaitFor(() => page.Form.Controls["labelremovethenconn"].Visible);
                // The version string fills the first 7 flash bytes, and bytes 0x10 to 0x1F are
                // expected to hold the values 0x10 to 0x1F.
                Assert.Equal(Encoding.ASCII.GetBytes("1.02.00"), Flash(0, 7));
                Assert.Equal(Enumerable.Range(0x10, 16).Select(b => (byte)b), Flash(0x10, 16));
                Assert.Equal("1.02.00", SimulatedHeadset.ControllerVersion());
                Assert.False(SimulatedHeadset.InBootloader);
                Assert.Equal(Page.SampleChip, SimulatedHeadset.Chip);
                // Percentages must never fall, must include 10, 40 and 70 and must end at 100; for
                // example 10% 40% 40% 70% 100% passes. The joined texts serve as the failure
                // message.
                List<int> percent = progress.Select(text => int.Parse(text.TrimEnd('%'))).ToList();
                Assert.True(percent.Zip(percent.Skip(1), (a, b) => a <= b).All(forward => forward), string.Join(" ", progress));
                Assert.Contains(10, percent);
                Assert.Contains(40, percent);
                Assert.Contains(70, percent);
                Assert.Equal(100, percent.Last());
                // Unplugging and replugging answers the remove-then-reconnect prompt, and the page
                // then closes toward the congratulation page.
                SimulatedHeadset.SetPlugged(false);
                SimulatedHeadset.SetPlugged(true);
                page.WaitClosed();
                Assert.Equal(PageIndex.FormCongratulation, Common.NextPage);
            }
        }

        /// <summary>
        /// With the chip current, only the controller is written, and the page closes without any
        /// unplugging.
        /// </summary>
        [Fact]
        public void ControllerAloneIsWrittenWhenTheChipIsCurrent()
        {
            Page.Load();
            Page.Headset(chip: Page.SampleChip, controller: "1.01.00");
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                page.Click("buttonUpdate");
                page.WaitClosed();
                Assert.Equal(PageIndex.FormCongratulation, Common.NextPage);
                Assert.Equal("1.02.00", SimulatedHeadset.ControllerVersion());
            }
        }

        [Fact]
        public void ControllerArrivingInItsBootloaderIsOfferedAndUpdated()
        {
            Page.Load();
            // The headset starts unplugged, in its bootloader and with no controller version;
            // plugging it in after the page opens gets it detected and offered at 1.02.00.
            Page.Headset(plugged: false, chip: Page.SampleChip, controller: "", bootloader: true);
            using (Page page = new Page())
            {
                SimulatedHeadset.SetPlugged(true);
                page.WaitFor(() => page.Offered());
                Assert.Equal(Properties.Resources.newver + "1.02.00", page.Text("labeltargetver"));
                page.Click("buttonUpdate");
                page.WaitClosed();
                Assert.Equal("1.02.00", SimulatedHeadset.ControllerVersion());
            }
        }

        // Packets of at most 8 bytes that restart with each record; only type 00 records count,
        // and the erase runs from the first record's page to one page past the last byte.
        [Fact]
        public void HexRecordsBecomePacketsAndSetTheEraseRange()
        {
            LoadHex(8, ":020000040000FA", ":140100000102030405060708090A0B0C0D0E0F1011121314A6",
                ":04011400151617186D", ":0400000500000000F7", ":0401FC00A1A2A3A4E5", ":00000001FF");
            Page.Headset(chip: Page.SampleChip, controller: "1.01.00");
            // Zeroes 0x400 bytes from address 7, just past the version, so erased bytes show as
            // 0xFF and bytes the erase missed stay 0x00.
            Array.Copy(Enumerable.Repeat((byte)0x00, 0x400).ToArray(), 0, SimulatedHeadset.Flash, 7, 0x400);
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                page.Click("buttonUpdate");
                // The wait also requires the bootloader exit, because the last packet landing in
                // flash does not end the sequence.
                page.WaitFor(() => Flash(0x1FC, 4).SequenceEqual(new byte[] { 0xA1, 0xA2, 0xA3, 0xA4 }) && !SimulatedHeadset.InBootloader);
                // Packets are separated by spaces, and the first 10 hex digits of each give count,
                // start and end; for example 0801000107 is 8 bytes from 0x0100 to 0x0107.
                string packets = page.Field<string>("m_strFormattedData");
                // The 20-byte record at 0x0100 splits into 8, 8 and 4 bytes. The record at 0x0114
                // starts its own packet even though it follows straight on. The type 04, 05 and
                // end records add nothing.
                Assert.Equal(new[] { "0801000107", "080108010F", "0401100113", "0401140117", "0401FC01FF" },
                    packets.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Select(packet => packet.Substring(0, 10)));
                Assert.Equal(Enumerable.Range(1, 24).Select(b => (byte)b), Flash(0x100, 24));
                Assert.Equal(0x00, SimulatedHeadset.Flash[0x0FF]);
                // The last byte is 0x1FF, so the erase covers page 0x100 through page 0x200. Bytes
                // 0x118 to 0x2FE, apart from the written 0x1FC to 0x1FF, read 0xFF, while 0x0FF
                // and 0x300 just outside stay 0x00.
                Assert.All(Flash(0x118, 0x2FF - 0x118).Where((b, i) => i < 0x1FC - 0x118 || i >= 0x200 - 0x118), b => Assert.Equal(0xFF, b));
                Assert.Equal(0x00, SimulatedHeadset.Flash[0x300]);
            }
        }

        [Fact]
        public void VerifyThatDiffersFailsTheUpdate()
        {
            // Two records write different bytes to 0x0100, so the flash cannot match both, and the
            // update fails with headsetupdatefail and the no-retry text.
            LoadHex(64, ":0401000001020304F2", ":0401000011121314A2", ":00000001FF");
            Page.Headset(chip: Page.SampleChip, controller: "1.01.00");
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                page.Click("buttonUpdate");
                Assert.Equal(Properties.Resources.headsetupdatefail, page.Answer(DialogResult.Cancel));
                page.WaitFor(() => page.Form.Controls["labelUpdateInfor"].Text == Properties.Resources.updatefailnoretry);
            }
        }

        [Fact]
        public void EmptyImageFailsBeforeAnythingIsErased()
        {
            // No HEX lines at all: FW Data Corrupt is reported, and afterwards the version is
            // still 1.01.00, the controller is still in its bootloader and Cancel is enabled
            // again.
            LoadHex(64);
            Page.Headset(chip: Page.SampleChip, controller: "1.01.00");
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                page.Click("buttonUpdate");
                Assert.Equal("FW Data Corrupt!", page.Answer(DialogResult.OK));
                page.WaitFor(() => page.Form.Controls["buttonCancel"].Enabled);
                Assert.Equal("1.01.00", SimulatedHeadset.ControllerVersion());
                Assert.True(SimulatedHeadset.InBootloader);
            }
        }
    }
}
