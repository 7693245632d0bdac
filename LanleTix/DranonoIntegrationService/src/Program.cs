using System.ServiceProcess;
using System.Windows.Forms;

namespace LanleTix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the service.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new DranonoIntegrationService() });
            // The service has stopped: end the hidden form's message pump so that the process ends.
            Application.Exit();
        }
    }
}
