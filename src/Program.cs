/*
 * A Windows Forms uninstaller that removes a battery-checking app from the current user's profile.
 * The Paths helpers stop running copies of the app, locate its exe and remove the exe, the
 * per-user Run autostart value, the Uninstall registry entry and the settings folder. The desktop
 * reports folder is removed only when the user ticks a checkbox. Program.Main either runs those
 * steps without UI when given "/silent", or shows MainForm, whose Run method performs them and
 * reports any failures. In both paths the final step launches a hidden cmd.exe that deletes this
 * uninstaller after it exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelviMex.BatteryChecker.Uninstaller {

    /// <summary>
    /// Shared display strings, the exe and process names used to find and stop the app, and the
    /// colour palette used by the form.
    /// </summary>
    internal static class Brand {
        public const string AppName = "PC Doctor - Battery Checker";
        public const string ExeName = "BatteryChecker.exe";
        public const string ProcName = "BatteryChecker"; // process name (no .exe)
        public const string Phone = "000 555 0100";
        public const string Web = "repairshop.example";
        public static readonly Color Bg = Color.FromArgb(13, 13, 13);
        public static readonly Color Card = Color.FromArgb(26, 26, 26);
        public static readonly Color Line = Color.FromArgb(45, 45, 45);
        public static readonly Color Red = Color.FromArgb(227, 30, 36);
        public static readonly Color Text = Color.FromArgb(242, 242, 242);
        public static readonly Color Muted = Color.FromArgb(150, 150, 150);
        public static readonly Color Good = Color.FromArgb(63, 185, 80);
    }

    /// <summary>
    /// Static helpers for each removal step. Each one swallows exceptions and reports success as a
    /// bool, or as an empty string for a missing path, so callers can collect failures instead of
    /// aborting.
    /// </summary>
    internal static class Paths {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "PelviMexBatteryChecker";
        private const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelviMexBatteryChecker";

        public static string ConfigDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      @"PC Doctor\BatteryChecker"); }
        }
        public static string ReportsDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                      "PC Doctor - Izveštaji"); }
        }
        // Where the app + this uninstaller live: next to our own exe first,
        // then fall back to the path the autostart value points at.
        public static string FindExe() {
            // Application.ExecutablePath is this uninstaller, so this looks for the app exe in the
            // same folder.
            string here = Path.Combine(
                Path.GetDirectoryName(Application.ExecutablePath), Brand.ExeName);
            if (File.Exists(here)) return here;

            // Any registry or parsing error lands in the empty catch and falls through to the ""
            // result.
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) {
                    if (k != null) {
                        object v = k.GetValue(RunValue);
                        if (v != null) {
                            // Quoted example: "\"C:\\A\\BatteryChecker.exe\" /min" finds the
                            // closing quote and keeps C:\A\BatteryChecker.exe. Unquoted example:
                            // C:\A\BatteryChecker.exe /min is cut at " /". An unquoted path with a
                            // space before a non-slash argument is kept whole and then fails
                            // File.Exists.
                            string s = v.ToString().Trim();
                            // strip quotes / trailing args
                            if (s.StartsWith("\"")) { int q = s.IndexOf('"', 1); if (q > 1) s = s.Substring(1, q - 1); }
                            else { int sp = s.IndexOf(" /"); if (sp > 0) s = s.Substring(0, sp); }
                            if (File.Exists(s)) return s;
                        }
                    }
                }
            } catch { }
            // Empty string means the app was not found; callers test it with IsNullOrEmpty and
            // skip deleting the exe.
            return "";
        }
        /// <summary>
        /// Deletes the Run value and then the Uninstall entry under HKCU. A missing Run key returns
        /// true straight away, before the Uninstall subtree step is reached. A failure deleting the
        /// subtree is ignored, so only errors opening keys or deleting the Run value produce false.
        /// </summary>
        public static bool RemoveAutostart() {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
                    if (k == null) return true;
                    if (k.GetValue(RunValue) != null) k.DeleteValue(RunValue, false);
                }
                // DeleteSubKeyTree with false does not throw when the subtree is already gone.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion", true))
                    if (k != null) { try { k.DeleteSubKeyTree(@"Uninstall\PelviMexBatteryChecker", false); } catch { } }
                return true;
            } catch { return false; }
        }
        // Stop any running copy of the app (e.g. live from the desktop), so
        // its exe isn't locked and its config isn't recreated on close.
        public static bool StopProgram() {
            // Stays true unless enumerating processes or stopping one of them throws. Zero
            // matching processes counts as success.
            bool ok = true;
            try {
                Process[] ps = Process.GetProcessesByName(Brand.ProcName);
                foreach (Process p in ps) {
                    try {
                        // First a polite close request, then Kill if the process is still running
                        // after 2.5 s, then up to 4 s for it to exit. A process without a main
                        // window skips straight to the kill path once the wait runs out.
                        try { p.CloseMainWindow(); if (!p.WaitForExit(2500)) p.Kill(); p.WaitForExit(4000); }
                        catch { ok = false; }
                    } finally { p.Dispose(); }
                }
            } catch { ok = false; }
            // Runs even when nothing was stopped, so every call waits at least 400 ms.
            Thread.Sleep(400);
            return ok;
        }

        /// <summary>
        /// A directory that does not exist counts as success. The true argument deletes it
        /// recursively with all its contents.
        /// </summary>
        public static bool DeleteDir(string dir) {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); return true; }
            catch { return false; }
        }
        /// <summary>
        /// Same contract as DeleteDir: success when the file is already absent, false only if the
        /// delete throws.
        /// </summary>
        public static bool DeleteFile(string file) {
            try { if (File.Exists(file)) File.Delete(file); return true; }
            catch { return false; }
        }

        // Remove ourselves after this process exits. Cannot delete yourself
        // while running.
        public static void SelfDelete(string alsoFolder) {
            // Errors starting cmd.exe are swallowed, so a failed self-delete leaves the
            // uninstaller on disk without any message.
            try {
                string self = Application.ExecutablePath;
                StringBuilder sb = new StringBuilder();
                // The three pings to localhost act as a delay of roughly two seconds, giving this
                // process time to exit so its exe is no longer locked when del runs.
                sb.Append("/c ping 127.0.0.1 -n 3 >nul & del /f /q \"").Append(self).Append("\"");
                // rmdir without /s only removes an empty folder. Because it follows del, the
                // folder goes only once the uninstaller itself is gone.
                if (!string.IsNullOrEmpty(alsoFolder))
                    sb.Append(" & rmdir \"").Append(alsoFolder).Append("\"");
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", sb.ToString());
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                Process.Start(psi);
            } catch { }
        }
    }

    /// <summary>
    /// Fixed-size dialog that lays out its controls top to bottom with a running _y cursor. After
    /// that it waits for the user to start Run or close the dialog.
    /// </summary>
    internal class MainForm : Form {
        /// <summary>
        /// _y is the next free vertical position, _margin is the outer padding, and _inner is the
        /// content width between the margins.
        /// </summary>
        private int _y, _margin, _inner;
        /// <summary>
        /// Scales a 96-DPI pixel value to the screen. At 144 DPI _dpi is 1.5, so S(22) returns 33.
        /// </summary>
        private int S(int px) { return (int)Math.Round(px * _dpi); }

        private readonly CheckBox _delReports = new CheckBox();
        private readonly Label _status = new Label();
        private readonly Button _go = new Button();
        private readonly Button _cancel = new Button();
        /// <summary>
        /// Set once in the constructor, before any call to S. Until then S uses a scale of 1.
        /// </summary>
        private float _dpi = 1f;

        public MainForm() {
            // DpiX / 96 gives the scale factor. Every S() call in the layout below depends on this
            // line running first.
            using (Graphics g = this.CreateGraphics()) _dpi = g.DpiX / 96f;

            this.Text = "Deinstalacija – Battery Checker";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            this.BackColor = Brand.Bg; this.ForeColor = Brand.Text;
            this.Font = new Font("Segoe UI", 9f);

            // At 96 DPI: margin 22, width 460, inner 460 - 44 = 416. The provisional height of 360
            // is replaced at the end once _y is known.
            _margin = S(22);
            int width = S(460);
            _inner = width - _margin * 2;
            ClientSize = new Size(width, S(360));
            _y = _margin;

            // Red PC DOCTOR wordmark
            Label wordmark = new Label();
            wordmark.Text = "PC DOCTOR";
            wordmark.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            wordmark.ForeColor = Brand.Red;
            wordmark.AutoSize = true;
            wordmark.Location = new Point(_margin, _y);
            Controls.Add(wordmark);
            // The bold font's line height advances the cursor, since an AutoSize label's Height
            // may not match it yet.
            _y += wordmark.Font.Height + S(2);
            Label sub = new Label();
            sub.Text = "Uklanjanje programa Battery Checker sa ovog računara";
            sub.ForeColor = Brand.Muted; sub.AutoSize = true;
            sub.MaximumSize = new Size(_inner, 0);
            sub.Location = new Point(_margin, _y);
            Controls.Add(sub);
            // MaximumSize with height 0 lets the AutoSize label wrap to _inner width and grow
            // taller, so its measured Height advances _y.
            _y += sub.Height + S(16);
            Panel line = new Panel();
            line.BackColor = Brand.Line; line.SetBounds(_margin, _y, _inner, 1);
            Controls.Add(line);
            _y += S(14);

            // What the uninstaller is about to remove
            string exe = Paths.FindExe();
            Item("Program " + Brand.ExeName + (string.IsNullOrEmpty(exe) ? " (nije pronađen, biće preskočen)" : ""));
            Item("Automatsko pokretanje sa Windowsom");
            Item(@"Podešavanja iz %AppData%\PC Doctor\BatteryChecker");

            _y += S(6);
            // Reports: off by default, they are client-facing documents.
            _delReports.Text = "Obriši i sačuvane izveštaje sa Desktopa";
            _delReports.Checked = false;
            _delReports.ForeColor = Brand.Text;
            _delReports.AutoSize = false;
            // Fixed height of one text line plus S(10), since AutoSize is off and the box spans
            // the full inner width.
            _delReports.SetBounds(_margin, _y, _inner, Font.Height + S(10));
            Controls.Add(_delReports);
            _y += _delReports.Height + S(2);
            Label hint = new Label();
            hint.Text = "Izveštaji su dokumenti za klijente i podrazumevano ostaju na Desktopu, u folderu „PC Doctor – Izveštaji\".";
            hint.Font = new Font("Segoe UI", 8.25f);
            hint.ForeColor = Brand.Muted; hint.AutoSize = true;
            hint.MaximumSize = new Size(_inner - S(4), 0);
            hint.Location = new Point(_margin + S(2), _y);
            Controls.Add(hint);

            // The status label starts empty, so only S(10) is reserved for it before the buttons.
            // Longer error text that wraps can grow downward into the button row.
            _y += hint.Height + S(18);
            _status.Text = ""; _status.ForeColor = Brand.Muted; _status.AutoSize = true;
            _status.MaximumSize = new Size(_inner, 0);
            _status.Location = new Point(_margin, _y);
            Controls.Add(_status);

            _y += S(10);
            // At 96 DPI with inner 416: Cancel sits at x = 22 + 416 - 140 = 298, and Uninstall at
            // x = 22 + 416 - 280 - 10 = 148, leaving a 10 px gap.
            int bw = S(140), bh = S(36);
            _go.Text = "Deinstaliraj"; Style(_go, true);
            _cancel.Text = "Odustani"; Style(_cancel, false);
            _cancel.SetBounds(_margin + _inner - bw, _y, bw, bh);
            _go.SetBounds(_margin + _inner - bw * 2 - S(10), _y, bw, bh);
            _go.Click += delegate { Run(); };
            _cancel.Click += delegate { Close(); };
            AcceptButton = _go; CancelButton = _cancel;

            // The final height is the cursor plus the button height plus a bottom margin, so the
            // dialog fits whatever the wrapped labels used.
            ClientSize = new Size(width, _y + bh + _margin);
        }

        /// <summary>
        /// Adds a red bullet and a wrapping text label indented S(16), then moves _y below the text
        /// label's height plus spacing.
        /// </summary>
        private void Item(string text) {
            Label b = new Label(); b.Text = "•"; b.ForeColor = Brand.Red; b.AutoSize = true;
            b.Location = new Point(_margin, _y); Controls.Add(b);
            Label l = new Label(); l.Text = text; l.ForeColor = Brand.Text; l.AutoSize = true;
            l.MaximumSize = new Size(_inner - S(16), 0);
            l.Location = new Point(_margin + S(16), _y); Controls.Add(l);
            _y += l.Height + S(8);
        }

        /// <summary>
        /// Primary buttons get red fill and bold text, secondary ones the card colour. The button
        /// is also added to Controls here, so callers do not add it again.
        /// </summary>
        private void Style(Button b, bool primary) {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = primary ? Brand.Red : Brand.Card;
            b.ForeColor = primary ? Color.White : Brand.Text;
            b.FlatAppearance.BorderColor = primary ? Brand.Red : Brand.Line;
            b.Font = new Font("Segoe UI", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular);
            b.Cursor = Cursors.Hand; b.UseVisualStyleBackColor = false;
            Controls.Add(b);
        }

        /// <summary>
        /// Performs the uninstall on the UI thread and collects a short label for each failed step.
        /// All steps run even if an earlier one fails.
        /// </summary>
        private void Run() {
            _go.Enabled = false; _cancel.Enabled = false;
            _status.ForeColor = Brand.Muted; _status.Text = "Uklanjam…";
            // Lets the disabled buttons and the status text repaint before the blocking work
            // below, which includes StopProgram's waits.
            Application.DoEvents();

            List<string> issues = new List<string>();

            // Stopping comes first so the exe is not locked during deletion and a running copy
            // cannot write its settings folder again when it closes.
            if (!Paths.StopProgram()) issues.Add("program nije mogao da se zaustavi");
            // Must run before RemoveAutostart, because FindExe's fallback reads the Run value that
            // RemoveAutostart deletes.
            string exe = Paths.FindExe();
            if (!Paths.RemoveAutostart()) issues.Add("automatsko pokretanje");

            // Stays empty when the app was not found, which later disables removal of the folder.
            string exeDir = "";
            if (!string.IsNullOrEmpty(exe)) {
                exeDir = Path.GetDirectoryName(exe);
                if (!Paths.DeleteFile(exe)) issues.Add(Brand.ExeName);
            }
            // A missing settings folder counts as success and adds no issue.
            if (!Paths.DeleteDir(Paths.ConfigDir)) issues.Add("podešavanja");
            if (_delReports.Checked && !Paths.DeleteDir(Paths.ReportsDir)) issues.Add("folder sa izveštajima");

            if (issues.Count == 0) {
                _status.ForeColor = Brand.Good;
                _status.Text = "Battery Checker je uklonjen sa ovog računara.";
                _cancel.Text = "Zatvori"; _cancel.Enabled = true; _go.Visible = false;
                // remove own folder too if only this uninstaller is left in it
                bool folderNowEmpty = false;
                try {
                    // At most one file remains when only this uninstaller is left, because the app
                    // exe was already deleted above. Any IO error leaves the flag false.
                    folderNowEmpty = !string.IsNullOrEmpty(exeDir)
                        && Directory.Exists(exeDir)
                        && Directory.GetFiles(exeDir).Length <= 1
                        && Directory.GetDirectories(exeDir).Length == 0;
                } catch { }
                // Runs only on full success. The form stays open with a Close button while the
                // hidden cmd waits for this process to exit.
                Paths.SelfDelete(folderNowEmpty ? exeDir : "");
            } else {
                _status.ForeColor = Brand.Red;
                _status.Text = "Nije uklonjeno: " + string.Join(", ", issues.ToArray()) +
                    ". Zatvorite program ako radi, pa pokrenite deinstaler ponovo. " +
                    "Ako je instaliran u Program Files, pokrenite ga desnim klikom kao administrator.";
                // Uninstall is re-enabled so the user can retry. Every step runs again, and steps
                // that already succeeded report success on an absent file, folder or registry
                // value.
                _cancel.Text = "Zatvori"; _cancel.Enabled = true; _go.Enabled = true;
            }
        }

        /// <summary>
        /// Draws a 3 px red stripe across the top edge on every repaint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (Pen p = new Pen(Brand.Red, 3f))
                e.Graphics.DrawLine(p, 0, 1, ClientSize.Width, 1);
        }
    }

    /// <summary>
    /// Entry point. A "/silent" argument anywhere in the list chooses the unattended path;
    /// otherwise the dialog is shown.
    /// </summary>
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The installer's silent-uninstall mode (runs without asking).
            foreach (string a in args)
                if (string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase)) {
                    // Same order as MainForm.Run, including finding the exe before the Run value
                    // is removed. Results are ignored, the reports folder is never deleted, and
                    // SelfDelete gets "" so the app folder is always left in place.
                    Paths.StopProgram();
                    string exe = Paths.FindExe();
                    Paths.RemoveAutostart();
                    if (!string.IsNullOrEmpty(exe)) Paths.DeleteFile(exe);
                    Paths.DeleteDir(Paths.ConfigDir);
                    Paths.SelfDelete("");
                    return;
                }
            Application.Run(new MainForm());
        }
    }
}
