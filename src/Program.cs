/*
 * Starts the Windows Forms application after ending other processes with its name. If more than
 * one "ClueSync.exe" process is found it kills each "ClueSync" process other than itself;
 * otherwise it applies the same check and kill to "clueSync". It then runs Form1 on this thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

 

namespace ClueSync
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        /// 
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (System.Diagnostics.Process.GetProcessesByName(@"ClueSync.exe").Length > 1)
            {
                Process[] running = Process.GetProcessesByName(@"ClueSync");
                for (int i = 0; i < running.Length; i++)
                {
                    if (running[i].Id != Process.GetCurrentProcess().Id)
                    {
                        running[i].Kill();
                        // Waits two seconds after each kill before checking the next process.
                        Thread.Sleep(2000);
                    }
                }
            }
            else if (System.Diagnostics.Process.GetProcessesByName(@"clueSync").Length > 1)
            {
                Process[] running = Process.GetProcessesByName(@"clueSync");
                for (int i = 0; i < running.Length; i++)
                {
                    if (running[i].Id != Process.GetCurrentProcess().Id)
                    {
                        running[i].Kill();
                        Thread.Sleep(2000);
                    }
                }
            }
            Application.Run(new Form1());
        }
    }
}
