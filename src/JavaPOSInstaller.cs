/*
 * Installer custom action that writes the setup ini and setting XML files, records the files to
 * remove later, and appends the install folder to the machine-wide Path variable. Install builds
 * the shared InstallInfo from the tdir and cdir context parameters and saves the recorded file
 * list into the stateSaver dictionary. Uninstall rebuilds InstallInfo, reloads that list from
 * savedState and deletes the files in it. It then removes leftover files, any data folders left
 * empty, and the Path entry Install added, ignoring every failure in those steps.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using Microsoft.Win32;
using EPSONUPOSInstallHelpers;
using System.Windows.Forms;
using System.IO;

namespace JavaPOSInstaller
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as installutil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class JavaPOSInstaller : Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public JavaPOSInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        /// <summary>
        /// True only when the folder holds neither files nor subfolders; a missing folder makes the
        /// Directory calls throw, and the callers catch that.
        /// </summary>
        private bool DirectoryEmpty(string path)
        {
            return Directory.GetFiles(path).Length == 0 &&
                   Directory.GetDirectories(path).Length == 0;
        }

        /// <summary>
        /// Returns the all-users application data root: PROGRAMDATA on NT version 6 or later,
        /// otherwise ALLUSERSPROFILE plus "\Application Data".
        /// </summary>
        private string GetProgramData()
        {
            OperatingSystem os = Environment.OSVersion;
            Version v = os.Version;
            if (os.Platform == PlatformID.Win32NT && v.Major >= 6)
            {
                return Environment.GetEnvironmentVariable("PROGRAMDATA");
            }
            else
            {
                return Environment.GetEnvironmentVariable("ALLUSERSPROFILE") +
                       "\\Application Data";
            }
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // InstallInfo.Get is used below, so Create must run first.
            InstallInfo.Create(Context.Parameters["tdir"], Context.Parameters["cdir"], InstallMode.Install);

            SetupPOSIni ini = new SetupPOSIni();
            SettingInfoXml settingInfoXml = new SettingInfoXml();
            // An existing ini is left in place, but the setting XML is written every time.
            if (! ini.Exists)
            {
                ini.WriteToDestination();
            }

            settingInfoXml.WriteToDestination(stateSaver);

            // The ini is registered even when it was not written now, so Uninstall deletes it in
            // either case.
            InstallInfo.Get.AddCopiedFile(ini.DstFile);
            InstallInfo.Get.AddCopiedFile(settingInfoXml.DstFile);

            string progData = GetProgramData() + "\\MIVOLIX\\UPOSDriverForFiscal\\JavaPOS\\";
            // These three data files are not copied here; listing them lets Uninstall delete them
            // if they exist by then.
            InstallInfo.Get.AddCopiedFile(progData + "RegSettings.xml");
            InstallInfo.Get.AddCopiedFile(progData + "portproperties.xml");
            InstallInfo.Get.AddCopiedFile(progData + "trace.log");

            String instPath = InstallInfo.Get.BaseInstallPath;

            // The new Path is the old value plus ';' and the install folder, e.g. "C:\Windows"
            // becomes "C:\Windows;C:\Inst". Uninstall removes exactly that ';'-prefixed text.
            string libPath = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", "Path", null);
            Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", "Path", libPath + ";" + instPath);

            // Runs last so stateSaver holds every file registered above.
            InstallInfo.Get.SaveCopiedFiles(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            InstallInfo.Create(Context.Parameters["tdir"], Context.Parameters["cdir"], InstallMode.Install);

            // DeleteFiles works on the list restored here from savedState.
            InstallInfo.Get.LoadCopiedFiles(savedState);

            InstallInfo.Get.DeleteFiles();

            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            
            // Delete temporal files
            try
            {
                // Each delete has its own try block, so one failure does not skip the rest.
                File.Delete(programFiles + "\\MIVOLIX\\UPOSDriverForFiscal\\JavaPOS\\jpos.xml");
            }
            catch (Exception)
            {
            }
            try
            {
                File.Delete(programFiles + "\\MIVOLIX\\UPOSDriverForFiscal\\JavaPOS\\SetupPOS\\jpos.xml");
            }
            catch (Exception)
            {
            }
            try
            {
                File.Delete(programFiles + "\\MIVOLIX\\UPOSDriverForFiscal\\JavaPOS\\SetupPOS\\SetupPOS.exe");
            }
            catch (Exception)
            {
            }

            // Delete directories
            string appCommon = GetProgramData() + "\\MIVOLIX\\UPOSDriverForFiscal";
            string appDir = appCommon + "\\JavaPOS";

            // The specific folder goes first, because the common folder can only be empty once it
            // is gone.
            try
            {
                if (DirectoryEmpty(appDir))
                {
                    // Delete specific directory
                    Directory.Delete(appDir);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (DirectoryEmpty(appCommon))
                {
                    // Delete common directory
                    Directory.Delete(appCommon);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                String instPath = InstallInfo.Get.BaseInstallPath;
                instPath = ";" + instPath;

                string libPath = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", "Path", null);
                // Removes the first match of ';' plus the install path, e.g. "A;B;C" with path "B"
                // gives "A;C". If there is no match, IndexOf gives -1 and Remove throws; the catch
                // then leaves Path unchanged.
                string newPath = libPath.Remove(libPath.IndexOf(instPath), instPath.Length);
                
                Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", "Path", newPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Disposes the designer container only when called with disposing set to true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

    }
}
