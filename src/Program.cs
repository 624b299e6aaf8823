/*
 * Starts the launcher: it forces TLS 1.2 for web requests and shows a splash form, pumping its
 * messages until the form reports Finished. It then runs the main form as the application's
 * message loop.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace SytaLin.Launcher {
    static class Program {
        [STAThread]
        static void Main() {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += delegate (object sender, ThreadExceptionEventArgs e) { MessageBox.Show(e.Exception.Message, "SytaLin Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error); };
            using (var splash = new SplashForm()) {
                splash.Show();
                // Polling every 10 ms keeps the splash responsive without a second message loop.
                while (!splash.Finished) {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                splash.Close();
            }
            Application.Run(new LauncherForm());
        }
    }
}
