using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomerFWUCallarioHeadset.Tests
{
    /// <summary>
    /// The update page run as the program runs it: a firmware package loaded by Program, the form
    /// on its own UI thread, and the simulated headset.
    /// </summary>
    sealed class Page : IDisposable
    {
        public readonly FormUpdateFW Form;

        public static string Folder { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        static int packages;

        /// <summary>
        /// Loads the package: the sample one, or one written from these keys. Each is written to a
        /// new file, as the page leaves a package it read open until its reader is collected.
        /// </summary>
        public static void Load(Dictionary<string, object> keys = null)
        {
            string path = Path.Combine(Folder, "firmware.resources");
            if (keys != null)
            {
                path = Path.Combine(Folder, "test-package" + ++packages + ".resources");
                using (ResourceWriter writer = new ResourceWriter(path))
                {
                    foreach (KeyValuePair<string, object> key in keys)
                        writer.AddResource(key.Key, key.Value);
                }
            }
            // As at a fresh start of the program.
            Common.synapse = Common.deviceconnected = Common.romdevconnected = Common.nxpdevconnected = Common.nxpbldevconnected = false;
            Common.NXPFWNeedUpdate = Common.CXFWNeedUpdate = false;
            Common.NextPage = PageIndex.Close;
            Program.LoadPackage(path);
        }

        /// <summary>The sample package's chip image as the page extracts it.</summary>
        public static readonly byte[] SampleChip = System.Text.Encoding.ASCII.GetBytes("0105\r\n0000 1F8B 0800 0000 0000 02FF 4B4C 4A4E\r\n"
            + "0010 4953 2C2E 0100 C241 2426 0800 0000\r\n0020 0000 0000 0000 0000 0000 0000 0000\r\n");

        /// <summary>A package for the chip alone, with text image lines.</summary>
        public static Dictionary<string, object> ChipPackage(string pid, string target, params string[] lines)
        {
            Dictionary<string, object> keys = new Dictionary<string, object>
            {
                { "ProductName", "Test Headset" }, { "VID", "1209" }, { "PID", pid }, { "ROMVID", "1209" }, { "ROMPID", "0B01" },
                { "TargetFWVer", target }, { "UpdateNXP", "false" }, { "FWType", "1" }, { "CXFWLineNum", lines.Length.ToString() }
            };
            for (int i = 0; i < lines.Length; i++)
                keys["CXFWLine" + i] = lines[i];
            return keys;
        }

        /// <summary>
        /// Lays the simulated headset's files down anew, with the loaded package's chip PID, and
        /// reads them.
        /// </summary>
        public static void Headset(bool plugged = true, byte[] chip = null, bool writeProtect = false,
            string controller = "1.01.00", bool bootloader = false, params string[] settings)
        {
            lock (SimulatedHeadset.Sync)
                WriteHeadset(plugged, chip, Common.updateInfo.PID, writeProtect, controller, bootloader, settings);
        }

        static void WriteHeadset(bool plugged, byte[] chip, string chipPid, bool writeProtect, string controller, bool bootloader, string[] settings)
        {
            File.WriteAllLines(Path.Combine(Folder, "headset.txt"), new[]
            {
                "plugged=" + (plugged ? 1 : 0), "writeprotect=" + (writeProtect ? 1 : 0), "bootloader=" + (bootloader ? 1 : 0), "chippid=" + chipPid
            }.Concat(settings));
            string chipPath = Path.Combine(Folder, "headset-chip.bin");
            if (chip == null)
                File.Delete(chipPath);
            else
                File.WriteAllBytes(chipPath, chip);
            File.WriteAllBytes(Path.Combine(Folder, "headset-flash.bin"), System.Text.Encoding.ASCII.GetBytes(controller));
            SimulatedHeadset.Load();
        }

        // Mono's WinForms posts every BackgroundWorker's completion to the first UI thread, so all
        // pages share one UI thread that lives as long as the tests.
        static readonly Control uiThread = StartUiThread();

        static Control StartUiThread()
        {
            Control marshal = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return marshal;
        }

        public Page()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            Form = (FormUpdateFW)uiThread.Invoke((Func<FormUpdateFW>)(() =>
            {
                FormUpdateFW form = new FormUpdateFW();
                form.Shown += delegate { shown.Set(); };
                form.Show();
                return form;
            }));
            Assert.True(shown.WaitOne(30000), "the page did not open");
        }

        public bool Closed { get { return Form.IsDisposed; } }

        public T Ui<T>(Func<T> read)
        {
            return (T)Form.Invoke(read);
        }

        public void Ui(Action act)
        {
            Form.Invoke(act);
        }

        public Control this[string name]
        {
            get { return Ui(() => Form.Controls[name]); }
        }

        public string Text(string name)
        {
            return Ui(() => Form.Controls[name].Text);
        }

        public bool Shows(string name)
        {
            return Ui(() => Form.Controls[name].Visible);
        }

        /// <summary>The page offers the update: "an update is required" and Update enabled.</summary>
        public bool Offered()
        {
            return Text("labelPromptMessage") == Properties.Resources.anupdaterequired && this["buttonUpdate"].Enabled;
        }

        public void Click(string button)
        {
            Ui(() => ((Button)Form.Controls[button]).PerformClick());
        }

        /// <summary>Waits until the condition holds on the UI thread, or the page closes.</summary>
        public void WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (Closed)
                    return;
                if (Ui(condition))
                    return;
                Thread.Sleep(100);
            }
            Assert.Fail("timed out: " + string.Join(" | ", Ui(() => Form.Controls.Cast<Control>().Select(c => c.Name + "=" + c.Text + (c.Visible ? "" : "(hidden)") + (c.Enabled ? "" : "(disabled)")).ToArray())));
        }

        /// <summary>Waits for a message box over the page, answers it and returns its text.</summary>
        public string Answer(DialogResult answer, int seconds = 30)
        {
            Form dialog = null;
            WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != Form && form.Visible)) != null, seconds);
            Assert.NotNull(dialog);
            string text = (string)dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
            Ui(() => dialog.DialogResult = answer);
            return text;
        }

        /// <summary>One of the page's private fields, such as a timer.</summary>
        public T Field<T>(string name)
        {
            return (T)typeof(FormUpdateFW).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        /// <summary>Every text labelUpdateprogress shows from now on.</summary>
        public List<string> RecordProgress()
        {
            List<string> shown = new List<string>();
            Ui(() => Form.Controls["labelUpdateprogress"].TextChanged += (sender, e) => shown.Add(((Control)sender).Text));
            return shown;
        }

        public void WaitClosed(int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !Closed; i++)
                Thread.Sleep(100);
            Assert.True(Closed, "the page did not close");
        }

        public void Dispose()
        {
            if (!Closed)
                Ui(() => Form.Close());
        }
    }
}
