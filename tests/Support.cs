/*
 * Machine is the base of the tests. Its field initializers and constructor record whether the root
 * certificate is in each store, how many SecureW2 entries exist and every saved setting. They then
 * create the test's WLANAPI_STUB folder with two interfaces, a visible eduroam and one valid
 * account, and Dispose puts all of it back. The helpers run MainForm on its own STA thread with a
 * timer that records and answers message boxes, fill in and submit the form through its private
 * fields, pump messages until the setup ends, and start processes or shell scripts with a chosen
 * PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EduroamConnect.Tests
{
    // Leaves the root stores, the settings and the SecureW2 stand-in as each test found them, and
    // points the WLAN stand-in at a folder of the test's own.
    public abstract class Machine : IDisposable
    {
        /// <summary>
        /// Four levels up from the output folder; stubs/securew2 under it holds the scripts
        /// SecureW2Stub runs.
        /// </summary>
        protected static readonly string Repo = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../../../..");
        protected static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EduroamConnect.exe");
        /// <summary>
        /// The process id keeps a second test process from sharing the same folder.
        /// </summary>
        protected static readonly string Wlan = Path.Combine(Path.GetTempPath(), "wlanapi-test-" + Process.GetCurrentProcess().Id);
        protected const string If1 = "3f1c2a7e-5b6d-4e8f-9a01-23456789abcd", If2 = "0b7d9e10-1111-4222-8333-444455556666";
        protected static readonly List<string> Boxes = new List<string>();
        protected static DialogResult Answer = DialogResult.No;
        /// <summary>
        /// Field initializers run before the constructor body, so these snapshots are taken before
        /// the test changes anything.
        /// </summary>
        private readonly bool machineRoot = HasRoot(StoreLocation.LocalMachine), userRoot = HasRoot(StoreLocation.CurrentUser);
        private readonly int secureW2 = SecureW2.Count();
        private readonly List<Tuple<string, object, RegistryValueKind>> settings = new List<Tuple<string, object, RegistryValueKind>>();

        protected Machine()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\EduroamConnect"))
                if (k != null) foreach (string n in k.GetValueNames()) settings.Add(Tuple.Create(n, k.GetValue(n), k.GetValueKind(n)));
            Directory.CreateDirectory(Wlan + "/bin");
            Environment.SetEnvironmentVariable("WLANAPI_STUB", Wlan);
            Stub(If1 + " Wi-Fi A\n" + If2 + " Wi-Fi B", "eduroam", "22012345@mail.dralaro.edu.tr dogru-parola");
        }

        public void Dispose()
        {
            SetRoot(StoreLocation.LocalMachine, machineRoot);
            SetRoot(StoreLocation.CurrentUser, userRoot);
            // Deleting the whole key first drops values the test added; the key is then recreated
            // holding the saved ones.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\EduroamConnect", false);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\EduroamConnect"))
                foreach (var v in settings) k.SetValue(v.Item1, v.Item2, v.Item3);
            // The install or uninstall script runs only when the count changed; only the count is
            // compared, not which entries exist.
            if (SecureW2.Count() != secureW2) SecureW2Stub(secureW2 > 0 ? "install" : "uninstall");
        }

        // The stand-in's files; null leaves the file out.
        protected static void Stub(string interfaces, string visible, string accounts)
        {
            // Each file is rewritten with a trailing newline, so Stub("", "eduroam", "") leaves
            // interfaces holding a lone newline.
            string[] names = { "interfaces", "visible", "accounts" }, texts = { interfaces, visible, accounts };
            for (int i = 0; i < 3; i++)
            {
                File.Delete(Path.Combine(Wlan, names[i]));
                if (texts[i] != null) File.WriteAllText(Path.Combine(Wlan, names[i]), texts[i] + "\n");
            }
        }

        protected static void SecureW2Stub(string script)
        {
            Run(Repo + "/stubs/securew2/" + script, "");
        }

        // A program of the test's own in Wlan/bin, which the PATH of a test can put first.
        protected static string Fake(string name, string script)
        {
            // The script runs under /bin/sh. The returned PATH puts Wlan/bin first but is not
            // applied here, so callers pass it on or set it themselves.
            File.WriteAllText(Wlan + "/bin/" + name, "#!/bin/sh\n" + script + "\n");
            Run("chmod", "+x " + Wlan + "/bin/" + name);
            return Wlan + "/bin:" + Environment.GetEnvironmentVariable("PATH");
        }

        protected static bool HasRoot(StoreLocation where)
        {
            using (X509Store s = new X509Store(StoreName.Root, where))
            {
                s.Open(OpenFlags.ReadOnly);
                // The root is found by the thumbprint of the first configured certificate,
                // Cfg.Certs[0].
                return s.Certificates.Find(X509FindType.FindByThumbprint, Cfg.Certs[0].Thumbprint, false).Count > 0;
            }
        }

        protected static void SetRoot(StoreLocation where, bool present)
        {
            using (X509Store s = new X509Store(StoreName.Root, where))
            {
                s.Open(OpenFlags.ReadWrite);
                X509Certificate2 c = new X509Certificate2(Res.Bytes(Cfg.Certs[0].Resource));
                if (present) s.Add(c); else s.Remove(c);
            }
        }

        // The exit code, or -1 when the program still runs after waitMs and is ended.
        protected static int Run(string file, string args, string path = null, int waitMs = 60000)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false };
            if (path != null) psi.EnvironmentVariables["PATH"] = path;
            using (Process p = Process.Start(psi))
            {
                if (p.WaitForExit(waitMs)) return p.ExitCode;
                p.Kill();
                return -1;
            }
        }

        // Runs the window on an STA thread of its own; message boxes are read and answered with Answer.
        internal static void OnForm(bool admin, Action<MainForm> act)
        {
            Exception error = null;
            Boxes.Clear();
            // Any exception inside the thread is kept and rethrown on the test thread after Join,
            // wrapped, so xUnit reports it.
            Thread t = new Thread(delegate()
            {
                try
                {
                    using (MainForm f = new MainForm(admin))
                    using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
                    {
                        timer.Tick += delegate
                        {
                            // Every 50 ms on the form's thread, each open form whose type is named
                            // MessageBoxForm has its private msgbox_text recorded and its
                            // DialogResult set to Answer, which closes the modal box.
                            foreach (Form box in Application.OpenForms.Cast<Form>().Where(x => x.GetType().Name == "MessageBoxForm").ToList())
                            {
                                Boxes.Add(Get<string>(box, "msgbox_text"));
                                box.DialogResult = Answer;
                            }
                        };
                        timer.Start();
                        f.Show();
                        // act runs on the form's thread, so message boxes it raises block in their
                        // own loop while the timer keeps ticking.
                        act(f);
                    }
                }
                catch (Exception e) { error = e; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (error != null) throw new Exception("window", error);
        }

        protected static T Get<T>(object o, string field)
        {
            // Reads a private instance field by name; a wrong name makes GetField return null, and
            // the call fails.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        protected static void Pump(Func<bool> until)
        {
            Stopwatch w = Stopwatch.StartNew();
            // DoEvents lets the form handle the updates queued to it; after 20 s the loop gives up
            // silently and leaves the caller to check the result.
            while (!until() && w.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
        }

        // Types the account in and presses Bağlan; the status line once the setup has ended.
        internal static string Connect(MainForm f, string user, string pass, bool staff = false)
        {
            // If the click stops at validation, busy stays false, Pump returns at once and the
            // status line is still empty, as InputChecksStopBeforeSetup expects.
            Get<RadioButton>(f, staff ? "rbStaff" : "rbStudent").Checked = true;
            Get<TextBox>(f, "txtUser").Text = user;
            Get<TextBox>(f, "txtPass").Text = pass;
            Get<Button>(f, "btnConnect").PerformClick();
            Pump(delegate { return !Get<bool>(f, "busy"); });
            return Get<Label>(f, "lblStatus").Text;
        }
    }
}
