/*
 * Starts the Windows Forms application with DranonoIntegrationService as its main form, after
 * hooking a handler that shows an unhandled exception in a message box when that exception is
 * about to end the process.
 */
using System;
using System.Windows.Forms;
using Obdalia.Int.Platform.FormatMapper;

namespace LanleTix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                if (e.IsTerminating)
                {
                    MessageBox.Show(e.ExceptionObject.ToString());
                }
            };
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new DranonoIntegrationService());
        }
    }
}
