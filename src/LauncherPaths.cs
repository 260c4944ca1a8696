/*
 * Builds every launcher file and folder path under a per-user folder in local application data.
 */
using System;
using System.IO;

namespace FairyTailAwakened.Launcher
{
    internal static class LauncherPaths
    {
        /// <summary>
        /// The folder is created on each read, so every other path here has an existing parent, but
        /// those paths are not created themselves.
        /// </summary>
        public static string DataDir
        {
            get
            {
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FairyTailAwakened");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string CacheDir { get { return Path.Combine(DataDir, "cef-cache-net"); } }
        /// <summary>
        /// This is the same browser-context folder that LauncherCache.Clear empties.
        /// </summary>
        public static string RequestContextCacheDir { get { return Path.Combine(CacheDir, "browser-context"); } }
        public static string UserDataDir { get { return Path.Combine(DataDir, "cef-user-data"); } }
        public static string RuntimeLog { get { return Path.Combine(DataDir, "launcher-runtime.log"); } }
        public static string CrashLog { get { return Path.Combine(DataDir, "launcher-crash.log"); } }
        public static string CefLog { get { return Path.Combine(DataDir, "cef-debug.log"); } }
    }
}
