/*
 * Runs a borderless firmware-update page that checks and reflashes two parts of a device: a
 * controller reached through nxpdevice and a chip flashed through device.UpdateCXFW. Load finds
 * which VID/PID pairs are present and registers them with deviceListener. Its plug and unplug
 * events, fed from WndProc, reach HandleDeviceListenerEvent, which moves the page on together with
 * the shared curstate field. The work runs in chained BackgroundWorkers, each started from the
 * previous one's completion handler. The controller path runs version check, bootloader entry,
 * parsing into m_strFormattedData, erase, write, verify and exit; the chip path extracts its image
 * from Common.resfile and flashes it on a separate thread. Progress handlers split one 0–100 bar
 * between the stages, failures go through processupdatefail's retry dialog, and Common fields
 * carry connection flags, version results and the next page index between handlers.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
    
namespace CustomerFWUCallarioHeadset
{
    /// <summary>
    /// Form holding the whole update page; its handlers share curstate, the m_ parsing fields and
    /// the Common flags, so a change to what one handler writes has to be checked against every
    /// handler that reads the same field.
    /// </summary>
    public class FormUpdateFW : System.Windows.Forms.Form
    {
        /// <summary>
        /// m_uAddressBegin and m_uAddressEnd hold the first record address and the last byte
        /// address seen while backgroundWorkerProcessFWData_DoWork formats the controller image;
        /// the erase loop and ProgramFW take their range and progress scale from them.
        /// </summary>
        uint m_uAddressBegin = 0;
        uint m_uAddressEnd = 0;
        /// <summary>
        /// Copied from Common.updateInfo when the form is constructed, so updateInfo must already
        /// be filled before the form is created, and later changes to it are not seen by this form.
        /// </summary>
        ushort m_uPageSize = Common.updateInfo.PageSize;
        /// <summary>
        /// Caps how many data bytes go into one formatted packet, and sizes the data and status
        /// buffers in ProgramFW.
        /// </summary>
        ushort m_uDataPacketSize = Common.updateInfo.DataPacketSize;
        /// <summary>
        /// The whole controller image as space-separated hex packets, each led by byte count, start
        /// address and last address; it is rebuilt on every parse and walked again by both the
        /// write and the verify pass.
        /// </summary>
        string m_strFormattedData = "";
        /// <summary>
        /// Lets only the first data record set m_uAddressBegin; every parse clears it before
        /// reading.
        /// </summary>
        bool m_fAddressBeginSet = false;

        /// <summary>
        /// Request codes passed to nxpdevice.WinUSB_ControlIn and WinUSB_ControlOut: ERASE and
        /// STATUS drive the page erase loop, WRITE and VERIFY select the ProgramFW pass, and STATUS
        /// is polled after every write or verify packet.
        /// </summary>
        const byte COMMAND_WRITE = 0x81;
        const byte COMMAND_ERASE = 0x82;
        const byte COMMAND_CHECKSUM = 0x83;
        const byte COMMAND_EXITBL = 0x84;
        const byte COMMAND_VERIFY = 0x87;
        const byte COMMAND_STATUS = 0x8F;

        /// <summary>
        /// device serves the chip side (presence, version, flashing, write-protect pin); nxpdevice
        /// serves the controller and its bootloader through handles that each caller opens and
        /// closes itself.
        /// </summary>
        DeviceInterface device = new DeviceInterface();
        NXPDeviceInterface nxpdevice = new NXPDeviceInterface();
        /// <summary>
        /// Turns the window messages forwarded from WndProc into RaiseDeviceEvent calls for the
        /// VID/PID pairs added in Load.
        /// </summary>
        DeviceListener deviceListener = new DeviceListener();
        /// <summary>
        /// Built in Load from the hex strings in Common.updateInfo and compared with each event's
        /// VidPid to tell which device came or went; romdevVidPid is built only when both ROM
        /// strings are non-empty, and the NXP pair only when UpdateNXP is set.
        /// </summary>
        Common.VidPid deviceVidPid, romdevVidPid;
        Common.VidPid NXPDevVidPid, NXPBLVidPid;
        /// <summary>
        /// Cursor position in the coordinates of the control that got MouseDown, used as the grab
        /// point while dragging the borderless window.
        /// </summary>
        Point lastPoint = Point.Empty;
        /// <summary>
        /// Starts at STATE_IDLE, which is read throughout as "no update started".
        /// </summary>
        eState curstate;
        bool retryclose = false;
        /// <summary>
        /// Set by processupdatefail while its retry dialog is open; during that time the listener
        /// records controller and bootloader arrivals in devreconnect, and the bootloader branch
        /// starts no work.
        /// </summary>
        public bool checkingretry = false;
        /// <summary>
        /// Set when the controller or its bootloader reappears while checkingretry is true; a Retry
        /// press then restarts the update through buttonUpdate_Click.
        /// </summary>
        bool devreconnect = false;
        /// <summary>
        /// Outcome of the chip flash, written by ProgramCXFW on its own thread and read in
        /// backgroundWorkerUpdateCXFW_RunWorkerCompleted only after that thread has ended.
        /// </summary>
        bool result = false;

        private System.Windows.Forms.Label labeltargetver;
        private System.Windows.Forms.Label labelCurFWver;
        private System.Windows.Forms.Label labelPromptMessage;
        private System.Windows.Forms.Label labelUpdateprogress;
        private System.Windows.Forms.Label labelUpdateInfor;
        private System.Windows.Forms.Label labelpluginDevice;
        private System.Windows.Forms.Label labelHeader;
        private CustomerFirmwareUpdater.MyButton buttonUpdate;
        private CustomerFirmwareUpdater.MyButton buttonCancel;
	    private CustomProgressBar.CustomProgressBar progressBarupdate;
        private System.ComponentModel.BackgroundWorker backgroundWorkerCheckVer;
        private System.ComponentModel.BackgroundWorker backgroundWorkerProcessCXFW;
        private System.ComponentModel.BackgroundWorker backgroundWorkerUpdateCXFW;
        private System.ComponentModel.BackgroundWorker backgroundWorkerProcessFWData;
        private System.ComponentModel.BackgroundWorker backgroundWorkerProgramFW;
        private System.ComponentModel.BackgroundWorker backgroundWorkerEraseFlash;
        private System.ComponentModel.BackgroundWorker backgroundWorkerVerify;
        /// <summary>
        /// timerblentersuccess and timerbllistener watch the controller's switch into its
        /// bootloader after buttonUpdate_Click; timerexitbldetect watches its return after ExitBL.
        /// </summary>
        private System.Windows.Forms.Timer timerblentersuccess;
        private System.Windows.Forms.Timer timerbllistener;
        private System.ComponentModel.BackgroundWorker backgroundWorkerCloseEEPROMProtection;
        private System.Windows.Forms.Label labelremovethenconn;
        private System.Windows.Forms.Timer timerexitbldetect;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Only builds the controls; device probing and the listener start wait for Load, where
        /// deviceListener is started on the window handle.
        /// </summary>
        public FormUpdateFW()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Removes the chip image left on disk, sets texts and colours, probes which devices are
        /// present and picks the first screen. When the normal device (or, with UpdateNXP, the
        /// controller in normal mode) answers, a version check starts; when only ROM-mode hardware
        /// is present (with UpdateNXP, together with the controller bootloader), the update is
        /// offered straight away. The layout is then adjusted per PID.
        /// </summary>
        private void FormUpdateFW_Load(object sender, System.EventArgs e)
        {
            string path;

            // FWType 1 selects the text image CXFW.ptc and any other value the binary CXFW.sfs;
            // ProgramCXFW and the ProcessCXFW worker make the same choice.
            if (Common.updateInfo.FWType == 1)
                path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "CXFW.ptc";
            else
                path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "CXFW.sfs";
            // With the old file gone, the image used later is written fresh from Common.resfile;
            // ProgramCXFW rebuilds it whenever it is missing.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            labelUpdateprogress.ForeColor = Common.lightgray;
            buttonCancel.Text = Properties.Resources.cancel;
            buttonUpdate.Text = Properties.Resources.update;
            // Under Common.synapse the cancel button is hidden; processupdatefail repeats the same
            // choice after a failed update.
            if (Common.synapse)
            {
                buttonCancel.Visible = false;
            }
            else
            {
                buttonCancel.Visible = true;
            }
            buttonCancel.Enabled = true;
            buttonCancel.BackgroundImage = Properties.Resources.button_cancel_normal;
            // Header text: Common.fordummy appends a marker to the product name, a zh-CN UI
            // culture uses CHSProductName, and Title is a format string whose {0} takes the name.
            if (Common.fordummy)
                labelHeader.Text = String.Format(Properties.Resources.Title, Common.updateInfo.ProductName.ToUpper() + " (DUMMY)");
            else if (System.Threading.Thread.CurrentThread.CurrentUICulture.Name == "zh-CN")
                labelHeader.Text = String.Format(Properties.Resources.Title.ToUpper(), Common.updateInfo.CHSProductName.ToUpper());
            else
                labelHeader.Text = String.Format(Properties.Resources.Title.ToUpper(), Common.updateInfo.ProductName.ToUpper());
            // The window caption copies the header, and the header text is also the caption of
            // every retry dialog on this page.
            this.Text = labelHeader.Text;
            labelHeader.ForeColor = Common.greendarktheme;

            // The controller is first looked for under its normal VID/PID; only when that is
            // absent is the bootloader opened, and its handle closed again at once, just to set
            // nxpbldevconnected.
            if (Common.updateInfo.UpdateNXP == true)
            {
                if (device.IsExist(Convert.ToUInt32(Common.updateInfo.NXPVID, 16), Convert.ToUInt32(Common.updateInfo.NXPPID, 16)))
                {
                    Common.nxpdevconnected = true;
                }
                else
                {
                    Common.nxpdevconnected = false;
                    // fversion is 1, so OpenBootloader is the call made here.
                    float fversion = 1;
                    IntPtr handle = IntPtr.Zero;
                    if (fversion == 2)
                        handle = nxpdevice.OpenDev(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion, 12, 91, 0, 0);
                    else
                        handle = nxpdevice.OpenBootloader(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion);
                    // A zero handle means the bootloader could not be opened and is recorded as
                    // not connected.
                    if (handle == IntPtr.Zero)
                    {
                        Common.nxpbldevconnected = false;
                    }
                    else
                    {
                        Common.nxpbldevconnected = true;
                    }
                    nxpdevice.CloseDev(handle);
                }
            }
            // The ROM VID/PID is probed only when the normal one is absent, so romdevconnected
            // keeps its earlier value when the normal device is found.
            if (device.IsExist(Convert.ToUInt32(Common.updateInfo.VID, 16), Convert.ToUInt32(Common.updateInfo.PID, 16)))
            {
                Common.deviceconnected = true;
            }
            else
            {
                Common.deviceconnected = false;

                if (device.IsExist(Convert.ToUInt32(Common.updateInfo.ROMVID, 16), Convert.ToUInt32(Common.updateInfo.ROMPID, 16)))
                {
                    Common.romdevconnected = true;
                }
                else
                {
                    Common.romdevconnected = false;
                }
            }
            // Under Common.synapse the page needs the normal device (and, with UpdateNXP, the
            // controller in normal mode) at start; otherwise the process ends at once and nothing
            // after this runs.
            if (Common.synapse)
            {
                if ((Common.updateInfo.UpdateNXP == false && !Common.deviceconnected) || (Common.updateInfo.UpdateNXP == true && (!Common.nxpdevconnected || !Common.deviceconnected)))
                {
                    Process.GetCurrentProcess().Kill();
                    return;
                }
            }
            // The plug-in prompt turns white once every part needed for an update is present in
            // either mode; otherwise it keeps the theme colour.
            if ((Common.deviceconnected || Common.romdevconnected) && (Common.updateInfo.UpdateNXP == false || (Common.updateInfo.UpdateNXP == true && (Common.nxpdevconnected || Common.nxpbldevconnected))))
            {
                labelpluginDevice.ForeColor = Color.White;
            }
            else
            {
                labelpluginDevice.ForeColor = Common.greendarktheme;
            }
            // Both ROM strings must be non-empty before the ROM VidPid is built; with either one
            // empty, ROM arrivals and removals are never registered.
            if (Common.updateInfo.ROMVID != "" && Common.updateInfo.ROMPID != "")
                romdevVidPid = new Common.VidPid(Common.updateInfo.ROMVID, Common.updateInfo.ROMPID, false);
            // The normal pair is always registered, so its events are seen in every mode.
            deviceVidPid = new Common.VidPid(Common.updateInfo.VID, Common.updateInfo.PID, false);
            if (Common.updateInfo.UpdateNXP == true)
            {
                NXPDevVidPid = new Common.VidPid(Common.updateInfo.NXPVID, Common.updateInfo.NXPPID, false);
                NXPBLVidPid = new Common.VidPid(Common.updateInfo.NXPBLVID, Common.updateInfo.NXPBLPID, false);
            }

            deviceListener.AddDevice(deviceVidPid);
            if (Common.updateInfo.ROMVID != "" && Common.updateInfo.ROMPID != "")
            {
                deviceListener.AddDevice(romdevVidPid);
            }
            if (Common.updateInfo.UpdateNXP == true)
            {
                deviceListener.AddDevice(NXPDevVidPid);
                deviceListener.AddDevice(NXPBLVidPid);
            }

            // All pairs are registered before Start, which takes this window's handle; WndProc
            // must forward messages for any event to arrive.
            deviceListener.Start(Handle);
            // HandleDeviceListenerEvent runs for each plug and unplug of the registered pairs.
            deviceListener.RaiseDeviceEvent += new EventHandler<DeviceListenerEvent>(HandleDeviceListenerEvent);

            // With UpdateNXP either the normal device or the controller in normal mode is enough
            // to start the check; the worker reads each side only if its own flag says it is
            // present.
            if (((Common.updateInfo.UpdateNXP == true) && (Common.deviceconnected || Common.nxpdevconnected)) || ((Common.updateInfo.UpdateNXP == false) && (Common.deviceconnected)))
            {
                if (!backgroundWorkerCheckVer.IsBusy)
                {
                    backgroundWorkerCheckVer.RunWorkerAsync();
                }
            }
            else if (((Common.updateInfo.UpdateNXP == true) && (Common.romdevconnected && Common.nxpbldevconnected)) || ((Common.updateInfo.UpdateNXP == false) && (Common.romdevconnected)))
            {
                // No version can be read here, so the device version line stays without a number,
                // the target version is shown in four hex digits, and Update is enabled at once.
                labelCurFWver.ForeColor = Common.lightgray;
                labelCurFWver.Visible = true;
                labelCurFWver.Text = Properties.Resources.devicever;
                labeltargetver.Visible = true;
                labeltargetver.Text = Properties.Resources.newver + Common.updateInfo.TargetFWVer.ToString("X4");
                labeltargetver.ForeColor = Common.greendarktheme;
                buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
                buttonUpdate.Enabled = true;
                labelPromptMessage.Visible = true;
                labelPromptMessage.Text = Properties.Resources.anupdaterequired;
                labelPromptMessage.ForeColor = Common.greendarktheme;
            }
            // Per-PID screen: the prompt text and background change, and in the fallback case the
            // plug-in text moves down 70 px and the prompt and progress controls 40 px.
            if (Common.updateInfo.PID == "0515")
            {
                labelpluginDevice.Text = Properties.Resources.updatestep;
                this.BackgroundImage = Properties.Resources.hammerhead_usbC_background;
            }
            else if (Common.updateInfo.PID == "0514")
            {
                labelpluginDevice.Text = Properties.Resources.pluginheadset;
                this.BackgroundImage = Properties.Resources.firmwareupdater_backgroundimage;               
                labelpluginDevice.Location = new Point(labelpluginDevice.Location.X, labelpluginDevice.Location.Y + 10);
            }
            else if (Common.updateInfo.PID == "0520")
            {
                labelpluginDevice.Text = Properties.Resources.pluginusbaudiocontroller;
                this.BackgroundImage = Properties.Resources.KrakenTE_background;
            }
            else if (Common.updateInfo.PID == "0521" || Common.updateInfo.PID == "0526" || Common.updateInfo.PID == "0527" || Common.updateInfo.PID == "0529") // Nirvana
            {
                labelpluginDevice.Text = Properties.Resources.pluginheadset;
                this.BackgroundImage = Properties.Resources.connheadset;
            }
            else
            {
                labelpluginDevice.Text = Properties.Resources.plugdongle;
                this.BackgroundImage = Properties.Resources.plugindongle;
                labelpluginDevice.Location = new Point(labelpluginDevice.Location.X, labelpluginDevice.Location.Y + 70);
                labelPromptMessage.Location = new Point(labelPromptMessage.Location.X, labelPromptMessage.Location.Y + 40);
                labelUpdateInfor.Location = new Point(labelUpdateInfor.Location.X, labelUpdateInfor.Location.Y + 40);
                labelUpdateprogress.Location = new Point(labelUpdateprogress.Location.X, labelUpdateprogress.Location.Y + 40);
                progressBarupdate.Location = new Point(progressBarupdate.Location.X, progressBarupdate.Location.Y + 40);
            }

            // With the 574 px client height and 20 px labels, the target line sits at y 522 (32 px
            // plus its height above the bottom) and the device line at y 494, 8 px higher than
            // that line's top.
            labelCurFWver.Location = new Point(labelCurFWver.Location.X, this.ClientSize.Height - 40 - labeltargetver.Height - labelCurFWver.Height);
            labeltargetver.Location = new Point(labeltargetver.Location.X, this.ClientSize.Height - 32 - labeltargetver.Height);
            // With a 730 px client width and the 90 px buttons, Update lands at x 600 and Cancel
            // at x 500, both Common.hspacebtnbottom above the bottom edge.
            buttonUpdate.Location = new Point(this.ClientSize.Width - 40 - buttonUpdate.Width, this.ClientSize.Height - Common.hspacebtnbottom - buttonUpdate.Size.Height);
            buttonCancel.Location = new Point(this.ClientSize.Width - 50 - buttonUpdate.Width - buttonCancel.Width, this.ClientSize.Height - Common.hspacebtnbottom - buttonCancel.Size.Height);
            if (Common.synapse)
            {
                System.Threading.Thread.Sleep(200);
            }
            this.BringToFront();
        }

        /// <summary>
        /// Every window message goes to deviceListener first, so plug and unplug notifications
        /// reach it, then to the normal form handling.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            deviceListener.Process(ref m);
            base.WndProc(ref m);
        }

        /// <summary>
        /// Matches the event's VidPid against the four registered pairs and reacts per mode: the
        /// normal device returning starts a version check, the ROM device offers the update, the
        /// controller in normal mode starts a check, and the controller bootloader continues the
        /// controller update or offers it. Removals reset the page only in some states, so an
        /// unplug during an update leaves its progress shown.
        /// </summary>
        void HandleDeviceListenerEvent(object sender, DeviceListenerEvent e)
        {
            if (deviceVidPid == e.GetVidPid())
            {
                if (e.IsConnected())
                {
                    Common.deviceconnected = true;
                    // The normal device arriving in STATE_EXIT_BL stops the 50 s warning timer
                    // started after ExitBL.
                    if (curstate == eState.STATE_EXIT_BL)
                    {
                        timerexitbldetect.Enabled = false;
                        timerexitbldetect.Stop();
                    }
                    labelpluginDevice.ForeColor = Color.White;
                    // For the PID group 0521/0526/0527/0529, an arrival during DEVRESET also turns
                    // the remove-then-connect prompt white.
                    if ((Common.updateInfo.PID == "0521" || Common.updateInfo.PID == "0526" || Common.updateInfo.PID == "0527" || Common.updateInfo.PID == "0529") && curstate == eState.DEVRESET)
                    {
                        labelremovethenconn.ForeColor = Color.White;
                    }
                    labelPromptMessage.ForeColor = Common.greendarktheme;
                    // The handler blocks the UI thread for two seconds before deciding whether to
                    // start the version check.
                    System.Threading.Thread.Sleep(2000);
                    // With UpdateNXP both parts must be present; the controller's arrival runs the
                    // same test, so whichever of the two arrives second starts the worker.
                    if (((Common.updateInfo.UpdateNXP == true) && (Common.nxpdevconnected && Common.deviceconnected)) || ((Common.updateInfo.UpdateNXP == false) && (Common.deviceconnected)))
                    {
                        if (!backgroundWorkerCheckVer.IsBusy)
                        {
                            backgroundWorkerCheckVer.RunWorkerAsync();
                        }
                    }
                }
                else
                {
                    Common.deviceconnected = false;
                    // During DEVRESET for the PID group 0521/0526/0527/0529 the prompt keeps its
                    // colour; in every other case the removal turns it back to the theme colour.
                    if ((Common.updateInfo.PID != "0521" && Common.updateInfo.PID != "0526" && Common.updateInfo.PID != "0527" && Common.updateInfo.PID != "0529") || curstate != eState.DEVRESET)
                    {
                        labelpluginDevice.ForeColor = Common.greendarktheme;
                    }
                    // curstate starts at STATE_IDLE, which these handlers treat as "no update
                    // started". Only then is the page reset on removal.
                    if (curstate == eState.STATE_IDLE)
                    {
                        labelCurFWver.Visible = false;
                        labeltargetver.Visible = false;
                        labelPromptMessage.Visible = false;
                        labelUpdateInfor.Visible = false;
                        labelUpdateprogress.Visible = false;
                        buttonUpdate.Enabled = false;
                        buttonUpdate.BackgroundImage = Properties.Resources.button_update_disabled;
                    }
                }
            }
            else if (romdevVidPid == e.GetVidPid())
            {
                // The ROM device arriving dims the plug-in prompt to light gray, unlike the normal
                // device, which turns it white.
                if (e.IsConnected())
                {
                    Common.romdevconnected = true;
                    labelpluginDevice.ForeColor = Common.lightgray;
                    labelPromptMessage.ForeColor = Common.greendarktheme;
                    // The update is offered on ROM arrival only before any update has started or
                    // during the reset step; no version is read, so the device version line stays
                    // without a number.
                    if ((curstate == eState.STATE_IDLE) || (curstate == eState.DEVRESET))
                    {
                        System.Threading.Thread.Sleep(2000);
                        labelCurFWver.ForeColor = Common.lightgray;
                        labelCurFWver.Visible = true;
                        labelCurFWver.Text = Properties.Resources.devicever;
                        labeltargetver.Visible = true;
                        labeltargetver.Text = Properties.Resources.newver + Common.updateInfo.TargetFWVer.ToString("X4");
                        labeltargetver.ForeColor = Common.greendarktheme;
                        buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
                        buttonUpdate.Enabled = true;
                        labelPromptMessage.Visible = true;
                        labelPromptMessage.Text = Properties.Resources.anupdaterequired;
                        labelPromptMessage.ForeColor = Common.greendarktheme;
                    }
                }
                else
                {
                    Common.romdevconnected = false;
                    if ((Common.updateInfo.PID != "0521" && Common.updateInfo.PID != "0526" && Common.updateInfo.PID != "0527" && Common.updateInfo.PID != "0529") || curstate != eState.DEVRESET)
                    {
                        labelpluginDevice.ForeColor = Common.greendarktheme;
                    }
                    // Only in STATE_IDLE does a ROM removal hide the version and prompt lines and
                    // disable Update.
                    if (curstate == eState.STATE_IDLE)
                    {
                        labelCurFWver.Visible = false;
                        labeltargetver.Visible = false;
                        labelPromptMessage.Visible = false;
                        labelUpdateInfor.Visible = false;
                        labelUpdateprogress.Visible = false;
                        buttonUpdate.Enabled = false;
                        buttonUpdate.BackgroundImage = Properties.Resources.button_update_disabled;
                    }
                }
            }
            else if (NXPDevVidPid == e.GetVidPid())
            {
                // The controller in normal mode starts the check only when the normal device is
                // also present; the device's own arrival covers the other order.
                if (e.IsConnected())
                {
                    // During processupdatefail's dialog the arrival is also recorded; the check
                    // below still runs when both parts are present.
                    if (checkingretry)
                    {
                        devreconnect = true;
                    }
                    Common.nxpdevconnected = true;
                    labelpluginDevice.ForeColor = Color.White;
                    if (Common.nxpdevconnected && Common.deviceconnected)
                    {
                        if (!backgroundWorkerCheckVer.IsBusy)
                        {
                            backgroundWorkerCheckVer.RunWorkerAsync();
                        }
                    }
                }
                else
                {
                    Common.nxpdevconnected = false;
                    // Outside STATE_ENTER_BL and STATE_EXIT_NordicBL the controller's removal
                    // hides the version, progress and prompt controls and disables Update.
                    if (!(curstate == eState.STATE_EXIT_NordicBL) && !(curstate == eState.STATE_ENTER_BL))
                    {
                        progressBarupdate.Visible = false;
                        labelCurFWver.Visible = false;
                        labelPromptMessage.Visible = false;
                        labeltargetver.Visible = false;
                        labelUpdateInfor.Visible = false;
                        labelUpdateprogress.Visible = false;
                        if ((Common.updateInfo.PID != "0521" && Common.updateInfo.PID != "0526" && Common.updateInfo.PID != "0527" && Common.updateInfo.PID != "0529") || curstate != eState.DEVRESET)
                        {
                            labelpluginDevice.ForeColor = Common.greendarktheme;
                        }
                        buttonUpdate.Enabled = false;
                        buttonUpdate.BackgroundImage = Properties.Resources.button_update_disabled;
                    }
                }
            }
            else if (NXPBLVidPid == e.GetVidPid())
            {
                if (e.IsConnected())
                {
                    // The bootloader has appeared, so both timers started in buttonUpdate_Click
                    // stop before they can warn or resend the switch.
                    timerblentersuccess.Stop();
                    timerblentersuccess.Enabled = false;
                    timerbllistener.Stop();
                    timerbllistener.Enabled = false;

                    // After a one-second pause the bootloader is opened once to confirm it
                    // answers; the handle is closed again before any worker opens its own.
                    System.Threading.Thread.Sleep(1000);

                    IntPtr handle = IntPtr.Zero;
                    float fversion = 1;
                    if (fversion == 2)
                        handle = nxpdevice.OpenDev(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion, 12, 91, 0, 0);
                    else
                        handle = nxpdevice.OpenBootloader(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion);
                    
                    if (handle != IntPtr.Zero)
                    {
                        nxpdevice.CloseDev(handle);
                        handle = IntPtr.Zero;
                        Common.nxpbldevconnected = true;
                        // A controller seen in bootloader mode is always marked as needing the
                        // controller update.
                        Common.NXPFWNeedUpdate = true;

                        if (checkingretry)
                        {
                            devreconnect = true;
                        }
                        // Outside a retry dialog, curstate picks the next step: STATE_ENTER_BL
                        // starts parsing the image, STATE_IDLE offers the update with NXPNewVer as
                        // target, and STATE_EXIT_BL locks both buttons, shows the progress
                        // controls and parses and flashes the controller again.
                        if (!checkingretry)
                        {
                            if (curstate == eState.STATE_ENTER_BL)
                            {
                                if (!backgroundWorkerProcessFWData.IsBusy)
                                {
                                    backgroundWorkerProcessFWData.RunWorkerAsync();
                                }
                            }
                            else
                            {
                                if (curstate == eState.STATE_IDLE)
                                {
                                    labelCurFWver.Text = Properties.Resources.devicever;
                                    labelCurFWver.Visible = true;
                                    labeltargetver.Visible = true;
                                    labeltargetver.Text = Properties.Resources.newver + Common.updateInfo.NXPNewVer;
                                    labelCurFWver.ForeColor = Common.lightgray;
                                    labelpluginDevice.ForeColor = Color.White;
                                    labeltargetver.ForeColor = Common.greendarktheme;
                                    labelPromptMessage.Visible = true;
                                    labelUpdateInfor.Visible = true;
                                    labelUpdateprogress.Visible = false;
                                    progressBarupdate.Visible = false;
                                    buttonUpdate.Enabled = true;
                                    buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
                                    labelPromptMessage.ForeColor = Common.greendarktheme;
                                    labelPromptMessage.Text = Properties.Resources.anupdaterequired;
                                }
                                else if (curstate == eState.STATE_EXIT_BL)
                                {
                                    labelPromptMessage.Visible = true;
                                    labelPromptMessage.Text = Properties.Resources.Nounplug;
                                    labelpluginDevice.ForeColor = Color.White;
                                    labelCurFWver.Text = Properties.Resources.devicever;
                                    labeltargetver.Text = Properties.Resources.newver + Common.updateInfo.NXPNewVer;
                                    labelCurFWver.ForeColor = Common.lightgray;
                                    labeltargetver.ForeColor = Common.greendarktheme;
                                    labeltargetver.Visible = true;
                                    labelCurFWver.Visible = true;
                                    buttonUpdate.BackgroundImage = Properties.Resources.button_update_click;
                                    buttonUpdate.Enabled = false;
                                    buttonCancel.Enabled = false;
                                    labelUpdateInfor.Visible = true;
                                    labelUpdateprogress.Visible = true;
                                    progressBarupdate.Visible = true;
                                    if (!backgroundWorkerProcessFWData.IsBusy)
                                    {
                                        backgroundWorkerProcessFWData.RunWorkerAsync();
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    Common.nxpbldevconnected = false;
                    // A bootloader removal resets the page only while curstate is STATE_IDLE.
                    if (curstate == eState.STATE_IDLE)
                    {
                        progressBarupdate.Visible = false;
                        labelCurFWver.Visible = false;
                        labelPromptMessage.Visible = false;
                        labeltargetver.Visible = false;
                        labelUpdateInfor.Visible = false;
                        labelUpdateprogress.Visible = false;
                        labelpluginDevice.ForeColor = Common.greendarktheme;
                        buttonUpdate.Enabled = false;
                        buttonUpdate.BackgroundImage = Properties.Resources.button_update_disabled;
                    }
                }
            }
        }

        /// <summary>
        /// Common.NextPage is set before Close so that, once the form is gone, it reads
        /// PageIndex.Close.
        /// </summary>
        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            Common.NextPage = PageIndex.Close;
            this.Close();
        }

        /// <summary>
        /// Reads the controller version (when it is in normal mode) and the chip version, then sets
        /// NxpVerSame, VerSame and the two NeedUpdate flags. e.Result becomes 1 only when a chip
        /// version was read, so any other run reaches the completion handler as a failure. Each
        /// retry here blocks the worker for a second, so a silent controller costs up to 100 s and
        /// a silent chip up to 50 s.
        /// </summary>
        private void backgroundWorkerCheckVer_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            int i = 0;
            e.Result = 0;
            //check NXP
            IntPtr handle = IntPtr.Zero;
            // The open is tried up to 100 times, one second apart; the 100th failure returns 0 at
            // once, skipping the chip read and the CXFWNeedUpdate assignment at the end.
            if (Common.updateInfo.UpdateNXP == true && Common.nxpdevconnected)
            {
                do
                {
                    i++;
                    handle = nxpdevice.OpenDev(Convert.ToUInt32(Common.updateInfo.NXPVID, 16), Convert.ToUInt32(Common.updateInfo.NXPPID, 16), 0, 0, 4, 91, 0, 0);

                    if (handle == IntPtr.Zero)
                    {
                        if (i == 100) 
                        {
                            e.Result = 0;
                            return;
                        }
                        else
                        {
                            nxpdevice.Delay(1000);
                        }
                    }
                }
                while (handle == IntPtr.Zero);

                string strNXPFWVer = "";
                if (handle != IntPtr.Zero)
                {
                    //read ver
                    i = 0;
                    // Empty, "0" and "0.00.00" all count as no answer yet, and the version is read
                    // again a second later, up to 15 times.
                    while ((strNXPFWVer == "" || strNXPFWVer == "0.00.00" || strNXPFWVer == "0") && i < 15)
                    {
                        strNXPFWVer = nxpdevice.GetDevFWVer(handle, true);
                        if (strNXPFWVer != "" && strNXPFWVer != "0.00.00" && strNXPFWVer != "0")
                        {
                            Common.updateInfo.ActNXPFWVer = strNXPFWVer;
                            // Versions are compared as strings, so their layout must sort like the
                            // numbers: "1.02.00" against an NXPNewVer of "1.03.00" compares lower
                            // and marks the controller outdated, while an equal or higher string
                            // counts as the same.
                            if (string.Compare(strNXPFWVer, Common.updateInfo.NXPNewVer) < 0)
                            {
                                Common.updateInfo.NxpVerSame = false;
                            }
                            else
                            {
                                Common.updateInfo.NxpVerSame = true;
                            }
                            // In STATE_EXIT_BL NXPFWNeedUpdate keeps the value it had during the
                            // controller flash, so the chip flash that follows still maps onto
                            // 70–100% of the bar.
                            if (curstate != eState.STATE_EXIT_BL)
                            {
                                if (!Common.updateInfo.NxpVerSame)
                                {
                                    Common.NXPFWNeedUpdate = true;
                                }
                                else
                                {
                                    Common.NXPFWNeedUpdate = false;
                                }
                            }

                        }
                        if (strNXPFWVer == "" || strNXPFWVer == "0.00.00" || strNXPFWVer == "0")
                        {
                            nxpdevice.Delay(1000);
                            i++;
                        }
                    }
                    // GetEID fills Common.devedition through the ref argument; when it returns
                    // false the edition is set back to 0.
                    if (!nxpdevice.GetEID(handle, ref Common.devedition))
                        Common.devedition = 0;
                    nxpdevice.CloseDev(handle);
                }
            }
            else if (Common.updateInfo.UpdateNXP == true && Common.nxpbldevconnected)
            {
                // A controller found only in bootloader mode has no readable version, so it is
                // marked outdated with an empty version string.
                Common.updateInfo.NxpVerSame = false;
                Common.updateInfo.ActNXPFWVer = "";
            }

            if (Common.deviceconnected)
            {
                //check fw ver
                i = 0;
                // The chip version is read up to 50 times, a second apart; a 0 reply counts as no
                // answer unless Common.retailfw is set, in which case 0 is accepted as the
                // version.
                while (i < 50)
                {
                    i++;
                    Common.updateInfo.ActFWVer = device.GetCXFirmwareVer(Common.updateInfo.VID, Common.updateInfo.PID);
                    if (Common.updateInfo.ActFWVer != 0 || (Common.retailfw && Common.updateInfo.ActFWVer == 0))
                    {
                        e.Result = 1;
                        string tgverStr = Common.updateInfo.TargetFWVer.ToString("X4");
                        string actverStr = Common.updateInfo.ActFWVer.ToString("X4");
                        // For this PID group the four hex digits are rotated left one place before
                        // comparing, so the first digit weighs least: target 0x1205 becomes 0x2051
                        // and actual 0x2104 becomes 0x1042, and 0x2051 > 0x1042 marks the chip
                        // outdated although 0x1205 < 0x2104 as plain numbers.
                        if (Common.updateInfo.PID == "0520" || Common.updateInfo.PID == "0521" || Common.updateInfo.PID == "0526" || Common.updateInfo.PID == "0527" || Common.updateInfo.PID == "0529")
                        {
                            tgverStr = tgverStr.Substring(1) + tgverStr.First().ToString();
                            actverStr = actverStr.Substring(1) + actverStr.First().ToString();
                            if (Convert.ToUInt16(tgverStr, 16) > Convert.ToUInt16(actverStr, 16))
                            {
                                Common.updateInfo.VerSame = false;
                            }
                            else
                            {
                                Common.updateInfo.VerSame = true;
                            }
                            // With Common.retailfw set, a first check (STATE_IDLE) always offers
                            // the update, whatever the numbers say.
                            if (Common.retailfw && curstate == eState.STATE_IDLE)
                            {
                                Common.updateInfo.VerSame = false;
                            }
                        }
                        else
                        {
                            // Other PIDs compare the raw numbers, except that PID 0514 is marked
                            // outdated whatever the numbers are; the completion handler moves 0514
                            // on to the congratulation page when the versions are equal after an
                            // update has run.
                            if (Common.updateInfo.TargetFWVer > Common.updateInfo.ActFWVer)
                            {
                                Common.updateInfo.VerSame = false;
                            }
                            else if (Common.updateInfo.PID == "0514")
                            {
                                Common.updateInfo.VerSame = false;
                            }
                            else
                            {
                                Common.updateInfo.VerSame = true;
                            }
                        }
                        // The first accepted read ends the polling; with none, e.Result stays 0.
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
            }

            else if (Common.romdevconnected)
            {
                // ROM-mode hardware has no readable version, so it is marked as needing the chip
                // update.
                Common.updateInfo.VerSame = false;
                Common.updateInfo.ActFWVer = 0;
            }
            // An outdated chip follows the second controller, which then fills 0-70 of the bar.
            Common.CXFWNeedUpdate = !Common.updateInfo.VerSame;
        }

        /// <summary>
        /// Turns the check result into the next screen. An outdated controller is offered first. A
        /// chip already on the target version is confirmed by a verify-only flash run. Otherwise
        /// the update is offered, with two exceptions: after ExitBL the chip update starts by
        /// itself, and for PID 0514 equal versions after an update lead to the congratulation page.
        /// Any result other than 1 shows a Retry/Cancel dialog.
        /// </summary>
        private void backgroundWorkerCheckVer_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (Convert.ToInt32(e.Result) == 1)
            {
                labelCurFWver.ForeColor = Common.lightgray;
                // With UpdateNXP the device version shown is the controller version followed by
                // the chip version: "1.02.03" and 0x0105 give "1.02.03.0105"; an empty controller
                // version is shown as "0.".
                string prefix = "";
                if (Common.updateInfo.UpdateNXP)
                {
                    if (Common.updateInfo.ActNXPFWVer != "")
                    {
                        prefix = Common.updateInfo.ActNXPFWVer + ".";
                    }
                    else
                    {
                        prefix = "0.";
                    }
                }
                if (Common.updateInfo.UpdateNXP)
                {
                    // The target line uses the same pattern with NXPNewVer and TargetFWVer in four
                    // hex digits.
                    labeltargetver.Text = Properties.Resources.newver + Common.updateInfo.NXPNewVer + "." + Common.updateInfo.TargetFWVer.ToString("X4");
                }
                else
                {
                    labeltargetver.Text = Properties.Resources.newver + Common.updateInfo.TargetFWVer.ToString("X4");
                }

                if (Common.updateInfo.ActFWVer != 0)
                {
                    labelCurFWver.Text = Properties.Resources.devicever + prefix + Common.updateInfo.ActFWVer.ToString("X4");
                }
                else if (Common.updateInfo.UpdateNXP && Common.updateInfo.ActNXPFWVer != "")
                {
                    labelCurFWver.Text = Properties.Resources.devicever + prefix + ".0";
                }
                else
                {
                    labelCurFWver.Text = Properties.Resources.devicever + Common.updateInfo.ActFWVer.ToString("X4");
                }
                // An outdated controller returns here with Update enabled, so the chip result
                // waits until the controller is flashed and the check runs again.
                if (Common.updateInfo.UpdateNXP && Common.updateInfo.NxpVerSame == false)
                {
                    if (Common.updateInfo.PID == "0521")
                    {
                        labelremovethenconn.Visible = false;
                        this.BackgroundImage = Properties.Resources.connheadset;
                    }
                    labeltargetver.Visible = true;
                    labeltargetver.ForeColor = Common.greendarktheme;
                    labelCurFWver.Visible = true;
                    labelPromptMessage.Visible = true;
                    labelUpdateInfor.Visible = false;
                    labelUpdateprogress.Visible = false;
                    progressBarupdate.Visible = false;
                    labelPromptMessage.ForeColor = Common.greendarktheme;
                    labelPromptMessage.Text = Properties.Resources.anupdaterequired;
                    buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
                    buttonUpdate.Enabled = true;
                    return;
                }
                // A chip already on the target version still goes through a verify-only run of the
                // flash; that run's completion handler decides between no update needed, the
                // congratulation page and offering the update.
                if (Common.updateInfo.VerSame)
                {
                    // CHECKFW marks a plain first check so the verify-only result can report no
                    // update needed; DEVRESET and UpdateNXP runs keep their state for the
                    // completion handler's other branches.
                    if (!Common.updateInfo.UpdateNXP && curstate != eState.DEVRESET)
                    {
                        labelCurFWver.Visible = false;
                        labeltargetver.Visible = false;
                        curstate = eState.CHECKFW;
                    }
                    labelCurFWver.Text = Properties.Resources.devicever;
                    if (!backgroundWorkerUpdateCXFW.IsBusy)
                    {
                        backgroundWorkerUpdateCXFW.RunWorkerAsync("VERIFYONLY");
                    }
                }
                else
                {
                    labelCurFWver.Visible = true;
                    labeltargetver.Visible = true;
                    // STATE_EXIT_BL means the controller update just finished, so the chip image
                    // is extracted and flashed without another click.
                    if (curstate == eState.STATE_EXIT_BL) //this is for NXP with new FW - restart
                    {
                        labelPromptMessage.Text = Properties.Resources.Nounplug;
                        labelPromptMessage.ForeColor = Common.greendarktheme;
                        if (!backgroundWorkerProcessCXFW.IsBusy)
                            backgroundWorkerProcessCXFW.RunWorkerAsync();
                        return;
                    }
                    else if (curstate != eState.STATE_IDLE && Common.updateInfo.PID == "0514" && Common.updateInfo.TargetFWVer == Common.updateInfo.ActFWVer)
                    {
                        // For PID 0514, which the check always marks outdated, equal versions once
                        // an update has run lead to the congratulation page after a one-second
                        // pause.
                        labeltargetver.ForeColor = Common.lightgray;
                        labelCurFWver.Visible = true;
                        labeltargetver.Visible = true;
                        Common.NextPage = PageIndex.FormCongratulation;
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(1000);
                        this.Close();
                        return;
                    }
                    // For the PID group 0521/0526/0527/0529 the remove-then-connect prompt from
                    // the reset step is hidden and the connect background comes back.
                    if (Common.updateInfo.PID == "0521" || Common.updateInfo.PID == "0526" || Common.updateInfo.PID == "0527" || Common.updateInfo.PID == "0529")
                    {
                        labelremovethenconn.Visible = false;
                        this.BackgroundImage = Properties.Resources.connheadset;
                    }
                    labeltargetver.ForeColor = Common.greendarktheme;
                    labelCurFWver.Visible = true;
                    labelPromptMessage.Visible = true;
                    labelUpdateInfor.Visible = false;
                    labelUpdateprogress.Visible = false;
                    progressBarupdate.Visible = false;
                    labelPromptMessage.ForeColor = Common.greendarktheme;
                    labelPromptMessage.Text = Properties.Resources.anupdaterequired;
                    buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
                    buttonUpdate.Enabled = true;
                }
            }
            else
            {
                // The retry reruns the same worker from its own completion handler, which works
                // because a BackgroundWorker is no longer busy when RunWorkerCompleted is raised.
                if (MessageBox.Show(Properties.Resources.checkverfail, labelHeader.Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Retry)
                {
                    backgroundWorkerCheckVer.RunWorkerAsync();
                }
                else
                {
                    // Cancel leaves the failure text in red and re-enables Cancel as the way out.
                    labelUpdateInfor.Text = Properties.Resources.checkverfail;
                    labelUpdateInfor.ForeColor = Color.Red;
                    buttonCancel.Enabled = true;
                }
            }
        }

        private void buttonCancel_MouseEnter(object sender, System.EventArgs e)
        {
            buttonCancel.BackgroundImage = Properties.Resources.button_cancel_hover;
        }

        private void buttonCancel_MouseLeave(object sender, System.EventArgs e)
        {
            buttonCancel.BackgroundImage = Properties.Resources.button_cancel_normal;
        }

        private void buttonUpdate_MouseEnter(object sender, System.EventArgs e)
        {
            buttonUpdate.BackgroundImage = Properties.Resources.button_update_hover;
        }

        private void buttonUpdate_MouseLeave(object sender, System.EventArgs e)
        {
            buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
        }

        /// <summary>
        /// Writes the chip image stored in Common.resfile to the application folder: for FWType 1
        /// the CXFWLineNum text lines CXFWLine0, CXFWLine1 and on, each trimmed and ended with CR
        /// LF, into CXFW.ptc; otherwise the byte arrays CXFWSector0 and on into CXFW.sfs.
        /// FileMode.Create replaces any file already there.
        /// </summary>
        private void backgroundWorkerProcessCXFW_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if (Common.updateInfo.FWType == 1)
            {
                FileStream fs = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "CXFW.ptc", FileMode.Create);
                StreamWriter sw = new StreamWriter(fs);
                ResourceSet rsetDevice = new ResourceSet(Common.resfile);
                long cxLine = Convert.ToInt64(rsetDevice.GetObject("CXFWLineNum"));
                for (int i = 0; i < cxLine; i++)
                {
                    string stringLine = rsetDevice.GetObject("CXFWLine" + i.ToString()).ToString().Trim();
                    sw.Write(stringLine);
                    sw.Write("\r\n");
                }
                sw.Close();
                fs.Close();

                rsetDevice.Close();
            }
            else
            {
                FileStream fs = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "CXFW.sfs", FileMode.Create);
                BinaryWriter bw = new BinaryWriter(fs);
                ResourceSet rsetDevice = new ResourceSet(Common.resfile);
                long filesize = Convert.ToInt64(rsetDevice.GetObject("CXFileSize"));
                long readsize = 0;
                int i = 0;
                // Sectors are read in order until the bytes written reach CXFileSize: with
                // CXFileSize 10000 and sectors of 4096, 4096 and 1808 bytes, three sectors are
                // written and the loop stops at exactly 10000.
                while (readsize < filesize)
                {
                    byte[] bytes = (byte[])rsetDevice.GetObject("CXFWSector" + i++.ToString());
                    readsize += bytes.Length;
                    bw.Write(bytes);
                }

                bw.Close();
                fs.Close();
                rsetDevice.Close();
            }
        }

        /// <summary>
        /// Starts an update from the page or, called with null arguments, from processupdatefail's
        /// retry. An outdated controller goes first: in normal mode it is sent EnterDevMode and two
        /// timers watch for the switch, while a controller already in bootloader mode is parsed and
        /// flashed at once. Otherwise an outdated chip starts the image extraction. The buttons
        /// stay disabled until a later handler enables them again.
        /// </summary>
        private void buttonUpdate_Click(object sender, System.EventArgs e)
        {
            buttonCancel.Enabled = false;
            buttonUpdate.Enabled = false;
            buttonUpdate.BackgroundImage = Properties.Resources.button_update_disabled;
            buttonCancel.BackgroundImage = Properties.Resources.button_cancel_disabled;
            labelUpdateInfor.Visible = true;
            labelUpdateprogress.Visible = true;
            labelUpdateprogress.ForeColor = Common.lightgray;
            progressBarupdate.Visible = true;
            progressBarupdate.Value = 0;
            labelUpdateprogress.Text = "0%";
            // The chip flash progress read by the polling loop in
            // backgroundWorkerUpdateCXFW_DoWork is reset before any flash starts.
            device.ResetCXFWProgress();
            if (Common.updateInfo.UpdateNXP == true && Common.updateInfo.NxpVerSame == false)
            {
                
                labelPromptMessage.Text = Properties.Resources.Nounplug;
                labelPromptMessage.ForeColor = Common.greendarktheme;
                // STATE_ENTER_BL is set before the switch so the bootloader's arrival event starts
                // backgroundWorkerProcessFWData.
                curstate = eState.STATE_ENTER_BL;
                if (Common.nxpdevconnected == true)
                {
                    IntPtr handle = nxpdevice.OpenDev(Convert.ToUInt32(Common.updateInfo.NXPVID, 16), Convert.ToUInt32(Common.updateInfo.NXPPID, 16), 0, 0, 4, 91, 0, 0);
                    if (handle == IntPtr.Zero)
                    {
                        return;
                    }

                    // EnterDevMode is sent and the handle closed; the switch is seen later as a
                    // bootloader arrival in HandleDeviceListenerEvent, which stops both timers.
                    nxpdevice.EnterDevMode(handle, 1);
                    nxpdevice.CloseDev(handle);
                    
                    // timerbllistener (50 s) warns when the bootloader never shows;
                    // timerblentersuccess (20 s) sends the switch again if the controller is still
                    // in normal mode.
                    timerbllistener.Enabled = true;
                    timerbllistener.Start();
                    timerblentersuccess.Enabled = true;
                    timerblentersuccess.Start();

                    labelUpdateInfor.Text = Properties.Resources.enterbootloadering;
                    labelUpdateInfor.ForeColor = Common.lightgray;
                    labelUpdateprogress.ForeColor = Common.lightgray;             
                    
                }                               
                else if (Common.nxpbldevconnected && !backgroundWorkerProcessFWData.IsBusy)
                {
                    backgroundWorkerProcessFWData.RunWorkerAsync();
                }
            }
            else if (Common.updateInfo.VerSame != true)
            {     
                labelPromptMessage.Text = Properties.Resources.Nounplug;
                labelPromptMessage.ForeColor = Common.greendarktheme;
                // The worker's completion starts the flash, through the write-protect step for
                // PIDs 0527 and 0529.
                if (!backgroundWorkerProcessCXFW.IsBusy)
                    backgroundWorkerProcessCXFW.RunWorkerAsync();
            }
        }

        /// <summary>
        /// PIDs 0527 and 0529 run backgroundWorkerCloseEEPROMProtection before the flash, without
        /// an argument, so its completion starts a full flash rather than a verify-only one; other
        /// PIDs start the full flash directly.
        /// </summary>
        private void backgroundWorkerProcessCXFW_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (Common.updateInfo.PID == "0527" || Common.updateInfo.PID == "0529")
            {
                if (!backgroundWorkerCloseEEPROMProtection.IsBusy)
                {
                    backgroundWorkerCloseEEPROMProtection.RunWorkerAsync();
                }
                return;
            }
            else if (!backgroundWorkerUpdateCXFW.IsBusy)
            {
                backgroundWorkerUpdateCXFW.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on the thread started by backgroundWorkerUpdateCXFW_DoWork and flashes the chip
        /// through device.UpdateCXFW, or with verifyonly only checks it. The image file is rebuilt
        /// from Common.resfile when missing, as on a verify-only run before any full run, since
        /// Load deletes it and only the full path runs the ProcessCXFW worker. The normal VID/PID
        /// is used when present, else the ROM pair.
        /// </summary>
        public void ProgramCXFW(object verifyonly) 
        {
            string path;
            // result is cleared first, so a run that finds neither device reports failure.
            result = false;

            if (Common.updateInfo.FWType == 1)
                path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "CXFW.ptc";
            else
                path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "CXFW.sfs";
            if (!File.Exists(path))
            {
                if (Common.updateInfo.FWType == 1)
                {

                    FileStream fs = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "CXFW.ptc", FileMode.Create);
                    StreamWriter sw = new StreamWriter(fs);
                    ResourceSet rsetDevice = new ResourceSet(Common.resfile);
                    long cxLine = Convert.ToInt64(rsetDevice.GetObject("CXFWLineNum"));
                    for (int i = 0; i < cxLine; i++)
                    {
                        string stringLine = rsetDevice.GetObject("CXFWLine" + i.ToString()).ToString().Trim();
                        sw.Write(stringLine);
                        sw.Write("\r\n");
                    }
                    sw.Close();
                    fs.Close();
                    rsetDevice.Close();
                }
                else
                {

                    FileStream fs = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "CXFW.sfs", FileMode.Create);
                    BinaryWriter bw = new BinaryWriter(fs);
                    ResourceSet rsetDevice = new ResourceSet(Common.resfile);
                    long filesize = Convert.ToInt64(rsetDevice.GetObject("CXFileSize"));
                    long readsize = 0;
                    int i = 0;
                    while (readsize < filesize)
                    {
                        byte[] bytes = (byte[])rsetDevice.GetObject("CXFWSector" + i++.ToString());
                        readsize += bytes.Length;
                        bw.Write(bytes);
                    }

                    bw.Close();
                    fs.Close();
                    rsetDevice.Close();
                }
            }
            if (device.IsExist(Convert.ToUInt32(Common.updateInfo.VID, 16), Convert.ToUInt32(Common.updateInfo.PID, 16)))
            {
                // verifyonly arrives boxed from Thread.Start and is unboxed to bool here; the
                // callers in this form always pass true or false.
                result = device.UpdateCXFW(Common.updateInfo.VID, Common.updateInfo.PID, (bool)verifyonly, path);
            }

            else if (device.IsExist(Convert.ToUInt32(Common.updateInfo.ROMVID, 16), Convert.ToUInt32(Common.updateInfo.ROMPID, 16)))
            {
                result = device.UpdateCXFW(Common.updateInfo.ROMVID, Common.updateInfo.ROMPID, (bool)verifyonly, path);
            }
        }

        /// <summary>
        /// Runs ProgramCXFW on a separate background thread and, while it lives, polls
        /// device.GetCXFWupdateProgress about every millisecond and reports it. e.Result carries
        /// "VERIFYONLY" or "" so the completion handler knows which kind of run ended; the success
        /// flag itself travels in the result field.
        /// </summary>
        private void backgroundWorkerUpdateCXFW_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.Threading.Thread tf = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(ProgramCXFW));
            tf.IsBackground = true;
            if (e.Argument != null && e.Argument.ToString() == "VERIFYONLY")
            {
                tf.Start(true);
                e.Result = "VERIFYONLY";
            }
            else
            {
                // Only a full flash sets UPDATEING; a verify-only run leaves curstate as the
                // completion handler expects to find it.
                curstate = eState.UPDATEING;
                tf.Start(false);
                e.Result ="";
            }

            // The loop returns only after the thread has ended, so result is final before
            // RunWorkerCompleted runs.
            while (tf.IsAlive)
            {
                System.Threading.Thread.Sleep(1);
                int u32Progress = device.GetCXFWupdateProgress();
                backgroundWorkerUpdateCXFW.ReportProgress(u32Progress);
            }
        }

        private void backgroundWorkerUpdateCXFW_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            int progress = 0;
            // A report of 0 also sets the status line to the update text.
            if (e.ProgressPercentage == 0)
            {
                labelUpdateInfor.Text = Properties.Resources.updatefw;
                labelUpdateInfor.ForeColor = Common.lightgray;
            }
            // With a controller update in the same run the chip flash fills 70–100%: a tool
            // progress of 50 shows as 70 + 15 = 85; otherwise the tool's own percentage is shown.
            if (Common.updateInfo.UpdateNXP && Common.NXPFWNeedUpdate)
            {
                progress = 70 + (int)(e.ProgressPercentage * 0.3);
            }
            else
            {
                progress = e.ProgressPercentage;
            }
            
            labelUpdateprogress.Text = progress.ToString() + "%";
            labelUpdateprogress.ForeColor = Common.lightgray;
            progressBarupdate.Value = progress;
            
        }

        /// <summary>
        /// Handles four outcomes. A successful verify-only run confirms the version: no update
        /// needed, or the update is complete and the congratulation page follows. A successful full
        /// flash asks for a reconnect and enters DEVRESET, whose reconnect reruns the check and
        /// ends in the verify-only path. A failed verify-only run offers the update, and a failed
        /// full flash goes to processupdatefail.
        /// </summary>
        private void backgroundWorkerUpdateCXFW_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            
            
            // result is the flag ProgramCXFW left; e.Result only says which kind of run it was.
            if (result == true)
            {
                if (e.Result != null && e.Result.ToString() == "VERIFYONLY")
                {
                    // Same version format as in the check's completion handler.
                    string prefix = "";
                    if (Common.updateInfo.UpdateNXP)
                    {
                        if (Common.updateInfo.ActNXPFWVer != "")
                        {
                            prefix = Common.updateInfo.ActNXPFWVer + ".";
                        }
                        else
                        {
                            prefix = "0.";
                        }
                    }
                    if (Common.updateInfo.ActFWVer != 0)
                    {
                        labelCurFWver.Text = Properties.Resources.devicever + prefix + Common.updateInfo.ActFWVer.ToString("X4");
                    }
                    else if (Common.updateInfo.UpdateNXP && Common.updateInfo.ActNXPFWVer != "")
                    {
                        labelCurFWver.Text = Properties.Resources.devicever + prefix + ".0";
                    }
                    else
                    {
                        labelCurFWver.Text = Properties.Resources.devicever + Common.updateInfo.ActFWVer.ToString("X4");
                    }
                    // DoEvents paints the version before the branches below, some of which pause
                    // or close the form.
                    Application.DoEvents();

                    labelCurFWver.Visible = true;
                    labeltargetver.Visible = true;
                    buttonUpdate.BackgroundImage = Properties.Resources.button_update_disabled;
                    buttonUpdate.Enabled = false;
                    // CHECKFW is a plain first check: the page reports that no update is needed,
                    // and under Common.synapse it closes straight away.
                    if (curstate == eState.CHECKFW)
                    {
                        labeltargetver.ForeColor = Common.lightgray;
                       System.Threading.Thread.Sleep(1000);
                        labelPromptMessage.Visible = true;
                        labelPromptMessage.Text = Properties.Resources.noupdaterequired;
                        labelPromptMessage.ForeColor = Common.greendarktheme;
                        if (Common.synapse)
                        {
                            Common.NextPage = PageIndex.Close;
                            this.Close();
                        }
                    } else if(curstate == eState.DEVRESET || (Common.updateInfo.UpdateNXP && curstate == eState.STATE_EXIT_BL &&  Common.updateInfo.VerSame))
                    {
                        // DEVRESET, or an UpdateNXP run back from ExitBL whose chip was already
                        // current, means the update is complete: after a one-second pause the
                        // congratulation page follows.
                        labeltargetver.ForeColor = Common.lightgray;
                        labelCurFWver.Visible = true;
                        labeltargetver.Visible = true;
                        Common.NextPage = PageIndex.FormCongratulation;
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(1000);
                        this.Close();
                    }
                    else if (curstate == eState.STATE_IDLE)
                    {
                        // With UpdateNXP a first check stays in STATE_IDLE instead of CHECKFW and
                        // ends here, reporting no update needed.
                        labeltargetver.ForeColor = Common.lightgray;
                        labelPromptMessage.Visible = true;
                        labelPromptMessage.Text = Properties.Resources.noupdaterequired;
                        labelPromptMessage.ForeColor = Common.greendarktheme;
                    }
                }
                else
                {
                    // After a successful full flash the page asks for a reconnect, with text or
                    // background picked by PID.
                    labelpluginDevice.ForeColor = Common.greendarktheme;
                    labelPromptMessage.ForeColor = Common.greendarktheme;
                    if (Common.updateInfo.PID == "0515") //Hammerhead
                    {
                        labelPromptMessage.Text = Properties.Resources.reconnectheadphones;
                    }
                    else if (Common.updateInfo.PID == "0514") //Mano'War
                    {
                        labelPromptMessage.Text = Properties.Resources.reconnectheadset;
                    }
                    else if (Common.updateInfo.PID == "0520")
                    {
                        labelPromptMessage.Text = "";
                        labelpluginDevice.Text = Properties.Resources.reconnectaudiocontroller;
                        this.BackgroundImage = Properties.Resources.KrakenTEReplug;
                    }
                    else if (Common.updateInfo.PID == "0521" || Common.updateInfo.PID == "0526" || Common.updateInfo.PID == "0527" || Common.updateInfo.PID == "0529")
                    {
                        labelpluginDevice.ForeColor = Color.White;
                        labelPromptMessage.Visible = false;
                        labelremovethenconn.Visible = true;
                        labelremovethenconn.Text = Properties.Resources.reconnectheadset;
                        labelremovethenconn.ForeColor = Common.greendarktheme;
                        this.BackgroundImage = Properties.Resources.removethenconn;
                    }
                    else
                    {
                        labelPromptMessage.Text = Properties.Resources.reconnectdongle;
                    }
                    
                    // DEVRESET sends the device's next arrival through a check that ends in the
                    // verify-only path; deviceconnected stays false until the listener reports the
                    // device again.
                    curstate = eState.DEVRESET;
                    labelUpdateInfor.Visible = false;
                    labelUpdateprogress.Visible = false;
                    progressBarupdate.Visible = false;
                    Common.deviceconnected = false;
                }
            }
            else
            {
                // A failed verify-only run is treated as an outdated chip: VerSame is cleared and
                // the update is offered.
                if (e.Result != null && e.Result.ToString() == "VERIFYONLY")
                {
                    if (Common.updateInfo.PID == "0521" || Common.updateInfo.PID == "0526" || Common.updateInfo.PID == "0527" || Common.updateInfo.PID == "0529")
                    {
                        labelremovethenconn.Visible = false;
                        this.BackgroundImage = Properties.Resources.connheadset;
                    }
                    labelCurFWver.Visible = true;
                    labeltargetver.Visible = true;
                    Common.updateInfo.VerSame = false;
                    labeltargetver.ForeColor = Common.greendarktheme;
                    labelCurFWver.Visible = true;
                    labelPromptMessage.Visible = true;
                    labelUpdateInfor.Visible = false;
                    labelUpdateprogress.Visible = false;
                    progressBarupdate.Visible = false;
                    labelPromptMessage.ForeColor = Common.greendarktheme;
                    labelPromptMessage.Text = Properties.Resources.anupdaterequired;
                    buttonUpdate.BackgroundImage = Properties.Resources.button_update_normal;
                    buttonUpdate.Enabled = true;
                    return;
                }
                // A failed full flash goes to the shared retry dialog.
                processupdatefail();
            }

        }

        /// <summary>
        /// Records where the press landed, in the pressed control's coordinates, as the grab point
        /// for MouseMove.
        /// </summary>
        private void FormUpdateFW_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                if (lastPoint.IsEmpty)
                {
                    lastPoint = new Point(e.X, e.Y);
                }
                else
                {
                    lastPoint.X = e.X;
                    lastPoint.Y = e.Y;
                 }
            }
            catch(System.Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        /// <summary>
        /// While the left button is held the form moves by the cursor's offset from the grab point;
        /// the control moves with the form, so the cursor is back over the grab point and the next
        /// move starts from there.
        /// </summary>
        private void FormUpdateFW_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.Left += e.X - lastPoint.X;
                this.Top += e.Y - lastPoint.Y;
            }
        }

        /// <summary>
        /// A failed update always leaves NextPage as PageIndex.Close, whatever it held before.
        /// </summary>
        private void FormUpdateFW_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (curstate == eState.FAILED)
            {
                Common.NextPage = PageIndex.Close;
            }
        }

        /// <summary>
        /// Clears TopMost once the form is shown and shrinks the header font 1 pt at a time until
        /// the auto-sized header is no wider than the form width minus the logo width, scaled by
        /// form width over 730, minus 50 px. The buttons are then placed 40 px from the right and
        /// Common.hspacebtnbottom from the bottom, with Cancel left of Update by
        /// Common.wspacebutton.
        /// </summary>
        private void FormUpdateFW_Shown(object sender, System.EventArgs e)
        {
            this.TopMost = false;
            float fscalewidth = this.Width / 730f;
            while (labelHeader.Width > (this.Width - Common.logowidth * fscalewidth - 50))
            {
                labelHeader.Font = new Font(labelHeader.Font.FontFamily, (labelHeader.Font.Size - 1));
            }
            buttonUpdate.Location = new Point(this.Size.Width - (buttonUpdate.Width) - 40, this.Size.Height - (buttonUpdate.Height) - Common.hspacebtnbottom);
            buttonCancel.Location = new Point(buttonUpdate.Location.X - Common.wspacebutton - (buttonCancel.Width), buttonUpdate.Location.Y);
        }

        /// <summary>
        /// Substring that clamps at the end instead of throwing: the start is limited to the string
        /// length and the length to what remains, so Mid("ABCDEF", 4, 10) gives "EF" and Mid("AB",
        /// 5, 2) gives "". A negative start or length still throws.
        /// </summary>
        static string Mid(string strSource, int iStart, int iLength)
        {
            int startChar = iStart > strSource.Length ? strSource.Length : iStart;
            return strSource.Substring(startChar, ((startChar + iLength) > strSource.Length ? strSource.Length - startChar : iLength));

        }

        /// <summary>
        /// Fills the whole buffer with 0xFF; the controller paths use it for padding bytes with no
        /// data.
        /// </summary>
        static void DataDefault(byte[] data)
        {
            int len = data.Length;
            for (int i = 0; i < len; i++)
                data[i] = 0xFF;
        }

        /// <summary>
        /// Turns the controller image, stored as text lines NXPFWLine0 and on (count in
        /// NXPFWLineNum) in Common.resfile, into m_strFormattedData for the erase, write and verify
        /// passes. fversion is 1, so the branch after else runs, and aversion 2 selects the parser
        /// for colon records in Intel HEX layout. Each data record's bytes are cut into packets of
        /// at most m_uDataPacketSize, each written as count, start address and last address in hex,
        /// then the data and a space.
        /// </summary>
        private void backgroundWorkerProcessFWData_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            int aversion = 2;
            float fversion = 1;
            ResourceSet rsetData = new ResourceSet(Common.resfile);
            m_fAddressBeginSet = false;
            uint uContentNum = Convert.ToUInt32(rsetData.GetObject("NXPFWLineNum"));
            // Leaving STATE_IDLE here stops the normal-device, ROM and bootloader removal handlers
            // from resetting the page.
            curstate = eState.STATE_PROCESSING_DATA;
            backgroundWorkerProcessFWData.ReportProgress(0, eState.STATE_PROCESSING_DATA);
            if (fversion != 1)
            {
                if (aversion == 2)
                {
                    //Create file
                    FileStream fss = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Create);
                    BinaryWriter bwss = new BinaryWriter(fss);
                    byte[] cache = new byte[512];
                    DataDefault(cache);
                    string stringResult = "";
                    int length = 0;
                    int chk_sum = 0;
                    ushort offset;
                    uint faddr = 0;
                    ushort sba = 0;
                    uint absaddr;
                    int cache_left = 0;
                    for (long i = 0; i < uContentNum;)
                    {
                        stringResult = rsetData.GetObject("NXPFWLine" + i.ToString()).ToString();
                        backgroundWorkerProcessFWData.ReportProgress((int)(((i++) * 100) / uContentNum));
                        if (stringResult.ElementAt(0) != ':')
                        {
                            MessageBox.Show("Hex File was corrupt!");
                            backgroundWorkerProcessFWData.ReportProgress(0, eState.STATE_PROCESSINGDATA_FAIL);
                            e.Result = eState.STATE_PROCESSINGDATA_FAIL;
                            return;
                        }
                            offset = Convert.ToUInt16(stringResult.Substring(3, 4), 16);
                        length = Convert.ToInt32(stringResult.Substring(7, 2), 16);
                        if (0x04 == length)
                        {
                            string strSBALength = stringResult.Substring(1, 2);
                            sba = Convert.ToUInt16(stringResult.Substring(9, Convert.ToInt32(strSBALength, 16) * 2), 16);
                        }
                        else if (0x00 == length)
                        {
                            absaddr = (uint)(sba * 64 * 1024 + offset);
                            if (m_fAddressBeginSet == false)
                            {
                                m_fAddressBeginSet = true;
                                Common.StartAddr = absaddr;
                            }
                            if (0 == faddr)
                            {
                                faddr = absaddr;
                            }
                            else if ((absaddr - faddr) > 0)
                            {
                                if (cache_left + (absaddr - faddr) >= 512)
                                {
                                    bwss.Write(cache);
                                    DataDefault(cache);
                                    faddr += (uint)(512 - cache_left);
                                    cache_left = (int)(absaddr - faddr);
                                    for (int j = 0; j < (cache_left / 512); j++)
                                    {
                                        bwss.Write(cache);
                                    }
                                    cache_left = cache_left % 512;

                                }
                                else
                                {
                                    cache_left = (int)(cache_left + (absaddr - faddr));
                                }
                            }
                            string strLen = stringResult.Substring(1, 2);
                            chk_sum = Convert.ToInt32(strLen, 16);
                            for (int j = 0; j < chk_sum; j++)
                            {
                                if (cache_left == 512)
                                {
                                    bwss.Write(cache);
                                    DataDefault(cache);
                                    cache_left = 0;
                                    cache[cache_left] = Convert.ToByte(stringResult.Substring(9 + j * 2, 2), 16);
                                    cache_left++;
                                    absaddr++;
                                }
                                else
                                {
                                    absaddr++;
                                    cache[cache_left] = Convert.ToByte(stringResult.Substring(9 + j * 2, 2), 16);
                                    cache_left++;
                                }
                            }

                            faddr = absaddr;
                            Common.EndAddr = absaddr;
                        }
                    }

                    if (cache_left > 0)
                    {
                        bwss.Write(cache, 0, cache_left);
                        DataDefault(cache);
                    }
                    Common.filelen = fss.Length;
                    backgroundWorkerProcessFWData.ReportProgress(100);
                    bwss.Close();
                    fss.Close();
                    e.Result = eState.STATE_PROCESSING_DATA_PASS;
                    return;
                }
            }
            else
            {
                // An image with no lines fails at once.
                if (uContentNum == 0)
                {
                    e.Result = eState.STATE_PROCESSINGDATA_FAIL;
                    return;
                }
                uint uSegmentNum = 0;
                uint uPacketNum = 0;
                uint uMod = 0;
                uint uRemainder = 0;
                string stringResult = "";
                m_strFormattedData = "";
                // The parse fields are reset on every run, so a retry through buttonUpdate_Click
                // rebuilds the packet string instead of appending to the old one.
                m_uAddressBegin = 0;
                m_uAddressEnd = 0;

                try
                {
                    for (int i = 0; i < uContentNum; i++)
                    {
                        backgroundWorkerProcessFWData.ReportProgress((int)((i + 1) * 100 / uContentNum));
                        stringResult = rsetData.GetObject("NXPFWLine" + i.ToString()).ToString();

                        uint uFormerAddressBegin = 0;
                        uint uFormerAddressEnd = 0;
                        string stringData = "";
                        int charentercount = 0;
                        // A trailing newline kept in the stored line is one more character to drop
                        // along with the checksum.
                        if ('\n' == stringResult[stringResult.Length - 1])
                            charentercount++;

                        if (aversion == 1)
                        {
                            if (stringResult[0] == 'S')
                            {
                                if (stringResult[1] != '1')
                                {
                                    continue;
                                }
                                uSegmentNum = Convert.ToUInt32(Mid(stringResult, 4, 2), 16);

                                uMod = Convert.ToUInt32(Mid(stringResult, 6, 2), 16);
                                stringData = Mid(stringResult, 8, stringResult.Length - (10 + charentercount));
                            }
                            else    //S19
                            {
                                MessageBox.Show("S19 FW corrupt!");
                            }
                        }
                        else if (aversion == 2)
                        {
                            // Only ':' records are accepted; any other first character shows a
                            // message and returns without setting e.Result.
                            if (stringResult[0] != ':')
                            {
                                MessageBox.Show("Hex File was corrupt!");
                                return;
                            }
                            // Characters 7–8 are the record type; only type 00 data records are
                            // used, so end and address-extension records are skipped and addresses
                            // stay 16-bit.
                            if (stringResult[7] != '0' || stringResult[8] != '0')
                            {
                                continue;
                            }
                            // Characters 3–4 and 5–6 are the high and low bytes of the record
                            // address, and the data runs from character 9 up to the two checksum
                            // characters: ":0400100001020304" plus a checksum has length 19, so
                            // Mid takes 19 − 11 = 8 characters, "01020304", at address 0x0010.
                            uSegmentNum = Convert.ToUInt32(Mid(stringResult, 3, 2), 16);

                            uMod = Convert.ToUInt32(Mid(stringResult, 5, 2), 16);
                            stringData = Mid(stringResult, 9, stringResult.Length - (11 + charentercount));
                        }
                        uFormerAddressBegin = uSegmentNum * 256 + uMod;
                        uFormerAddressEnd = uFormerAddressBegin;
                        // The first data record fixes m_uAddressBegin, the base the erase loop and
                        // ProgramFW measure progress from.
                        if (m_fAddressBeginSet == false)
                        {
                            m_uAddressBegin = uFormerAddressBegin;
                            m_fAddressBeginSet = true;
                        }

                        uint uCount = 0;
                        string stringDataPacket = "";

                        // Each pass moves two hex characters, one byte, into the current packet
                        // while uFormerAddressEnd counts the next free address; a packet that
                        // reaches m_uDataPacketSize bytes is flushed at once and a new one starts
                        // at that address.
                        while (stringData.Length > 0)
                        {
                            stringDataPacket += Mid(stringData, 0, 2);
                            stringData = Mid(stringData, 2, stringData.Length);//the offset with 2
                            uFormerAddressEnd++;
                            uCount++;
                            if (uCount >= m_uDataPacketSize)
                            {
                                uSegmentNum = uFormerAddressBegin / 256;
                                uMod = uFormerAddressBegin % 256;
                                // The header holds the packet's last address, end − 1, split into
                                // high and low byte: with a packet size of 64, a packet starting
                                // at 0x0100 ends at 0x013F and is written with 01 and 3F.
                                uPacketNum = (uFormerAddressEnd - 0x1) / 256;
                                uRemainder = (uFormerAddressEnd - 1) % 256;

                                // Each field takes exactly two hex digits only while counts stay
                                // at most 0xFF and addresses at most 0xFFFF; ProgramFW reads the
                                // fields by fixed position.
                                m_strFormattedData += string.Format("{0:X2}", uCount);
                                m_strFormattedData += string.Format("{0:X2}", uSegmentNum);
                                m_strFormattedData += string.Format("{0:X2}", uMod);
                                m_strFormattedData += string.Format("{0:X2}", uPacketNum);
                                m_strFormattedData += string.Format("{0:X2}", uRemainder);
                                // ToUpper runs before the data is appended; the hex conversions in
                                // ProgramFW accept either case.
                                m_strFormattedData = m_strFormattedData.ToUpper();
                                m_strFormattedData += stringDataPacket + " ";
                                uFormerAddressBegin = uFormerAddressEnd;
                                // m_uAddressEnd follows the last byte flushed so far, so after the
                                // last record it holds the image's final address.
                                m_uAddressEnd = uFormerAddressEnd - 1;
                                uCount = 0;
                                stringDataPacket = "";
                            }
                        }

                        // A record that ends mid-packet flushes the shorter packet, so packets
                        // never span two records, even when their addresses are contiguous.
                        if (uCount > 0)
                        {
                            uSegmentNum = uFormerAddressBegin / 256;
                            uMod = uFormerAddressBegin % 256;
                            uPacketNum = (uFormerAddressEnd - 0x1) / 256;
                            uRemainder = (uFormerAddressEnd - 0x1) % 256;
                            m_strFormattedData += string.Format("{0:X2}", uCount);
                            m_strFormattedData += string.Format("{0:X2}", uSegmentNum);
                            m_strFormattedData += string.Format("{0:X2}", uMod);
                            m_strFormattedData += string.Format("{0:X2}", uPacketNum);
                            m_strFormattedData += string.Format("{0:X2}", uRemainder);
                            m_strFormattedData = m_strFormattedData.ToUpper();
                            m_strFormattedData += stringDataPacket + " ";
                            uFormerAddressBegin = uFormerAddressEnd;
                            m_uAddressEnd = uFormerAddressEnd - 1;
                        }
                    }
                    e.Result = eState.STATE_PROCESSING_DATA_PASS;
                }
                catch (Exception ex)
                {
                    // Any parse error, such as a bad hex digit or a line too short to index, is
                    // shown and reported as STATE_PROCESSINGDATA_FAIL.
                    MessageBox.Show(ex.Message);
                    e.Result = eState.STATE_PROCESSINGDATA_FAIL;
                    return;
                }
            }
        }

        /// <summary>
        /// Ignores the percentage and only keeps the status labels on the update text and colours.
        /// </summary>
        private void backgroundWorkerProcessFWData_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            labelUpdateInfor.ForeColor = Common.lightgray;
            labelUpdateprogress.ForeColor = Common.lightgray;
            labelPromptMessage.ForeColor = Common.greendarktheme;
            labelUpdateInfor.Text = Properties.Resources.updatefw;
        }

        /// <summary>
        /// A passed parse locks both buttons and starts the erase; a failed one shows a message and
        /// enables Cancel again; any other result, or none, leaves the page unchanged.
        /// </summary>
        private void backgroundWorkerProcessFWData_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Result != null)
            {
                if ((eState)e.Result == eState.STATE_PROCESSING_DATA_PASS)
                {
                    buttonCancel.Enabled = false;
                    buttonUpdate.Enabled = false;
                    buttonUpdate.BackgroundImage = Properties.Resources.button_update_disabled;
                    buttonCancel.BackgroundImage = Properties.Resources.button_cancel_disabled;
                    if (!backgroundWorkerEraseFlash.IsBusy)
                    {
                        backgroundWorkerEraseFlash.RunWorkerAsync();
                    }
                }
                else if ((eState)e.Result == eState.STATE_PROCESSINGDATA_FAIL)
                {
                    MessageBox.Show("FW Data Corrupt!");
                    buttonCancel.Enabled = true;
                    buttonCancel.BackgroundImage = Properties.Resources.button_cancel_normal;
                }

            }
        }

 
        /// <summary>
        /// Opens the controller bootloader and erases the parsed address range page by page,
        /// reporting STATE_WAITING_BOOTLOADER when the bootloader cannot be opened. With fversion 1
        /// the last branch runs: pages of m_uPageSize from m_uAddressBegin while the address stays
        /// at or below m_uAddressEnd + 1, each confirmed by polling COMMAND_STATUS.
        /// </summary>
        private void backgroundWorkerEraseFlash_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            IntPtr hwd = IntPtr.Zero;
            float fversion = 1;
            if (fversion == 2)
                hwd = nxpdevice.OpenDev(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion, 12, 91, 0, 0);
            else
                hwd = nxpdevice.OpenBootloader(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion);
            if (hwd == System.IntPtr.Zero)
            {
                e.Result = eState.STATE_WAITING_BOOTLOADER;
                return;
            }

            if (fversion == 2)
            {
                //default 2.0 method
                backgroundWorkerEraseFlash.ReportProgress(0, eState.STATE_ERASING_FLASH_PASS);
                if (nxpdevice.EraseFW(hwd, Common.StartAddr, Common.EndAddr) == 2)
                    e.Result = eState.STATE_ERASING_FLASH_PASS;
                else
                    e.Result = eState.STATE_ERASING_FLASH_FAIL;
                nxpdevice.CloseDev(hwd);
                return;
            }

            uint _t = 0;
            // Progress is the share of the address range passed: with a range of 0x0000–0x3FFF,
            // the page at 0x2000 reports 8192 / 16383, so 50%.
            float fscale = 1.0f / (m_uAddressEnd - m_uAddressBegin);
            try
            {
                curstate = eState.STATE_ERASING_FLASH;
                backgroundWorkerEraseFlash.ReportProgress(0, eState.STATE_ERASING_FLASH);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            if (fversion == 1.1f)
            {
                byte[] reterase = new byte[8];
                long Faddress = 0, Eaddress = Common.filelen;
                reterase[0] = 0xFF;
                fscale = 1.0f / (Eaddress - 1 - Faddress);
                for (long erasepos = 0; erasepos < Common.filelen; erasepos += Common.PAGESIZE)
                {
                    float pscale = (erasepos - Faddress) * fscale;
                    backgroundWorkerEraseFlash.ReportProgress((int)(100 * pscale));
                    if (!nxpdevice.WinUSB_ControlIn(hwd, COMMAND_ERASE, (ushort)(Common.StartAddr + erasepos), (ushort)(((Common.StartAddr + erasepos) >> 16) & 0xffff), 0, null))
                    {
                        e.Result = eState.STATE_ERASING_FLASH_FAIL;
                        nxpdevice.CloseDev(hwd);
                        return;
                    }

                    if (!nxpdevice.WinUSB_ControlIn(hwd, COMMAND_STATUS, 0, 0, 1, reterase) || reterase[0] != 1)
                    {
                        e.Result = eState.STATE_ERASING_FLASH_FAIL;
                        nxpdevice.CloseDev(hwd);
                        return;
                    }
                }
                backgroundWorkerEraseFlash.ReportProgress(100);
                e.Result = eState.STATE_ERASING_FLASH_PASS;
            }
            else
            {
                byte[] ret = new byte[8];
                for (_t = m_uAddressBegin; _t <= (m_uAddressEnd + 1); _t += m_uPageSize)
                {
                    // The erase request carries the page's first and last address as its two
                    // 16-bit fields: a page at 0x0200 with a page size of 0x200 asks for
                    // 0x0200–0x03FF.
                    ushort erasestart = (ushort)(_t);
                    ushort eraseend = (ushort)(_t + (m_uPageSize - 1));
                    bool reterase = false;
                    bool erasefail = false;

                    float pscale = (_t - m_uAddressBegin) * fscale;
                    backgroundWorkerEraseFlash.ReportProgress((int)(100 * pscale));
                    // An erase that cannot be sent is tried up to three times, 100 ms apart. Once
                    // it is sent, the status is polled up to three times, and any reply other than
                    // the preset 0xFF counts as done; a sent erase with no such reply fails the
                    // page without another send.
                    for (int retrycount = 0; retrycount < 3 && !reterase; retrycount++)
                    {
                        if (nxpdevice.WinUSB_ControlIn(hwd, COMMAND_ERASE, erasestart, eraseend, 0, ret))
                        {
                            nxpdevice.Delay(2);
                            for (int k = 0; k < 3 && !reterase; k++)
                            {
                                ret[0] = 0xFF;
                                if (nxpdevice.WinUSB_ControlIn(hwd, COMMAND_STATUS, 0, 0, 1, ret) && 0xFF != ret[0])
                                {
                                    reterase = true;
                                    break;
                                }
                                nxpdevice.Delay(100);
                            }

                            if (!reterase)
                                erasefail = true;
                            break;
                        }
                        nxpdevice.Delay(100);
                        if (retrycount == 2)
                        {
                            erasefail = true;
                        }
                    }
                    // The first failing page ends the loop early, which the range check below
                    // reads as failure.
                    if (erasefail)
                        break;
                }
                // A loop that runs to its bound leaves _t above m_uAddressEnd + 1, and that is what
                // marks the erase as passed.
                if (_t > m_uAddressEnd + 1)
                {
                    backgroundWorkerEraseFlash.ReportProgress(100);
                    e.Result = eState.STATE_ERASING_FLASH_PASS;
                }
                else
                    e.Result = eState.STATE_ERASING_FLASH_FAIL;
            }
            // The bootloader handle is closed here once the page loop has ended, pass or fail.
            nxpdevice.CloseDev(hwd);
        }

        /// <summary>
        /// The erase fills the start of the bar: 0–10% when the chip also needs flashing
        /// (CXFWNeedUpdate), else 0–20%, so a 50% erase shows as 5 or 10.
        /// </summary>
        private void backgroundWorkerEraseFlash_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            labelUpdateInfor.ForeColor = Common.lightgray;
            labelUpdateprogress.ForeColor = Common.lightgray;
            int progress = 0;
            if (Common.CXFWNeedUpdate)
            {
                progress = (int)(e.ProgressPercentage * 0.1);
            }
            else
            {
                progress = (int)(e.ProgressPercentage * 0.2);
            }
            labelUpdateprogress.Text = progress.ToString() + "%";
            progressBarupdate.Value = progress;
            labelPromptMessage.ForeColor = Common.greendarktheme;
            labelUpdateInfor.Text = Properties.Resources.updatefw;
        }

        /// <summary>
        /// Marks the update FAILED and shows Retry/Cancel. Cancel shows the failure text and
        /// enables Cancel. Retry restarts through buttonUpdate_Click only if a reconnect was
        /// recorded while the dialog was open. Otherwise the dialog repeats while the controller
        /// and its bootloader both count as connected, and once that ends the progress controls are
        /// hidden and the plug-in prompt takes the theme colour.
        /// </summary>
        private void processupdatefail()
        {
            curstate = eState.FAILED;
            // devreconnect is cleared before the dialog, so only reconnects during this failure
            // count.
            devreconnect = false;
            // While checkingretry is true, controller and bootloader arrivals set devreconnect,
            // and the bootloader branch starts no parse or offer.
            checkingretry = true;
            do
            {
                string updatefailstr;
                if (Common.updateInfo.PID == "0521" || Common.updateInfo.PID == "0526" || Common.updateInfo.PID == "0527" || Common.updateInfo.PID == "0529")//Nirvana
                {
                    updatefailstr = Properties.Resources.headsetupdatefail;
                }
                else
                {
                    updatefailstr = Properties.Resources.updatefail;
                }
                if (MessageBox.Show(updatefailstr, labelHeader.Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.Retry)
                {
                    labelUpdateInfor.Text = Properties.Resources.updatefailnoretry;
                    labelUpdateInfor.ForeColor = Color.Red;
                    buttonCancel.BackgroundImage = Properties.Resources.button_cancel_normal;
                    if (Common.synapse)
                    {
                        buttonCancel.Visible = false;
                    }
                    else
                    {
                        buttonCancel.Visible = true;
                    }
                    buttonCancel.Enabled = true;
                    checkingretry = false;
                    return;
                }
                else
                {
                    if (devreconnect)
                    {
                        checkingretry = false;
                        // The click handler is reused with null sender and arguments, which it
                        // never reads.
                        buttonUpdate_Click(null, null);
                        return;
                    }
                }
            }
            while (Common.nxpdevconnected && Common.nxpbldevconnected);
            // Reached once the controller and its bootloader no longer both count as connected;
            // the prompt then asks for the device again.
            checkingretry = false;

            labelPromptMessage.Visible = false;
            labelUpdateInfor.Visible = false;
            labelUpdateprogress.Visible = false;
            progressBarupdate.Visible = false;
            labelpluginDevice.ForeColor = Common.greendarktheme;
        }

        /// <summary>
        /// A passed erase starts the write pass and a failed one goes to the retry dialog. For a
        /// bootloader that could not be opened, Retry only asks for a reconnect and Cancel ends
        /// with the failure text.
        /// </summary>
        private void backgroundWorkerEraseFlash_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {

           
                if (e.Result != null)
                {
                    if ((eState)e.Result == eState.STATE_ERASING_FLASH_PASS)
                    {
                        backgroundWorkerProgramFW.RunWorkerAsync();
                    }
                    else if ((eState)e.Result == eState.STATE_ERASING_FLASH_FAIL)
                    {
                        processupdatefail();
                    }
                    else if ((eState)e.Result == eState.STATE_WAITING_BOOTLOADER)
                    {
                        string updatefailstr;
                        if (Common.updateInfo.PID == "0521" || Common.updateInfo.PID == "0526" || Common.updateInfo.PID == "0527" || Common.updateInfo.PID == "0529")//Nirvana
                        {
                            updatefailstr = Properties.Resources.headsetupdatefail;
                        }
                        else
                        {
                            updatefailstr = Properties.Resources.updatefail;
                        }
                        if (MessageBox.Show(updatefailstr, labelHeader.Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Retry)
                        {
                            labelPromptMessage.Text = Properties.Resources.reconnectheadphones;
                            labelPromptMessage.ForeColor = Common.greendarktheme;
                        }
                        else
                        {
                            labelUpdateInfor.Text = Properties.Resources.updatefailnoretry;
                            labelUpdateInfor.ForeColor = Color.Red;
                            buttonCancel.BackgroundImage = Properties.Resources.button_cancel_normal;
                            if (Common.synapse)
                            {
                                buttonCancel.Visible = false;
                            }
                            else
                            {
                                buttonCancel.Visible = true;
                            }
                            buttonCancel.Enabled = true;
                            checkingretry = false;
                        }
                    }
                }
            

        }

        /// <summary>
        /// Walks a copy of m_strFormattedData packet by packet and sends each with bCommand,
        /// COMMAND_WRITE for the write pass or COMMAND_VERIFY for the verify pass, then polls
        /// COMMAND_STATUS for a reply other than 0xFF. It returns true only when every packet was
        /// accepted and the copy is used up; the first packet that fails ends the walk.
        /// </summary>
        private bool ProgramFW(System.ComponentModel.BackgroundWorker bk, IntPtr handle, byte bCommand)
        {
            bool ret = true;
            // Both bounds are cast to ushort, matching the 16-bit addresses the parser produces.
            ushort addressBegin = (ushort)m_uAddressBegin, _loop = (ushort)m_uAddressEnd;
            // Progress runs from addressBegin to just below the image end: with an image at
            // 0x0000–0x3FFF, a packet at 0x2000 reports 8192 / 16382, so 50%. _loop holds the end
            // address only for this line and is reused as a byte counter further down.
            float fscale = 1.0f / (_loop - 1 - addressBegin);
            // Only the local stringPackets shrinks as packets are taken. m_strFormattedData stays
            // whole for the verify pass that walks it again.
            string stringPackets = string.Copy(m_strFormattedData);
            byte[] statusReply = new byte[m_uDataPacketSize];
            byte[] packetBytes = new byte[m_uDataPacketSize];
            if (COMMAND_VERIFY == bCommand)
            {
                curstate = eState.STATE_VERIFYING_FIRMWARE;
                bk.ReportProgress(0, eState.STATE_VERIFYING_FIRMWARE);
            }
            else
            {
                curstate = eState.STATE_DOWNLOADING_DATA;
                bk.ReportProgress(0, eState.STATE_DOWNLOADING_DATA);
            }
            // The loop stops once two characters or fewer remain; the space after the last packet
            // leaves an empty string, which the success check at the end requires.
            while (stringPackets.Length > 2)
            {
                string stringPacket = "";
                // Packets are separated by single spaces, and the packet text is everything before
                // the first one.
                int pos = stringPackets.IndexOf(" ");
                if (0 != pos)
                {						//the data parsed from text file
                    stringPacket = Mid(stringPackets, 0, pos);
                    stringPackets = Mid(stringPackets, pos + 1, stringPackets.Length);
                }
                //message "write"
                uint length = Convert.ToUInt32(Mid(stringPacket, 0, 2), 16);
                // Characters 0-1 are the byte count, 2-5 the start address and 6-9 the last
                // address, matching the layout built in backgroundWorkerProcessFWData_DoWork.
                // "040010001301020304 " gives length 4, address 0x0010 and last address 0x0013; the
                // data starts at character 10.
                uint address = Convert.ToUInt32(Mid(stringPacket, 2, 2), 16) * 256;
                address += Convert.ToUInt32(Mid(stringPacket, 4, 2), 16);
                uint lastAddress = Convert.ToUInt32(Mid(stringPacket, 6, 2), 16) * 256;
                lastAddress += Convert.ToUInt32(Mid(stringPacket, 8, 2), 16);
                //message notification
                float pscale = (address - addressBegin) * fscale;
                bk.ReportProgress((int)(100 * pscale));

                //parse the packetdata
                int iend;
                // The buffer is reset to 0xFF before each packet, so bytes past length never keep
                // data from the previous packet.
                for (iend = packetBytes.Length, _loop = 0; _loop < iend; _loop++)
                    packetBytes[_loop] = 0xFF;

                // length never exceeds packetBytes.Length, because packets are closed at
                // m_uDataPacketSize bytes when they are formatted.
                for (_loop = 0; _loop < length; _loop++)
                {
                    string stringByte = Mid(stringPacket, _loop * 2 + 10, 2);
                    // Mid returns "" when the packet text is shorter than length implies, and such
                    // bytes stay 0xFF.
                    if ("" != stringByte)
                    {
                        packetBytes[_loop] = byte.Parse(stringByte, System.Globalization.NumberStyles.AllowHexSpecifier);
                    }
                }
                ret = true;

                int retry = 0;
                // A send that fails is tried once more after 100 ms before the packet fails. After
                // a send that succeeds, the status is polled up to three times, with 2 ms before
                // each poll in the write pass and 100 ms after each poll that fails; with no reply
                // other than 0xFF the packet fails without another send.
                while (retry < 3)
                {
                    nxpdevice.Delay(0);
                    bool retsucc = false;
                    // Sends bCommand, COMMAND_WRITE or COMMAND_VERIFY, with the start address and
                    // the last address as the two 16-bit fields, and packetBytes as the data.
                    if (nxpdevice.WinUSB_ControlOut(handle, bCommand, (ushort)address, (ushort)lastAddress, (ushort)length, packetBytes))
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            if (COMMAND_WRITE == bCommand)
                            {
                                nxpdevice.Delay(2);
                            }
                            statusReply[0] = 0xFF;
                            ret = nxpdevice.WinUSB_ControlIn(handle, COMMAND_STATUS, 0, 0, 1, statusReply);
                            if (ret && 0xFF != statusReply[0])
                            {
                                retsucc = true;
                                break;
                            }
                            nxpdevice.Delay(100);
                        }
                        if (!retsucc)
                        {
                            ret = false;
                            break;
                        }
                        else
                        {
                            ret = true;
                            break;
                        }
                    }
                    else
                    {
                        retry++;
                        nxpdevice.Delay(100);
                        if (retry >= 2)
                        {
                            ret = false;
                            break;
                        }
                        if (retry != 1)
                            break;
                    }
                }

                // The first failed packet ends the walk with packets still unsent, so the check
                // below returns false.
                if (!ret) break;
            }
            if (ret && stringPackets.Length < 2)
            {
                bk.ReportProgress(100);
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Opens the controller bootloader and runs the write pass; with fversion 1 the code after
        /// the fversion branches runs and hands the work to ProgramFW with COMMAND_WRITE. A
        /// bootloader that cannot be opened reports STATE_WAITING_BOOTLOADER.
        /// </summary>
        private void backgroundWorkerProgramFW_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            IntPtr hwd = IntPtr.Zero;
            float fversion = 1;
            if (fversion == 2)
                hwd = nxpdevice.OpenDev(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion, 12, 91, 0, 0);
            else
                hwd = nxpdevice.OpenBootloader(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion);
            if (hwd == System.IntPtr.Zero)
            {
                e.Result = eState.STATE_WAITING_BOOTLOADER;
                return;
            }
            if (fversion == 3.0f)
            {
                //CX download method
                FileStream fs = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Open);
                BinaryReader br = new BinaryReader(fs);
                fs.Position = 0;
                byte[] readcmd = new byte[2];
                byte[] readret = new byte[1];
                byte[] data = new byte[64];
                curstate = eState.STATE_DOWNLOADING_DATA;
                backgroundWorkerProgramFW.ReportProgress(0, eState.STATE_DOWNLOADING_DATA);
                float a = 1.0f / 59;
                byte outPipeID = 0x00;
                byte inPipeID = 0x00;
                if (!nxpdevice.GetPipeID(hwd, ref inPipeID, ref outPipeID))
                {
                    e.Result = eState.STATE_DOWNLOADING_DATA_FAIL;
                    nxpdevice.CloseDev(hwd);
                    fs.Close();
                    br.Close();
                    return;
                }
                for (byte i = 1; i < 60; i++)
                {
                    fs.Position = i * 512;
                    float f = i * a;
                    backgroundWorkerProgramFW.ReportProgress((int)(f * 100));
                    //Erase page
                    readcmd[0] = 0x02;
                    readcmd[1] = i;
                    nxpdevice.WritePipe(hwd, outPipeID, readcmd, 2);
                    nxpdevice.ReadPipe(hwd, inPipeID, readret, 1);
                    if (readret[0] != 0)//Erase failed
                    {
                        backgroundWorkerProgramFW.ReportProgress(0, eState.STATE_DOWNLOADING_DATA_FAIL);
                        e.Result = eState.STATE_DOWNLOADING_DATA_FAIL;
                        MessageBox.Show("Error ret code is not 00");
                        nxpdevice.CloseDev(hwd);
                        fs.Close();
                        br.Close();
                        return;
                    }
                    for (byte j = 0; j < 8; j++)
                    {

                        if (br.BaseStream.Position != br.BaseStream.Length)
                        {
                            data = br.ReadBytes(64);
                            if (data.Length < 64)
                            {
                                byte[] tmp = new byte[data.Length];
                                data.CopyTo(tmp, 0);
                                data = new byte[64];
                                DataDefault(data);
                                tmp.CopyTo(data, 0);
                            }
                        }
                        else
                        {
                            data = new byte[64];
                            DataDefault(data);
                        }
                        nxpdevice.WritePipe(hwd, outPipeID, data, 64);
                        nxpdevice.ReadPipe(hwd, inPipeID, readret, 1);
                        if (readret[0] != 0)
                        {
                            backgroundWorkerProgramFW.ReportProgress(0, eState.STATE_DOWNLOADING_DATA_FAIL);
                            e.Result = eState.STATE_DOWNLOADING_DATA_FAIL;
                            nxpdevice.CloseDev(hwd);
                            fs.Close();
                            br.Close();
                            return;
                        }
                    }
                }
                backgroundWorkerProgramFW.ReportProgress(100);
                e.Result = eState.STATE_DOWNLOADING_DATA_PASS;
                nxpdevice.CloseDev(hwd);
                fs.Close();
                br.Close();
                return;
            }
            else if (fversion == 2)
            {
                FileStream fs = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Open);
                BinaryReader br = new BinaryReader(fs);
                backgroundWorkerProgramFW.ReportProgress(0, eState.STATE_DOWNLOADING_DATA);
                fs.Position = 0;
                byte[] ret = new byte[8];
                long Faddress = 0, Eaddress = fs.Length;
                float f = 1.0f / (Eaddress - 1 - Faddress);

                ret[0] = 0xFF;

                float f_scale;
                for (long _t = 0; _t < fs.Length;)
                {
                    f_scale = (_t - Faddress) * f;  //Block aligment
                    backgroundWorkerProgramFW.ReportProgress((int)(f_scale * 100));

                    byte[] Packetdata = br.ReadBytes(Common.PACKLEN);
                    int ipgerror = 0;
                    while (ipgerror < Common.MAX_RETRY)
                    {
                        int ret_result;
                        if (Common.updateInfo.NXPPID == "007E" || Common.updateInfo.NXPPID == "0C04")//Nirvana
                        {
                            ret_result = nxpdevice.ProgramFW(hwd, (byte)Packetdata.Length, (uint)(Common.StartAddr + _t), 10, Packetdata);
                        }
                        else
                        {
                            ret_result = nxpdevice.ProgramFW(hwd, (byte)Packetdata.Length, (uint)(Common.StartAddr + _t), 2, Packetdata);
                        }
                        ipgerror++;
                        if (ret_result == 2)
                            break;
                        if (ipgerror < Common.MAX_RETRY)
                            nxpdevice.Delay(1);
                        else
                        {
                            backgroundWorkerProgramFW.ReportProgress(0, eState.STATE_PROCESSINGDATA_FAIL);
                            e.Result = eState.STATE_DOWNLOADING_DATA_FAIL;
                            nxpdevice.CloseDev(hwd);
                            fs.Close();
                            br.Close();
                            return;
                        }
                    }
                    _t += Packetdata.Length;
                }
                backgroundWorkerProgramFW.ReportProgress(100);
                e.Result = eState.STATE_DOWNLOADING_DATA_PASS;
                nxpdevice.CloseDev(hwd);
                fs.Close();
                br.Close();
                return;
            }
            else if (fversion == 1.1f)
            {
                FileStream fs = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Open);
                BinaryReader br = new BinaryReader(fs);
                curstate = eState.STATE_DOWNLOADING_DATA;
                backgroundWorkerProgramFW.ReportProgress(0, eState.STATE_DOWNLOADING_DATA);
                fs.Position = 0;
                byte[] ret = new byte[8];
                long Faddress = 0, Eaddress = fs.Length;
                float f = 1.0f / (Eaddress - 1 - Faddress);

                ret[0] = 0xFF;

                float f_scale;
                for (long _t = 0; _t < fs.Length;)
                {
                    nxpdevice.Delay(1);
                    f_scale = (_t - Faddress) * f;
                    backgroundWorkerProgramFW.ReportProgress((int)(f_scale * 100));

                    byte[] Packetdata = br.ReadBytes(Common.PACKLEN);

                    if (Packetdata.Length < Common.PACKLEN)
                    {
                        int ipgerror = 0;
                        while (ipgerror < Common.MAX_RETRY)
                        {
                            bool fpack = nxpdevice.WinUSB_ControlOut(hwd, COMMAND_WRITE, (ushort)(Common.StartAddr + _t), (ushort)(((Common.StartAddr + _t) >> 16) & 0xffff), (ushort)Packetdata.Length, Packetdata);
                            ipgerror++;
                            if (fpack)
                                break;
                            if (ipgerror < Common.MAX_RETRY)
                                nxpdevice.Delay(1);
                            else
                            {
                                e.Result = eState.STATE_DOWNLOADING_DATA_FAIL;
                                nxpdevice.CloseDev(hwd);
                                fs.Close();
                                br.Close();
                                return;
                            }
                        }
                        _t += Packetdata.Length;
                    }
                    else
                    {
                        int ipgerror = 0;
                        while (ipgerror < Common.MAX_RETRY)
                        {
                            bool fpack = nxpdevice.WinUSB_ControlOut(hwd, COMMAND_WRITE, (ushort)_t, (ushort)((_t >> 16) & 0xffff), Common.PACKLEN, Packetdata);
                            ipgerror++;
                            if (fpack)
                                break;
                            if (ipgerror < Common.MAX_RETRY)
                                nxpdevice.Delay(1);
                            else
                            {
                                e.Result = eState.STATE_DOWNLOADING_DATA_FAIL;
                                nxpdevice.CloseDev(hwd);
                                fs.Close();
                                br.Close();
                                return;
                            }
                        }
                        _t += Common.PACKLEN;
                    }

                    nxpdevice.Delay(1);

                    int stretry = 0;
                    while (stretry < Common.MAX_RETRY)
                    {
                        bool fst = nxpdevice.WinUSB_ControlIn(hwd, COMMAND_STATUS, 0, 0, 1, ret);
                        stretry++;
                        if (fst && ret[0] == 1)
                            break;
                        if (stretry < Common.MAX_RETRY)
                            nxpdevice.Delay(1);
                        else
                        {
                            e.Result = eState.STATE_DOWNLOADING_DATA_FAIL;
                            nxpdevice.CloseDev(hwd);
                            fs.Close();
                            br.Close();
                            return;
                        }
                    }
                }
                backgroundWorkerProgramFW.ReportProgress(100);
                e.Result = eState.STATE_DOWNLOADING_DATA_PASS;
                nxpdevice.CloseDev(hwd);
                fs.Close();
                br.Close();
                return;
            }
            curstate = eState.STATE_DOWNLOADING_DATA;
            backgroundWorkerProgramFW.ReportProgress(0, eState.STATE_DOWNLOADING_DATA);
            if (ProgramFW(backgroundWorkerProgramFW, hwd, COMMAND_WRITE))
            {
                e.Result = eState.STATE_DOWNLOADING_DATA_PASS;
            }
            else
            {
                e.Result = eState.STATE_DOWNLOADING_DATA_FAIL;
            }
            // The handle is closed whatever the pass returned; the verify pass opens its own.
            nxpdevice.CloseDev(hwd);
        }
        
        /// <summary>
        /// The write pass fills 10–40% when the chip also needs flashing, else 20–60%: a 50% write
        /// shows as 10 + 15 = 25 or 20 + 20 = 40. DoEvents repaints the labels at once.
        /// </summary>
        private void backgroundWorkerProgramFW_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            int progress = 0;
            if (Common.CXFWNeedUpdate)
            {
                progress = 10 + (int)(e.ProgressPercentage * 0.3); //Have to program both NXP and CX
            }
            else
            {
                progress = 20 + (int)(e.ProgressPercentage * 0.4);
            }
            labelUpdateprogress.Text = progress.ToString() + "%";
            progressBarupdate.Value = progress;
            labelUpdateInfor.Text = Properties.Resources.updatefw;
            labelPromptMessage.Text = Properties.Resources.Nounplug;
            labelPromptMessage.ForeColor = Common.greendarktheme;
            System.Windows.Forms.Application.DoEvents();
        }
        

        /// <summary>
        /// A passed write starts the verify pass, a failed one goes to the retry dialog, and an
        /// unopened bootloader asks for a reconnect.
        /// </summary>
        private void backgroundWorkerProgramFW_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {

            if (e.Result != null)
            {
                if ((eState)e.Result == eState.STATE_DOWNLOADING_DATA_PASS)
                {
                    backgroundWorkerVerify.RunWorkerAsync();
                }
                else if ((eState)e.Result == eState.STATE_DOWNLOADING_DATA_FAIL)
                {
                    processupdatefail();
                }
                else if ((eState)e.Result == eState.STATE_WAITING_BOOTLOADER)
                {
                    labelPromptMessage.Text = Properties.Resources.reconnectheadphones;
                    labelPromptMessage.ForeColor = Common.greendarktheme;
                }
            }

        }

        /// <summary>
        /// True only for arrays of equal length with equal bytes at every index; two empty arrays
        /// compare equal.
        /// </summary>
        bool ArrayCompare(byte[] array1, byte[] array2)
        {
            if (array1.Length != array2.Length)
            {
                return false;
            }
            for (int i = 0; i < array1.Length; ++i)
            {
                if (array1[i] != array2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Opens the bootloader again and, with fversion 1, runs the last else branch: ProgramFW
        /// with COMMAND_VERIFY sends every packet of m_strFormattedData once more, and for each
        /// packet a status reply other than 0xFF counts as a pass. A bootloader that cannot be
        /// opened reports STATE_WAITING_BOOTLOADER.
        /// </summary>
        private void backgroundWorkerVerify_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            IntPtr hwd = IntPtr.Zero;
            float fversion = 1;
            if (fversion == 2)
                hwd = nxpdevice.OpenDev(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion, 12, 91, 0, 0);
            else
                hwd = nxpdevice.OpenBootloader(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion);
            if (hwd == System.IntPtr.Zero)
            {
                e.Result = eState.STATE_WAITING_BOOTLOADER;
                return;
            }
            if (fversion == 3.0f)
            {
                FileStream fs = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Open);
                BinaryReader br = new BinaryReader(fs);
                fs.Position = 0;
                byte[] readcmd = new byte[2];
                byte[] readret = new byte[1];
                byte[] data = new byte[64];

                byte outPipeID = 0x00;
                byte inPipeID = 0x00;
                if (!nxpdevice.GetPipeID(hwd, ref inPipeID, ref outPipeID))
                {
                    e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                    nxpdevice.CloseDev(hwd);
                    fs.Close();
                    br.Close();
                    return;
                }
                curstate = eState.STATE_VERIFYING_FIRMWARE;
                float factor = 1.0f / 472;
                backgroundWorkerVerify.ReportProgress(0, eState.STATE_VERIFYING_FIRMWARE);
                for (ushort i = 0; i < 480; i++)
                {
                    byte[] addr = new byte[2];
                    if (i * 64 < br.BaseStream.Length)
                    {
                        fs.Position = i * 64;
                    }
                    else
                    {
                        fs.Position = br.BaseStream.Length;
                    }
                    if (i >= 8)
                    {
                        addr = BitConverter.GetBytes(i);
                        readcmd[0] = 0x06;
                        readcmd[1] = addr[1];
                        nxpdevice.WritePipe(hwd, outPipeID, readcmd, 2);
                        nxpdevice.ReadPipe(hwd, inPipeID, readret, 1);
                        if (readret[0] != 0)
                        {
                            backgroundWorkerVerify.ReportProgress(0, eState.STATE_FAILED);
                            e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                            MessageBox.Show("Error ret code is not 00");
                            nxpdevice.CloseDev(hwd);
                            fs.Close();
                            br.Close();
                            return;
                        }
                        readcmd[0] = 0x03;
                        readcmd[1] = addr[0];
                        byte[] fwdata = new byte[64];
                        nxpdevice.WritePipe(hwd, outPipeID, readcmd, 2);
                        nxpdevice.ReadPipe(hwd, inPipeID, fwdata, 64);
                        if (br.BaseStream.Position != br.BaseStream.Length)
                        {
                            data = br.ReadBytes(64);
                            if (data.Length < 64)
                            {
                                byte[] tmp = new byte[data.Length];
                                data.CopyTo(tmp, 0);
                                data = new byte[64];
                                DataDefault(data);
                                tmp.CopyTo(data, 0);
                            }
                        }
                        else
                        {
                            data = new byte[64];
                            DataDefault(data);
                        }
                        float f = (i - 7) * factor;
                        backgroundWorkerVerify.ReportProgress((int)(f * 100));
                    }
                }
                readcmd[0] = 0x02;
                readcmd[1] = 0x00;
                nxpdevice.WritePipe(hwd, outPipeID, readcmd, 2);
                nxpdevice.ReadPipe(hwd, inPipeID, readret, 1);
                if (readret[0] != 0)
                {
                    backgroundWorkerVerify.ReportProgress(0, eState.STATE_FAILED);
                    e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                    MessageBox.Show("Error ret code is not 00");
                    nxpdevice.CloseDev(hwd);
                    fs.Close();
                    br.Close();
                    return;
                }
                fs.Position = 0;
                for (byte k = 0; k < 8; k++)
                {
                    data = br.ReadBytes(64);
                    nxpdevice.WritePipe(hwd, outPipeID, data, 64);
                    nxpdevice.ReadPipe(hwd, inPipeID, readret, 1);
                    if (readret[0] != 0)
                    {
                        backgroundWorkerVerify.ReportProgress(0, eState.STATE_FAILED);
                        e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                        MessageBox.Show("Error ret code is not 00");
                        nxpdevice.CloseDev(hwd);
                        fs.Close();
                        br.Close();
                        return;
                    }
                }
                fs.Position = 0;
                for (ushort i = 0; i < 8; i++)
                {
                    byte[] addr = new byte[2];
                    addr = BitConverter.GetBytes(i);
                    readcmd[0] = 0x06;
                    readcmd[1] = addr[1];
                    nxpdevice.WritePipe(hwd, outPipeID, readcmd, 2);
                    nxpdevice.ReadPipe(hwd, inPipeID, readret, 1);
                    if (readret[0] != 0)
                    {
                        backgroundWorkerVerify.ReportProgress(0, eState.STATE_FAILED);
                        e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                        MessageBox.Show("Error ret code is not 00");
                        nxpdevice.CloseDev(hwd);
                        fs.Close();
                        br.Close();
                        return;
                    }
                    readcmd[0] = 0x03;
                    readcmd[1] = addr[0];
                    byte[] fwdata = new byte[64];
                    nxpdevice.WritePipe(hwd, outPipeID, readcmd, 2);
                    nxpdevice.ReadPipe(hwd, inPipeID, fwdata, 64);
                    if (!ArrayCompare(fwdata, br.ReadBytes(64)))
                    {
                        backgroundWorkerVerify.ReportProgress(0, eState.STATE_FAILED);
                        e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                        MessageBox.Show(string.Format("offset: {0} fw data verifier fail", i));
                        nxpdevice.CloseDev(hwd);
                        fs.Close();
                        br.Close();
                        return;
                    }
                }
                backgroundWorkerVerify.ReportProgress(100);
                e.Result = eState.STATE_VERIFYING_FIRMWARE_PASS;
                nxpdevice.CloseDev(hwd);
                fs.Close();
                br.Close();
                return;
            }
            else if (fversion == 2)
            {
                FileStream fs = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Open);
                BinaryReader br = new BinaryReader(fs);
                backgroundWorkerVerify.ReportProgress(0, eState.STATE_VERIFYING_FIRMWARE);
                fs.Position = 0;
                byte[] ret = new byte[8];
                long Faddress = 0, Eaddress = fs.Length;
                float f = 1.0f / (Eaddress - 1 - Faddress);
                ret[0] = 0xFF;

                int iret;
                float f_scale;
                for (uint _t = 0; _t < fs.Length;)
                {
                    nxpdevice.Delay(1); //important for some special NXPs, it seems OTA will cache some times
                    f_scale = (_t - Faddress) * f;  //Block aligment
                    backgroundWorkerVerify.ReportProgress((int)(f_scale * 100));

                    byte[] Packetdata = br.ReadBytes(Common.PACKLEN);
                    byte[] Verifydata = new byte[(byte)(Packetdata.Length)];
                    int ipgerror = 0;
                    while (ipgerror < Common.MAX_RETRY)
                    {
                        if (Common.updateInfo.NXPPID == "007E" || Common.updateInfo.NXPPID == "0C04")//Nirvana
                        {
                            iret = nxpdevice.VerifyFW(hwd, (byte)Packetdata.Length, (uint)(Common.StartAddr + _t), 10, Verifydata);
                        }
                        else
                        {
                            iret = nxpdevice.VerifyFW(hwd, (byte)Packetdata.Length, (uint)(Common.StartAddr + _t), 2, Verifydata);
                        }
                        ipgerror++;
                        if (iret == 2)
                        {
                            for (int i = 0; i < Packetdata.Length; i++)
                            {
                                if (Packetdata[i] != Verifydata[i])
                                {
                                    backgroundWorkerVerify.ReportProgress(0, eState.STATE_VERIFYING_FIRMWARE_FAIL);
                                    e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                                    nxpdevice.CloseDev(hwd);
                                    fs.Close();
                                    br.Close();
                                    return;
                                }
                            }
                            break;
                        }
                        if (ipgerror < Common.MAX_RETRY)
                            nxpdevice.Delay(1);
                        else
                        {
                            backgroundWorkerVerify.ReportProgress(0, eState.STATE_VERIFYING_FIRMWARE_FAIL);
                            e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                            nxpdevice.CloseDev(hwd);
                            fs.Close();
                            br.Close();
                            return;
                        }
                    }
                    _t += (uint)Packetdata.Length;
                }
                backgroundWorkerVerify.ReportProgress(100);
                e.Result = eState.STATE_VERIFYING_FIRMWARE_PASS;
                nxpdevice.CloseDev(hwd);
                fs.Close();
                br.Close();
                return;
            }
            else if (fversion == 1.1f)
            {
                FileStream fs = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Open);
                BinaryReader br = new BinaryReader(fs);
                curstate = eState.STATE_VERIFYING_FIRMWARE;
                backgroundWorkerVerify.ReportProgress(0, eState.STATE_VERIFYING_FIRMWARE);
                fs.Position = 0;
                byte[] ret = new byte[8];
                long Faddress = 0, Eaddress = fs.Length;
                float f = 1.0f / (Eaddress - 1 - Faddress);

                ret[0] = 0xFF;

                float f_scale;
                for (long _t = 0; _t < fs.Length;)
                {
                    nxpdevice.Delay(1);
                    f_scale = (_t - Faddress) * f;
                    backgroundWorkerVerify.ReportProgress((int)(f_scale * 100));

                    byte[] Packetdata = br.ReadBytes(Common.PACKLEN);

                    if (Packetdata.Length < Common.PACKLEN)
                    {
                        int ipgerror = 0;
                        while (ipgerror < Common.MAX_RETRY)
                        {
                            bool fpack = nxpdevice.WinUSB_ControlOut(hwd, COMMAND_VERIFY, (ushort)(Common.StartAddr + _t), (ushort)(((Common.StartAddr + _t) >> 16) & 0xffff), (ushort)Packetdata.Length, Packetdata);
                            ipgerror++;
                            if (fpack)
                                break;
                            if (ipgerror < Common.MAX_RETRY)
                                nxpdevice.Delay(1);
                            else
                            {
                                e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                                nxpdevice.CloseDev(hwd);
                                fs.Close();
                                br.Close();
                                return;
                            }
                        }
                        _t += Packetdata.Length;
                    }
                    else
                    {
                        int ipgerror = 0;
                        while (ipgerror < Common.MAX_RETRY)
                        {
                            bool fpack = nxpdevice.WinUSB_ControlOut(hwd, COMMAND_VERIFY, (ushort)_t, (ushort)((_t >> 16) & 0xffff), Common.PACKLEN, Packetdata);
                            ipgerror++;
                            if (fpack)
                                break;
                            if (ipgerror < Common.MAX_RETRY)
                                nxpdevice.Delay(1);
                            else
                            {
                                e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                                nxpdevice.CloseDev(hwd);
                                fs.Close();
                                br.Close();
                                return;
                            }
                        }
                        _t += Common.PACKLEN;
                    }

                    nxpdevice.Delay(1);
                    int stretry = 0;
                    while (stretry < Common.MAX_RETRY)
                    {
                        bool fst = nxpdevice.WinUSB_ControlIn(hwd, COMMAND_STATUS, 0, 0, 1, ret);
                        stretry++;
                        if (fst && ret[0] == 1)
                            break;
                        if (stretry < Common.MAX_RETRY)
                            nxpdevice.Delay(1);
                        else
                        {
                            e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                            nxpdevice.CloseDev(hwd);
                            fs.Close();
                            br.Close();
                            return;
                        }
                    }
                }
                backgroundWorkerVerify.ReportProgress(100);
                e.Result = eState.STATE_VERIFYING_FIRMWARE_PASS;
                nxpdevice.CloseDev(hwd);
                fs.Close();
                br.Close();
                return;
            }
            else
            {
                if (ProgramFW(backgroundWorkerVerify, hwd, COMMAND_VERIFY))
                {
                    e.Result = eState.STATE_VERIFYING_FIRMWARE_PASS;
                }
                else
                {
                    e.Result = eState.STATE_VERIFYING_FIRMWARE_FAIL;
                }
            }
            // The handle is closed after the verify pass; the exit step opens a new one.
            nxpdevice.CloseDev(hwd);
        }

        /// <summary>
        /// Verify fills 40–70% when the chip also needs flashing, leaving 70–100% to the chip
        /// flash, else 60–100%: a 50% verify shows as 55 or 80.
        /// </summary>
        private void backgroundWorkerVerify_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            int progress = 0;
            if (Common.CXFWNeedUpdate)
            {
                progress = 40 + (int)(e.ProgressPercentage * 0.3); //Have to program both NXP and CX
            }
            else
            {
                progress = 60 + (int)(e.ProgressPercentage * 0.4);
            }
            labelUpdateprogress.Text = progress.ToString() + "%";
            progressBarupdate.Value = progress;
            labelUpdateInfor.Text = Properties.Resources.updatefw;
            labelPromptMessage.Text = Properties.Resources.Nounplug;
            labelPromptMessage.ForeColor = Common.greendarktheme;
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// A passed verify enters STATE_EXIT_BL, sends ExitBL through a fresh bootloader handle and
        /// starts timerexitbldetect; the arrival events that follow run the version check that
        /// decides whether the chip is flashed next. A failed verify goes to the retry dialog, and
        /// an unopened bootloader asks for a reconnect.
        /// </summary>
        private void backgroundWorkerVerify_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Result != null)
            {
                if ((eState)e.Result == eState.STATE_VERIFYING_FIRMWARE_PASS)
                {
                    // STATE_EXIT_BL is set before ExitBL, so the arrival events and the version
                    // check that follow see that the controller was just flashed.
                    curstate = eState.STATE_EXIT_BL;
                    IntPtr hwd = IntPtr.Zero;
                    float fversion = 1;
                    if (fversion == 2)
                        hwd = nxpdevice.OpenDev(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion, 12, 91, 0, 0);
                    else
                        hwd = nxpdevice.OpenBootloader(Convert.ToUInt32(Common.updateInfo.NXPBLVID, 16), Convert.ToUInt32(Common.updateInfo.NXPBLPID, 16), Convert.ToUInt16(Common.updateInfo.NXPPID, 16), fversion);
                    // When the bootloader cannot be opened here, ExitBL is not sent and no timer
                    // starts, with curstate already at STATE_EXIT_BL.
                    if (hwd == System.IntPtr.Zero)
                    {
                        return;
                    }
                    nxpdevice.ExitBL(hwd, fversion);
                    // The normal device's arrival stops this timer; otherwise its tick checks both
                    // controller flags after 50 s.
                    timerexitbldetect.Enabled = true;
                    timerexitbldetect.Start();
                    nxpdevice.CloseDev(hwd);
                }
                else if ((eState)e.Result == eState.STATE_VERIFYING_FIRMWARE_FAIL)
                {
                    processupdatefail();
                }
                else if ((eState)e.Result == eState.STATE_WAITING_BOOTLOADER)
                {
                    labelPromptMessage.Text = Properties.Resources.reconnectheadphones;
                    labelPromptMessage.ForeColor = Common.greendarktheme;
                }
            }

        }

        /// <summary>
        /// Fires 20 s after the switch request. If the controller still shows in normal mode, both
        /// timers stop, a message is shown, curstate is set to STATE_ENTER_BL, EnterDevMode is sent
        /// again and both timers restart, this one with its interval set to 2000 ms. Otherwise only
        /// this timer stops and timerbllistener keeps running.
        /// </summary>
        private void timerblentersuccess_Tick(object sender, System.EventArgs e)
        {
            if (Common.nxpdevconnected)
            {
                timerbllistener.Stop();
                timerbllistener.Enabled = false;
                timerblentersuccess.Stop();
                timerblentersuccess.Enabled = false;
                MessageBox.Show(Properties.Resources.closesynapseandotherapp);
                curstate = eState.STATE_ENTER_BL;
                IntPtr handle = nxpdevice.OpenDev(Convert.ToUInt32(Common.updateInfo.NXPVID, 16), Convert.ToUInt32(Common.updateInfo.NXPPID, 16), 0, 0, 4, 91, 0, 0);
                if (handle == IntPtr.Zero)
                {
                    return;
                }
                nxpdevice.EnterDevMode(handle, 1);
                nxpdevice.CloseDev(handle);

                timerbllistener.Enabled = true;
                timerbllistener.Start();
                timerblentersuccess.Enabled = true;
                timerblentersuccess.Start();
                timerblentersuccess.Interval = 2000;

                labelUpdateInfor.Text = Properties.Resources.enterbootloadering;
            }
            else
            {
                timerblentersuccess.Stop();
                timerblentersuccess.Enabled = false;
            }

        }

        /// <summary>
        /// One-shot, 50 s after the switch request: if the bootloader has not been seen, the user
        /// is asked to reconnect; a bootloader arrival stops it earlier.
        /// </summary>
        private void timerbllistener_Tick(object sender, System.EventArgs e)
        {
            timerbllistener.Stop();
            timerbllistener.Enabled = false;
            if (!Common.nxpbldevconnected)
            {
                MessageBox.Show(Properties.Resources.reconnectheadphones);
            }
        }

        /// <summary>
        /// Runs before the flash for PIDs 0527 and 0529: opens the device (normal VID/PID first,
        /// else the ROM pair) and calls SetwpPinDiretion with false. e.Result starts as the
        /// worker's argument, and the ROM path sets "Bootloader" when the call succeeds.
        /// </summary>
        private void backgroundWorkerCloseEEPROMProtection_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            e.Result = e.Argument;
            if (Common.deviceconnected)
            {
                IntPtr handle = device.OpenDev(Convert.ToUInt32(Common.updateInfo.VID, 16), Convert.ToUInt32(Common.updateInfo.PID, 16), 2,0,0,37);
                if (handle != System.IntPtr.Zero)
                {
                    bool stepsucc = device.SetwpPinDiretion(handle, false);
                    if (!stepsucc)
                    {
                        MessageBox.Show("close eeprom protection fail");
                        return;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            else if (Common.romdevconnected)
            {
                IntPtr handle = device.OpenDev(Convert.ToUInt32(Common.updateInfo.ROMVID, 16), Convert.ToUInt32(Common.updateInfo.ROMPID, 16), 2, 0, 0, 37);
                if (handle != System.IntPtr.Zero)
                {
                    bool stepsucc = device.SetwpPinDiretion(handle, false);
                    if (stepsucc)
                        e.Result = "Bootloader";
                }
            }
        }

        /// <summary>
        /// An argument of "VERIFYONLY" runs a verify-only flash; anything else, including the null
        /// argument from backgroundWorkerProcessCXFW_RunWorkerCompleted and "Bootloader", runs the
        /// full flash.
        /// </summary>
        private void backgroundWorkerCloseEEPROMProtection_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Result != null && e.Result.ToString() == "VERIFYONLY")
            {
                if (!backgroundWorkerUpdateCXFW.IsBusy)
                {
                    backgroundWorkerUpdateCXFW.RunWorkerAsync("VERIFYONLY");
                }
            }
            else if (!backgroundWorkerUpdateCXFW.IsBusy)
            {
                backgroundWorkerUpdateCXFW.RunWorkerAsync();
            }
        }

        /// <summary>
        /// One-shot, 50 s after ExitBL: if neither the controller nor its bootloader is seen, the
        /// user is asked to reconnect; the normal device's arrival in STATE_EXIT_BL stops it
        /// earlier.
        /// </summary>
        private void timerexitbldetect_Tick(object sender, System.EventArgs e)
        {
            timerexitbldetect.Stop();
            timerexitbldetect.Enabled = false;
            if (!Common.nxpbldevconnected && !Common.nxpdevconnected)
            {
                MessageBox.Show(Properties.Resources.reconnectdev);
            }
        }

        /// <summary>
        /// The three timers were created with components, so disposing it disposes them along with
        /// the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a 730×574 borderless window that starts centred and TopMost, which Shown clears.
        /// Every label except labelremovethenconn, the progress bar and both buttons forward
        /// MouseDown and MouseMove to the drag handlers, so the window can be dragged from almost
        /// anywhere. timerblentersuccess is set to 20 s and timerbllistener and timerexitbldetect
        /// to 50 s. All workers report progress except the check, extraction and write-protect
        /// ones.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormUpdateFW));
            this.labeltargetver = new System.Windows.Forms.Label();
            this.labelCurFWver = new System.Windows.Forms.Label();
            this.labelPromptMessage = new System.Windows.Forms.Label();
            this.labelUpdateprogress = new System.Windows.Forms.Label();
            this.labelUpdateInfor = new System.Windows.Forms.Label();
            this.labelpluginDevice = new System.Windows.Forms.Label();
            this.labelHeader = new System.Windows.Forms.Label();
            this.progressBarupdate = new CustomProgressBar.CustomProgressBar();
            this.backgroundWorkerCheckVer = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerProcessCXFW = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerUpdateCXFW = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerProcessFWData = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerProgramFW = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerEraseFlash = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerVerify = new System.ComponentModel.BackgroundWorker();
            this.timerblentersuccess = new System.Windows.Forms.Timer(this.components);
            this.timerbllistener = new System.Windows.Forms.Timer(this.components);
            this.backgroundWorkerCloseEEPROMProtection = new System.ComponentModel.BackgroundWorker();
            this.labelremovethenconn = new System.Windows.Forms.Label();
            this.timerexitbldetect = new System.Windows.Forms.Timer(this.components);
            this.buttonUpdate = new CustomerFirmwareUpdater.MyButton();
            this.buttonCancel = new CustomerFirmwareUpdater.MyButton();
            this.SuspendLayout();
            // 
            // labeltargetver
            // 
            this.labeltargetver.AutoSize = true;
            this.labeltargetver.BackColor = System.Drawing.Color.Transparent;
            this.labeltargetver.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.labeltargetver.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labeltargetver.Location = new System.Drawing.Point(37, 510);
            this.labeltargetver.Name = "labeltargetver";
            this.labeltargetver.Size = new System.Drawing.Size(116, 20);
            this.labeltargetver.TabIndex = 28;
            this.labeltargetver.Text = "Latest Version:";
            this.labeltargetver.Visible = false;
            this.labeltargetver.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.labeltargetver.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            // 
            // labelCurFWver
            // 
            this.labelCurFWver.AutoSize = true;
            this.labelCurFWver.BackColor = System.Drawing.Color.Transparent;
            this.labelCurFWver.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.labelCurFWver.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelCurFWver.Location = new System.Drawing.Point(37, 480);
            this.labelCurFWver.Name = "labelCurFWver";
            this.labelCurFWver.Size = new System.Drawing.Size(119, 20);
            this.labelCurFWver.TabIndex = 27;
            this.labelCurFWver.Text = "Device Version:";
            this.labelCurFWver.Visible = false;
            this.labelCurFWver.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.labelCurFWver.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            // 
            // labelPromptMessage
            // 
            this.labelPromptMessage.BackColor = System.Drawing.Color.Transparent;
            this.labelPromptMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.labelPromptMessage.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelPromptMessage.Location = new System.Drawing.Point(3, 319);
            this.labelPromptMessage.Name = "labelPromptMessage";
            this.labelPromptMessage.Size = new System.Drawing.Size(724, 30);
            this.labelPromptMessage.TabIndex = 26;
            this.labelPromptMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelPromptMessage.Visible = false;
            this.labelPromptMessage.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.labelPromptMessage.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            // 
            // labelUpdateprogress
            // 
            this.labelUpdateprogress.BackColor = System.Drawing.Color.Transparent;
            this.labelUpdateprogress.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.labelUpdateprogress.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelUpdateprogress.Location = new System.Drawing.Point(622, 360);
            this.labelUpdateprogress.Name = "labelUpdateprogress";
            this.labelUpdateprogress.Size = new System.Drawing.Size(69, 18);
            this.labelUpdateprogress.TabIndex = 25;
            this.labelUpdateprogress.Text = "0%";
            this.labelUpdateprogress.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.labelUpdateprogress.Visible = false;
            this.labelUpdateprogress.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.labelUpdateprogress.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            // 
            // labelUpdateInfor
            // 
            this.labelUpdateInfor.BackColor = System.Drawing.Color.Transparent;
            this.labelUpdateInfor.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.labelUpdateInfor.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelUpdateInfor.Location = new System.Drawing.Point(40, 360);
            this.labelUpdateInfor.Name = "labelUpdateInfor";
            this.labelUpdateInfor.Size = new System.Drawing.Size(295, 18);
            this.labelUpdateInfor.TabIndex = 24;
            this.labelUpdateInfor.Visible = false;
            this.labelUpdateInfor.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.labelUpdateInfor.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            // 
            // labelpluginDevice
            // 
            this.labelpluginDevice.BackColor = System.Drawing.Color.Transparent;
            this.labelpluginDevice.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F);
            this.labelpluginDevice.ForeColor = System.Drawing.Color.White;
            this.labelpluginDevice.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelpluginDevice.Location = new System.Drawing.Point(290, 125);
            this.labelpluginDevice.Name = "labelpluginDevice";
            this.labelpluginDevice.Size = new System.Drawing.Size(378, 72);
            this.labelpluginDevice.TabIndex = 23;
            this.labelpluginDevice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.labelpluginDevice.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.labelpluginDevice.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            // 
            // labelHeader
            // 
            this.labelHeader.AutoSize = true;
            this.labelHeader.BackColor = System.Drawing.Color.Transparent;
            this.labelHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F);
            this.labelHeader.ForeColor = System.Drawing.Color.Lime;
            this.labelHeader.ImageKey = "(none)";
            this.labelHeader.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelHeader.Location = new System.Drawing.Point(35, 32);
            this.labelHeader.Name = "labelHeader";
            this.labelHeader.Size = new System.Drawing.Size(368, 22);
            this.labelHeader.TabIndex = 22;
            this.labelHeader.Text = "IXTELIN MANO'WAR FIRMWARE UPDATER";
            this.labelHeader.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.labelHeader.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            // 
            // progressBarupdate
            // 
            this.progressBarupdate.BackColor = System.Drawing.Color.Transparent;
            this.progressBarupdate.Location = new System.Drawing.Point(40, 389);
            this.progressBarupdate.Margin = new System.Windows.Forms.Padding(0);
            this.progressBarupdate.Maximum = 100;
            this.progressBarupdate.Minimum = 0;
            this.progressBarupdate.Name = "progressBarupdate";
            this.progressBarupdate.PercentageVisible = false;
            this.progressBarupdate.ProgressBarBorderColor = System.Drawing.Color.Transparent;
            this.progressBarupdate.ProgressBarColor = System.Drawing.Color.FromArgb(68, 214, 44);
            this.progressBarupdate.ProgressFont = new System.Drawing.Font("Arial", 10F);
            this.progressBarupdate.Size = new System.Drawing.Size(651, 6);
            this.progressBarupdate.TabIndex = 31;
            this.progressBarupdate.Value = 0;
            this.progressBarupdate.Visible = false;
            this.progressBarupdate.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.progressBarupdate.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            // 
            // backgroundWorkerCheckVer
            // 
            this.backgroundWorkerCheckVer.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerCheckVer_DoWork);
            this.backgroundWorkerCheckVer.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerCheckVer_RunWorkerCompleted);
            // 
            // backgroundWorkerProcessCXFW
            // 
            this.backgroundWorkerProcessCXFW.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerProcessCXFW_DoWork);
            this.backgroundWorkerProcessCXFW.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerProcessCXFW_RunWorkerCompleted);
            // 
            // backgroundWorkerUpdateCXFW
            // 
            this.backgroundWorkerUpdateCXFW.WorkerReportsProgress = true;
            this.backgroundWorkerUpdateCXFW.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerUpdateCXFW_DoWork);
            this.backgroundWorkerUpdateCXFW.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerUpdateCXFW_ProgressChanged);
            this.backgroundWorkerUpdateCXFW.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerUpdateCXFW_RunWorkerCompleted);
            // 
            // backgroundWorkerProcessFWData
            // 
            this.backgroundWorkerProcessFWData.WorkerReportsProgress = true;
            this.backgroundWorkerProcessFWData.WorkerSupportsCancellation = true;
            this.backgroundWorkerProcessFWData.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerProcessFWData_DoWork);
            this.backgroundWorkerProcessFWData.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerProcessFWData_ProgressChanged);
            this.backgroundWorkerProcessFWData.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerProcessFWData_RunWorkerCompleted);
            // 
            // backgroundWorkerProgramFW
            // 
            this.backgroundWorkerProgramFW.WorkerReportsProgress = true;
            this.backgroundWorkerProgramFW.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerProgramFW_DoWork);
            this.backgroundWorkerProgramFW.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerProgramFW_ProgressChanged);
            this.backgroundWorkerProgramFW.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerProgramFW_RunWorkerCompleted);
            // 
            // backgroundWorkerEraseFlash
            // 
            this.backgroundWorkerEraseFlash.WorkerReportsProgress = true;
            this.backgroundWorkerEraseFlash.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerEraseFlash_DoWork);
            this.backgroundWorkerEraseFlash.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerEraseFlash_ProgressChanged);
            this.backgroundWorkerEraseFlash.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerEraseFlash_RunWorkerCompleted);
            // 
            // backgroundWorkerVerify
            // 
            this.backgroundWorkerVerify.WorkerReportsProgress = true;
            this.backgroundWorkerVerify.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerVerify_DoWork);
            this.backgroundWorkerVerify.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerVerify_ProgressChanged);
            this.backgroundWorkerVerify.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerVerify_RunWorkerCompleted);
            // 
            // timerblentersuccess
            // 
            this.timerblentersuccess.Interval = 20000;
            this.timerblentersuccess.Tick += new System.EventHandler(this.timerblentersuccess_Tick);
            // 
            // timerbllistener
            // 
            this.timerbllistener.Interval = 50000;
            this.timerbllistener.Tick += new System.EventHandler(this.timerbllistener_Tick);
            // 
            // backgroundWorkerCloseEEPROMProtection
            // 
            this.backgroundWorkerCloseEEPROMProtection.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerCloseEEPROMProtection_DoWork);
            this.backgroundWorkerCloseEEPROMProtection.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerCloseEEPROMProtection_RunWorkerCompleted);
            // 
            // labelremovethenconn
            // 
            this.labelremovethenconn.BackColor = System.Drawing.Color.Transparent;
            this.labelremovethenconn.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F);
            this.labelremovethenconn.ForeColor = System.Drawing.Color.White;
            this.labelremovethenconn.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelremovethenconn.Location = new System.Drawing.Point(290, 290);
            this.labelremovethenconn.Name = "labelremovethenconn";
            this.labelremovethenconn.Size = new System.Drawing.Size(378, 72);
            this.labelremovethenconn.TabIndex = 32;
            this.labelremovethenconn.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.labelremovethenconn.Visible = false;
            // 
            // timerexitbldetect
            // 
            this.timerexitbldetect.Interval = 50000;
            this.timerexitbldetect.Tick += new System.EventHandler(this.timerexitbldetect_Tick);
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.AutoSize = true;
            this.buttonUpdate.BackColor = System.Drawing.Color.Transparent;
            this.buttonUpdate.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonUpdate.BackgroundImage")));
            this.buttonUpdate.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.buttonUpdate.Cursor = System.Windows.Forms.Cursors.Default;
            this.buttonUpdate.Enabled = false;
            this.buttonUpdate.EnabledSet = true;
            this.buttonUpdate.FlatAppearance.BorderSize = 0;
            this.buttonUpdate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonUpdate.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonUpdate.ForeColor = System.Drawing.Color.White;
            this.buttonUpdate.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonUpdate.Location = new System.Drawing.Point(608, 507);
            this.buttonUpdate.Margin = new System.Windows.Forms.Padding(0);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(90, 27);
            this.buttonUpdate.TabIndex = 30;
            this.buttonUpdate.TabStop = false;
            this.buttonUpdate.Text = "UPDATE";
            this.buttonUpdate.UseVisualStyleBackColor = false;
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            this.buttonUpdate.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.buttonUpdate.MouseEnter += new System.EventHandler(this.buttonUpdate_MouseEnter);
            this.buttonUpdate.MouseLeave += new System.EventHandler(this.buttonUpdate_MouseLeave);
            this.buttonUpdate.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            // 
            // buttonCancel
            // 
            this.buttonCancel.AutoSize = true;
            this.buttonCancel.BackColor = System.Drawing.Color.Transparent;
            this.buttonCancel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonCancel.BackgroundImage")));
            this.buttonCancel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.buttonCancel.Cursor = System.Windows.Forms.Cursors.Default;
            this.buttonCancel.Enabled = false;
            this.buttonCancel.EnabledSet = true;
            this.buttonCancel.FlatAppearance.BorderSize = 0;
            this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonCancel.ForeColor = System.Drawing.Color.White;
            this.buttonCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonCancel.Location = new System.Drawing.Point(479, 507);
            this.buttonCancel.Margin = new System.Windows.Forms.Padding(0);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(90, 27);
            this.buttonCancel.TabIndex = 29;
            this.buttonCancel.TabStop = false;
            this.buttonCancel.Text = "CANCEL";
            this.buttonCancel.UseVisualStyleBackColor = false;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            this.buttonCancel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.buttonCancel.MouseEnter += new System.EventHandler(this.buttonCancel_MouseEnter);
            this.buttonCancel.MouseLeave += new System.EventHandler(this.buttonCancel_MouseLeave);
            this.buttonCancel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            // 
            // FormUpdateFW
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.AutoSize = true;
            this.BackgroundImage = Properties.Resources.removethenconn;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(730, 574);
            this.Controls.Add(this.labelremovethenconn);
            this.Controls.Add(this.progressBarupdate);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.labeltargetver);
            this.Controls.Add(this.labelCurFWver);
            this.Controls.Add(this.labelPromptMessage);
            this.Controls.Add(this.labelUpdateprogress);
            this.Controls.Add(this.labelUpdateInfor);
            this.Controls.Add(this.labelpluginDevice);
            this.Controls.Add(this.labelHeader);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormUpdateFW";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormUpdateFW_FormClosing);
            this.Load += new System.EventHandler(this.FormUpdateFW_Load);
            this.Shown += new System.EventHandler(this.FormUpdateFW_Shown);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormUpdateFW_MouseMove);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
