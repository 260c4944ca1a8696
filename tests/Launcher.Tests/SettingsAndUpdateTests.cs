/*
 * Tests cover four launcher pieces: config loading, the update check, the once-a-day update offer
 * and cache clearing. The config tests go through a helper that writes launcher.config.json into
 * the app base folder before the loader runs. The update check is pointed at a local HTTP server
 * so the test can see the exact request. The offer record and the cache clear work on fresh
 * temporary paths that each test removes afterward.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace FairyTailAwakened.Launcher.Tests
{
    public class SettingsAndUpdateTests
    {
        /// <summary>
        /// A null json deletes the file rather than writing it, so the same helper also covers the
        /// missing-file case.
        /// </summary>
        private static LauncherConfig Load(string json)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.config.json");
            if (json == null)
                File.Delete(path);
            else
                File.WriteAllText(path, json);
            return LauncherConfig.Load();
        }

        [Fact]
        public void SettingsGetDefaultsAndBadFilesAreRefused()
        {
            // Only the three required URLs are given here, so the remaining asserts show how the
            // other settings are derived.
            var config = Load("{\"SiteUrl\":\"https://play-portal.example/\",\"GamePageUrl\":\"https://play-portal.example/game.html\",\"LaunchTokenEndpoint\":\"https://play-portal.example/api/launch-token\"}");
            // The trailing slash on SiteUrl is trimmed, and StartUrl falls back to that trimmed
            // value.
            Assert.Equal("https://play-portal.example", config.SiteUrl);
            Assert.Equal("https://play-portal.example", config.StartUrl);
            // The manifest URL is built from the trimmed SiteUrl plus
            // "/downloads/launcher-version.json".
            Assert.Equal("https://play-portal.example/downloads/launcher-version.json", config.UpdateManifestUrl);
            Assert.Equal("32.0.0.371", config.FlashVersion);

            // The messages are compared exactly, so rewording them in the loader breaks these
            // asserts.
            Assert.Equal("GamePageUrl is required in launcher.config.json.",
                Assert.Throws<InvalidOperationException>(() => Load("{\"SiteUrl\":\"https://play-portal.example\",\"LaunchTokenEndpoint\":\"https://play-portal.example/t\"}")).Message);
            Assert.Equal("StartUrl must be an absolute URL.",
                Assert.Throws<InvalidOperationException>(() => Load("{\"SiteUrl\":\"https://play-portal.example\",\"StartUrl\":\"start.html\",\"GamePageUrl\":\"https://play-portal.example/g\",\"LaunchTokenEndpoint\":\"https://play-portal.example/t\"}")).Message);
            Assert.Throws<FileNotFoundException>(() => Load(null));
        }

        // A failure here would show the update offer and hang, so the test has a time limit.
        [Fact(Timeout = 30000)]
        public async Task ManifestThatIsNotNewerOrIncompleteStartsNoUpdate()
        {
            // Mono finds the user's data folder through XDG_DATA_HOME: the updater's files go to a temporary one.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            // This manifest's version is not newer than the running launcher's, so no update
            // should start.
            var manifest = "{\"Version\":\"1.0.0.0\",\"InstallerUrl\":\"https://play-portal.example/setup.exe\",\"Sha256\":\"00\"}";
            using (var server = new LocalServer(hit => (200, manifest)))
            {
                // The existing query string shows how the updater adds its own parameter to a URL
                // that already has one.
                var config = new LauncherConfig { UpdateManifestUrl = server.Url + "/downloads/launcher-version.json?channel=live" };
                Assert.False(await LauncherUpdater.CheckAndStartUpdateIfNeededAsync(config, false));
                var hit = server.Hits.Single();
                // The updater appends "&check=" plus digits and sends Cache-Control no-cache, so a
                // cached manifest is never reused.
                Assert.Matches(@"^/downloads/launcher-version\.json\?channel=live&check=\d+$", hit.Path);
                Assert.Contains("no-cache", hit.Headers["Cache-Control"]);

                // The server lambda captures this variable, so reassigning it changes the next
                // response: a newer version with no Sha256 must still start nothing.
                manifest = "{\"Version\":\"99.0.0.0\",\"InstallerUrl\":\"https://play-portal.example/setup.exe\"}";
                Assert.False(await LauncherUpdater.CheckAndStartUpdateIfNeededAsync(config, false));
            }
        }

        [Fact]
        public void UpdateIsOfferedOnceADayForTheSameKey()
        {
            // The temp file is deleted at once so the first check finds no record.
            var path = Path.GetTempFileName();
            File.Delete(path);
            var offered = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            Assert.True(LauncherUpdater.ShouldOfferUpdate(path, "2.0|url|hash", offered));

            LauncherUpdater.RecordUpdateOffer(path, "2.0|url|hash", offered);
            // One minute short of a day is refused, while exactly one day later is offered again.
            Assert.False(LauncherUpdater.ShouldOfferUpdate(path, "2.0|url|hash", offered.AddDays(1).AddMinutes(-1)));
            Assert.True(LauncherUpdater.ShouldOfferUpdate(path, "2.0|url|hash", offered.AddDays(1)));
            // A different key, or a time earlier than the recorded one, is offered straight away.
            Assert.True(LauncherUpdater.ShouldOfferUpdate(path, "2.1|url|hash", offered.AddMinutes(1)));
            Assert.True(LauncherUpdater.ShouldOfferUpdate(path, "2.0|url|hash", offered.AddHours(-1)));
            File.Delete(path);
        }

        [Fact]
        public void CacheClearRemovesOnlyTheCacheFolders()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var removed = new[] { "Cache", "Code Cache", "browser-context/GPUCache", "browser-context/Service Worker/CacheStorage", "Service Worker/ScriptCache" };
            var kept = new[] { "Local Storage", "Service Worker/Database", "browser-context/Cookies dir" };
            // The nested "sub" folder makes GPUCache a non-empty tree, so the clear must delete
            // recursively.
            foreach (var dir in removed.Concat(kept).Concat(new[] { "browser-context/GPUCache/sub" }))
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, dir)).FullName, "data"), "x");

            LauncherCache.Clear(root);

            Assert.All(removed, dir => Assert.False(Directory.Exists(Path.Combine(root, dir))));
            Assert.All(kept, dir => Assert.True(File.Exists(Path.Combine(root, dir, "data"))));
            Directory.Delete(root, true);
        }
    }
}
