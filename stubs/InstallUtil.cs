// Stand-in for the .NET Framework's InstallUtil.exe, which Mono's installutil can't replace here:
// `InstallUtil.exe [/u] /Name=Value... <assembly>` runs each [RunInstaller(true)] installer of the assembly.
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace System.Configuration.Install
{
    public static class InstallUtil
    {
        public static int Main(string[] args)
        {
            bool uninstall = args.Any(arg => arg.Equals("/u", StringComparison.OrdinalIgnoreCase) || arg.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
            string path = Path.GetFullPath(args.Last());
            InstallContext context = new InstallContext(args);
            context.Parameters["assemblypath"] = path;
            bool failed = false;
            foreach (Type type in Assembly.LoadFrom(path).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller)
                {
                    continue;
                }
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                // A fresh table per installer that is never saved, so Uninstall always gets it
                // empty; InstallUtil.exe keeps the install state in an .InstallState file and
                // hands it back on uninstall.
                IDictionary state = new Hashtable();
                if (uninstall)
                {
                    failed |= !Step("Uninstall", () => installer.Uninstall(state));
                }
                else if (!Step("Install", () => { installer.Install(state); installer.Commit(state); }))
                {
                    Step("Rollback", () => installer.Rollback(state));
                    failed = true;
                }
            }
            return failed ? 1 : 0;
        }

        private static bool Step(string name, Action step)
        {
            try
            {
                step();
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(name + ": " + ex.Message);
                return false;
            }
        }
    }
}
