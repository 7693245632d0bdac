using System.ComponentModel;
using System.Diagnostics;

namespace LanleTix
{
    /// <summary>
    /// RunInstaller(true) lets installation tools such as InstallUtil find and run this installer.
    /// Installing registers the event source under the named log.
    /// </summary>
    [RunInstaller(true)]
    public class DranonoEventLogInstaller : System.Configuration.Install.Installer
    {
        private System.Diagnostics.EventLogInstaller myEventLogInstaller;

        /// <summary>
        /// Initializes a new instance of the DranonoEventLogInstaller class.
        /// </summary>
        public DranonoEventLogInstaller()
        {
            // Create an instance of an EventLogInstaller.
            myEventLogInstaller = new System.Diagnostics.EventLogInstaller();

            // Set the Source of the event log, to be created.
            myEventLogInstaller.Source = @"Transaction Manager Integration Services";

            // Set the Log that source is created in.
            myEventLogInstaller.Log = @"Transaction Manager On-Line Integration Services";

            // Add myEventLogInstaller to the Installers collection.
            Installers.Add(myEventLogInstaller);
        }
    }
}
