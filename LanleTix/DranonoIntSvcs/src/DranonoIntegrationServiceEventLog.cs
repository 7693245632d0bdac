/*
 * Wraps the Windows event log for the integration service: construction registers the source under
 * its log if needed and caps the log's size, and the debug writers forward entries only while
 * Debugging is set.
 */
using System.Diagnostics;

namespace LanleTix {
	public class DranonoIntegrationServiceEventLog : EventLog {
		public DranonoIntegrationServiceEventLog() {
			if (!EventLog.SourceExists("Transaction Manager Integration Services")) {
				EventLog.CreateEventSource("Transaction Manager Integration Services", "Transaction Manager On-Line Integration Services");
			}

			this.Source = "Transaction Manager Integration Services";
			this.Log = "Transaction Manager On-Line Integration Services";
			// A failure to set the size or overflow policy is swallowed, so the log stays usable
			// with whatever limits it already has.
			try {
				this.MaximumKilobytes = 2048;
				this.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 7);
			} catch {
			}
		}

		/// <summary>
		/// The parameterless constructor runs first, so the source is registered before the flag is
		/// set.
		/// </summary>
		public DranonoIntegrationServiceEventLog(bool bDebugging) : this() {
			Debugging = bDebugging;
		}

		// Debug entries are written only while this is on.
		public bool Debugging { get; set; }

		public void WriteDebugEntry(string message) {
			if (Debugging) {
				WriteEntry(message);
			}
		}

		public void WriteDebugEntry(string message, EventLogEntryType type) {
			if (Debugging) {
				WriteEntry(message, type);
			}
		}

		public void WriteDebugEntry(string message, EventLogEntryType type, int eventID) {
			if (Debugging) {
				WriteEntry(message, type, eventID);
			}
		}
	}
}
