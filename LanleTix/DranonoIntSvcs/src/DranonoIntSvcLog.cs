using System.Diagnostics;

namespace LanleTix
{
    /// <summary>
    /// The helper's log: entries go to the event log that DranonoEventLogInstaller registers for the
    /// integration services (the Windows service writes to the same log).
    /// </summary>
    public static class DranonoIntSvcLog
    {
        private const string LOG_NAME = "Transaction Manager On-Line Integration Services";
        private const string LOG_SOURCE = "Transaction Manager Integration Services";

        /// <summary>
        /// Debug logging, set by the main form from the Debug setting or the DranonoIntSvcsDebug
        /// environment variable.
        /// </summary>
        public static bool Debug { get; set; }

        /// <summary>
        /// Writes a message to the event log. A debug message (the default) is written only while
        /// Debug is on; a message with bDebugOnly false is always written.
        /// </summary>
        public static void LogMessage(string message, EventLogEntryType type, int eventId, bool bDebugOnly = true)
        {
            if (bDebugOnly && !Debug)
            {
                return;
            }
            using (EventLog log = new EventLog(LOG_NAME, ".", LOG_SOURCE))
            {
                log.WriteEntry(message, type, eventId);
            }
        }
    }
}
