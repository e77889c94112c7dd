/*
 * Finds installed programs whose display name contains SecureW2, in both the native and the 32-bit
 * uninstall lists, and removes them silently. Entries rebuilds the list from the registry on every
 * call, so Count after Run shows what is really left. Run needs admin rights; without them it only
 * logs each entry. Each uninstall gets a quiet command from Quiet and is split into program and
 * arguments by StartInfo. It then runs hidden for up to five minutes, and its outcome is reported
 * through say and the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;

namespace EduroamConnect
{
    // ---------------------------------------------------------------- eski SecureW2
    internal static class SecureW2
    {
        // Windows' installed-programs list, native and 32-bit.
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };

        public static int Count()
        {
            return Entries().Count;
        }

        public static void Run(bool admin, Action<string> say)
        {
            foreach (KeyValuePair<string, string> e in Entries())
            {
                if (!admin)
                {
                    Log.Write("securew2 kaldirmak icin yonetici gerekli: " + e.Key);
                    continue;
                }
                say(e.Key + " kaldırılıyor...");
                Log.Write("securew2 kaldiriliyor: " + e.Key + " komut=" + e.Value);
                try
                {
                    if (e.Value == null) throw new InvalidOperationException("kaldırma komutu yok");
                    using (Process p = Process.Start(StartInfo(e.Value)))
                    {
                        // 300000 ms is five minutes; an uninstaller still running then is reported
                        // as not removed.
                        bool ended = p.WaitForExit(300000);
                        Log.Write("securew2 kaldirici " + (ended ? "bitti kod=" + p.ExitCode : "zaman asimi"));
                        say(e.Key + (ended && p.ExitCode == 0 ? " kaldırıldı." : " kaldırılamadı."));
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("securew2 kaldirma HATA " + ex.Message);
                    say(e.Key + " kaldırılamadı: " + ex.Message);
                }
            }
        }

        // DisplayName and the quiet uninstall command of each entry whose name holds SecureW2.
        private static List<KeyValuePair<string, string>> Entries()
        {
            List<KeyValuePair<string, string>> found = new List<KeyValuePair<string, string>>();
            // The 64-bit view is opened explicitly so the native key is not redirected to
            // WOW6432Node in a 32-bit process, and both paths are read as written.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                foreach (string path in UninstallKeys)
                {
                    using (RegistryKey list = hklm.OpenSubKey(path))
                    {
                        if (list == null) continue;
                        foreach (string name in list.GetSubKeyNames())
                        {
                            using (RegistryKey k = list.OpenSubKey(name))
                            {
                                // k is null when a subkey vanishes between listing and opening;
                                // such entries are skipped.
                                string display = k == null ? null : k.GetValue("DisplayName") as string;
                                if (display != null && display.IndexOf("SecureW2", StringComparison.OrdinalIgnoreCase) >= 0)
                                    found.Add(new KeyValuePair<string, string>(display, Quiet(k)));
                            }
                        }
                    }
                }
            }
            return found;
        }

        private static string Quiet(RegistryKey k)
        {
            string quiet = k.GetValue("QuietUninstallString") as string;
            string cmd = k.GetValue("UninstallString") as string;
            // A vendor quiet command is used as is; with neither value the entry gets null, and
            // Run reports it as not removable.
            if (quiet != null || cmd == null) return quiet;
            // Windows Installer entries are silenced with /qn, the others taken as NSIS uninstallers with /S.
            return cmd.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0 ? cmd.Replace("/I", "/X") + " /qn" : cmd + " /S";
        }

        // Splits a command line into the program, quoted or up to ".exe" or the first space, and its arguments.
        private static ProcessStartInfo StartInfo(string cmd)
        {
            cmd = cmd.Trim();
            int exe = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            int end = cmd.StartsWith("\"") ? cmd.IndexOf('"', 1) + 1 : exe >= 0 ? exe + 4 : cmd.IndexOf(' ');
            if (end <= 0) end = cmd.Length;
            ProcessStartInfo psi = new ProcessStartInfo(cmd.Substring(0, end).Trim('"'), cmd.Substring(end).Trim());
            // UseShellExecute false is needed for CreateNoWindow to apply, and it starts the file
            // directly without shell associations.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            return psi;
        }
    }
}
