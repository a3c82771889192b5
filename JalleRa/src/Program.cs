using System;
using System.Windows.Forms;

namespace JalleRa
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The intro form is the first window. The message loop ends when it closes or
            // Application.Exit is called.
            Application.Run(new IntroForm());
        }
    }
}
