/*
 * Entry point that marks the process DPI aware, then runs FruitForm on an STA thread; any
 * unhandled exception is written to crash.log beside the executable and then rethrown.
 */
using System;
using System.Windows.Forms;

namespace WelvoNex
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main()
        {
            try { SetProcessDPIAware(); } catch { } // 启用DPI感知：保证各分辨率/缩放下字大、清晰
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FruitForm());
            }
            catch (Exception ex)
            {
                // A failure while logging is swallowed, so the original exception still reaches
                // the throw.
                try { System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "crash.log"), ex.ToString()); } catch { }
                throw;
            }
        }
    }
}
