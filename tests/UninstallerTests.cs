/*
 * These xUnit tests build a fake install, show MainForm, click its buttons and then check the
 * registry, the files and the copied process. The constructor runs before each test and Dispose
 * runs after it. All tests share the same HKCU keys, ConfigDir and ReportsDir, so the assembly
 * attribute turns off parallel runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelviMex.BatteryChecker.Uninstaller.Tests {

    /// <summary>
    /// Each test lays out a fake install: a copy of /bin/sleep named Brand.ExeName, running, the Run
    /// value pointing at it, the Uninstall key, and a file in ConfigDir and in ReportsDir.
    /// Run with a fresh HOME (README), so Mono's HKCU and folders are the test's own.
    /// </summary>
    public class UninstallerTests : IDisposable {
        /// <summary>
        /// Reads a private const from Paths through reflection, so the tests write the same
        /// registry paths the uninstaller reads. GetRawConstantValue works only on const fields.
        /// </summary>
        private static string Key(string name) {
            return (string)typeof(Paths).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        }
        private static readonly string RunKey = Key("RunKey"), RunValue = Key("RunValue"), UninstKey = Key("UninstKey");

        /// <summary>
        /// Each test instance gets its own random temp folder, which Dispose deletes recursively.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string _exe;
        private readonly Process _app;

        public UninstallerTests() {
            _exe = Path.Combine(_dir, Brand.ExeName);
            // The copy of sleep runs under Brand.ExeName, and the uninstall tests later expect
            // that process to have exited.
            File.Copy("/bin/sleep", _exe);
            // The argument 60 keeps the process alive for a minute, which is longer than any test
            // runs.
            _app = Process.Start(new ProcessStartInfo(_exe, "60") { UseShellExecute = false });
            // Writes the quoted path with the /autostart switch; the first test also checks the
            // unquoted form.
            SetRun("\"" + _exe + "\" /autostart");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstKey)) k.SetValue("DisplayName", Brand.AppName);
            Directory.CreateDirectory(Paths.ConfigDir);
            File.WriteAllText(Path.Combine(Paths.ConfigDir, "settings.ini"), "x");
            Directory.CreateDirectory(Paths.ReportsDir);
            File.WriteAllText(Path.Combine(Paths.ReportsDir, "report.pdf"), "x");
        }

        public void Dispose() {
            // Kill is called only while the process still runs, since killing an exited process
            // throws.
            if (!_app.HasExited) _app.Kill();
            _app.Dispose();
            // The recursive delete also removes any Uninstall.exe subfolder. The next constructor
            // rewrites the registry values and the ConfigDir and ReportsDir files.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// CreateSubKey opens or creates the key, so the value can be set again after a test has
        /// deleted it.
        /// </summary>
        private static void SetRun(string value) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(RunValue, value);
        }
        private static object GetRun() {
            // Returns null when either the key or the value is missing.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k == null ? null : k.GetValue(RunValue);
        }

        /// <summary>
        /// Show fires the form's load logic before the test reads its controls.
        /// </summary>
        private static MainForm Shown() {
            MainForm f = new MainForm();
            f.Show();
            return f;
        }
        private static Control Find(Form f, string text) {
            // Single throws unless exactly one direct child has this text, so each lookup is also
            // an assertion. Controls nested in containers are not searched.
            return f.Controls.Cast<Control>().Single(c => c.Text == text);
        }

        [Fact]
        public void WindowListsTheProgramAsFoundOnlyWhenTheRunValuePointsAtIt() {
            // Finding this exact text checks that no not-found suffix was added.
            using (MainForm f = Shown())
                Find(f, "Program " + Brand.ExeName);

            // The unquoted path must resolve too: FindExe returns the path without the switch.
            SetRun(_exe + " /autostart");
            Assert.Equal(_exe, Paths.FindExe());

            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) k.DeleteValue(RunValue);
            // With no Run value, FindExe gives an empty string, and the form adds the skip note.
            Assert.Equal("", Paths.FindExe());
            using (MainForm f = Shown())
                Find(f, "Program " + Brand.ExeName + " (nije pronađen, biće preskočen)");
        }

        [Fact]
        public void UninstallRemovesTheAppAndKeepsTheReports() {
            using (MainForm f = Shown()) {
                ((Button)Find(f, "Deinstaliraj")).PerformClick();

                // The checks follow the click directly, so removal must finish before PerformClick
                // returns.
                Assert.True(_app.HasExited);
                Assert.Null(GetRun());
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstKey));
                Assert.False(File.Exists(_exe));
                Assert.False(Directory.Exists(Paths.ConfigDir));
                // By default the reports survive while ConfigDir goes.
                Assert.True(Directory.Exists(Paths.ReportsDir));
                Label status = f.Controls.OfType<Label>().Single(l => l.Text == "Battery Checker je uklonjen sa ovog računara.");
                Assert.Equal(Brand.Good, status.ForeColor);
                Assert.False(Find(f, "Deinstaliraj").Visible);
                Assert.True(Find(f, "Zatvori").Enabled);
            }
        }

        [Fact]
        public void UninstallWithTheBoxTickedAlsoDeletesTheReports() {
            using (MainForm f = Shown()) {
                ((CheckBox)Find(f, "Obriši i sačuvane izveštaje sa Desktopa")).Checked = true;
                ((Button)Find(f, "Deinstaliraj")).PerformClick();
                Assert.False(Directory.Exists(Paths.ReportsDir));
            }
        }

        [Fact]
        public void FailedRemovalIsReportedAndCanBeRetried() {
            string locked = Path.Combine(Paths.ConfigDir, "settings.ini");
            // chattr +i makes the file immutable, so removing ConfigDir fails. This needs a
            // filesystem that supports the flag and rights to set it.
            Process.Start("chattr", "+i \"" + locked + "\"").WaitForExit();
            try {
                using (MainForm f = Shown()) {
                    ((Button)Find(f, "Deinstaliraj")).PerformClick();
                    // Only the prefix naming the failed part is fixed; the rest of the text may
                    // vary.
                    Label status = f.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Nije uklonjeno: podešavanja. "));
                    Assert.Equal(Brand.Red, status.ForeColor);
                    Control go = Find(f, "Deinstaliraj");
                    // The button stays usable so the user can retry.
                    Assert.True(go.Visible && go.Enabled);
                }
            } finally {
                // The flag is cleared even when an assertion fails, so later constructors can
                // rewrite the file.
                Process.Start("chattr", "-i \"" + locked + "\"").WaitForExit();
            }
        }

        [Fact]
        public void CancelClosesTheWindowAndRemovesNothing() {
            MainForm f = Shown();
            ((Button)Find(f, "Odustani")).PerformClick();
            // Cancel disposes the form itself, which is why no using block wraps it.
            Assert.True(f.IsDisposed);
            Assert.False(_app.HasExited);
            Assert.NotNull(GetRun());
            Assert.True(File.Exists(_exe));
            Assert.True(Directory.Exists(Paths.ConfigDir));
        }

        /// <summary>
        /// CallerFilePath is filled in at compile time and is used to locate stubs/ beside tests/.
        /// </summary>
        private static string Here([CallerFilePath] string file = "") { return file; }

        /// <summary>
        /// An empty sub puts Uninstall.exe beside the app exe; "elsewhere" puts it in a subfolder.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("elsewhere")]
        public void SilentModeRemovesTheAppThenItself(string sub) {
            // From a folder of its own, the uninstaller finds the app only through the Run value.
            string self = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, sub)).FullName, "Uninstall.exe");
            // The assembly holding Paths, which is the uninstaller itself, is copied as
            // Uninstall.exe.
            File.Copy(typeof(Paths).Assembly.Location, self);
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + self + "\" /silent") { UseShellExecute = false };
            // stubs/ (cmd.exe) goes on the child's PATH alone: inside the test host SelfDelete would hit the testhost.
            psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Here()), "..", "stubs"))
                + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            // Fails if the child runs longer than 30 seconds.
            using (Process p = Process.Start(psi)) Assert.True(p.WaitForExit(30000));

            Assert.False(File.Exists(_exe));
            Assert.False(Directory.Exists(Paths.ConfigDir));
            Assert.True(Directory.Exists(Paths.ReportsDir));
            // Polls up to 100 times at 100 ms, about 10 seconds, because the self-deletion
            // finishes after the process exits.
            for (int i = 0; i < 100 && File.Exists(self); i++) Thread.Sleep(100);
            Assert.False(File.Exists(self));
        }
    }
}
