/*
 * Starts the Windows Forms app, runs Bootstrapper.Initialize, then shows the main form only when
 * this process owns a mutex named after the namespace, so a second copy exits without a window.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using App.Bootstrap;

namespace evveVo
{
    static class Program
    {
        /// <summary>
        /// Held in a static field so the mutex stays referenced for as long as the form runs.
        /// </summary>
        private static System.Threading.Mutex mutex;  //互斥  
        private static string cstrNSName = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Namespace;
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Bootstrapper.Initialize();

            mutex = new Mutex(true, cstrNSName);
            if (mutex.WaitOne(0, false))
            {
                Application.Run(new frmMain());
            }
            else
            {
                Application.Exit();
            }
        }
    }
}
