/*
 * Runs a three-panel wizard that installs or removes browser add-ons by registering native and
 * .NET libraries, placing assemblies in the global assembly cache, writing machine-wide registry
 * keys and copying files. Command-line switches read in Load preselect browsers and choose between
 * a silent run and the interactive panels. InstallExtensions and UninstallExtensions switch to the
 * progress panel, call one per-browser method after another, and catch any exception in one place,
 * so the first failure stops the browsers after it. Each per-browser method resets the shared
 * progress bar with InitNewProcess, advances it through ReportProgressState and fills it with
 * CompleteProcess.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.EnterpriseServices.Internal;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ExtensionInstaller
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Selects which of the three overlapping panels is shown: Options shows panelOptions,
        /// Stage1 shows panelFirst and StageProgress shows panelProgress.
        /// </summary>
        enum FormState
        {
            Options,
            Stage1,
            StageProgress
        }
        
        /// <summary>
        /// Absolute path to the registration tool of the 2.0 framework; RegisterAssembly and
        /// UnregisterAssembly start it directly, so Process.Start throws if it is not at this
        /// location.
        /// </summary>
        private const string REGASM     = @"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\regasm.exe";
        /// <summary>
        /// Started by name only, so it is resolved through the system search path.
        /// </summary>
        private const string REGSVR32   = "regsvr32";
        /// <summary>
        /// Used as the value name under the FireFox extensions key; the value's data is the add-on
        /// folder path.
        /// </summary>
        private const string PLUGINID_FF = "support@telmelin.com";
        /// <summary>
        /// In these formats {0} is a full path and is wrapped in quotes so a path with spaces stays
        /// one argument, e.g. C:\My App\x.dll becomes /s "C:\My App\x.dll".
        /// </summary>
        private const string DLL_REGISTER   = @"/s ""{0}""";
        private const string DLL_UNREGISTER = @"/u /s ""{0}""";
        private const string ASSEMBLY_REGISTER = @"/register /codebase ""{0}""";
        private const string ASSEMBLY_UNREGISTER = @"/unregister ""{0}""";
        /// <summary>
        /// Switches are matched as whole, case-sensitive command-line arguments; Program also
        /// checks STARTUPKEY_SILENT to hide the window.
        /// </summary>
        public const string STARTUPKEY_SILENT = "/silent";
        public const string STARTUPKEY_INSTALL_IE = "/install_ie";
        public const string STARTUPKEY_INSTALL_FF = "/install_ff";
        public const string STARTUPKEY_INSTALL_CHROME = "/install_ch";
        public const string STARTUPKEY_UNINSTALL = "/uninstall";
        /// <summary>
        /// Used both as the registry subkey name and as the profile folder name, so InstallChrome
        /// and UninstallChrome must share this one value.
        /// </summary>
        const string CHROME_ADDON_ID = "eoccbpoodnckjdnackiffhjfkogfhnhh";

        public frmMain()
        {
            InitializeComponent();
            // Load fires after the designer layout exists and before the form is first shown, so
            // switch handling can pick panels or close the form.
            this.Load += new EventHandler(frmMain_Load);
        }

        void frmMain_Load(object sender, EventArgs e)
        {
            var startupArgs = Environment.GetCommandLineArgs();
            var isSilentInstall = startupArgs.Contains(STARTUPKEY_SILENT);
            // Set by any of the three install switches; each also checks its box, and
            // InstallExtensions reads only the boxes to choose browsers.
            var isInstallExtension = false;
            if (startupArgs.Contains(STARTUPKEY_INSTALL_IE))
            {
                chkBrowserIE.Checked = true;
                isInstallExtension = true;
            }
            if (startupArgs.Contains(STARTUPKEY_INSTALL_FF))
            {
                chkBrowserFireFox.Checked = true;
                isInstallExtension = true;
            }

            if (startupArgs.Contains(STARTUPKEY_INSTALL_CHROME))
            {
                chkBrowserChrome.Checked = true;
                isInstallExtension = true;
            }

            var isUninstall = startupArgs.Contains(STARTUPKEY_UNINSTALL);
            // With the silent switch but no install or uninstall switch, no work runs and the form
            // still closes.
            if (isSilentInstall)
            {
                // In silent mode, uninstall runs before install, so giving both switches removes
                // the add-ons and then installs the chosen ones. The form then closes without any
                // user input, once Load has returned (under Mono a minimized form closed inside Load crashes).
                if (isUninstall)
                    this.UninstallExtensions();

                if (isInstallExtension)
                    InstallExtensions();

                this.BeginInvoke(new MethodInvoker(this.Close));
            }
            else
            {
                // Without the silent switch, install switches win: the browser panel appears with
                // boxes prechecked and waits for Next, and a given uninstall switch is ignored;
                // uninstall alone starts removal at once and leaves the progress panel with Done.
                if (isInstallExtension)
                    this.SetFormState(FormState.Stage1);
                else
                {
                    if (isUninstall)
                        UninstallExtensions();
                    else
                        SetFormState(FormState.Options);
                }
            }
        }

       

        /// <summary>
        /// Installs for whichever boxes are checked; with none checked the progress panel appears
        /// and nothing is done.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            this.InstallExtensions();
        }
        private void btnFinish_Click(object sender, EventArgs e)
        {
            // Closing the main form ends Application.Run and so the program.
            this.Close();
        }
        #region Installer logic
        private void SetFormState(FormState state)
        {
            // The panels occupy the same area, so each state hides and disables the other two; an
            // unknown value leaves all panels as they are.
            switch (state)
            {
                case FormState.Stage1:
                    this.panelFirst.Enabled = true ;
                    this.panelFirst.Visible = true;
                    this.panelProgress.Enabled = false ;
                    this.panelProgress.Visible = false;
                    this.panelOptions.Enabled = false;
                    this.panelOptions.Visible = false;
                    break;
                case FormState.StageProgress:
                    this.panelFirst.Enabled = false;
                    this.panelFirst.Visible = false;
                    this.panelOptions.Enabled = false;
                    this.panelOptions.Visible = false;
                    this.panelProgress.Enabled = true;
                    this.panelProgress.Visible = true;
                    break;

                case FormState.Options:
                    this.panelFirst.Enabled = false;
                    this.panelFirst.Visible = false;
                    this.panelProgress.Enabled = false;
                    this.panelProgress.Visible = false;
                    this.panelOptions.Enabled = true;
                    this.panelOptions.Visible = true;
                    break;
                default:
                    return;
            }
        }
        
        /// <summary>
        /// Done and the close box stay disabled while the browser steps run and are re-enabled
        /// afterwards even after a failure, because the catch does not rethrow; order is IE, then
        /// FireFox, then Chrome.
        /// </summary>
        private void InstallExtensions()
        {
            SetFormState(FormState.StageProgress);
            btnFinish.Enabled = false;
            this.ControlBox = false;
            try
            {
                if (chkBrowserIE.Checked)
                    InstallIE();

                if (chkBrowserFireFox.Checked)
                    InstallFF();

                if (chkBrowserChrome.Checked)
                    InstallChrome();
            }
            catch (Exception ex)
            {
                ReportAProblem(ex);
            }
            btnFinish.Enabled = true;
            this.ControlBox = true; 
        }

        /// <summary>
        /// Removes all three regardless of the check boxes, in the order IE, FireFox, Chrome; each
        /// step first needs its files in the startup folder, since FindFile throws otherwise and
        /// that stops removal of the browsers after it.
        /// </summary>
        private void UninstallExtensions()
        {
            SetFormState(FormState.StageProgress);
            btnFinish.Enabled = false;
            this.ControlBox = false;
            try
            {
                this.UninstallIE();
                this.UninstallFF();
                this.UninstallChrome();
            }
            catch (Exception ex)
            {
                ReportAProblem(ex);
            }
            btnFinish.Enabled = true;
            this.ControlBox = true; 
        }
 

        private void InstallChrome()
        {
            // Five matches the five ReportProgressState calls below, so the bar reaches its
            // maximum with the last message.
            InitNewProcess(5);
            //Get dll path
            ReportProgressState("Finding npTelmeLin.dll");
            string dllFileName = "npTelmeLin.dll";
            string dllPath = FindFile(dllFileName);
            //Find crx
            ReportProgressState("Finding Chrome.crx");
            string extensionFileName = "Chrome.crx";
            string extensionPath = FindFile( extensionFileName );
            //Register chrome plugin
            ReportProgressState("Registering npTelmeLin.dll");
            RegisterDLL(dllPath);

            ReportProgressState("Installing Chrome.crx");
            // Writing under LocalMachine needs administrative rights; without them the open or
            // create throws and InstallExtensions shows the message in red.
            var key = Registry.LocalMachine;
            var extensionsRootKey = key.OpenSubKey("Software\\Google\\Chrome\\Extensions", true);
            if (extensionsRootKey == null)
                extensionsRootKey = key.CreateSubKey("Software\\Google\\Chrome\\Extensions");

            // Opened from the writable root key so existing values are overwritten in place.
            var extensionKey = extensionsRootKey.OpenSubKey(CHROME_ADDON_ID, true);
            if (extensionKey == null)
            {
                // The key is created from the machine root with the full path.
                extensionKey = key.CreateSubKey(@"Software\Google\Chrome\Extensions\" + CHROME_ADDON_ID);
            }
            // The version string here is also the name of the profile subfolder below, so both
            // must change together.
            extensionKey.SetValue("path", extensionPath);
            extensionKey.SetValue("version", "3.2.800");
            extensionKey.Close();
            extensionsRootKey.Close();
            var extensionsFolder =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data\Default\Extensions");
            // The unpacked files are copied only into the current user's default profile, and only
            // if its Extensions folder already exists; otherwise this step is skipped without a
            // message.
            if (Directory.Exists(extensionsFolder))
            {
                var vdExtensionFolder = Path.Combine(Path.Combine(extensionsFolder, CHROME_ADDON_ID), "3.2.800");
                Directory.CreateDirectory(vdExtensionFolder);
                var extensionSourceFolder = "Chrome";
                var extensionSourcePath = Path.Combine(Application.StartupPath, extensionSourceFolder);
                // Thrown after the registry values are already written, so a missing folder leaves
                // the keys in place.
                if (!Directory.Exists(extensionSourcePath))
                    throw new FileNotFoundException("Required folder missed", extensionSourcePath);

                // Overwrite is true so running the install again replaces the files instead of
                // failing.
                File.Copy(Path.Combine(extensionSourcePath, "application.png"), Path.Combine(vdExtensionFolder, "application.png"), true);
                File.Copy(Path.Combine(extensionSourcePath, "manifest.json"), Path.Combine(vdExtensionFolder, "manifest.json"), true);
                File.Copy(Path.Combine(extensionSourcePath, "vdbutton.js"), Path.Combine(vdExtensionFolder, "vdbutton.js"), true);
            }

            // Chrome is started by name. If it cannot be started, the exception reaches the caller
            // after the registry and file changes are already made. It is not waited for.
            using (Process.Start("chrome", "\"" + extensionPath + "\""))
            {
            }
            // Reached only if every step above succeeded, since any exception skips straight to
            // the caller's catch.
            ReportProgressState("Operation completed successfully");
            CompleteProcess();
        }
        private void UninstallChrome()
        {
            // Four ReportProgressState calls follow, so the bar reaches 4 of 5 and CompleteProcess
            // fills the last step.
            InitNewProcess(5);
            //Get dll path
            ReportProgressState("Finding npTelmeLin.dll");
            string dllFileName = "npTelmeLin.dll";
            string dllPath = FindFile(dllFileName);
            
            //Unregister chrome plugin
            ReportProgressState("Unregistering npTelmeLin.dll");
            UnregisterDLL(dllPath);

            ReportProgressState("Installing Chrome.crx");
            var key = Registry.LocalMachine;
            // Passing false makes a missing key a no-op rather than an error, so uninstalling
            // twice does not fail here.
            if (key != null)
                key.DeleteSubKey(@"Software\Google\Chrome\Extensions\" + CHROME_ADDON_ID, false);
            var extensionsFolder =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             @"Google\Chrome\User Data\Default\Extensions\" + CHROME_ADDON_ID);
            if (Directory.Exists(extensionsFolder))
            {
                // Any failure to delete the folder is swallowed, so the run still ends with the
                // success message.
                try
                {
                    Directory.Delete(extensionsFolder, true);
                }
                catch
                {}
            }

            ReportProgressState("Operation completed successfully");
            CompleteProcess();
        }

        private void InstallFF()
        {
            // Five matches the five progress messages in this method.
            InitNewProcess(5);
            //Get dll path
            ReportProgressState("Finding npTelmeLin.dll");
            string dllFileName = "npTelmeLin.dll";
            string dllPath = FindFile(dllFileName);
            
            //Find FF plugin folder
            ReportProgressState("Finding FireFox plugin folder");
            string ffFolder = "FireFox";
            string ffSourcePath = Path.Combine(Application.StartupPath, ffFolder);
            // Checked before registration so a missing folder fails before any system change is
            // made.
            if (!Directory.Exists(ffSourcePath))
                throw new FileNotFoundException("Required folder missed", ffSourcePath);
            //Register plugin
            ReportProgressState("Registering npTelmeLin.dll");
            RegisterDLL(dllPath);

            ReportProgressState("Installing FireFox plugin");
            var key = Registry.LocalMachine;
            var ffKey = key.OpenSubKey("Software\\Mozilla\\Firefox\\Extensions", true);
            if (ffKey == null)
                ffKey = key.CreateSubKey(@"Software\Mozilla\Firefox\Extensions");
            // The data points into the startup folder, so the add-on stays tied to the installed
            // program's directory.
            ffKey.SetValue(PLUGINID_FF, ffSourcePath);
            ffKey.Close();

            ReportProgressState("Operation completed successfully");
            CompleteProcess();
        }
        private void UninstallFF()
        {
            // Four matches the four progress messages in this method.
            InitNewProcess(4);
            //Get dll path
            ReportProgressState("Finding npTelmeLin.dll");
            string dllFileName = "npTelmeLin.dll";
            string dllPath = FindFile(dllFileName);
            
            //Unregister plugin
            ReportProgressState("Unregistering npTelmeLin.dll");
            UnregisterDLL(dllPath);

            ReportProgressState("Uninstalling FireFox plugin");
            var key = Registry.LocalMachine;
            var ffKey = key.OpenSubKey("Software\\Mozilla\\Firefox\\Extensions", true);
            // A missing key is skipped, and false makes a missing value a no-op, so removal works
            // when nothing was installed.
            if (ffKey != null)
                ffKey.DeleteValue(PLUGINID_FF, false);

            ReportProgressState("Operation completed successfully");
            CompleteProcess();
        }

        private void InstallIE()
        {
            // Ten matches the three lookups, three cache steps, three registrations and the final
            // message.
            InitNewProcess(10);
            
            //Find dll paths
            ReportProgressState("Finding Microsoft.mshtml.dll");
            string microsoftMshtmlFileName = "Microsoft.mshtml.dll";
            string microsoftMshtmlPath = FindFile(microsoftMshtmlFileName);

            ReportProgressState("Finding Interop.SHDocVw.dll");
            string interopShDocVwFileName = "Interop.SHDocVw.dll";
            string interopShDocVwPath = FindFile(interopShDocVwFileName);

            ReportProgressState("Finding IEExtension.dll");
            string ieExtensionFileName = "IEExtension.dll";
            string ieExtensionPath = FindFile(ieExtensionFileName);

            //Place dlls in GAC
            ReportProgressState("Adding Microsoft.mshtml.dll to GAC");
            // All three paths are resolved above first, so a missing file stops the run before the
            // cache or registry is touched; GacInstall takes the file path and, like any cache
            // install, needs strong-named assemblies.
            new Publish().GacInstall(microsoftMshtmlPath);

            ReportProgressState("Adding Interop.SHDocVw.dll to GAC");
            new Publish().GacInstall(interopShDocVwPath);

            ReportProgressState("Adding IEExtension.dll to GAC");
            new Publish().GacInstall(ieExtensionPath);

            //Register dll
            ReportProgressState("Registering Microsoft.mshtml.dll");
            // The register format passes /codebase, so the registry records the file location in
            // the startup folder as well.
            RegisterAssembly(microsoftMshtmlPath);

            ReportProgressState("Registering Interop.SHDocVw.dll");
            RegisterAssembly(interopShDocVwPath);

            ReportProgressState("Registering Interop.SHDocVw.dll");
            RegisterAssembly(ieExtensionPath);

            ReportProgressState("Operation completed successfully");
            CompleteProcess();
        }
        private void UninstallIE()
        {
            // Same ten-step count as InstallIE: three lookups, three removals from the cache,
            // three unregistrations and the final message.
            InitNewProcess(10);
            
            //Find dll paths
            ReportProgressState("Finding Microsoft.mshtml.dll");
            string microsoftMshtmlFileName = "Microsoft.mshtml.dll";
            string microsoftMshtmlPath = FindFile(microsoftMshtmlFileName);

            ReportProgressState("Finding Interop.SHDocVw.dll");
            string interopShDocVwFileName = "Interop.SHDocVw.dll";
            string interopShDocVwPath = FindFile(interopShDocVwFileName);

            ReportProgressState("Finding IEExtension.dll");
            string ieExtensionFileName = "IEExtension.dll";
            string ieExtensionPath = FindFile(ieExtensionFileName);

            //Remove dlls from GAC
            ReportProgressState("Adding Microsoft.mshtml.dll to GAC");
            // GacRemove is given the same file paths used at install time, so the files must still
            // be in the startup folder to uninstall.
            new Publish().GacRemove(microsoftMshtmlPath);

            ReportProgressState("Adding Interop.SHDocVw.dll to GAC");
            new Publish().GacRemove(interopShDocVwPath);

            ReportProgressState("Adding IEExtension.dll to GAC");
            new Publish().GacRemove(ieExtensionPath);

            //Unregister dll
            ReportProgressState("Registering Microsoft.mshtml.dll");
            UnregisterAssembly(microsoftMshtmlPath);

            ReportProgressState("Registering Interop.SHDocVw.dll");
            UnregisterAssembly(interopShDocVwPath);

            ReportProgressState("Registering Interop.SHDocVw.dll");
            UnregisterAssembly(ieExtensionPath);

            ReportProgressState("Operation completed successfully");
            CompleteProcess();
        }

        private string FindFile(string fileName)
        {
            // Looks only in the folder of the running executable; the exception carries the bare
            // file name, not the full path tried.
            var dllPath = Path.Combine(Application.StartupPath, fileName);
            if (!File.Exists(dllPath))
                throw new FileNotFoundException("Required file missed", fileName);
            return dllPath;
        }

        /// <summary>
        /// The register helpers below share one pattern. UseShellExecute must be false for
        /// CreateNoWindow to take effect. They wait for the process to exit, so that an uninstall
        /// is done before the install after it starts, but never read its exit code: a failed
        /// registration raises nothing here.
        /// </summary>
        private void RegisterDLL(string dllPath)
        {
            // For C:\App\p.dll this runs regsvr32 /s "C:\App\p.dll"; /s keeps regsvr32 from
            // showing its own message boxes.
            ProcessStartInfo info = new ProcessStartInfo(REGSVR32, String.Format(DLL_REGISTER, dllPath));
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            using (var process = Process.Start(info))
                process.WaitForExit();
        }
        private void UnregisterDLL(string dllPath)
        {
            // Adds /u to the same silent call, so regsvr32 unregisters the library.
            ProcessStartInfo info = new ProcessStartInfo(REGSVR32, String.Format(DLL_UNREGISTER, dllPath));
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            using (var process = Process.Start(info))
                process.WaitForExit();
        }

        private void RegisterAssembly(string assemblyPath)
        {
            // For C:\App\a.dll this runs the tool with /register /codebase "C:\App\a.dll".
            ProcessStartInfo info = new ProcessStartInfo(REGASM, String.Format(ASSEMBLY_REGISTER, assemblyPath));
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            using (var process = Process.Start(info))
                process.WaitForExit();
        }
        private void UnregisterAssembly(string assemblyPath)
        {
            // Unregisters without /codebase; the argument is still the quoted file path.
            ProcessStartInfo info = new ProcessStartInfo(REGASM, String.Format(ASSEMBLY_UNREGISTER, assemblyPath));
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            using (var process = Process.Start(info))
                process.WaitForExit();
        }

        private void ReportProgressState(string progressDescription)
        {
            // Resets the red text left by an earlier ReportAProblem, so a new browser step after a
            // failure reads normally again.
            if (lblProgressDetails.ForeColor != SystemColors.ControlText)
                lblProgressDetails.ForeColor = SystemColors.ControlText;

            lblProgressDetails.Text = progressDescription;
            // Capped because Value above Maximum throws; with Maximum 4, a fifth message leaves
            // Value at 4.
            if (pbProgress.Value < pbProgress.Maximum) 
                pbProgress.Value += 1;
        }

        private void ReportAProblem(Exception ex)
        {
            // A null exception leaves the labels unchanged.
            if (ex == null) 
                return;

            lblProgressDetails.ForeColor = Color.Red;
            lblProgressDetails.Text = ex.Message;
            pbProgress.ForeColor = Color.Red;
            // The bar's Value is not changed, so it stays at the step where the failure happened.
            pbProgress.MarqueeAnimationSpeed = 0;
        }
        private void InitNewProcess(int stepsAmount)
        {
            // Called at the start of each per-browser method so counts from the previous browser
            // do not carry over.
            pbProgress.Minimum = 0;
            pbProgress.Value = 0;
            pbProgress.Maximum = stepsAmount;
        }

        private void CompleteProcess()
        {
            // Fills the bar even when fewer messages were reported than steps set, as in
            // UninstallChrome.
            pbProgress.Value = pbProgress.Maximum;
        }
        #endregion
        private void btnInstallOption_Click(object sender, EventArgs e)
        {
            // Shows the browser panel; nothing is installed until Next is pressed.
            SetFormState(FormState.Stage1);
        }

        private void btnUninstallOption_Click(object sender, EventArgs e)
        {
            // Starts removal at once for every browser, with no confirmation and no browser
            // choice.
            UninstallExtensions();
        }
    }
}
