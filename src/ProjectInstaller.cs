/*
 * Installs the executable as a service whose name and command are chosen at install time, so one
 * executable can back several services. Install takes ServiceName, ServiceParms,
 * ServiceDescription and ServiceDisplayName from the installer context parameters, lets the base
 * installer register the service under the LocalSystem account, then appends the name and command
 * to the service's ImagePath in the registry. Rollback and Uninstall need the same ServiceName
 * parameter to know which service to remove.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Resources;
using System.ServiceProcess;
using System.Management;
using System.ComponentModel;
using Microsoft.Win32;

namespace BelbeLia
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer {
        public ProjectInstaller() : base() {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver) {
            string serviceName = Context.Parameters["ServiceName"];
            string serviceParms = Context.Parameters["ServiceParms"];
            
            BelbeLiaInstaller.Description = Context.Parameters["ServiceDescription"];
            BelbeLiaInstaller.ServiceName = serviceName;
            BelbeLiaInstaller.DisplayName = Context.Parameters["ServiceDisplayName"];

            // Recorded in the saved state, though Rollback and Uninstall read the name from the
            // parameters again.
            stateSaver.Add("ServiceName", serviceName);
            base.Install(stateSaver);
 
            // Edit the binary path name to include
            // parameters for the service.
            using (RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(
                "SYSTEM\\CurrentControlSet\\services\\" + serviceName, true)) {
                // This runs after base.Install has created the service key, so ImagePath already
                // holds the executable path.
                string sBinaryPathName = (string)serviceKey.GetValue("ImagePath", null);
                // Appends the quoted name and parameters to ImagePath. OnStart reads them back as the
                // second and third command-line arguments, e.g. BelbeLia.exe "Node1" "run.bat".
                serviceKey.SetValue("ImagePath", sBinaryPathName + " \"" + serviceName + "\" \"" + serviceParms + "\"", RegistryValueKind.ExpandString);
            }
        }

        public override void Rollback(System.Collections.IDictionary savedState) {
            string serviceName = Context.Parameters["ServiceName"];
            if (String.IsNullOrEmpty(serviceName)) {
                throw new ArgumentException("Must specify /ServiceName parameter");
            }
            
            // The installer's ServiceName must match the installed service for the base class to
            // remove it, so it is set before base.Rollback.
            BelbeLiaInstaller.ServiceName = serviceName;
            base.Rollback(savedState);
        }

        public override void Uninstall(System.Collections.IDictionary savedState) {
            string serviceName = Context.Parameters["ServiceName"];
            if (String.IsNullOrEmpty(serviceName)) {
                throw new ArgumentException("Must specify /ServiceName parameter");
            }

            // Set for the same reason as in Rollback, before the base class removes the service.
            BelbeLiaInstaller.ServiceName = serviceName;
            base.Uninstall(savedState);
        }
    }
}
