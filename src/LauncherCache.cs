/*
 * Clears the browser's cache folders when the stored cache revision differs from the current one.
 * Migrate compares a marker file under the data folder with Revision, calls Clear on the CEF cache
 * root, and rewrites the marker. Clear only deletes a fixed list of cache subfolders in the root
 * and in its browser-context folder. It refuses any target that resolves outside the root or
 * passes through a reparse point.
 */
using System;
using System.IO;

namespace FairyTailAwakened.Launcher
{
    internal static class LauncherCache
    {
        internal const string Revision = "ui-cache-20261201-v2";

        internal static string Marker
        {
            get { return Path.Combine(LauncherPaths.DataDir, "resource-cache-version.txt"); }
        }

        internal static void Clear(string cacheRoot)
        {
            // The trailing separator is trimmed so that root plus one separator is the prefix each
            // target must carry.
            string root = Path.GetFullPath(cacheRoot).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(root))
                return;
            string[] cachePaths = { root, Path.Combine(root, "browser-context") };
            string[] cacheNames = {
                "Cache", "Code Cache", "GPUCache", "ShaderCache", "DawnCache",
                "Service Worker/CacheStorage", "Service Worker/ScriptCache"
            };
            foreach (var cachePath in cachePaths)
            {
                foreach (var cacheName in cacheNames)
                {
                    // Names with "/" are converted to the platform separator, so "Service
                    // Worker/CacheStorage" becomes a nested path.
                    var target = Path.GetFullPath(Path.Combine(cachePath, cacheName.Replace('/', Path.DirectorySeparatorChar)));
                    // The root itself does not pass the prefix test, so only folders strictly
                    // inside it can be deleted.
                    if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Cache path is outside the launcher cache directory.");
                    DeleteCacheDirectory(target);
                }
            }
        }

        /// <summary>
        /// Deletes files first, then each subfolder recursively, then the now-empty folder. Every
        /// recursive call checks its full ancestor chain again.
        /// </summary>
        private static void DeleteCacheDirectory(string path)
        {
            if (!Directory.Exists(path)) return;
            // Walks from the folder up to the drive root, so a junction or symlink anywhere above
            // it stops the deletion.
            for (var info = new DirectoryInfo(path); info != null; info = info.Parent)
            {
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Refusing cache cleanup through a junction: " + info.FullName);
            }
            foreach (var file in Directory.GetFiles(path))
                File.Delete(file);
            foreach (var child in Directory.GetDirectories(path))
                DeleteCacheDirectory(child);
            Directory.Delete(path);
        }

        internal static void Migrate()
        {
            // Only an exact text match skips the clear, so a missing or edited marker triggers it.
            if (File.Exists(Marker) && File.ReadAllText(Marker) == Revision)
                return;
            Clear(LauncherPaths.CacheDir);
            // The marker is written only after Clear succeeds, so a failed clear is retried on the
            // next start.
            File.WriteAllText(Marker, Revision);
        }
    }
}
