/*
 * Runs the launcher as one instance per session: loads the configuration, lets the updater take
 * over, migrates the cache, initializes the browser engine and runs the main form. A named mutex
 * held for the whole run keeps out a second copy. Failures go to an appended crash log. When
 * ClearCacheOnExit is set, the cache is wiped after engine shutdown and a revision marker is
 * written. The launcher then restarts itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CefSharp;

namespace FairyTailAwakened.Launcher {
internal static class Program {
    /// <summary>
    /// Checked only once, in Main's finally block, after Application.Run has returned and the
    /// engine has shut down.
    /// </summary>
    internal static bool ClearCacheOnExit;

    [STAThread]
    static void Main() {
        var cefInitialized = false;
        // The mutex is created with initial ownership. firstInstance is false when another process
        // in the same session already holds the name.
        using(var singleInstance = new Mutex(true, @"Local\FairyTailAwakenedLauncher-CacheOwner", out var firstInstance)) {
            if(!firstInstance) {
                MessageBox.Show("Лаунчер уже запущен. Закройте его перед повторным запуском.", "Fairy Tail Awakened");
                return;
            }
            try {
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                Application.ThreadException += Application_ThreadException;
                Cef.EnableHighDPISupport();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                var config = LauncherConfig.Load();
                // When the updater returns true, Main exits before the engine starts, so the
                // finally block skips Cef.Shutdown.
                if(LauncherUpdater.CheckAndStartUpdateIfNeeded(config)) return;
                try {
                    LauncherCache.Migrate();
                } catch(Exception ex) {
                    WriteCrashLog(ex);
                }

                var initializedConfig = CefBootstrap.Initialize(config);
                // Set only after Initialize returns, so a failed initialization never leads to
                // Cef.Shutdown being called.
                cefInitialized = true;
                Application.Run(new MainForm(initializedConfig));
            } catch(Exception ex) {
                WriteCrashLog(ex);
                MessageBox.Show("Launcher failed to start.\r\n\r\n" + ex.Message, "Fairy Tail Awakened",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                if(cefInitialized) Cef.Shutdown();

                // The cache is cleared only after the browser engine has shut down
                // and released its locked files. The owner mutex keeps a second
                // instance from using the profile before this process restarts.
                if(ClearCacheOnExit) {
                    try {
                        LauncherCache.Clear(LauncherPaths.CacheDir);
                        File.WriteAllText(LauncherCache.Marker, LauncherCache.Revision);
                    } catch(Exception ex) {
                        WriteCrashLog(ex);
                        MessageBox.Show("Не удалось полностью очистить кэш: " + ex.Message, "Очистка кэша");
                    }
                    // Released before the new process starts, so the restarted copy finds itself
                    // as the first instance.
                    singleInstance.ReleaseMutex();
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true });
                }
            }
        }
    }

    static void Application_ThreadException(object sender, ThreadExceptionEventArgs e) {
        WriteCrashLog(e.Exception);
    }

    static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
        // ExceptionObject need not be an Exception, so it is wrapped to keep its text in the log.
        var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString());
        WriteCrashLog(ex);
    }

    static void WriteCrashLog(Exception ex) {
        // Errors while writing the log are swallowed, so the crash handlers cannot throw again.
        try {
            File.AppendAllText(LauncherPaths.CrashLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + ex + Environment.NewLine + new string('-', 80) + Environment.NewLine);
        } catch {}
    }
}
}
