// Stand-in for System.Configuration.Install's installer framework, whose Installer Mono leaves empty:
// each step hands on to the child installers, with the same Context and state.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace System.Configuration.Install
{
    public class InstallContext
    {
        /// <summary>Takes each /Name=Value (or -Name=Value) argument as a parameter.</summary>
        public InstallContext(string[] commandLine)
        {
            foreach (string arg in commandLine)
            {
                int equals = arg.IndexOf('=');
                if ((arg.StartsWith("/") || arg.StartsWith("-")) && equals > 1)
                {
                    Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
                }
            }
        }

        public StringDictionary Parameters { get; } = new StringDictionary();
    }

    public class InstallerCollection : List<Installer> { }

    public class Installer : Component
    {
        internal Installer parent;
        public InstallContext Context { get; set; }
        public InstallerCollection Installers { get; } = new InstallerCollection();

        /// <summary>
        /// Accepts a null dictionary and gives each child the caller's own, whereas .NET's
        /// Installer.Install throws ArgumentNullException on null and keeps a nested dictionary per
        /// child.
        /// </summary>
        public virtual void Install(IDictionary stateSaver) { HandOn(child => child.Install(stateSaver)); }
        public virtual void Commit(IDictionary savedState) { HandOn(child => child.Commit(savedState)); }
        public virtual void Rollback(IDictionary savedState) { HandOn(child => child.Rollback(savedState)); }
        public virtual void Uninstall(IDictionary savedState) { HandOn(child => child.Uninstall(savedState)); }

        private void HandOn(Action<Installer> step)
        {
            foreach (Installer child in Installers)
            {
                child.parent = this;
                child.Context = Context;
                step(child);
            }
        }
    }
}
