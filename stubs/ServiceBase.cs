// Stand-in for the Service Control Manager's side of System.ServiceProcess.ServiceBase, which Mono
// can't run here: Run starts each service, waits for SIGTERM or SIGINT as the stop request, then stops it.
using System;
using System.ComponentModel;
using Mono.Unix;
using Mono.Unix.Native;

namespace System.ServiceProcess
{
    public class ServiceBase : Component
    {
        public bool AutoLog { get; set; }
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }

        public static void Run(ServiceBase[] services)
        {
            UnixSignal[] stopRequests = { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) };
            foreach (ServiceBase service in services)
            {
                try
                {
                    service.OnStart(new string[0]);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    Environment.Exit(1);
                }
            }
            UnixSignal.WaitAny(stopRequests);
            foreach (ServiceBase service in services)
            {
                service.OnStop();
            }
        }
    }
}
