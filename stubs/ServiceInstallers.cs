// Stand-ins for System.ServiceProcess's installers, whose Service Control Manager side Mono lacks.
using System.Configuration.Install;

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
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}
