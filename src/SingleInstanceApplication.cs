using System;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;

namespace drarinex.shared
{
    /// <summary>
    /// Single Instance Application (VB.NET Method)
    /// http://msdn.microsoft.com/en-us/library/ms973797.aspx
    /// </summary>
    public class SingleInstanceApplication : WindowsFormsApplicationBase
    {
        /// <summary>
        /// Private, so instances come only from Run.
        /// </summary>
        private SingleInstanceApplication()
        {
            // configure VB APP model
            IsSingleInstance = true;
        }

        /// <summary>
        /// Blocks while the form's message loop runs. A second launch opens no new window and
        /// instead raises StartupNextInstance in this instance with the new command line.
        /// </summary>
        public static void Run(Form form, StartupNextInstanceEventHandler startupHandler)
        {
            SingleInstanceApplication app = new SingleInstanceApplication();
            app.MainForm = form;

            // Add Startup Event Handler
            app.StartupNextInstance += startupHandler;

            // start the VB app
            app.Run(Environment.GetCommandLineArgs());
        }
    }
}
