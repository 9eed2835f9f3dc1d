// Stand-ins for System.ServiceProcess's installers. ServiceInstaller does the Service Control
// Manager's part, which Mono lacks, in the registry: a service is its key under services\.
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceAccount { LocalService, NetworkService, LocalSystem, User }

    public class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ServiceInstaller : Installer
    {
        private const string SERVICES = "SYSTEM\\CurrentControlSet\\services\\";
        private const string CREATED = "ServiceInstaller.Created";
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        public override void Install(IDictionary stateSaver)
        {
            if (String.IsNullOrEmpty(ServiceName))
            {
                throw new ArgumentException("The service name is empty");
            }
            if (Registry.LocalMachine.OpenSubKey(SERVICES + ServiceName) != null)
            {
                throw new InvalidOperationException("The service " + ServiceName + " is already installed");
            }
            ServiceProcessInstaller process = parent.Installers.OfType<ServiceProcessInstaller>().First();
            string[] accounts = { "NT AUTHORITY\\LocalService", "NT AUTHORITY\\NetworkService", "LocalSystem", process.Username };
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SERVICES + ServiceName))
            {
                key.SetValue("ImagePath", "\"" + Context.Parameters["assemblypath"] + "\"", RegistryValueKind.ExpandString);
                key.SetValue("DisplayName", DisplayName ?? ServiceName);
                key.SetValue("Description", Description ?? "");
                key.SetValue("ObjectName", accounts[(int)process.Account] ?? "");
            }
            stateSaver[CREATED] = ServiceName;
        }

        public override void Rollback(IDictionary savedState)
        {
            if (ServiceName == (string)savedState[CREATED])
            {
                Uninstall(savedState);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            // Only deletes the key; .NET's ServiceInstaller.Uninstall also tries to stop the
            // service and removes it through the Service Control Manager.
            Registry.LocalMachine.DeleteSubKeyTree(SERVICES + ServiceName);
        }
    }
}
