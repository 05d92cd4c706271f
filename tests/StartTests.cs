using Xunit;

namespace CustomerFWUCallarioHeadset.Tests
{
    public class StartTests
    {
        [Fact]
        public void SamplePackageWithOutdatedHeadsetOffersUpdate()
        {
            // Both static setup calls run before the Page is constructed, so the headset stub is
            // already configured when the page starts.
            Page.Load();
            // The chip reply is ASCII "0104" plus CRLF, and the expected current version below
            // ends in those same four digits.
            Page.Headset(chip: System.Text.Encoding.ASCII.GetBytes("0104\r\n"), writeProtect: true);
            using (Page page = new Page())
            {
                Assert.Contains("CALLARIO HEADSET", page.Text("labelHeader"));
                // The version and prompt labels are checked only after the update button becomes
                // enabled.
                page.WaitFor(() => page.Form.Controls["buttonUpdate"].Enabled);
                Assert.Equal(Properties.Resources.devicever + "1.01.00.0104", page.Text("labelCurFWver"));
                Assert.Equal(Properties.Resources.newver + "1.02.00.0105", page.Text("labeltargetver"));
                Assert.Equal(Properties.Resources.anupdaterequired, page.Text("labelPromptMessage"));
            }
        }
    }
}
