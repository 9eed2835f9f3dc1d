/*
 * Drives InstallUtil.Main in this process against BelbeLia.exe and checks the service keys it
 * leaves in the registry. The static constructor points Mono's registry at a new temp folder that
 * every test in the class shares, so each test keeps to its own service name (Inst1, Inst2,
 * Inst3). Run captures standard error, where InstallUtil's Step writes each failing step as "Step:
 * message", and asserts the exit code, which is 1 when any step failed.
 */
using System;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace BelbeLia.Tests
{
    // Runs ProjectInstaller through InstallUtil (stubs/), with the registry in a temp folder.
    public class InstallerTests
    {
        static readonly string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelbeLia.exe");

        static InstallerTests()
        {
            // Set in the static constructor so that it is in place before any test touches
            // Registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
        }

        static RegistryKey Service(string name)
        {
            return Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\" + name);
        }

        static string Run(int expectedExitCode, params string[] args)
        {
            StringWriter errors = new StringWriter();
            Console.SetError(errors);
            Assert.Equal(expectedExitCode, InstallUtil.Main(args));
            return errors.ToString();
        }

        [Fact]
        public void InstallAppendsNameAndCommandToImagePath()
        {
            Run(0, "/ServiceName=Inst1", "/ServiceParms=run.sh --port 81", "/ServiceDisplayName=Instance one", "/ServiceDescription=First instance", exe);
            RegistryKey key = Service("Inst1");
            Assert.Equal("\"" + exe + "\" \"Inst1\" \"run.sh --port 81\"", key.GetValue("ImagePath"));
            Assert.Equal("Instance one", key.GetValue("DisplayName"));
            Assert.Equal("First instance", key.GetValue("Description"));
        }

        [Fact]
        public void UninstallNeedsServiceNameAndRemovesTheService()
        {
            Run(0, "/ServiceName=Inst2", "/ServiceParms=run.sh", exe);
            Assert.Contains("Must specify /ServiceName parameter", Run(1, "/u", exe));
            Assert.NotNull(Service("Inst2"));
            Run(0, "/u", "/ServiceName=Inst2", exe);
            Assert.Null(Service("Inst2"));
        }

        [Fact]
        public void FailedInstallIsRolledBack()
        {
            Assert.Contains("Rollback: Must specify /ServiceName parameter", Run(1, "/ServiceParms=run.sh", exe));

            Run(0, "/ServiceName=Inst3", "/ServiceParms=first.sh", exe);
            // This fails because the key already exists: ServiceInstaller throws before it saves
            // its name in the state, so Rollback finds no match and leaves the first install in
            // place.
            Run(1, "/ServiceName=Inst3", "/ServiceParms=second.sh", exe);
            Assert.EndsWith("\"first.sh\"", (string)Service("Inst3").GetValue("ImagePath"));
        }
    }
}
