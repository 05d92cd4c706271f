/*
 * Exercises the page around the update itself: unplugging and replugging, failed checks and writes
 * with Retry and Cancel, the bootloader timers, Cancel and the Synapse switch, the title's
 * culture, window dragging and button hover. Most tests load a package and lay the headset down
 * with settings that make the simulated headset misbehave at a chosen step. They then open a Page
 * and answer its message boxes through Page.Answer. Timers are fetched by reflection and shortened
 * on the UI thread to keep the waits short. Common.NextPage shows where the wizard goes once the
 * page closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CustomerFWUCallarioHeadset.Tests
{
    /// <summary>Plugging, failures and retry, timers, cancel, the start's switches and the window.</summary>
    public class PageTests
    {
        /// <summary>
        /// The caller owns the returned page and disposes it.
        /// </summary>
        static Page OfferedPage()
        {
            Page page = new Page();
            page.WaitFor(() => page.Offered());
            return page;
        }

        /// <summary>The sample package, its chip current and its controller outdated.</summary>
        static Page ControllerPage(params string[] settings)
        {
            // The settings become extra lines in headset.txt, such as stopanswering=write, which
            // steer the simulated headset.
            Page.Load();
            Page.Headset(chip: Page.SampleChip, controller: "1.01.00", settings: settings);
            return OfferedPage();
        }

        /// <summary>Raises a control's mouse event as the pointer would.</summary>
        static void Raise(Page page, Control control, string method, EventArgs args)
        {
            // OnMouseDown and the other handlers are protected on Control, so they are found by
            // reflection and invoked on the UI thread, raising the same events the form listens
            // to.
            page.Ui(() => typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args }));
        }

        /// <summary>
        /// Unplugs the headset and returns only once the page has reacted, so the assertions that
        /// follow see the reset page.
        /// </summary>
        static void Unplug(Page page)
        {
            SimulatedHeadset.SetPlugged(false);
            page.Ui(() => { }); // the removals are handled before this returns
        }

        [Fact]
        public void UnplugResetsThePageAndPlugChecksAgain()
        {
            // A chip-only package for PID 0510 targets 0105 while the headset's chip reports 0104,
            // so the chip update is offered.
            Page.Load(Page.ChipPackage("0510", "0105", "0105"));
            Page.Headset(chip: Encoding.ASCII.GetBytes("0104\r\n"));
            using (Page page = OfferedPage())
            {
                Unplug(page);
                // Unplugged, the page hides its version, prompt and progress labels, disables
                // Update and shows the plug-in label in the dark green theme colour. Replugging
                // runs the check again until the update is offered.
                Assert.False(page.Shows("labelCurFWver") || page.Shows("labeltargetver") || page.Shows("labelPromptMessage") || page.Shows("labelUpdateprogress"));
                Assert.False(page["buttonUpdate"].Enabled);
                Assert.Equal(Common.greendarktheme, page["labelpluginDevice"].ForeColor);
                SimulatedHeadset.SetPlugged(true);
                page.WaitFor(() => page.Offered());
            }
        }

        [Fact]
        public void RemoveThenReconnectPromptStaysWhileAway()
        {
            // After the write for PID 0527 the remove-then-reconnect prompt appears. It stays
            // while the headset is away, and the plug-in label turns white instead of green.
            Page.Load(Page.ChipPackage("0527", "0105", "0105"));
            Page.Headset(chip: Encoding.ASCII.GetBytes("0104\r\n"));
            using (Page page = OfferedPage())
            {
                page.Click("buttonUpdate");
                page.WaitFor(() => page.Form.Controls["labelremovethenconn"].Visible);
                Unplug(page);
                Assert.True(page.Shows("labelremovethenconn"));
                Assert.Equal(Color.White, page["labelpluginDevice"].ForeColor);
            }
        }

        [Fact]
        public void FailedVersionCheckRetriesThenCancels()
        {
            Page.Load(Page.ChipPackage("0510", "0105", "0105"));
            // A chip answering 0000 fails the version check. Retry brings the same failure back,
            // and Cancel leaves it in red with Cancel enabled.
            Page.Headset(chip: Encoding.ASCII.GetBytes("0000\r\n"));
            using (Page page = new Page())
            {
                Assert.Equal(Properties.Resources.checkverfail, page.Answer(DialogResult.Retry, 70));
                Assert.Equal(Properties.Resources.checkverfail, page.Answer(DialogResult.Cancel, 70));
                page.WaitFor(() => page.Form.Controls["labelUpdateInfor"].Text == Properties.Resources.checkverfail);
                Assert.Equal(Color.Red, page["labelUpdateInfor"].ForeColor);
                Assert.True(page["buttonCancel"].Enabled);
            }
        }

        [Theory]
        [InlineData("0521", "headsetupdatefail")]
        [InlineData("0510", "updatefail")]
        public void RefusedWriteFailsAndCancelEndsTheWizard(string pid, string message)
        {
            Page.Load(Page.ChipPackage(pid, "0105", "0105"));
            // The write protection refuses the write: PID 0521 reports headsetupdatefail and 0510
            // reports updatefail, and both end in the no-retry text.
            Page.Headset(chip: Encoding.ASCII.GetBytes("0104\r\n"), writeProtect: true);
            using (Page page = OfferedPage())
            {
                page.Click("buttonUpdate");
                Assert.Equal(Properties.Resources.ResourceManager.GetString(message), page.Answer(DialogResult.Cancel));
                page.WaitFor(() => page.Form.Controls["labelUpdateInfor"].Text == Properties.Resources.updatefailnoretry);
                Assert.Equal(Color.Red, page["labelUpdateInfor"].ForeColor);
                // NextPage is set to FormCongratulation first, so the assertion proves that
                // closing the page after a failure resets it to Close.
                Common.NextPage = PageIndex.FormCongratulation;
                page.Ui(() => page.Form.Close());
                Assert.Equal(PageIndex.Close, Common.NextPage);
            }
        }

        /// <summary>
        /// Each setting names the request at which the simulated bootloader stops answering. Any of
        /// the three ends in headsetupdatefail and the no-retry text, with Cancel usable.
        /// </summary>
        [Theory]
        [InlineData("erase")]
        [InlineData("write")]
        [InlineData("verify")]
        public void BootloaderThatStopsAnsweringFailsTheUpdate(string request)
        {
            using (Page page = ControllerPage("stopanswering=" + request))
            {
                page.Click("buttonUpdate");
                Assert.Equal(Properties.Resources.headsetupdatefail, page.Answer(DialogResult.Cancel));
                page.WaitFor(() => page.Form.Controls["labelUpdateInfor"].Text == Properties.Resources.updatefailnoretry);
                Assert.True(page["buttonCancel"].Enabled);
            }
        }

        [Fact]
        public void RetryAfterReconnectRestartsTheUpdate()
        {
            using (Page page = ControllerPage("stopanswering=write"))
            {
                page.Click("buttonUpdate");
                // A second open form means the failure box is up. The headset is then made to
                // answer again and reconnected, and Retry is chosen only after the bootloader
                // device is seen again, so the restarted update runs to 1.02.00.
                page.WaitFor(() => Application.OpenForms.Count > 1);
                SimulatedHeadset.StopAnswering = "";
                Unplug(page);
                SimulatedHeadset.SetPlugged(true);
                page.WaitFor(() => Common.nxpbldevconnected);
                page.Answer(DialogResult.Retry);
                page.WaitClosed();
                Assert.Equal(PageIndex.FormCongratulation, Common.NextPage);
                Assert.Equal("1.02.00", SimulatedHeadset.ControllerVersion());
            }
        }

        [Fact]
        public void RetryWithoutReconnectAsksForTheHeadset()
        {
            // Erase still goes unanswered and the headset stays plugged, so Retry sends the page
            // back to asking for the headset. The plug-in label turns green, and the prompt,
            // information and progress bar are hidden.
            using (Page page = ControllerPage("stopanswering=erase"))
            {
                page.Click("buttonUpdate");
                page.Answer(DialogResult.Retry);
                page.WaitFor(() => page.Form.Controls["labelpluginDevice"].ForeColor == Common.greendarktheme);
                Assert.False(page.Shows("labelPromptMessage") || page.Shows("labelUpdateInfor") || page.Shows("progressBarupdate"));
            }
        }

        [Fact]
        public void ControllerStillRunningIsAskedAgainEveryTwoSeconds()
        {
            using (Page page = ControllerPage("ignorebootloaderrequest=1"))
            {
                // Cut to 300 ms, the first tick comes quickly and finds the controller still
                // running, which brings up the close-Synapse message. The test waits for the
                // tick's 2000 ms reset before letting the headset enter its bootloader.
                System.Windows.Forms.Timer enterCheck = page.Field<System.Windows.Forms.Timer>("timerblentersuccess");
                page.Ui(() => enterCheck.Interval = 300);
                page.Click("buttonUpdate");
                Assert.Equal(Properties.Resources.closesynapseandotherapp, page.Answer(DialogResult.OK));
                // The tick sets the interval after its message box has closed.
                page.WaitFor(() => enterCheck.Interval == 2000, 5);
                // Once the request is honoured, the message appears one more time before the
                // update runs on and the page closes at 1.02.00.
                SimulatedHeadset.IgnoreBootloaderRequest = false;
                Assert.Equal(Properties.Resources.closesynapseandotherapp, page.Answer(DialogResult.OK));
                page.WaitClosed();
                Assert.Equal("1.02.00", SimulatedHeadset.ControllerVersion());
            }
        }

        [Fact]
        public void NoBootloaderAfterTheRequestAsksToReconnect()
        {
            using (Page page = ControllerPage("ignorebootloaderrequest=1"))
            {
                // The bootloader never appears, and the shortened timerbllistener runs out
                // quickly, bringing the request to reconnect the headphones.
                page.Ui(() => page.Field<System.Windows.Forms.Timer>("timerbllistener").Interval = 300);
                page.Click("buttonUpdate");
                Assert.Equal(Properties.Resources.reconnectheadphones, page.Answer(DialogResult.OK));
            }
        }

        [Fact]
        public void NoControllerAfterTheExitAsksToReconnectTheDevice()
        {
            using (Page page = ControllerPage("exitdelay=3000"))
            {
                // exitdelay holds back the controller's return after the bootloader exit, and the
                // shortened timerexitbldetect runs out first. The page asks to reconnect the
                // device, yet after OK it still closes toward the congratulation page.
                page.Ui(() => page.Field<System.Windows.Forms.Timer>("timerexitbldetect").Interval = 300);
                page.Click("buttonUpdate");
                Assert.Equal(Properties.Resources.reconnectdev, page.Answer(DialogResult.OK));
                page.WaitClosed();
                Assert.Equal(PageIndex.FormCongratulation, Common.NextPage);
            }
        }

        [Fact]
        public void CancelClosesWithClose()
        {
            Page.Load();
            Page.Headset(chip: Page.SampleChip);
            // NextPage starts at FormCongratulation, so the test shows that Cancel itself sets it
            // to Close.
            Common.NextPage = PageIndex.FormCongratulation;
            using (Page page = new Page())
            {
                page.Click("buttonCancel");
                page.WaitClosed();
                Assert.Equal(PageIndex.Close, Common.NextPage);
            }
        }

        [Fact]
        public void SynapseHidesCancelAndClosesWhenNothingIsToDo()
        {
            // The chip is already at target 0105 and Synapse is set, so Cancel is hidden from the
            // start and the page closes by itself, leaving NextPage at Close.
            Page.Load(Page.ChipPackage("0510", "0105", "0105"));
            Page.Headset(chip: Encoding.ASCII.GetBytes("0105\r\n"));
            Common.synapse = true;
            Common.NextPage = PageIndex.FormCongratulation;
            using (Page page = new Page())
            {
                Assert.False(page.Shows("buttonCancel"));
                page.WaitClosed();
                Assert.Equal(PageIndex.Close, Common.NextPage);
            }
        }

        [Theory]
        [InlineData("", "TEST HEADSET (DUMMY) FIRMWARE UPDATER")]
        [InlineData("zh-CN", "测试耳机 FIRMWARE UPDATER")]
        public void TitleNamesTheProduct(string culture, string title)
        {
            // The title is the upper-cased product name. fordummy is true only for the invariant
            // culture, which adds (DUMMY), while zh-CN uses CHSProductName in its place.
            Dictionary<string, object> package = Page.ChipPackage("0510", "0105", "0105");
            package["CHSProductName"] = "测试耳机";
            package["fordummy"] = (culture == "").ToString();
            Page.Load(package);
            Page.Headset(chip: Encoding.ASCII.GetBytes("0105\r\n"));
            // The page's UI thread runs each call in the culture of the thread that makes it.
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            // The test thread's culture is restored in finally, so later tests keep the culture
            // they started with.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            try
            {
                using (Page page = new Page())
                    Assert.Equal(title, page.Text("labelHeader"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }

        [Fact]
        public void WindowIsDraggedByItsLabelsAndButtonsChangeOnHover()
        {
            Page.Load();
            Page.Headset(chip: Page.SampleChip);
            using (Page page = new Page())
            {
                Control header = page["labelHeader"];
                Button update = (Button)page["buttonUpdate"];
                Point start = page.Ui(() => page.Form.Location);
                // Pressing at (10,10) and moving to (40,30) on the header shifts the form by the
                // same (30,20).
                Raise(page, header, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                Raise(page, header, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 40, 30, 0));
                Assert.Equal(new Point(start.X + 30, start.Y + 20), page.Ui(() => page.Form.Location));
                Image normal = page.Ui(() => update.BackgroundImage);
                // Entering and leaving each swap the background image. NotSame compares
                // references, so each state has to use a distinct Image object.
                Raise(page, update, "OnMouseEnter", EventArgs.Empty);
                Image hover = page.Ui(() => update.BackgroundImage);
                Raise(page, update, "OnMouseLeave", EventArgs.Empty);
                Assert.NotSame(normal, hover);
                Assert.NotSame(hover, page.Ui(() => update.BackgroundImage));
            }
        }
    }
}
