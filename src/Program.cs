using System;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SelriRex
{
    static class Program
    {
        /// <summary>
        /// Used to bring an already running instance to the front instead of starting a second one.
        /// </summary>
        [DllImport("User32.dll", SetLastError = true)]
        private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createdNew;
            
            Process proc = Process.GetCurrentProcess();
            // The named mutex allows a single instance per session; GC.KeepAlive at the end keeps
            // the reference until Main returns, which keeps the mutex held while the form runs.
            Mutex mutex = new Mutex(true, "SelriRex", out createdNew);

            if (!createdNew)
            {
                // Looked up by process name, so this only finds the first instance if its
                // executable is named SelriRex.
                Process[] otherInstances = Process.GetProcessesByName("SelriRex");

                for (int i = 0; i < otherInstances.Length; i++)
                {
                    // Skips the current process so it does not switch to itself.
                    if (otherInstances[i].Id != proc.Id)
                        SwitchToThisWindow(otherInstances[i].MainWindowHandle, true);
                }
            }
            else
            {

                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    Application.Run(new Inicio());
                }
                catch (Exception ex)
                {
                    // Last-resort handler; any exception that escapes the message loop closes the
                    // app after this message box.
                    MessageBox.Show(ex.ToString(), "Unexpected exception");
                }
            }
            GC.KeepAlive(mutex);
        }
    }
}
