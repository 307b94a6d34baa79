using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FENDANIX
{
    static class Program
    {
        public const string SupportDiscord = "https://discord.gg/support-placeholder";
        public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        public static readonly bool RequireDiscord = true;

        static Mutex single;

        // Windows loads DLLs named without a path from every folder on PATH.
        // Close the default search to the system folder.
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetDefaultDllDirectories(uint flags);

        /// <summary>
        /// WPF requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // 0x800 limits the default search to System32. The call is wrapped because the export
            // may be absent on older systems.
            try { SetDefaultDllDirectories(0x00000800); } catch { }
            // Keep WPF's coordinates synchronised with Windows scaling rather
            // than rendering the desktop app at 100% and stretching the pixels.
            AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);

            AppDomain.CurrentDomain.UnhandledException += (_, e) => LauncherLog.Error("crash", e.ExceptionObject as Exception);
            // Marking the exception observed stops it from being treated as unhandled later.
            TaskScheduler.UnobservedTaskException += (_, e) => { LauncherLog.Error("background task", e.Exception); e.SetObserved(); };

            // A requested update is applied first.
            if (Updater.ApplyIfRequested(args))
                return;

            // Screenshots can run alongside the real launcher.
            bool shot = args.Contains("--shot");
            // A --shot run skips the mutex, so it neither blocks nor wakes an existing instance.
            if (!shot && !FirstInstance())
                return;

            try { EmbeddedPayload.Ensure(); }
            catch (Exception ex)
            {
                LauncherLog.Error("payload", ex);
                MessageBox.Show("Couldn't prepare the FENDANIX files. " + ex.Message,
                                "TB Hub", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            Config.Load();
            LauncherShortcuts.Ensure(args);
            // The payload must already exist here, so this line has to run after Ensure.
            Api.Configure(File.ReadAllText(Path.Combine(Paths.Payload, "fendanix.ini")));

            bool plain = shot || args.Contains("--skip-update");
            var app = new Application();
            // One failing screen must never kill the whole hub. Catch, log, keep running.
            app.DispatcherUnhandledException += (_, e) => {
                e.Handled = true;
                Oops(e.Exception);
            };
            // With --shot or --skip-update the update check is skipped and the hub opens directly.
            Window first = plain ? new MainWindow(args) : new UpdateWindow(args);
            app.Run(first);
        }

        static DateTime lastOops = DateTime.MinValue;
        static void Oops(Exception e)
        {
            LauncherLog.Error("window", e);
            // Every error is logged, but at most one dialog is shown per minute, so repeated
            // failures don't flood the user.
            if (DateTime.UtcNow - lastOops < TimeSpan.FromMinutes(1)) return;
            lastOops = DateTime.UtcNow;
            MessageBox.Show(
                "Something went wrong in TB Hub, but it kept running. If anything looks wrong, close it and open it again.\n\n" +
                "To tell FENDANIX support, use Settings, Help and legal, Report a problem.",
                "TB Hub", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Per-installation name so two copies in different folders each work,
        // and a second copy in the same folder wakes the first instead of
        // appearing to do nothing.
        static bool FirstInstance()
        {
            string id;
            // Lowercasing makes paths that differ only by case share one mutex. The first 16 hex
            // digits of the hash keep the name short.
            using (var sha = SHA256.Create())
                id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Paths.DataDir.ToLowerInvariant()))).Replace("-", "").Substring(0, 16);
            // The field keeps the mutex referenced for the life of the process.
            single = new Mutex(false, @"Local\PelteRa." + id);

            bool first;
            // An abandoned mutex means the previous owner died, so this start takes over as first.
            try { first = single.WaitOne(0); }
            catch (AbandonedMutexException) { first = true; }

            string wakeName = @"Local\PelteRa.Show." + id;
            if (!first)
            {
                // If the first instance hasn't created the event yet, opening it fails and the
                // wake is silently dropped.
                try { using (var ev = EventWaitHandle.OpenExisting(wakeName)) ev.Set(); }
                catch { }
                return false;
            }

            var wake = new EventWaitHandle(false, EventResetMode.AutoReset, wakeName);
            new Thread(() =>
            {
                // This loop never exits; being a background thread, it ends with the process.
                while (wake.WaitOne())
                {
                    var app = Application.Current;
                    app?.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        var w = app.MainWindow;
                        if (w is null) return;
                        w.Show();
                        if (w.WindowState == WindowState.Minimized)
                            w.WindowState = WindowState.Normal;
                        w.Activate();
                        // Toggling Topmost brings the window to the front when Activate alone is
                        // refused.
                        w.Topmost = true; w.Topmost = false;   // activation is refused sometimes
                    }));
                }
            }) { IsBackground = true, Name = "TB Hub second start" }.Start();
            return true;
        }
    }
}
