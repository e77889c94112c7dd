/*
 * A Windows Forms tool that takes an eduroam account name and password and then, on a background
 * thread, makes the machine ready to connect. It checks for an old SecureW2 install and missing
 * root certificates, installs the eduroam Wi-Fi profile and EAP credentials on every wireless
 * interface, and tries to connect. Main picks one of three modes from the command line: an
 * elevated helper that only does the machine-wide tasks, a self test that writes a report, or the
 * window. The worker and the window share the busy flag and the controls, and the worker reaches
 * the controls only through Say, SetStatus and a final BeginInvoke. If started elevated, the
 * window relaunches itself unelevated and later asks for elevation only through the helper
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace EduroamConnect
{
    // ---------------------------------------------------------------- ana pencere
    internal class MainForm : Form
    {
        /// <summary>
        /// Brand colour for the button, the domain suffix and Info status text; SetBusy puts the
        /// button back to it.
        /// </summary>
        static readonly Color Navy = Color.FromArgb(0, 60, 120);

        private RadioButton rbStudent, rbStaff;
        private TextBox txtUser, txtPass;
        private Label lblDomain, lblHint, lblStatus, lblMode;
        private CheckBox chkShow;
        private Button btnConnect;
        private ProgressBar progress;
        private RichTextBox rtb;
        private LinkLabel lnkLog;
        /// <summary>
        /// Whether this process had admin rights at startup. Worker uses it to choose between doing
        /// the machine-wide steps here or through the helper process, and the footer text depends
        /// on it.
        /// </summary>
        private readonly bool admin;
        /// <summary>
        /// True while Worker runs and changed only through SetBusy on the UI thread. It blocks a
        /// second StartConnect and triggers the close confirmation.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Order matters: BuildUi must create the controls before LoadSettings writes into them.
        /// UpdateDomainLabel runs last so the suffix matches the restored account type even when no
        /// user name was loaded.
        /// </summary>
        public MainForm(bool admin)
        {
            this.admin = admin;
            BuildUi();
            LoadSettings();
            UpdateDomainLabel();
        }

        /// <summary>
        /// Adds an auto-sized label to the form and returns it, so callers can keep a reference
        /// (lblDomain, lblHint, lblStatus) or ignore it for fixed captions.
        /// </summary>
        private Label MkLabel(string text, int x, int y, float size, FontStyle style, Color color)
        {
            Label l = new Label();
            l.Text = text;
            l.AutoSize = true;
            l.Location = new Point(x, y);
            l.Font = new Font("Segoe UI", size, style);
            l.ForeColor = color;
            Controls.Add(l);
            return l;
        }

        private void BuildUi()
        {
            // Layout is suspended while every control is added and resumed with PerformLayout at
            // the end.
            SuspendLayout();
            Text = "eduroam Bağlan - Başkent Üniversitesi";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(420, 600);

            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            HeaderPanel header = new HeaderPanel();
            header.Location = new Point(0, 0);
            header.Size = new Size(420, 100);
            Controls.Add(header);

            Color textColor = Color.FromArgb(40, 40, 40);
            Color hintColor = Color.FromArgb(110, 110, 110);

            MkLabel("Hesap türü", 24, 116, 9F, FontStyle.Bold, textColor);
            rbStudent = new RadioButton { Text = "Öğrenci", Location = new Point(26, 138), AutoSize = true, Checked = true };
            rbStaff = new RadioButton { Text = "Personel", Location = new Point(130, 138), AutoSize = true };
            // Only rbStudent is hooked. Both buttons share the form as container, so choosing
            // rbStaff unchecks rbStudent and this handler still fires.
            rbStudent.CheckedChanged += delegate { UpdateDomainLabel(); };
            Controls.Add(rbStudent);
            Controls.Add(rbStaff);

            MkLabel("Kullanıcı adı", 24, 172, 9F, FontStyle.Bold, textColor);
            txtUser = new TextBox { Location = new Point(24, 194), Width = 196, Font = new Font("Segoe UI", 10.5F) };
            txtUser.TextChanged += delegate { UpdateDomainLabel(); };
            Controls.Add(txtUser);
            // Shows the suffix that FullUser will append; UpdateDomainLabel fills it in.
            lblDomain = MkLabel("", 222, 198, 10F, FontStyle.Regular, Navy);
            lblHint = MkLabel("", 24, 224, 8.25F, FontStyle.Regular, hintColor);

            MkLabel("Parola (e-posta parolanız)", 24, 252, 9F, FontStyle.Bold, textColor);
            txtPass = new TextBox { Location = new Point(24, 274), Width = 290, Font = new Font("Segoe UI", 10.5F), UseSystemPasswordChar = true };
            Controls.Add(txtPass);
            chkShow = new CheckBox { Text = "Göster", Location = new Point(324, 278), AutoSize = true };
            chkShow.CheckedChanged += delegate { txtPass.UseSystemPasswordChar = !chkShow.Checked; };
            Controls.Add(chkShow);

            btnConnect = new Button();
            btnConnect.Text = "Bağlan";
            btnConnect.Location = new Point(24, 318);
            btnConnect.Size = new Size(372, 42);
            btnConnect.FlatStyle = FlatStyle.Flat;
            btnConnect.BackColor = Navy;
            btnConnect.ForeColor = Color.White;
            btnConnect.Font = new Font("Segoe UI Semibold", 11F);
            btnConnect.Cursor = Cursors.Hand;
            btnConnect.FlatAppearance.BorderSize = 0;
            btnConnect.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 84, 160);
            btnConnect.UseVisualStyleBackColor = false;
            // Setting AcceptButton below makes Enter reach StartConnect too, so its busy check
            // covers both paths.
            btnConnect.Click += delegate { StartConnect(); };
            Controls.Add(btnConnect);
            AcceptButton = btnConnect;

            progress = new ProgressBar();
            progress.Location = new Point(24, 366);
            progress.Size = new Size(372, 5);
            // A marquee bar has no value to track; it only shows activity while SetBusy keeps it
            // visible.
            progress.Style = ProgressBarStyle.Marquee;
            progress.MarqueeAnimationSpeed = 25;
            progress.Visible = false;
            Controls.Add(progress);

            lblStatus = MkLabel("", 24, 378, 10.5F, FontStyle.Bold, textColor);
            // AutoSize is turned off so a long status text is clipped to the fixed width instead
            // of widening the label.
            lblStatus.AutoSize = false;
            lblStatus.Size = new Size(372, 24);

            rtb = new RichTextBox();
            rtb.Location = new Point(24, 404);
            rtb.Size = new Size(372, 160);
            rtb.ReadOnly = true;
            rtb.BorderStyle = BorderStyle.FixedSingle;
            rtb.BackColor = Color.FromArgb(247, 248, 250);
            rtb.Font = new Font("Segoe UI", 8.75F);
            rtb.ScrollBars = RichTextBoxScrollBars.Vertical;
            rtb.TabStop = false;
            rtb.DetectUrls = false;
            Controls.Add(rtb);

            lblMode = MkLabel(admin ? "Yönetici olarak açık – normal açmanız önerilir" : "v1.2", 24, 572, 8.25F, FontStyle.Regular, hintColor);
            lnkLog = new LinkLabel();
            lnkLog.Text = "Kayıt dosyası";
            lnkLog.AutoSize = true;
            lnkLog.Location = new Point(320, 572);
            lnkLog.Font = new Font("Segoe UI", 8.25F);
            // Opens the log file in Notepad; any failure to start it is ignored.
            lnkLog.LinkClicked += delegate { try { Process.Start("notepad.exe", "\"" + Log.FilePath + "\""); } catch {} };
            Controls.Add(lnkLog);

            // Positions are designed at 96 DPI and scaled to the screen's DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ResumeLayout(false);
            PerformLayout();

            // Runs on the creating thread before the form is shown, so Say writes directly without
            // marshalling.
            Say("Kullanıcı adınızı ve e-posta parolanızı girip \"Bağlan\"a basın.", Kind.Info);
        }

        /// <summary>
        /// Focus goes to the password box when LoadSettings has already restored a user name.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (txtUser.Text.Length > 0) txtPass.Focus(); else txtUser.Focus();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only when the user closes the window during setup; other close reasons pass
            // through. The worker is a background thread, so it does not keep the process alive
            // after closing.
            if (busy && e.CloseReason == CloseReason.UserClosing)
            {
                if (MessageBox.Show(this, "Kurulum sürüyor. Yine de kapatılsın mı?", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                }
            }
            base.OnFormClosing(e);
        }

        private void UpdateDomainLabel()
        {
            bool full = txtUser.Text.Contains("@");
            lblDomain.Text = full ? "" : (rbStudent.Checked ? "@mail.dralaro.edu.tr" : "@dralaro.edu.tr");
            lblHint.Text = rbStudent.Checked
                ? "Öğrenci numaranız (ör. 22012345) → " + (full ? txtUser.Text.Trim() : FullUser())
                : "E-posta adınız (ör. ad.soyad) → " + (full ? txtUser.Text.Trim() : FullUser());
            if (txtUser.Text.Trim().Length == 0)
                lblHint.Text = rbStudent.Checked ? "Öğrenci numaranız (ör. 22012345)" : "E-posta adınız (ör. ad.soyad)";
        }

        private string FullUser()
        {
            string u = txtUser.Text.Trim();
            if (u.Length == 0 || u.Contains("@")) return u;
            return u + (rbStudent.Checked ? "@mail.dralaro.edu.tr" : "@dralaro.edu.tr");
        }

        /// <summary>
        /// A missing key leaves the defaults in place, and registry errors are swallowed. Only the
        /// stored value "personel" selects staff; any other value keeps the student default.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\EduroamConnect"))
                {
                    if (k == null) return;
                    txtUser.Text = (k.GetValue("User") as string) ?? "";
                    string t = k.GetValue("Type") as string;
                    if (t == "personel") rbStaff.Checked = true;
                }
            }
            catch {}
        }

        /// <summary>
        /// Writes the trimmed user name and the type in the form LoadSettings reads back; the
        /// password is not stored here. Errors are ignored.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\EduroamConnect"))
                {
                    k.SetValue("User", txtUser.Text.Trim());
                    k.SetValue("Type", rbStudent.Checked ? "ogrenci" : "personel");
                }
            }
            catch {}
        }

        // ---------------------------------------------------------------- günlük
        private void Say(string msg, Kind kind)
        {
            // Worker threads call this. BeginInvoke queues the call without blocking the worker,
            // and messages still appear in the order they were posted.
            if (InvokeRequired) { BeginInvoke(new Action<string, Kind>(Say), msg, kind); return; }
            Color c;
            string bullet;
            switch (kind)
            {
                case Kind.Ok:    c = Color.FromArgb(16, 124, 16);   bullet = "✔ "; break;
                case Kind.Warn:  c = Color.FromArgb(176, 106, 0);   bullet = "! "; break;
                case Kind.Error: c = Color.FromArgb(196, 30, 30);   bullet = "✖ "; break;
                default:         c = Color.FromArgb(60, 60, 60);    bullet = "• "; break;
            }
            // The caret moves to the end with an empty selection, so the colour applies only to
            // the appended text.
            rtb.SelectionStart = rtb.TextLength;
            rtb.SelectionLength = 0;
            rtb.SelectionColor = c;
            // A newline is added only between entries, so the first entry has no leading blank
            // line.
            rtb.AppendText((rtb.TextLength > 0 ? "\n" : "") + bullet + msg);
            rtb.ScrollToCaret();
        }

        private void SetStatus(string msg, Kind kind)
        {
            // Same marshalling as Say. Info, and any other kind, uses the navy colour.
            if (InvokeRequired) { BeginInvoke(new Action<string, Kind>(SetStatus), msg, kind); return; }
            lblStatus.Text = msg;
            lblStatus.ForeColor = kind == Kind.Error ? Color.FromArgb(196, 30, 30)
                                : kind == Kind.Ok    ? Color.FromArgb(16, 124, 16)
                                : kind == Kind.Warn  ? Color.FromArgb(176, 106, 0) : Navy;
        }

        /// <summary>
        /// Touches controls directly, so callers must be on the UI thread: StartConnect, or the
        /// BeginInvoke in Worker's finally block.
        /// </summary>
        private void SetBusy(bool on)
        {
            busy = on;
            progress.Visible = on;
            btnConnect.Enabled = !on;
            btnConnect.Text = on ? "Bağlanıyor..." : "Bağlan";
            btnConnect.BackColor = on ? Color.FromArgb(120, 140, 165) : Navy;
            txtUser.Enabled = txtPass.Enabled = rbStudent.Enabled = rbStaff.Enabled = !on;
        }

        // ---------------------------------------------------------------- bağlan
        private void StartConnect()
        {
            // Checks are done on the full login from FullUser, so the validation sees the appended
            // domain.
            if (busy) return;
            string user = FullUser();
            string pass = txtPass.Text;

            if (user.Length == 0) { MessageBox.Show(this, "Kullanıcı adınızı yazın.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); txtUser.Focus(); return; }
            // Rejects spaces and logins such as "@x" or "abc@".
            if (user.Contains(" ") || user.StartsWith("@") || user.EndsWith("@")) { MessageBox.Show(this, "Kullanıcı adı geçersiz: " + user, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); txtUser.Focus(); return; }
            if (pass.Length == 0) { MessageBox.Show(this, "Parolanızı yazın.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); txtPass.Focus(); return; }
            // Asks only when a student login uses the staff domain; answering No returns before
            // anything is saved.
            if (rbStudent.Checked && user.EndsWith("@dralaro.edu.tr", StringComparison.OrdinalIgnoreCase)
                && !user.EndsWith("@mail.dralaro.edu.tr", StringComparison.OrdinalIgnoreCase))
            {
                if (MessageBox.Show(this,
                    "Öğrenciler genellikle ogrencino@mail.dralaro.edu.tr kullanır.\n\n\"" + user + "\" ile devam edilsin mi?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }

            // Settings are saved only after validation passes, and the log pane is cleared before
            // the new run starts.
            SaveSettings();
            rtb.Clear();
            SetBusy(true);
            SetStatus("Kuruluyor...", Kind.Info);
            // User and password are captured as locals, so the worker never reads the text boxes.
            new Thread(delegate() { Worker(user, pass); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Starts as Error with "Bağlanamadı". Every path ends in finally, which logs the result
        /// and hands it back to the window. Steps run in order: legacy software and certificates,
        /// certificate check, profile and credentials on each interface, then scan and connect.
        /// </summary>
        private void Worker(string user, string pass)
        {
            Kind kind = Kind.Error;
            string result = "Bağlanamadı";
            // Records mode, Windows user and eduroam login; the password is not logged.
            Log.Write("---- basla mod=" + (admin ? "yonetici" : "kullanici") + " winuser=" + Environment.UserName + " eduroam=" + user);

            try
            {
                // 1) Eski SecureW2: yalnızca varsa kaldır. Yönetici ise doğrudan,
                //    değilse yönetici yardımcı sürecini başlatıyoruz.
                Say("Eski SecureW2 ve kök sertifikalar kontrol ediliyor...", Kind.Info);
                // These two counts decide whether any machine-wide work is needed at all.
                int sw = SecureW2.Count();
                int missing = 0;
                foreach (CertSpec c in Cfg.Certs) if (!Certs.Installed(c)) missing++;
                Log.Write("sw2=" + sw + " eksik_kok=" + missing);

                if (sw > 0 || missing > 0)
                {
                    if (admin)
                    {
                        // When already elevated, the work runs here and its progress messages go
                        // to the log pane.
                        SecureW2.Run(true, delegate(string m) { Say(m, Kind.Info); });
                        Certs.AddMissingToMachine();
                    }
                    else
                    {
                        Say("Yönetici izni isteniyor; açılan pencerede \"Evet\" deyin.", Kind.Info);
                        // RunAdminHelper returns true once the helper has started, even if it
                        // later fails or times out. It returns false only when elevation is
                        // refused or the start fails.
                        if (!Program.RunAdminHelper()) Say("Yönetici izni verilmedi; kullanıcı modunda devam ediliyor.", Kind.Warn);
                    }
                }
                // Counts again after either path, so the message reflects the real state rather
                // than whether the helper was launched.
                if (SecureW2.Count() == 0) Say("SecureW2 sorunu yok.", Kind.Ok);
                else Say("Eski SecureW2 kaldırılamadı (bağlantıyı bozabilir). Ayarlar > Uygulamalar'dan kaldırın.", Kind.Warn);

                // 2) Kök sertifikaları
                foreach (CertSpec c in Cfg.Certs)
                {
                    // Ensure receives the admin flag and a callback that runs an Action
                    // synchronously on the UI thread through Invoke, blocking the worker until it
                    // returns. The returned verdict is always shown as Ok.
                    string verdict = Certs.Ensure(c, admin, delegate(Action a) { Invoke(a); });
                    Say(c.Name + ": " + verdict, Kind.Ok);
                }

                // 3) Profil + kimlik bilgileri (tüm arayüzlere)
                Say("eduroam Wi-Fi profili kuruluyor...", Kind.Info);
                using (WlanClient wlan = new WlanClient())
                {
                    List<WlanIf> ifs = wlan.GetInterfaces();
                    // Thrown as UserError, so the catch below shows this text as it is.
                    if (ifs.Count == 0)
                        throw new UserError("Wi-Fi adaptörü bulunamadı. Wi-Fi açık mı? (Uçak modu kapalı olmalı)");

                    string profXml = Res.Text("profile.xml");
                    // The credential XML is built once and reused for every interface.
                    string eapXml = EapXml.TtlsUser(user, pass);
                    bool savedUsers = true;

                    foreach (WlanIf wi in ifs)
                    {
                        Log.Write("arayuz " + wi.Description + " durum=" + wi.State);
                        // DeleteProfile is called up to three times and stops as soon as it
                        // returns false, clearing any earlier eduroam profiles first.
                        for (int i = 0; i < 3 && wlan.DeleteProfile(wi.Guid, "eduroam"); i++) { }
                        // true asks for an all-user profile. Only a UserError triggers the
                        // per-user retry; other exceptions reach the general catch.
                        try { wlan.SetProfile(wi.Guid, profXml, true); }
                        catch (UserError ue)
                        {
                            // Servis tüm-kullanıcı kaydını reddederse kullanıcıya özel kaydet.
                            Log.Write("tum-kullanici profil olmadi, kullaniciya ozel deneniyor: " + ue.Message);
                            wlan.SetProfile(wi.Guid, profXml, false);
                            savedUsers = false;
                        }
                        int rc = wlan.SetEapUserData(wi.Guid, "eduroam", eapXml);
                        // A non-zero code is logged with its Win32 text and turns the summary into
                        // a warning that Windows will ask for credentials.
                        if (rc != 0) { savedUsers = false; Log.Write("kimlik HATA " + Util.Win32Msg(rc)); }
                    }

                    Say("eduroam profili kuruldu.", Kind.Ok);
                    if (savedUsers) Say("Kullanıcı bilgileri Windows'a kaydedildi.", Kind.Ok);
                    else Say("Kullanıcı bilgileri kaydedilemedi; Windows bağlanırken soracak.", Kind.Warn);

                    // 4) Bağlan
                    WlanIf active = ifs[0];
                    Say("eduroam ağı aranıyor...", Kind.Info);
                    wlan.Scan(active.Guid, 6000);
                    // Only an explicit false counts as out of range. A null, meaning unknown,
                    // still goes on to the connect attempt.
                    bool? visible = wlan.IsSsidVisible(active.Guid, "eduroam");
                    if (visible == false)
                    {
                        kind = Kind.Warn; result = "Kuruldu – eduroam menzilde değil";
                        Say("eduroam ağı şu an görünmüyor. Kurulum tamamlandı; eduroam olan bir yere gelince otomatik bağlanacaksınız.", Kind.Warn);
                    }
                    else
                    {
                        Say("Bağlanılıyor: " + user, Kind.Info);
                        uint reason, sub;
                        // Waits up to 90000 ms, matching the 90 seconds named in the timeout
                        // message.
                        ConnectResult cr = wlan.ConnectAndWait(active.Guid, "eduroam", 90000, out reason, out sub);
                        if (cr == ConnectResult.Connected) { kind = Kind.Ok; result = "BAĞLANDI ✔"; Say("eduroam'a bağlandınız. Bundan sonra otomatik bağlanacak.", Kind.Ok); }
                        else if (cr == ConnectResult.Timeout) { kind = Kind.Warn; result = "Sonuç alınamadı"; Say("90 saniyede yanıt gelmedi. Sağ alttaki Wi-Fi listesinden eduroam'ı kontrol edin.", Kind.Warn); }
                        else if (sub == 0x50005u)
                        {
                            result = "Kullanıcı adı veya parola hatalı";
                            Say("Üniversite sunucusu kullanıcı adı/parolayı reddetti.", Kind.Error);
                            Say("Kullanıcı adı ve parolayı kontrol edip tekrar deneyin.", Kind.Info);
                            Say("Öğrenci: ogrencino@mail.dralaro.edu.tr   Personel: ad@dralaro.edu.tr", Kind.Info);
                        }
                        else
                        {
                            result = "Bağlanamadı";
                            // Shows the reason text and appends the sub-code in hex only when it
                            // is non-zero.
                            Say("Bağlantı başarısız: " + WlanClient.ReasonText(reason) + (sub != 0 ? " / 802.1X 0x" + sub.ToString("X") : ""), Kind.Error);
                            Say("Kullanıcı adı ve parolayı kontrol edip tekrar deneyin.", Kind.Info);
                            Say("Öğrenci: ogrencino@mail.dralaro.edu.tr   Personel: ad@dralaro.edu.tr", Kind.Info);
                        }
                    }
                }
            }
            catch (UserError ex)
            {
                // A UserError carries text meant for the user and is shown as it is.
                Log.Write("HATA " + ex.Message);
                Say(ex.Message, Kind.Error);
                result = "Hata";
            }
            catch (Exception ex)
            {
                // Other exceptions are logged in full through ToString, but only their message is
                // shown.
                Log.Write("BEKLENMEYEN HATA " + ex);
                Say("Beklenmeyen hata: " + ex.Message, Kind.Error);
                result = "Hata";
            }
            finally
            {
                Log.Write("sonuc " + result);
                try
                {
                    // Wrapped in try because BeginInvoke throws once the window has closed and its
                    // handle is gone; that case is ignored.
                    BeginInvoke((Action)delegate
                    {
                        SetBusy(false);
                        SetStatus(result, kind);
                        // SetBusy(false) has just set the caption to "Bağlan"; success overrides
                        // it.
                        if (kind == Kind.Ok) btnConnect.Text = "Tekrar Bağlan";
                    });
                }
                catch {}
            }
        }
    }

    // ---------------------------------------------------------------- giriş
    internal static class Program
    {
        /// <summary>
        /// Marks the elevated helper instance. RunAdminHelper passes it, and Main checks for it
        /// before anything else.
        /// </summary>
        private const string AdminHelperArg = "/yonetici-isleri";

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            bool selftest = false;
            string selfOut = null;
            // The helper argument returns at once. "/selftest out.txt" turns on the self test with
            // the next argument as its report path; if no argument follows, no file is written.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == AdminHelperArg) return RunAdminTasks();
                if (args[i] == "/selftest")
                {
                    selftest = true;
                    if (i + 1 < args.Length) selfOut = args[i + 1];
                }
            }
            // The exit code is the self test's failure count.
            if (selftest) return SelfTest.Run(selfOut);

            bool admin = Util.IsAdmin();
            // If DeElevate relaunched the program, this elevated copy exits with 0. Otherwise,
            // after a recent relaunch or an error, it continues elevated with admin set.
            if (admin && DeElevate()) return 0;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(admin));
            return 0;
        }

        // Yönetici olarak çalışan örnek: gerekirse SecureW2'yi kaldır ve eksik
        // kök sertifikaları makine deposuna ekle.
        private static int RunAdminTasks()
        {
            // Runs with its own elevation state and discards progress messages, since this process
            // has no window. Any exception gives exit code 1.
            Log.Write("yardimci basladi admin=" + Util.IsAdmin());
            try
            {
                SecureW2.Run(Util.IsAdmin(), delegate(string m) { });
                Certs.AddMissingToMachine();
            }
            catch (Exception e)
            {
                Log.Write("yardimci HATA " + e.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// The runas verb with shell execute shows the Windows elevation prompt; a refusal throws
        /// and ends up in the catch as false. The calling worker thread is blocked for up to 600000
        /// ms while the helper runs. A timeout is only logged, and the method still returns true.
        /// </summary>
        public static bool RunAdminHelper()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, AdminHelperArg);
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return false;
                    if (!p.WaitForExit(600000)) Log.Write("yardimci zaman asimi");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Write("yardimci baslatilamadi: " + e.Message);
                return false;
            }
        }

        // Yönetici olarak başlatıldıysak uygulamayı normal kullanıcı olarak
        // yeniden başlat. Döngüyü 20 sn'lik bir kayıt anahtarıyla önlüyoruz.
        private static bool DeElevate()
        {
            // Stores the current UTC ticks as a QWord. If a stored value is less than 20 seconds
            // old, it returns false so the relaunched copy stays running. For example, a mark
            // written at T is seen by the new copy at T+3 s, which then runs elevated instead of
            // relaunching again. Otherwise it starts the program through explorer.exe and returns
            // true so Main exits.
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\EduroamConnect"))
                {
                    object ticks = k.GetValue("DeElevateTicks");
                    long now = DateTime.UtcNow.Ticks;
                    if (ticks is long && (now - (long)ticks) < TimeSpan.FromSeconds(20).Ticks) return false;
                    k.SetValue("DeElevateTicks", now, Microsoft.Win32.RegistryValueKind.QWord);
                }
                Log.Write("yonetici olarak acildi; normal kullanici olarak yeniden baslatiliyor");
                Process.Start("explorer.exe", "\"" + Application.ExecutablePath + "\"");
                return true;
            }
            catch (Exception e)
            {
                Log.Write("de-elevate HATA " + e.Message);
                return false;
            }
        }
    }

    // ---------------------------------------------------------------- selftest
    internal static class SelfTest
    {
        /// <summary>
        /// Runs a chain of checks, each appending an OK or FAIL line and counting failures. It
        /// compares embedded certificate thumbprints with the configuration, parses profile.xml,
        /// and builds credential XML from values full of markup characters. It then lists WLAN
        /// interfaces and writes and removes a probe profile. An exception counts as one failure
        /// and skips the remaining checks.
        /// </summary>
        public static int Run(string outPath)
        {
            StringBuilder sb = new StringBuilder();
            int fails = 0;
            Action<bool, string> check = delegate(bool ok, string what)
            {
                sb.AppendLine((ok ? "OK   " : "FAIL ") + what);
                if (!ok) fails++;
            };

            try
            {
                foreach (CertSpec c in Cfg.Certs)
                {
                    var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Res.Bytes(c.Resource));
                    check.Invoke(string.Equals(cert.Thumbprint, c.Thumbprint, StringComparison.OrdinalIgnoreCase), "cert " + c.Resource + " " + cert.Subject);
                }

                string xml = Res.Text("profile.xml");
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                check.Invoke(xml.Contains("<name>eduroam</name>"), "profile.xml parse");

                string userXml = EapXml.TtlsUser("a<b&c@x", "p\"'<>&");
                var doc2 = new XmlDocument();
                doc2.LoadXml(userXml);
                // The password is found unchanged in InnerText only if the markup characters were
                // escaped on the way in.
                check.Invoke(doc2.InnerText.Contains("p\"'<>&"), "eap user xml escape");

                using (WlanClient w = new WlanClient())
                {
                    var ifs = w.GetInterfaces();
                    check.Invoke(true, "wlan open, interfaces=" + ifs.Count);
                    foreach (WlanIf i in ifs)
                    {
                        sb.AppendLine("     if " + i.Description + " state=" + i.State + " guid=" + i.Guid);
                        bool? vis = w.IsSsidVisible(i.Guid, "eduroam");
                        sb.AppendLine("     eduroam visible=" + (vis.HasValue ? vis.Value.ToString() : "?"));
                    }
                    if (ifs.Count > 0)
                    {
                        // Örnek profil yaz + hemen sil, sadece API çalışıyor mu?
                        int at = xml.IndexOf("<name>eduroam</name>");
                        // The probe copies profile.xml with the first eduroam name element
                        // renamed, so the real profile is not touched. If the element is missing,
                        // at is -1, Substring throws, and the catch records a failure.
                        string probe = xml.Substring(0, at) + "<name>eduroam-selftest</name>" + xml.Substring(at + "<name>eduroam</name>".Length);
                        w.SetProfile(ifs[0].Guid, probe, true);
                        int rc = w.SetEapUserData(ifs[0].Guid, "eduroam-selftest", EapXml.TtlsUser("test@dralaro.edu.tr", "x"));
                        w.DeleteProfile(ifs[0].Guid, "eduroam-selftest");
                        // The probe profile is deleted before the result is checked. The line
                        // records whether the process is 64-bit next to the return code.
                        check.Invoke(rc == 0, "eap user data kaydi rc=" + rc + " (64bit=" + Environment.Is64BitProcess + ")");
                    }
                }
                // Records the lookup text for one fixed reason code as a sample of ReasonText.
                sb.AppendLine("     reason 0x48000 => " + WlanClient.ReasonText(0x48000u));
                sb.AppendLine("     admin=" + Util.IsAdmin());
            }
            catch (Exception e)
            {
                check.Invoke(false, "exception " + e);
            }

            sb.AppendLine(fails == 0 ? "ALL OK" : fails + " FAIL");
            // The report is written only when a path was given; otherwise only the exit code
            // reports the result.
            if (outPath != null) File.WriteAllText(outPath, sb.ToString(), Encoding.UTF8);
            return fails;
        }
    }

    /// <summary>
    /// Outcome of WlanClient.ConnectAndWait. Worker treats anything other than Connected or Timeout
    /// as a failure and then looks at the sub-code.
    /// </summary>
    internal enum ConnectResult
    {
        Connected = 0,
        Failed = 1,
        Timeout = 2,
    }

    /// <summary>
    /// Severity passed to Say and SetStatus, choosing colour and bullet; Info is also the fallback
    /// style.
    /// </summary>
    internal enum Kind
    {
        Info = 0,
        Ok = 1,
        Warn = 2,
        Error = 3,
    }
}
