/*
 * Drives JavaPOSInstaller through Install and Uninstall the way a setup host does, with a context
 * holding tdir and cdir, and then checks the written files, the machine Path value and the saved
 * state dictionary. Each test instance gets its own random root under the temp folder, holding the
 * install folder, the common folder, a fake JRE and a profile folder that ALLUSERSPROFILE is
 * pointed at. The constructor resets the JavaSoft keys and Path before every test, so registry
 * state left by one test does not leak into the next. Tests that open the JVM Selection dialog use
 * WhenDialogShown to click its buttons while the modal loop runs.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace JavaPOSInstaller.Tests
{
    /// <summary>
    /// Calls the installer as a setup host does. The registry and the program-data folder are
    /// temporary folders; the tests share the registry and run one after another.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Machine environment key whose Path value Install is expected to extend with the install
        /// folder and Uninstall to restore.
        /// </summary>
        private const string EnvKey = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh folders under a new
        /// random name.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _inst;
        private readonly string _common;
        private readonly string _jre;
        private readonly string _appDir;
        /// <summary>
        /// Set only by the handler in InstallWithExistingIni; it stays false if the dialog never
        /// opens.
        /// </summary>
        private bool _dialogShown;

        static InstallerTests()
        {
            // Mono reads this once, at the first registry call.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        public InstallerTests()
        {
            _inst = Path.Combine(_root, "inst");
            _common = Path.Combine(_root, "common");
            _jre = Path.Combine(_root, "jre");
            Directory.CreateDirectory(Path.Combine(_jre, "bin"));
            // An empty java.exe is enough for the dialog to accept _jre, while _root, which has no
            // bin\java.exe, is rejected in DialogRejectsFolderWithoutJava.
            File.WriteAllText(Path.Combine(_jre, "bin", "java.exe"), "");

            string allUsers = Path.Combine(_root, "allusers");
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", allUsers);
            // Uninstall is expected to remove this folder and its parent.
            _appDir = Path.Combine(allUsers, "Application Data", "MIVOLIX", "UPOSDriverForFiscal", "JavaPOS");

            // Passing false avoids an exception when the key is missing, so the only Java kit
            // present is the one a test writes.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\JavaSoft", false);
            // The install test expects exactly "/usr/bin;" + _inst, so Path must start from this
            // known value.
            Microsoft.Win32.Registry.SetValue(EnvKey, "Path", "/usr/bin");
        }

        private string IniFile
        {
            get { return Path.Combine(_inst, "SetupPOS", "SetupPOS.ini"); }
        }

        private JavaPOSInstaller NewInstaller()
        {
            JavaPOSInstaller installer = new JavaPOSInstaller();
            // The trailing backslash matches what the host passes; InstallInfo trims it, so the
            // Path entry and InstallPath are _inst without it.
            installer.Context = new InstallContext(null, new string[] { "tdir=" + _inst + "\\", "cdir=" + _common + "\\" });
            return installer;
        }

        private static void SetJavaHome(string kit, string javaHome)
        {
            // The kit is either "Java Runtime Environment" or "Java Development Kit"; JavaHome is
            // stored under the CurrentVersion subkey.
            string key = "HKEY_LOCAL_MACHINE\\SOFTWARE\\JavaSoft\\" + kit;
            Microsoft.Win32.Registry.SetValue(key, "CurrentVersion", "1.8");
            Microsoft.Win32.Registry.SetValue(key + "\\1.8", "JavaHome", javaHome);
        }

        private static string GetPath()
        {
            return (string)Microsoft.Win32.Registry.GetValue(EnvKey, "Path", null);
        }

        private static Control Find(Form dialog, string name)
        {
            return dialog.Controls[name];
        }

        /// <summary>
        /// Runs body and, once the JVM Selection dialog is open, hands it to onShown.
        /// </summary>
        private static void WhenDialogShown(Action<frmDetectJRE> onShown, Action body)
        {
            // A Windows Forms timer ticks on the UI thread only while a message loop runs, so it
            // fires inside the modal loop that ShowDialog starts within body.
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is frmDetectJRE && form.Visible)
                    {
                        // Stopped before onShown so the handler runs once, even if the click pumps
                        // messages and another tick comes due.
                        timer.Stop();
                        onShown((frmDetectJRE)form);
                        // A dialog that the click left open is closed, so a broken job fails
                        // instead of waiting.
                        if (form.Visible)
                        {
                            form.Close();
                        }
                        return;
                    }
                }
            };
            timer.Start();
            try
            {
                body();
            }
            finally
            {
                // Disposed in finally so a timer from a failed test cannot act on a dialog in a
                // later test.
                timer.Dispose();
            }
        }

        /// <summary>
        /// The ini is written beforehand, so Install should keep it and never open the dialog; the
        /// filled state is returned for the uninstall tests.
        /// </summary>
        private Hashtable InstallWithExistingIni()
        {
            Directory.CreateDirectory(Path.Combine(_inst, "SetupPOS"));
            File.WriteAllText(IniFile, "[SetupPOS]\r\nJREPath=C:\\Java\\\r\n");
            Hashtable state = new Hashtable();
            WhenDialogShown(dialog => _dialogShown = true, () => NewInstaller().Install(state));
            return state;
        }

        [Fact]
        public void InstallWritesIniAndSettingInfoRecordsFilesAndAddsPath()
        {
            SetJavaHome("Java Runtime Environment", _jre);
            Hashtable state = new Hashtable();

            WhenDialogShown(dialog => ((Button)Find(dialog, "btOK")).PerformClick(), () => NewInstaller().Install(state));

            // JREPath gets a trailing backslash: a _jre of "/tmp/r/jre" is expected as
            // "JREPath=/tmp/r/jre\".
            Assert.Equal("[SetupPOS]\r\nJREPath=" + _jre + "\\\r\n", File.ReadAllText(IniFile));
            Assert.Contains("<InstallPath>" + _inst + "</InstallPath>", File.ReadAllText(Path.Combine(_common, "SettingInfo.xml")));
            Assert.Equal("/usr/bin;" + _inst, GetPath());
            string[] recorded = (string[])state["CopiedFiles"];
            // Of the five recorded paths, only the first two are checked here, in the order ini
            // first and SettingInfo.xml second.
            Assert.Equal(5, recorded.Length);
            Assert.Equal(_inst + "\\SetupPOS\\SetupPOS.ini", recorded[0]);
            Assert.Equal(_common + "\\SettingInfo.xml", recorded[1]);
        }

        [Fact]
        public void InstallLeavesExistingIniAndShowsNoDialog()
        {
            InstallWithExistingIni();

            Assert.False(_dialogShown);
            Assert.Equal("[SetupPOS]\r\nJREPath=C:\\Java\\\r\n", File.ReadAllText(IniFile));
        }

        [Fact]
        public void InstallStopsWhenDialogIsCancelled()
        {
            SetJavaHome("Java Runtime Environment", _jre);

            // The throw comes after the dialog closes, so the assertion sits inside body, where
            // the timer is still alive.
            WhenDialogShown(dialog => ((Button)Find(dialog, "btCancel")).PerformClick(),
                () => Assert.Throws<InstallException>(() => NewInstaller().Install(new Hashtable())));

            Assert.False(File.Exists(IniFile));
        }

        [Fact]
        public void UninstallDeletesRecordedFilesAndFoldersAndRestoresPath()
        {
            Hashtable state = InstallWithExistingIni();
            Directory.CreateDirectory(_appDir);
            File.WriteAllText(Path.Combine(_appDir, "RegSettings.xml"), "");
            File.WriteAllText(Path.Combine(_appDir, "trace.log"), "");

            // The same dictionary Install filled is handed back, as the host does through its
            // InstallState file.
            NewInstaller().Uninstall(state);

            Assert.False(File.Exists(IniFile));
            Assert.False(File.Exists(Path.Combine(_common, "SettingInfo.xml")));
            Assert.False(Directory.Exists(_appDir));
            Assert.False(Directory.Exists(Path.GetDirectoryName(_appDir)));
            Assert.Equal("/usr/bin", GetPath());
        }

        [Fact]
        public void UninstallLeavesPathWithoutTheEntryUnchanged()
        {
            Hashtable state = InstallWithExistingIni();
            // With the install folder missing from Path, Uninstall has nothing to remove and must
            // leave the value unchanged.
            Microsoft.Win32.Registry.SetValue(EnvKey, "Path", "/usr/bin;/opt/other");

            NewInstaller().Uninstall(state);

            Assert.Equal("/usr/bin;/opt/other", GetPath());
        }

        [Fact]
        public void DialogFallsBackToJdkAndAcceptsIt()
        {
            // Only the JDK key exists, so the dialog has to find the JRE through it.
            SetJavaHome("Java Development Kit", _jre);
            frmDetectJRE dialog = new frmDetectJRE();

            WhenDialogShown(shown => ((Button)Find(shown, "btOK")).PerformClick(), () => dialog.ShowDialog());

            // The text box shows JavaHome as stored, while JREPath gets the trailing backslash.
            Assert.Equal(_jre, Find(dialog, "txtJREPath").Text);
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            Assert.Equal(_jre + "\\", dialog.JREPath);
        }

        [Fact]
        public void DialogRejectsFolderWithoutJava()
        {
            SetJavaHome("Java Runtime Environment", _root);
            frmDetectJRE dialog = new frmDetectJRE();
            // Show instead of ShowDialog starts no modal loop, so the checks run at once on the
            // open form, which is closed at the end.
            dialog.Show();

            Assert.False(Find(dialog, "btOK").Enabled);
            Assert.True(Find(dialog, "label1").Visible);
            Assert.Null(dialog.JREPath);
            dialog.Close();
        }

        [Fact]
        public void DialogCancelLeavesJREPathNull()
        {
            SetJavaHome("Java Runtime Environment", _jre);
            frmDetectJRE dialog = new frmDetectJRE();

            WhenDialogShown(shown => ((Button)Find(shown, "btCancel")).PerformClick(), () => dialog.ShowDialog());

            Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
            Assert.Null(dialog.JREPath);
        }
    }
}
