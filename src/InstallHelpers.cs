using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Xml;
using JavaPOSInstaller;

namespace EPSONUPOSInstallHelpers
{
    public enum InstallMode
    {
        Install
    }

    /// <summary>
    /// The folders of one install or uninstall and the files it records for Uninstall to delete.
    /// Create makes the one instance that Get returns.
    /// </summary>
    public class InstallInfo
    {
        private static InstallInfo _instance;
        private string _baseInstallPath;
        private string _commonPath;
        private ArrayList _copiedFiles = new ArrayList();

        private InstallInfo(string tdir, string cdir)
        {
            // The host passes folders with a trailing backslash. It is cut off, so Install and
            // Uninstall both see "C:\Inst" in the machine Path.
            _baseInstallPath = tdir.TrimEnd('\\');
            _commonPath = cdir.TrimEnd('\\');
        }

        public static void Create(string tdir, string cdir, InstallMode mode)
        {
            _instance = new InstallInfo(tdir, cdir);
        }

        public static InstallInfo Get
        {
            get
            {
                return _instance;
            }
        }

        public string BaseInstallPath
        {
            get
            {
                return _baseInstallPath;
            }
        }

        public string CommonPath
        {
            get
            {
                return _commonPath;
            }
        }

        public void AddCopiedFile(string path)
        {
            _copiedFiles.Add(path);
        }

        public void SaveCopiedFiles(IDictionary state)
        {
            state["CopiedFiles"] = (string[])_copiedFiles.ToArray(typeof(string));
        }

        public void LoadCopiedFiles(IDictionary state)
        {
            _copiedFiles = new ArrayList((string[])state["CopiedFiles"]);
        }

        /// <summary>
        /// Each file has its own try, so one that is missing or locked does not stop the rest.
        /// </summary>
        public void DeleteFiles()
        {
            foreach (string file in _copiedFiles)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// SetupPOS\SetupPOS.ini in the install folder, which tells SetupPOS the JRE to use.
    /// </summary>
    public class SetupPOSIni
    {
        public readonly string DstFile = InstallInfo.Get.BaseInstallPath + "\\SetupPOS\\SetupPOS.ini";

        public bool Exists
        {
            get
            {
                return File.Exists(DstFile);
            }
        }

        /// <summary>
        /// The user chooses the JRE in the JVM Selection dialog. Cancel stops the install.
        /// </summary>
        public void WriteToDestination()
        {
            frmDetectJRE dlg = new frmDetectJRE();
            dlg.ShowDialog();
            if (dlg.JREPath == null)
            {
                throw new InstallException("No Java Runtime Environment was selected.");
            }

            Directory.CreateDirectory(InstallInfo.Get.BaseInstallPath + "\\SetupPOS");
            File.WriteAllText(DstFile, "[SetupPOS]\r\nJREPath=" + dlg.JREPath + "\r\n");
        }
    }

    /// <summary>
    /// SettingInfo.xml in the common folder, which tells the driver where it is installed.
    /// </summary>
    public class SettingInfoXml
    {
        public readonly string DstFile = InstallInfo.Get.CommonPath + "\\SettingInfo.xml";

        public void WriteToDestination(IDictionary stateSaver)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("SettingInfo");
            XmlElement installPath = doc.CreateElement("InstallPath");
            installPath.InnerText = InstallInfo.Get.BaseInstallPath;
            root.AppendChild(installPath);
            doc.AppendChild(root);

            Directory.CreateDirectory(InstallInfo.Get.CommonPath);
            doc.Save(DstFile);
            stateSaver["SettingInfoXml"] = DstFile;
        }
    }
}
