// Stands in for the Windows setup host (InstallUtil, or a Windows Installer custom action),
// which Mono's installutil cannot replace: it passes /tdir and /cdir to the installer, keeps
// the saved state in JavaPOSInstaller.InstallState beside the installer assembly, and hands it
// to Uninstall.
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SetupHost
{
    class Program
    {
        static void Main(string[] args)
        {
            bool uninstall = false;
            ArrayList parameters = new ArrayList();
            foreach (string arg in args)
            {
                if (arg == "/u")
                {
                    uninstall = true;
                }
                else
                {
                    // Mono's InstallContext keeps a leading '/' in the key, so it is cut off here.
                    parameters.Add(arg.TrimStart('/'));
                }
            }

            JavaPOSInstaller.JavaPOSInstaller installer = new JavaPOSInstaller.JavaPOSInstaller();
            installer.Context = new InstallContext(null, (string[])parameters.ToArray(typeof(string)));

            string stateFile = Path.Combine(Path.GetDirectoryName(installer.GetType().Assembly.Location), "JavaPOSInstaller.InstallState");
            BinaryFormatter formatter = new BinaryFormatter();
            if (uninstall)
            {
                using (FileStream stream = File.OpenRead(stateFile))
                {
                    installer.Uninstall((IDictionary)formatter.Deserialize(stream));
                }
                File.Delete(stateFile);
            }
            else
            {
                Hashtable state = new Hashtable();
                installer.Install(state);
                using (FileStream stream = File.Create(stateFile))
                {
                    formatter.Serialize(stream, state);
                }
            }
        }
    }
}
