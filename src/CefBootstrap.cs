/*
 * Configures and starts the embedded Chromium runtime once per process, with the bundled Flash
 * plugin enabled. Initialize loads the launcher config when none is passed, checks that the
 * subprocess executable and plugin DLL sit under the application folder, fills CefSettings with
 * paths from LauncherPaths, and adds command-line switches through AddSwitch before calling
 * Cef.Initialize. The config is returned so callers keep the same loaded instance, and its
 * FlashVersion feeds the plugin version switch.
 */
using System;
using System.IO;
using CefSharp;
using CefSharp.WinForms;

namespace FairyTailAwakened.Launcher
{
    public static class CefBootstrap
    {
        /// <summary>
        /// Returns the config it used; the second and later calls return right after loading and
        /// skip every check and setting, because the runtime can be initialized only once.
        /// </summary>
        public static LauncherConfig Initialize(LauncherConfig config = null)
        {
            config = config ?? LauncherConfig.Load();
            // Already initialized means the runtime's settings are fixed, so rebuilding them here
            // would have no effect.
            if (Cef.IsInitialized)
            {
                return config;
            }

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var subprocessPath = Path.Combine(baseDir, "CefSharp.BrowserSubprocess.exe");
            var flashPath = Path.Combine(baseDir, "flashplayer", "pepflashplayer.dll");
            var cachePath = LauncherPaths.CacheDir;

            // Both files are checked before Cef.Initialize so a missing file gives a
            // FileNotFoundException naming the exact path.
            if (!File.Exists(subprocessPath))
            {
                throw new FileNotFoundException("CEF subprocess not found.", subprocessPath);
            }
            if (!File.Exists(flashPath))
            {
                throw new FileNotFoundException("PepperFlash plugin not found.", flashPath);
            }

            var settings = new CefSettings();
            settings.BrowserSubprocessPath = subprocessPath;
            settings.PackLoadingDisabled = false;
            settings.CachePath = cachePath;
            settings.UserDataPath = LauncherPaths.UserDataDir;
            settings.LogFile = LauncherPaths.CefLog;
            settings.LogSeverity = LogSeverity.Error;

            // The order matters only for switches that share a key, because AddSwitch appends
            // later values to earlier ones.
            AddSwitch(settings, "no-sandbox");
            AddSwitch(settings, "disable-sandbox");
            AddSwitch(settings, "disable-gpu");
            AddSwitch(settings, "disable-gpu-compositing");
            AddSwitch(settings, "disable-gpu-rasterization");
            AddSwitch(settings, "disable-features", "FlashDeprecationWarning,SafeBrowsing");
            AddSwitch(settings, "enable-features", "RunAllFlashInAllowMode");
            AddSwitch(settings, "ppapi-flash-path", flashPath);
            AddSwitch(settings, "ppapi-flash-version", config.FlashVersion);
            AddSwitch(settings, "allow-outdated-plugins");
            AddSwitch(settings, "always-authorize-plugins");
            AddSwitch(settings, "enable-system-flash");
            AddSwitch(settings, "allow-running-insecure-content");
            AddSwitch(settings, "autoplay-policy", "no-user-gesture-required");

            Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null);
            return config;
        }

        /// <summary>
        /// Adds a new key with its value, which may be null for a bare flag. For a key already
        /// present, a blank value leaves it alone. Otherwise the value replaces a blank current
        /// value, or is appended after a comma, so "A" plus "B" becomes "A,B".
        /// </summary>
        private static void AddSwitch(CefSettings settings, string key, string value = null)
        {
            if (!settings.CefCommandLineArgs.ContainsKey(key))
            {
                settings.CefCommandLineArgs.Add(key, value);
                return;
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                var current = settings.CefCommandLineArgs[key];
                if (string.IsNullOrWhiteSpace(current))
                {
                    settings.CefCommandLineArgs[key] = value;
                }
                else
                {
                    settings.CefCommandLineArgs[key] = current + "," + value;
                }
            }
        }
    }
}
