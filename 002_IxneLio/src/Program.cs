using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace IxneLio
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Owning the named mutex marks the first instance. The Local prefix limits it to the
            // current session.
            using var singleInstance = new Mutex(true, "Local\\IxneLio.SingleInstance", out bool isFirst);
            var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\IxneLio.Show");
            if (!isFirst)
            {
                // Zaten açık — oradaki pencereyi öne getir.
                showSignal.Set();
                return;
            }

            // DPI mode has to be set before any window is created.
            ApplicationConfiguration.Initialize();
#if NET
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif

            Application.ThreadException += (_, e) => LogAndShowCrash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex) LogAndShowCrash(ex);
            };

            var cfg = ConfigManager.Load();
            Theme.Apply(cfg.Theme);

            // A first run with no token must register. Cancelling exits without starting the tray
            // app.
            if (string.IsNullOrWhiteSpace(cfg.UserToken))
            {
                using var welcome = new RegisterForm(cfg);
                if (welcome.ShowDialog() != DialogResult.OK)
                    return;
            }

            bool startMinimized = args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
            Application.Run(new TrayApp(cfg, showSignal, startMinimized));
            // Keeps the mutex from being collected while the app runs. Otherwise a second instance
            // could acquire it.
            GC.KeepAlive(singleInstance);
        }

        /// <summary>
        /// Logging must never stop the crash dialog from showing, so any I/O error while writing
        /// the log is swallowed.
        /// </summary>
        private static void LogAndShowCrash(Exception ex)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxneLio");
                Directory.CreateDirectory(folder);
                File.AppendAllText(
                    Path.Combine(folder, "crash.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n");
            }
            catch { }
            MessageBox.Show(
                "Programda beklenmeyen bir hata oluştu:\n" + ex.Message + "\n\nDetaylar AppData\\IxneLio\\crash.log dosyasına kaydedildi.",
                "Mütercim — Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
