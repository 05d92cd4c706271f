/*
 * Drives the update page through the audio chip's checks and writes against the simulated headset.
 * Each test sets the package with Page.Load and the chip's contents with Page.Headset before
 * creating the page, because the simulation keeps its state in static fields and in files that
 * outlast a single test. It then polls the page's labels and buttons and checks the image the page
 * extracted and the bytes the chip now holds. Tests that finish an update unplug and replug the
 * headset, after which the page must close with NextPage set to FormCongratulation.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CustomerFWUCallarioHeadset.Tests
{
    /// <summary>The audio chip's jobs, with packages for the chip alone.</summary>
    public class ChipTests
    {
        static byte[] Image(params string[] lines)
        {
            // Each line is trimmed and ended with CRLF, so Image("0105", "AA BB") gives
            // "0105\r\nAA BB\r\n"; the simulated chip reads its version from those first four hex
            // digits.
            return Encoding.ASCII.GetBytes(string.Concat(lines.Select(line => line.Trim() + "\r\n")));
        }

        // Where the page extracts the image: the application base, which under the test host has
        // no trailing separator.
        static string Extracted(string name)
        {
            return System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase + name;
        }

        static void Reconnect(Page page)
        {
            // Unplugging and replugging sends leave and arrive notifications for the chip and the
            // controller; on the replug a chip holding an image shows under its running ids. The
            // page must then close with the congratulation page chosen.
            SimulatedHeadset.SetPlugged(false);
            SimulatedHeadset.SetPlugged(true);
            page.WaitClosed();
            Assert.Equal(PageIndex.FormCongratulation, Common.NextPage);
        }

        // The chip holds the package's own image, so only the version rule can offer the update.
        [Theory]
        [InlineData("0510", "0105", "0104", false)] // plainly older
        [InlineData("0527", "0105", "1104", false)] // older once the top digit moves to the end
        [InlineData("0514", "0105", "0105", false)] // 0514 is always offered
        [InlineData("0527", "0000", "0000", true)] // retailfw: 0 is read, and a first check offers
        public void VersionCheckOffersUpdate(string pid, string target, string version, bool retail)
        {
            Dictionary<string, object> package = Page.ChipPackage(pid, target, version, "AA BB");
            package["retailfw"] = retail.ToString();
            Page.Load(package);
            Page.Headset(chip: Image(version, "AA BB"));
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                Assert.Equal(Properties.Resources.devicever + version, page.Text("labelCurFWver"));
                Assert.Equal(Properties.Resources.newver + target, page.Text("labeltargetver"));
            }
        }

        [Theory]
        [InlineData("0510", "0105", "0105")]
        [InlineData("0527", "1104", "0105")] // plainly older, current once the top digit moves
        public void CurrentChipHoldingThePackageImageNeedsNoUpdate(string pid, string target, string version)
        {
            Page.Load(Page.ChipPackage(pid, target, version, "AA BB"));
            Page.Headset(chip: Image(version, "AA BB"));
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Text("labelPromptMessage") == Properties.Resources.noupdaterequired);
                Assert.False(page["buttonUpdate"].Enabled);
                Assert.Equal(Properties.Resources.devicever + version, page.Text("labelCurFWver"));
            }
        }

        [Fact]
        public void CurrentChipHoldingAnotherImageIsOffered()
        {
            Page.Load(Page.ChipPackage("0510", "0105", "0105", "AA BB"));
            // Package and chip both hold version 0105 but different bodies, AA BB against CC DD,
            // so the offer here can only come from comparing the images.
            Page.Headset(chip: Image("0105", "CC DD"));
            using (Page page = new Page())
                page.WaitFor(() => page.Offered());
        }

        [Fact]
        public void TextImageIsWrittenAndFinishesAfterReconnect()
        {
            // The body carries spaces and a bare LF; the extracted file must show it trimmed and
            // ended with CRLF.
            Page.Load(Page.ChipPackage("0510", "0105", "0105", "  AA BB \n"));
            Page.Headset(chip: Image("0104"));
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                page.Click("buttonUpdate");
                // Collects each distinct progress text seen while polling; more than two shows the
                // label passed through steps between its start and end values.
                HashSet<string> percentages = new HashSet<string>();
                page.WaitFor(() =>
                {
                    percentages.Add(page.Form.Controls["labelUpdateprogress"].Text);
                    return page.Form.Controls["labelPromptMessage"].Text == Properties.Resources.reconnectdongle;
                });
                Assert.True(percentages.Count > 2, string.Join(" ", percentages));
                Assert.Equal("0105\r\nAA BB\r\n", File.ReadAllText(Extracted("CXFW.ptc")));
                Assert.Equal(Image("0105", "AA BB"), SimulatedHeadset.Chip);
                Reconnect(page);
            }
        }

        [Fact]
        public void BinaryImageJoinsWholeSectorsPastTheSizeAndFinishes()
        {
            // FWType 2 takes the binary path. CXFileSize 5 with sectors of 3, 3 and 1 bytes: whole
            // sectors are joined until 5 bytes are covered, 3 + 3 = 6, so sector 2 is left out and
            // 0xDD stays although it lies past the size.
            Dictionary<string, object> package = Page.ChipPackage("0510", "0105");
            package["FWType"] = "2";
            package["CXFileSize"] = "5";
            package["CXFWSector0"] = new byte[] { 0x01, 0x05, 0xAA };
            package["CXFWSector1"] = new byte[] { 0xBB, 0xCC, 0xDD };
            package["CXFWSector2"] = new byte[] { 0xEE };
            Page.Load(package);
            // These two bytes are not four hex characters, so the simulated chip reports them as
            // the version, 0x0104, which is older than the 0105 target.
            Page.Headset(chip: new byte[] { 0x01, 0x04 });
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                page.Click("buttonUpdate");
                page.WaitFor(() => page.Form.Controls["labelPromptMessage"].Text == Properties.Resources.reconnectdongle);
                byte[] image = { 0x01, 0x05, 0xAA, 0xBB, 0xCC, 0xDD };
                Assert.Equal(image, File.ReadAllBytes(Extracted("CXFW.sfs")));
                Assert.Equal(image, SimulatedHeadset.Chip);
                Reconnect(page);
            }
        }

        [Fact]
        public void ProtectedChipIsReleasedAndWrittenFor0527()
        {
            Page.Load(Page.ChipPackage("0527", "0105", "0105"));
            // The write only lands if the page first releases write protection, which the test
            // sees as WriteProtect false; for 0527 the page then asks, through
            // labelremovethenconn, to reconnect the headset.
            Page.Headset(chip: Image("0104"), writeProtect: true);
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                page.Click("buttonUpdate");
                page.WaitFor(() => page.Form.Controls["labelremovethenconn"].Visible);
                Assert.Equal(Properties.Resources.reconnectheadset, page.Text("labelremovethenconn"));
                Assert.False(SimulatedHeadset.WriteProtect);
                Assert.Equal(Image("0105"), SimulatedHeadset.Chip);
            }
        }

        [Fact]
        public void RomChipIsOfferedAndWrittenThroughItsRomForm()
        {
            Page.Load(Page.ChipPackage("0510", "0105", "0105"));
            // Without an image the chip shows under its ROM ids and reports version 0, so the
            // version label holds devicever with nothing after it.
            Page.Headset(chip: null);
            using (Page page = new Page())
            {
                page.WaitFor(() => page.Offered());
                Assert.Equal(Properties.Resources.devicever, page.Text("labelCurFWver"));
                Assert.Equal(Properties.Resources.newver + "0105", page.Text("labeltargetver"));
                page.Click("buttonUpdate");
                page.WaitFor(() => page.Form.Controls["labelPromptMessage"].Text == Properties.Resources.reconnectdongle);
                Assert.Equal(Image("0105"), SimulatedHeadset.Chip);
                Reconnect(page);
            }
        }
    }
}
