/*
 * Collects small shared helpers. Log appends timestamped lines, tagged with the process id, to one
 * temp file and never throws. Util tells whether the process runs elevated and turns Win32 codes
 * into text. UserError marks messages meant for the user, Res loads embedded resources as bytes or
 * UTF-8 text, and HeaderPanel paints the window's blue title band.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace EduroamConnect
{
    // ---------------------------------------------------------------- kayıt dosyası
    internal static class Log
    {
        public static readonly string FilePath = Path.Combine(Path.GetTempPath(), "EduroamConnect.log");
        /// <summary>
        /// Serializes writes from threads of this process; other processes rely on the file's
        /// shared access instead.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Builds the whole line, newline included, before taking the lock, so only the append
        /// itself is serialized; any failure, such as an unwritable file, is swallowed so logging
        /// never breaks the caller.
        /// </summary>
        public static void Write(string msg)
        {
            try
            {
                // Each line is local time as yyyy-MM-dd HH:mm:ss, the process id in brackets, then
                // the message, which separates lines from the window and from a second process
                // writing the same file.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + System.Diagnostics.Process.GetCurrentProcess().Id + "] " + msg + Environment.NewLine;
                byte[] data = Encoding.UTF8.GetBytes(line);
                lock (Gate)
                {
                    // Shared access lets the elevated helper process append while the window has it open.
                    using (FileStream fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        fs.Write(data, 0, data.Length);
                }
            }
            catch {}
        }
    }

    // ---------------------------------------------------------------- yardımcılar
    internal static class Util
    {
        /// <summary>
        /// True only when the current token holds the Administrators role; under UAC an
        /// administrator's unelevated process gets false.
        /// </summary>
        public static bool IsAdmin()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Gives the system text for the code followed by the number in parentheses, so code 2
        /// yields that text then " (2)".
        /// </summary>
        public static string Win32Msg(int code)
        {
            return new Win32Exception(code).Message + " (" + code + ")";
        }
    }

    // The worker shows the message of this exception to the user as it is.
    internal class UserError : Exception
    {
        public UserError(string message) : base(message) {}
    }

    // ---------------------------------------------------------------- gömülü dosyalar
    internal static class Res
    {
        /// <summary>
        /// The name must be the full manifest resource name; a missing resource raises
        /// FileNotFoundException rather than returning null.
        /// </summary>
        public static byte[] Bytes(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new FileNotFoundException("Gömülü dosya yok: " + name);
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static string Text(string name)
        {
            return Encoding.UTF8.GetString(Bytes(name));
        }
    }

    // ---------------------------------------------------------------- başlık
    internal class HeaderPanel : Panel
    {
        public HeaderPanel()
        {
            BackColor = Color.FromArgb(0, 60, 120);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Font big = new Font("Segoe UI", 22F, FontStyle.Bold))
            using (Font small = new Font("Segoe UI", 10F))
            {
                e.Graphics.DrawString("eduroam", big, Brushes.White, 22, 14);
                e.Graphics.DrawString("Başkent Üniversitesi – kablosuz ağ kurulumu", small, Brushes.White, 26, 62);
            }
        }
    }
}
