/*
 * Runs the built installer as a separate process through run-installer.sh in a fresh temporary
 * folder per test, then checks what it left behind: values under HKLM, files in the GAC folder and
 * the lines in standin-calls.log. A first run with only /silent lays out the payload folder, so
 * each test can delete or keep files before the run it checks. The registry folder is set once for
 * the whole class, so values written by one test can still be there in the next. Tests that need
 * clicks build frmMain on an STA thread in this process and reach its private controls and
 * handlers through reflection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ExtensionInstaller;
using Microsoft.Win32;
using Xunit;

namespace ExtensionInstaller.Tests
{
    /// <summary>
    /// Runs the built installer through run-installer.sh in temporary folders and reads back the
    /// registry, the stand-in GAC folder and the stand-ins' records. Jobs that need clicks drive
    /// frmMain in this process.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        const string ChromeKey = @"Software\Google\Chrome\Extensions\eoccbpoodnckjdnackiffhjfkogfhnhh";
        const string FireFoxKey = @"Software\Mozilla\Firefox\Extensions";
        static readonly string[] IeFiles = { "Microsoft.mshtml.dll", "Interop.SHDocVw.dll", "IEExtension.dll" };

        /// <summary>
        /// Runs once before any test in the class, and before any Registry call, so that this
        /// process and every installer it starts use the same registry folder; Start copies the
        /// current environment into each child process.
        /// </summary>
        static InstallerTests()
        {
            // HKLM of this process and of the installers it starts lives in a temporary folder.
            var registry = Path.Combine(Path.GetTempPath(), "installer-tests-registry");
            // Clears registry values left by an earlier test run. Tests within one run still share
            // this folder.
            if (Directory.Exists(registry))
                Directory.Delete(registry, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens. xUnit builds a new instance for
            // each test, so every test gets its own folder, and Dispose removes it.
            var folder = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        string folder = NewFolder();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Lays out a payload folder (with /silent alone the installer does nothing), then lets the
        /// caller change it.
        /// </summary>
        string Prepare()
        {
            // With 0 expected records, Records returns at once: the loop condition is false before
            // the first sleep.
            var dir = Path.Combine(folder, "run");
            Run(dir, 0, "/silent");
            return dir;
        }

        /// <summary>
        /// Starts the installer through run-installer.sh in dir with the switches.
        /// </summary>
        static Process Start(string dir, params string[] switches)
        {
            // Walks up from the test binaries until it reaches the folder holding TelmeLin.sln.
            // That file must exist in some ancestor folder.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "TelmeLin.sln")))
                root = Path.GetDirectoryName(root);
            // Only the script path is quoted. The switches are joined with single spaces, so no
            // switch may contain a space.
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(root, "run-installer.sh") + "\" " + String.Join(" ", switches));
            info.UseShellExecute = false;
            // The payload folder, the GAC folder and XDG_DATA_HOME all sit inside dir, which keeps
            // a run's files apart from other tests and lets ChromeCopy build its path from dir.
            info.EnvironmentVariables["TELMELIN_INSTALLER_DIR"] = dir;
            info.EnvironmentVariables["TELMELIN_GAC_DIR"] = Path.Combine(dir, "GAC");
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            return Process.Start(info);
        }

        /// <summary>
        /// Runs the installer to its end, then returns the stand-ins' records once there are as many
        /// as expected.
        /// </summary>
        static string[] Run(string dir, int records, params string[] switches)
        {
            // Fails the test if the installer is still running after 120000 ms (two minutes).
            // Records then polls, because the log may not yet hold every line when the process
            // exits.
            using (var process = Start(dir, switches))
                Assert.True(process.WaitForExit(120000));
            return Records(dir, records);
        }

        static string[] Records(string dir, int count)
        {
            var log = Path.Combine(dir, "standin-calls.log");
            // Polls at most 150 times at 200 ms, about 30 seconds, rereading the whole log each
            // time. If the count is never reached, it returns whatever lines exist and leaves the
            // verdict to the caller's asserts.
            for (int i = 0; i < 150 && (File.Exists(log) ? File.ReadAllLines(log).Length : 0) < count; i++)
                Thread.Sleep(200);
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        static object ReadValue(string key, string name)
        {
            // A missing key gives null rather than an exception, so tests can assert that a value
            // was removed.
            using (var k = Registry.LocalMachine.OpenSubKey(key))
                return k == null ? null : k.GetValue(name);
        }

        static string ChromeCopy(string dir)
        {
            // The last folder matches the "version" value the install test reads from ChromeKey.
            return Path.Combine(dir, "data/Google/Chrome/User Data/Default/Extensions/eoccbpoodnckjdnackiffhjfkogfhnhh/3.2.800");
        }

        [Fact]
        public void SilentInstallInstallsEachTickedBrowser()
        {
            var dir = Prepare();
            // Six records are expected here: three regasm lines, two regsvr32 lines and one chrome
            // line.
            var records = Run(dir, 6, "/silent", "/install_ie", "/install_ff", "/install_ch");

            Assert.Equal(IeFiles.OrderBy(f => f), Directory.GetFiles(Path.Combine(dir, "GAC")).Select(Path.GetFileName).OrderBy(f => f));
            foreach (var file in IeFiles)
                Assert.Contains("regasm /register /codebase " + Path.Combine(dir, file), records);
            // The same plugin registration line appears twice, so the test counts it instead of
            // using Contains.
            Assert.Equal(2, records.Count(r => r == "regsvr32 /s " + Path.Combine(dir, "npTelmeLin.dll")));
            Assert.Contains("chrome " + Path.Combine(dir, "Chrome.crx"), records);
            Assert.Equal(Path.Combine(dir, "FireFox"), ReadValue(FireFoxKey, "support@telmelin.com"));
            Assert.Equal(Path.Combine(dir, "Chrome.crx"), ReadValue(ChromeKey, "path"));
            Assert.Equal("3.2.800", ReadValue(ChromeKey, "version"));
            Assert.Equal(new[] { "application.png", "manifest.json", "vdbutton.js" },
                Directory.GetFiles(ChromeCopy(dir)).Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void UninstallSwitchAloneUndoesTheInstall()
        {
            var dir = Prepare();
            Run(dir, 6, "/silent", "/install_ie", "/install_ff", "/install_ch");
            string[] records;
            // Without /silent the process never exits by itself. The loop polls up to 100 times at
            // 200 ms (about 20 seconds) until the FireFoxKey value disappears.
            using (var process = Start(dir, "/uninstall"))
            {
                // Without /silent the window stays open with Done: wait for the registry to be written.
                for (int i = 0; i < 100 && ReadValue(FireFoxKey, "support@telmelin.com") != null; i++)
                    Thread.Sleep(200);
                // The install wrote 6 lines and the uninstall adds 5 (three unregister and two
                // regsvr32 /u), making 11. Skip(6) keeps only the uninstall's lines.
                records = Records(dir, 11).Skip(6).ToArray();
                // The process is killed because it is still showing its window, waiting for Done.
                process.Kill();
            }

            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "GAC")));
            foreach (var file in IeFiles)
                Assert.Contains("regasm /unregister " + Path.Combine(dir, file), records);
            Assert.Equal(2, records.Count(r => r == "regsvr32 /u /s " + Path.Combine(dir, "npTelmeLin.dll")));
            Assert.Null(ReadValue(FireFoxKey, "support@telmelin.com"));
            Assert.Null(ReadValue(ChromeKey, "path"));
            // Checks the parent of the version folder, so the whole folder named after the
            // extension must be gone.
            Assert.False(Directory.Exists(Path.GetDirectoryName(ChromeCopy(dir))));
        }

        [Fact]
        public void SilentUninstallAndInstallRunEachStepInTurn()
        {
            var dir = Prepare();
            // Passing 0 skips the wait. The exact sequence checked below relies on the log being
            // complete when the installer exits: every uninstall step comes before any install
            // step.
            var records = Run(dir, 0, "/silent", "/uninstall", "/install_ie", "/install_ff");

            var unregister = IeFiles.Select(f => "regasm /unregister " + Path.Combine(dir, f));
            var register = IeFiles.Select(f => "regasm /register /codebase " + Path.Combine(dir, f));
            var plugin = Path.Combine(dir, "npTelmeLin.dll");
            // With only /install_ie and /install_ff, the install part adds one regsvr32 line,
            // against two when /install_ch is also given.
            Assert.Equal(unregister.Concat(new[] { "regsvr32 /u /s " + plugin, "regsvr32 /u /s " + plugin })
                .Concat(register).Concat(new[] { "regsvr32 /s " + plugin }), records);
        }

        [Fact]
        public void MissingFileSkipsTheBrowsersAfterIt()
        {
            var dir = Prepare();
            // Removing the plugin file makes the step that needs it fail. Only the IE step, which
            // comes first, should have run.
            File.Delete(Path.Combine(dir, "npTelmeLin.dll"));
            Run(dir, 3, "/silent", "/install_ie", "/install_ff", "/install_ch");
            // The extra second gives any late log lines time to appear before the exact count of 3
            // is checked.
            Thread.Sleep(1000);

            Assert.Equal(3, Directory.GetFiles(Path.Combine(dir, "GAC")).Length);
            var records = File.ReadAllLines(Path.Combine(dir, "standin-calls.log"));
            Assert.Equal(3, records.Length);
            Assert.All(records, r => Assert.StartsWith("regasm /register ", r));
            // NotEqual rather than Null, because the shared registry folder can still hold the
            // values an earlier test wrote.
            Assert.NotEqual(Path.Combine(dir, "FireFox"), ReadValue(FireFoxKey, "support@telmelin.com"));
            Assert.NotEqual(Path.Combine(dir, "Chrome.crx"), ReadValue(ChromeKey, "path"));
        }

        /// <summary>
        /// Runs the action on a shown frmMain on an STA thread; this process has no switches, and the
        /// installer's own folder (the test host's) holds no payload.
        /// </summary>
        static void WithForm(Action<frmMain, Func<string, Control>, Action<string>> action)
        {
            // An exception on the form's thread would otherwise be lost. It is stored here and
            // rethrown on the test thread, with DISPLAY added to the message.
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new frmMain())
                    {
                        form.Show();
                        // Fields and handlers are found by name. If one is renamed, GetField or
                        // GetMethod returns null and the lambda throws.
                        Func<string, Control> control = name => (Control)typeof(frmMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                        // Handlers are called directly, with a null sender and EventArgs.Empty,
                        // without any real click.
                        Action<string> click = name => typeof(frmMain).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                        action(form, control, click);
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            // The apartment state must be set before Start. Windows Forms runs its controls on an
            // STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw new Exception("On the form's thread, DISPLAY=" + Environment.GetEnvironmentVariable("DISPLAY"), failure);
        }

        [Fact]
        public void WithoutSwitchOptionsShowThenInstallOpensBrowserPage()
        {
            WithForm((form, control, click) =>
            {
                // With no switches, the options panel is the first one shown.
                Assert.True(control("panelOptions").Visible);
                Assert.False(control("panelFirst").Visible);
                click("btnInstallOption_Click");
                Assert.True(control("panelFirst").Visible);
                Assert.False(control("panelOptions").Visible);
            });
        }

        [Fact]
        public void MissingFileTurnsTheLabelRedAndEnablesDone()
        {
            WithForm((form, control, click) =>
            {
                ((CheckBox)control("chkBrowserFireFox")).Checked = true;
                // The test host's folder holds no payload, so the FireFox step finds its file
                // missing. The form reports this in red and still lets the user finish.
                click("btnNext_Click");
                Assert.Equal(Color.Red, control("lblProgressDetails").ForeColor);
                Assert.Equal("Required file missed", control("lblProgressDetails").Text);
                Assert.True(control("btnFinish").Enabled);
                Assert.True(control("panelProgress").Visible);
            });
        }
    }
}
