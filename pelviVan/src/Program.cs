using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;

namespace pelviVan
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            if ( IsAlreadyRunning() )
            {
                MessageBox.Show("TelsaRo CALTANORTech VDM Management Tool is already running", "TelsaRo CALTANORTech VDM Management Tool");
            }
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new dalledexSetupForm());
            }
        }

        /// <summary>
        /// Compares by full executable path, not just process name, so only a copy of this same
        /// file counts as running.
        /// </summary>
        public static bool IsAlreadyRunning()
        {
            Process curr = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(curr.ProcessName);
            // The 2nd condition allows the VDM Management Tool to run if a different
            // program has the same name; so does a process whose module can't be read.
            return Array.Exists(procs, p =>
            {
                try
                {
                    return p.Id != curr.Id &&
                       p.MainModule.FileName == curr.MainModule.FileName;
                }
                catch (Win32Exception)
                {
                    return false;
                }
            });
        }
    }
}
