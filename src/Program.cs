using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.Permissions;

namespace BelbeLia
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Each registered instance runs this same executable; its ImagePath arguments tell
            // them apart.
            ServiceBase[] ServicesToRun = new ServiceBase[] 
				{ 
					new BelbeLia() 
				};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
