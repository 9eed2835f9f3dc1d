/*
 * Starts BelbeLia.exe under mono with arguments shaped like an ImagePath (a quoted name, then a
 * quoted command) and checks the results from outside. Those results are events in a Mono local
 * event log kept in a fresh temp folder, and processes in /proc. The first test waits for two
 * start events, finds the command's shell through /proc, sends SIGTERM, and then expects both
 * processes gone and a third, information event. The second test expects a start with no arguments
 * to exit nonzero with one error event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BelbeLia.Tests
{
    // Runs BelbeLia.exe under mono as the SCM runs an ImagePath, with stubs/ (cmd.exe) on PATH.
    public class ServiceTests
    {
        static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        // One event log for the test process, which Mono reads from MONO_EVENTLOG_TYPE once.
        static readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        Process Start(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelbeLia.exe") + "\" " + arguments) { UseShellExecute = false };
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + dir;
            info.EnvironmentVariables["PATH"] = stubs + ":" + info.EnvironmentVariables["PATH"];
            return Process.Start(info);
        }

        EventLogEntry[] Events(string source)
        {
            // EventLog reads the store in this process too, so this process needs the same setting
            // that the child processes get.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            EventLogEntry[] entries = new EventLog("Application").Entries.Cast<EventLogEntry>().Where(e => e.Source == source).ToArray();
            // Each event's id is the number after CYX in its message.
            Assert.All(entries, e => Assert.Equal(e.Message.Substring(0, 7), "CYX" + e.InstanceId));
            return entries;
        }

        static bool Ended(int pid)
        {
            string stat = "/proc/" + pid + "/stat";
            // A process counts as ended once its stat file is gone or its state is Z, a zombie
            // that its parent has not yet reaped.
            return !File.Exists(stat) || File.ReadAllText(stat).Contains(") Z ");
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 200 tries, about 20 seconds, then asserts once more.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void StartRunsTheCommandAndStopEndsItsChildAndShell()
        {
            string childFile = Path.Combine(dir, "child");
            Process service = Start("\"Node1\" \"sleep 300 & echo $! > " + childFile + "\"");
            WaitFor(() => File.Exists(childFile) && File.ReadAllText(childFile).Trim() != "" && Events("Node1").Length == 2);
            int child = int.Parse(File.ReadAllText(childFile).Trim());
            string stat = File.ReadAllText("/proc/" + child + "/stat");
            // The field after the state in stat is the parent id, here the shell that ran the
            // command.
            int shell = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            EventLogEntry[] started = Events("Node1");
            Assert.Contains("cmd.exe /K \"sleep 300", started[0].Message);
            Assert.EndsWith(" " + shell, started[1].Message.Trim());

            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(20000));
            Assert.True(Ended(child) && Ended(shell));
            EventLogEntry[] all = Events("Node1");
            Assert.Equal(3, all.Length);
            Assert.Equal(EventLogEntryType.Information, all[2].EntryType);
        }

        [Fact]
        public void StartWithoutNameAndCommandLogsAnErrorAndFails()
        {
            Process service = Start("");
            Assert.True(service.WaitForExit(20000));
            Assert.NotEqual(0, service.ExitCode);
            EventLogEntry error = Assert.Single(Events("BelbeLia"));
            Assert.Equal(EventLogEntryType.Error, error.EntryType);
        }
    }
}
