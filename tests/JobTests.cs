/*
 * xUnit tests that drive MainForm as a user would, through Machine's helpers. They check the
 * status line, the transcript in the rich text box, the root stores, the SecureW2 entries, saved
 * settings and the log file. A few run the built EduroamConnect.exe under mono with shell-script
 * programs put first on PATH. Machine restores the machine state after each test, and WLAN
 * behaviour comes from the files it writes into the WLANAPI_STUB folder.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EduroamConnect.Tests
{
    public class JobTests : Machine
    {
        /// <summary>
        /// The rich text box holds the lines the setup writes for the user, so assertions search it
        /// as one string.
        /// </summary>
        private static string Said(MainForm f)
        {
            return Get<RichTextBox>(f, "rtb").Text;
        }

        [Fact]
        public void BaglanAsAdminRemovesSecureW2AddsRootAndConnectsEveryAdapter()
        {
            // Starts with SecureW2 installed and the root missing from both stores, so the admin
            // run must do all of its work; the second Connect shows the certificate step noticing
            // the root already there.
            SecureW2Stub("install");
            SetRoot(StoreLocation.LocalMachine, false);
            SetRoot(StoreLocation.CurrentUser, false);
            OnForm(true, delegate(MainForm f)
            {
                Assert.Equal("BAĞLANDI ✔", Connect(f, "22012345", "dogru-parola"));
                Assert.Contains("SecureW2 sorunu yok.", Said(f));
                Assert.Contains("Kullanıcı bilgileri Windows'a kaydedildi.", Said(f));
                Assert.Equal(0, SecureW2.Count());
                Assert.True(HasRoot(StoreLocation.LocalMachine));
                Assert.Contains("kok sertifika eklendi LocalMachine", File.ReadAllText(Log.FilePath));
                Connect(f, "22012345", "dogru-parola");
                Assert.Contains("kök sertifikası: zaten kurulu.", Said(f));
            });
            // Machine restores certificates, settings and SecureW2 but not Wi-Fi profiles, so the
            // eduroam profile on both default interfaces is removed here.
            using (WlanClient w = new WlanClient())
                Assert.True(w.DeleteProfile(new Guid(If1), "eduroam") && w.DeleteProfile(new Guid(If2), "eduroam"));
        }

        [Fact]
        public void WrongPasswordIsReportedAndAccountIsRestored()
        {
            // A staff account with a wrong password; a second window, opened without admin rights,
            // must come back with that username and the staff choice selected.
            OnForm(true, delegate(MainForm f)
            {
                Assert.Equal("Kullanıcı adı veya parola hatalı", Connect(f, "ad.soyad", "yanlis", true));
                Assert.Contains("Öğrenci: ogrencino@mail.dralaro.edu.tr", Said(f));
            });
            OnForm(false, delegate(MainForm f)
            {
                Assert.Equal("ad.soyad", Get<TextBox>(f, "txtUser").Text);
                Assert.True(Get<RadioButton>(f, "rbStaff").Checked);
            });
        }

        [Fact]
        public void OutOfRangeAndNoAdapterEndTheSetup()
        {
            // One interface that sees only another network gives the installed-but-out-of-range
            // status; an empty interfaces file gives Hata with the no-adapter message.
            Stub(If1 + " Wi-Fi A", "Baskent-Misafir", "");
            OnForm(true, delegate(MainForm f) { Assert.Equal("Kuruldu – eduroam menzilde değil", Connect(f, "22012345", "x")); });
            Stub("", "eduroam", "");
            OnForm(true, delegate(MainForm f)
            {
                Assert.Equal("Hata", Connect(f, "22012345", "x"));
                Assert.Contains("Wi-Fi adaptörü bulunamadı.", Said(f));
            });
        }

        [Fact]
        public void ConnectWithoutAnswerTimesOut()
        {
            // With no accounts file the attempt is expected to get no completion, so a 1500 ms
            // wait ends in Timeout; a bare WLANProfile is then rejected by SetProfile as a
            // UserError.
            Stub(If1 + " Wi-Fi A", "eduroam", null);
            using (WlanClient w = new WlanClient())
            {
                Guid g = new Guid(If1);
                uint reason, sub;
                w.SetProfile(g, Res.Text("profile.xml"), true);
                Assert.Equal(ConnectResult.Timeout, w.ConnectAndWait(g, "eduroam", 1500, out reason, out sub));
                Assert.Throws<UserError>(delegate { w.SetProfile(g, "<WLANProfile/>", false); });
            }
        }

        [Fact]
        public void SelfTestPassesAndCountsFailures()
        {
            // Run returns 0 and reports ALL OK on the default setup; pointing WLANAPI_STUB at the
            // missing folder yok makes it return 1.
            string report = Path.GetTempFileName();
            Assert.Equal(0, SelfTest.Run(report));
            Assert.Contains("ALL OK", File.ReadAllText(report));
            Environment.SetEnvironmentVariable("WLANAPI_STUB", Wlan + "/yok");
            Assert.Equal(1, SelfTest.Run(report));
        }

        [Fact]
        public void HintFollowsTypingAndGosterShowsPassword()
        {
            // The domain label follows the student or staff choice and empties once the username
            // holds its own @; ticking chkShow unmasks the password.
            OnForm(false, delegate(MainForm f)
            {
                Get<TextBox>(f, "txtUser").Text = "22012345";
                Assert.Equal("@mail.dralaro.edu.tr", Get<Label>(f, "lblDomain").Text);
                Assert.EndsWith("→ 22012345@mail.dralaro.edu.tr", Get<Label>(f, "lblHint").Text);
                Get<RadioButton>(f, "rbStaff").Checked = true;
                Assert.Equal("@dralaro.edu.tr", Get<Label>(f, "lblDomain").Text);
                Get<TextBox>(f, "txtUser").Text = "a@b.c";
                Assert.Equal("", Get<Label>(f, "lblDomain").Text);
                Get<CheckBox>(f, "chkShow").Checked = true;
                Assert.False(Get<TextBox>(f, "txtPass").UseSystemPasswordChar);
            });
        }

        [Fact]
        public void InputChecksStopBeforeSetup()
        {
            // Each pair must stop before the setup starts, leaving the status empty, and the
            // expected message boxes appear in the same order; the last case is a question
            // answered No by default, so it stops too.
            OnForm(false, delegate(MainForm f)
            {
                foreach (string[] c in new[] { new[] { "", "p" }, new[] { "ad soyad", "p" }, new[] { "ad@", "p" }, new[] { "1", "" }, new[] { "ad@dralaro.edu.tr", "p" } })
                    Assert.Equal("", Connect(f, c[0], c[1]));
            });
            Assert.Equal(new[] { "Kullanıcı adınızı yazın.", "Kullanıcı adı geçersiz: ad soyad@mail.dralaro.edu.tr", "Kullanıcı adı geçersiz: ad@", "Parolanızı yazın.",
                "Öğrenciler genellikle ogrencino@mail.dralaro.edu.tr kullanır.\n\n\"ad@dralaro.edu.tr\" ile devam edilsin mi?" }, Boxes);
        }

        [Fact]
        public void ClosingDuringSetupAsksFirst()
        {
            OnForm(false, delegate(MainForm f)
            {
                // busy is set by reflection to act as a running setup; the first Close is answered
                // No and keeps the form, the second Yes and disposes it. Answer goes back to No
                // because it is static and shared with later tests.
                f.GetType().GetField("busy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, true);
                f.Close();
                Assert.False(f.IsDisposed);
                Answer = DialogResult.Yes;
                f.Close();
                Answer = DialogResult.No;
                Assert.True(f.IsDisposed);
                Assert.Equal(new[] { "Kurulum sürüyor. Yine de kapatılsın mı?", "Kurulum sürüyor. Yine de kapatılsın mı?" }, Boxes);
            });
        }

        [Fact]
        public void KayitDosyasiOpensTheLog()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // A fake notepad.exe copies its first argument to Wlan/opened, showing which file the
            // link opens; PATH is put back afterwards.
            Environment.SetEnvironmentVariable("PATH", Fake("notepad.exe", "cp \"$1\" " + Wlan + "/opened"));
            Log.Write("kayit-testi");
            OnForm(false, delegate(MainForm f)
            {
                LinkLabel link = Get<LinkLabel>(f, "lnkLog");
                link.GetType().GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                // Pump waits, up to 20 s, until the fake program has written its copy.
                Pump(delegate { return File.Exists(Wlan + "/opened"); });
            });
            Environment.SetEnvironmentVariable("PATH", path);
            Assert.Contains("kayit-testi", File.ReadAllText(Wlan + "/opened"));
        }

        [Fact]
        public void StartedAsAdminRelaunchesOnceThroughExplorer()
        {
            // A fake explorer.exe records the argument it receives, and the settings key is
            // deleted first so no saved state from earlier tests takes part. The first run must
            // exit 0 after handing its own path over; the second is still running after 4 s and is
            // killed, giving -1.
            string path = Fake("explorer.exe", "echo \"$1\" > " + Wlan + "/handed");
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\EduroamConnect", false);
            Assert.Equal(0, Run("mono", Exe, path));
            Assert.Equal(Exe, File.ReadAllText(Wlan + "/handed").Trim());
            // The relaunched instance, within the 20 seconds, stays with its window open.
            Assert.Equal(-1, Run("mono", Exe, path, 4000));
        }

        [Fact]
        public void AdminHelperRemovesSecureW2AndAddsRoot()
        {
            SecureW2Stub("install");
            SetRoot(StoreLocation.LocalMachine, false);
            // The /yonetici-isleri argument runs the helper on its own; its exit code and both
            // effects are checked from outside.
            Assert.Equal(0, Run("mono", Exe + " /yonetici-isleri"));
            Assert.Equal(0, SecureW2.Count());
            Assert.True(HasRoot(StoreLocation.LocalMachine));
        }

        [Fact]
        public void WithoutAdminNothingIsRemovedAndTheRootGoesToTheUser()
        {
            SecureW2Stub("install");
            // Without admin rights Run only logs, so the entry stays. Certs.Ensure then puts the
            // root in the user store only, and the delegate it is given must be called exactly
            // once, as counted in onUi.
            SecureW2.Run(false, delegate(string m) { });
            Assert.Equal(1, SecureW2.Count());
            SetRoot(StoreLocation.LocalMachine, false);
            SetRoot(StoreLocation.CurrentUser, false);
            int onUi = 0;
            Assert.Equal("kullanıcı hesabınızın kök sertifikalarına eklendi.", Certs.Ensure(Cfg.Certs[0], false, delegate(Action a) { onUi++; a(); }));
            Assert.True(onUi == 1 && HasRoot(StoreLocation.CurrentUser) && !HasRoot(StoreLocation.LocalMachine));
        }
    }
}
