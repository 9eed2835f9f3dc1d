/*
 * Runs as a Windows service that starts a command under a hidden cmd.exe and ends it on stop.
 * OnStart reads the service name and command from the process's own command line, starts cmd.exe
 * /K with the command, and keeps that Process in serviceProcess. OnStop uses the stored process to
 * find its direct children through WMI, kills them, then kills cmd.exe. Every event-log entry goes
 * through writeLogEntry, which resolves a resource key with getMessage and logs it under the
 * current serviceName.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.ServiceProcess;
using System.Text;

namespace BelbeLia
{
    public partial class BelbeLia : ServiceBase
    {
        /// <summary>
        /// Set by OnStart and read by OnStop; stays null when OnStart took the invalid-arguments
        /// path, and then OnStop does nothing.
        /// </summary>
        protected Process serviceProcess = null;
        protected const string MESSAGES = "BelbeLia.messages";
        protected const string CMDEXE_FILENAME = "cmd.exe";
        protected const string CMDEXE_PARMS = "/K";
        /// <summary>
        /// The parent ID is appended directly, so the query matches only direct children of
        /// cmd.exe, not their descendants.
        /// </summary>
        protected const string SUBPROCESS_QUERY = "Select * from Win32_Process Where ParentProcessId = ";
        protected const string MANAGEMENTOBJECT_PROCESSID = "ProcessId";
        protected const string QUOTE = "\"";
        protected const string SPACE = " ";
        /// <summary>
        /// A message that begins with this prefix carries a four-digit event ID right after it.
        /// </summary>
        protected const string MESSAGE_PREFIX = "CYX";
        protected ResourceManager rm = null;
        /// <summary>
        /// Used as the event-log source; keeps this default until OnStart reads the name, so a bad
        /// command line is logged under it.
        /// </summary>
        protected string serviceName = "BelbeLia";
        public BelbeLia()
        {
            InitializeComponent();
            rm = new ResourceManager(MESSAGES, this.GetType().Assembly);
        }

        protected override void OnStart(string[] args)
        {
            // Reads the process command line, not the args from the service controller, because
            // the name and command are stored in ImagePath. argv[0] is the executable, so at least
            // three entries are needed.
            string[] argv = System.Environment.GetCommandLineArgs();
            if ((null != argv) && (argv.GetLength(0) > 2))
            {
                serviceName = argv[1];
                ProcessStartInfo serviceCommand = new ProcessStartInfo(CMDEXE_FILENAME);
                // With /K, cmd.exe keeps running after the command ends, so serviceProcess stays
                // alive as the parent OnStop searches by; argv[2] run.bat gives /K "run.bat".
                serviceCommand.Arguments = CMDEXE_PARMS + SPACE + QUOTE + argv[2] + QUOTE;
                serviceCommand.ErrorDialog = false;
                serviceCommand.RedirectStandardError = false;
                serviceCommand.RedirectStandardInput = false;
                serviceCommand.RedirectStandardOutput = false;
                serviceCommand.CreateNoWindow = true;
                serviceCommand.WindowStyle = ProcessWindowStyle.Hidden;
                writeLogEntry(EventLogEntryType.Information, "log_info_event_process_starting", serviceCommand.FileName + " " + serviceCommand.Arguments);
                serviceProcess = Process.Start(serviceCommand);
                // Checked once right after start; throwing here makes the service controller
                // report the start as failed.
                if (serviceProcess.HasExited)
                {
                    writeLogEntry(EventLogEntryType.Error, "log_error_event_process_failed_start", serviceProcess.ExitCode.ToString());
                    throw new Exception(getMessage("log_error_event_process_failed_start", new string[1] { serviceProcess.ExitCode.ToString() }, null));
                }
                writeLogEntry(EventLogEntryType.Information, "log_info_event_process_started", serviceProcess.Id.ToString());
            }
            else
            {
                writeLogEntry(EventLogEntryType.Error, "log_error_event_imagepath_key_not_valid", argv);
                throw new ArgumentException(getMessage("log_error_event_imagepath_key_not_valid", argv, null));
            }
        }

        protected override void OnStop()
        {
            if (null != serviceProcess)
            {
                try
                {
                    // Children are found by the stored parent ID while cmd.exe still runs; cmd.exe
                    // is killed only after them.
                    System.Management.ObjectQuery query = new System.Management.ObjectQuery(SUBPROCESS_QUERY + serviceProcess.Id);
                    using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(query))
                    using (System.Management.ManagementObjectCollection processList = searcher.Get())
                    {
                        foreach (System.Management.ManagementObject obj in processList)
                        {
                            int id = Convert.ToInt32(obj.GetPropertyValue(MANAGEMENTOBJECT_PROCESSID));
                            try
                            {
                                Process p = Process.GetProcessById(id);
                                if (p.Id != serviceProcess.Id)
                                {
                                    p.Kill();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A child that cannot be found or stopped is logged, and the loop goes on
                                // with the others.
                                writeLogEntry(EventLogEntryType.Warning, "log_error_event_stopping_subprocess", new string[2] { id.ToString(), ex.Message });
                            }
                        }
                    }
                    serviceProcess.Kill();
                    writeLogEntry(EventLogEntryType.Information, "log_info_service_stopped");
                }
                catch (Exception ex)
                {
                    // A failure in the WMI query or in killing cmd.exe is logged as a warning and
                    // swallowed, so OnStop still returns normally.
                    writeLogEntry(EventLogEntryType.Warning, "log_error_event_stopping_process", ex.Message);
                }
            }
        }

        /// <summary>
        /// This method should be used to write entries to the event log. It uses a lookup table to return a
        /// resource string for a supplied message key.
        /// </summary>
        protected void writeLogEntry(EventLogEntryType type, string msgKey)
        {
            // A one-element array holding null makes getMessage skip String.Format, so the
            // resource text is logged as is.
            writeLogEntry(type, msgKey, new string[1]);
        }
        protected void writeLogEntry(EventLogEntryType type, string msgKey, string msgReplacement)
        {
            writeLogEntry(type, msgKey, new string[1] { msgReplacement });
        }
        protected void writeLogEntry(EventLogEntryType type, string msgKey, string[] msgReplacements)
        {
            int id = 0; // Default value when there is no message code
            string msg = getMessage(msgKey, msgReplacements, CultureInfo.CurrentCulture);
            try
            {
                if (msg.StartsWith(MESSAGE_PREFIX))
                {
                    // For a message starting CYX0012, the characters 0012 become event ID 12; a
                    // shorter message or non-digits throw, and the ID stays 0.
                    string msgId = msg.Substring(MESSAGE_PREFIX.Length, 4);
                    id = Convert.ToInt32(msgId);
                }
            }
            catch (Exception)
            { } // Ignore if there are any exceptions getting the message code as this is only informational
            EventLog.WriteEntry(serviceName, msg, type, id);
        }

        protected string getMessage(string msgKey, string[] msgReplacements, CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
            {
                cultureInfo = CultureInfo.CurrentCulture;
            }
            string ret = rm.GetString(msgKey, cultureInfo);
            if (String.IsNullOrEmpty(ret))
            {
                // A missing key is logged as !key! with replacements dropped, so a gap in the
                // resources shows in the log instead of failing.
                ret = "!" + msgKey + "!";
            }
            else if ((null != msgReplacements) && (null != msgReplacements[0]))
            {
                ret = String.Format(ret, msgReplacements);
            }
            return ret;
        }
    }
}
