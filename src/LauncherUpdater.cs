/*
 * Checks a remote JSON manifest for a newer launcher build, asks the user, then downloads an
 * installer, checks its SHA-256 hash and starts it with elevation. Control runs from the
 * synchronous or async entry point into CheckUpdateAsync. That method uses ShouldOfferUpdate and
 * RecordUpdateOffer to limit automatic offers to one per day per manifest, then calls
 * DownloadInstaller and StartInstaller. A true result means only that the installer process
 * started, which the log treats as the moment to close the old launcher. LaunchTokenResponse
 * separately maps a loosely keyed response dictionary onto typed fields, using fallback key names
 * and defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FairyTailAwakened.Launcher
{
    /// <summary>
    /// Every failure path ends in a log line and a false result, so callers only need to act on
    /// true.
    /// </summary>
    public static class LauncherUpdater
    {
        /// <summary>
        /// Key joins version, installer URL and hash, so any change to the manifest counts as a new
        /// offer and skips the one-day wait.
        /// </summary>
        public sealed class UpdateOfferState
        {
            public string Key { get; set; }
            public long UtcTicks { get; set; }
        }

        /// <summary>
        /// The installer download gets its own client with a long timeout, while the manifest check
        /// below uses a 30-second limit.
        /// </summary>
        private static readonly HttpClient DownloadHttp = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Returns false at once when config is null, auto-update is off or no manifest URL is set.
        /// It blocks the calling thread on the async check with manual=false, so the daily limit
        /// applies and no "up to date" box appears.
        /// </summary>
        public static bool CheckAndStartUpdateIfNeeded(LauncherConfig config)
        {
            if (config == null || !config.EnableAutoUpdate || string.IsNullOrWhiteSpace(config.UpdateManifestUrl))
                return false;

            try
            {
                return CheckAndStartUpdateIfNeededAsync(config, false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log("AutoUpdate skipped: " + ex);
                return false;
            }
        }

        /// <summary>
        /// manual=true shows message boxes for failures and for "already latest" and bypasses the
        /// daily limit. Any exception from the check is logged and turns into false here.
        /// </summary>
        public static async Task<bool> CheckAndStartUpdateIfNeededAsync(LauncherConfig config, bool manual)
        {
            try
            {
                return await CheckUpdateAsync(config, manual);
            }
            catch (Exception ex)
            {
                Log("AutoUpdate failed: " + ex);
                if (manual)
                    MessageBox.Show("Не удалось проверить обновление. Повторите позже.", "Обновление лаунчера", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return false;
        }

        private static async Task<bool> CheckUpdateAsync(LauncherConfig config, bool manual)
        {
            // Adds a check=<ticks> parameter to defeat caches. A query "?a=1" becomes
            // "a=1&check=<ticks>", and an empty query becomes just "check=<ticks>". The leading
            // '?' is trimmed because the Query setter adds its own.
            var builder = new UriBuilder(config.UpdateManifestUrl);
            builder.Query = builder.Query.TrimStart('?') +
                            (string.IsNullOrEmpty(builder.Query) ? "" : "&") +
                            "check=" + DateTime.UtcNow.Ticks;

            using (var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri))
            {
                // Together with the unique query value, these headers keep proxies and the HTTP
                // stack from serving a stale manifest.
                request.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true
                };

                using (var response = await Http.SendAsync(request))
                {
                    // A non-success status throws here, so the outer catch logs it and, for manual
                    // checks, shows the warning.
                    response.EnsureSuccessStatusCode();
                    var json = await response.Content.ReadAsStringAsync();
                    var serializer = new JavaScriptSerializer();
                    var manifest = serializer.Deserialize<LauncherUpdateManifest>(json);
                    // Version, installer URL and hash are all required, while Notes is optional.
                    if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.InstallerUrl) ||
                        string.IsNullOrWhiteSpace(manifest.Sha256))
                    {
                        Log("AutoUpdate manifest is empty or incomplete.");
                        return false;
                    }

                    var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
                    Log("AutoUpdate running executable=" + Application.ExecutablePath + " version=" + current);
                    var remote = ParseVersion(manifest.Version);
                    if (remote <= current)
                    {
                        Log("AutoUpdate not needed. current=" + current + " remote=" + remote);
                        if (manual)
                            MessageBox.Show("Установлена последняя версия лаунчера: " + current, "Обновление лаунчера");
                        return false;
                    }

                    var offerStatePath = Path.Combine(LauncherPaths.DataDir, "launcher-update-offer.json");
                    var offerKey = manifest.Version + "|" + manifest.InstallerUrl + "|" + manifest.Sha256;
                    // Only automatic checks are limited, and a manual check always reaches the
                    // dialog.
                    if (!manual && !ShouldOfferUpdate(offerStatePath, offerKey, DateTime.UtcNow))
                    {
                        Log("AutoUpdate offer deferred; retry is available from the launcher menu.");
                        return false;
                    }

                    var message = "Доступно обновление лаунчера {0}." + Environment.NewLine + Environment.NewLine +
                                  "Установленная версия: {1}." + Environment.NewLine +
                                  "Лаунчер скачает установщик и закроется после его успешного запуска.";
                    message = string.Format(message, manifest.Version, current);
                    if (!string.IsNullOrWhiteSpace(manifest.Notes))
                        message += Environment.NewLine + Environment.NewLine + manifest.Notes;

                    // The offer is recorded before the dialog, so declining or closing it still
                    // starts the one-day wait for automatic checks.
                    RecordUpdateOffer(offerStatePath, offerKey, DateTime.UtcNow);
                    if (MessageBox.Show(message + Environment.NewLine + Environment.NewLine + "Обновить сейчас?",
                            "Fairy Tail Awakened",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Information) != DialogResult.Yes)
                    {
                        Log("AutoUpdate deferred by user.");
                        return false;
                    }

                    // Declared outside the try so the failure message can show the downloaded path
                    // when the download worked but the start failed.
                    string installer = null;
                    try
                    {
                        installer = await DownloadInstaller(manifest);
                        StartInstaller(installer);
                        Log("AutoUpdate installer process started; closing old launcher.");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log("AutoUpdate installation did not start: " + ex);
                        var cancelled = ex as Win32Exception;
                        // 1223 is the Win32 "operation cancelled" code, which shell execution
                        // raises when the user declines the elevation prompt. That case gets a
                        // gentler message and no path details.
                        if (cancelled != null && cancelled.NativeErrorCode == 1223)
                        {
                            MessageBox.Show(
                                "Установка обновления отменена в Windows. Текущая версия продолжит работать. Для повторной установки выберите «Проверить обновления» и подтвердите запрос Windows.",
                                "Обновление лаунчера",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                            return false;
                        }

                        var details = installer == null ? "" : "\r\n\r\nСкачанный установщик: " + installer;
                        MessageBox.Show("Обновление не установлено: не удалось скачать или запустить установщик.\r\n" +
                                        "Текущая версия продолжит работать. Повторить установку можно через пункт «Проверить обновления»." + details,
                            "Обновление лаунчера",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when there is no state file, when the file cannot be read or parsed, when
        /// the key differs, when the clock is earlier than the stored time, or when at least a day
        /// has passed. For example, with an offer recorded at 10:00, a check at 09:59 the next day
        /// returns false and one at 10:00 returns true.
        /// </summary>
        internal static bool ShouldOfferUpdate(string path, string key, DateTime now)
        {
            try
            {
                if (!File.Exists(path))
                    return true;

                var state = new JavaScriptSerializer().Deserialize<UpdateOfferState>(File.ReadAllText(path));
                if (state == null || state.Key != key)
                    return true;

                return now.Ticks < state.UtcTicks || now.Ticks - state.UtcTicks >= TimeSpan.FromDays(1).Ticks;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Overwrites any earlier state. A failed write is only logged, so the next automatic check
        /// will offer again without waiting.
        /// </summary>
        internal static void RecordUpdateOffer(string path, string key, DateTime now)
        {
            try
            {
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(new UpdateOfferState
                {
                    Key = key,
                    UtcTicks = now.Ticks
                }));
            }
            catch (Exception ex)
            {
                Log("AutoUpdate could not save offer time: " + ex.Message);
            }
        }

        /// <summary>
        /// Version.TryParse needs two to four numeric parts, so "2" or "v2.0" throws instead of
        /// comparing.
        /// </summary>
        private static Version ParseVersion(string value)
        {
            Version parsed;
            if (!Version.TryParse(value.Trim(), out parsed))
                throw new InvalidOperationException("Invalid launcher update version: " + value);
            return parsed;
        }

        /// <summary>
        /// Returns a path only for a file whose hash matches the manifest. A matching cached file
        /// in the temp folder is reused without downloading. Otherwise the installer is streamed to
        /// a unique partial file, checked, and then copied over the final name.
        /// </summary>
        private static async Task<string> DownloadInstaller(LauncherUpdateManifest manifest)
        {
            var temp = Path.Combine(Path.GetTempPath(), "FairyTailAwakenedLauncherUpdate");
            Directory.CreateDirectory(temp);
            // The last segment of the URL path gives the file name, and a URL ending in "/" gives
            // an empty one that falls back to the fixed name.
            var fileName = Path.GetFileName(new Uri(manifest.InstallerUrl).AbsolutePath);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "FairyTailAwakenedLauncherSetup.exe";

            var installerPath = Path.Combine(temp, fileName);
            if (File.Exists(installerPath) && !string.IsNullOrWhiteSpace(manifest.Sha256) &&
                string.Equals(ComputeSha256(installerPath), manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Log("AutoUpdate using verified cached installer: " + installerPath);
                return installerPath;
            }

            // A GUID suffix and CreateNew keep concurrent or leftover downloads from sharing a
            // partial file.
            var partial = installerPath + "." + Guid.NewGuid().ToString("N") + ".download";
            try
            {
                Log("AutoUpdate downloading: " + manifest.InstallerUrl);
                // ResponseHeadersRead streams the body, and the client timeout covers only the
                // wait for headers. The token source below separately bounds the body copy to 10
                // minutes.
                using (var response = await DownloadHttp.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[64 * 1024];
                        using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
                        {
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                                await output.WriteAsync(buffer, 0, read, timeout.Token);
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(manifest.Sha256))
                    throw new InvalidOperationException("Launcher update SHA256 is missing.");
                // The comparison is trimmed and case-insensitive. On a mismatch the throw skips
                // the copy, so an existing cached installer is not replaced and the partial file
                // is removed in finally.
                if (!string.Equals(ComputeSha256(partial), manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Launcher update SHA256 mismatch.");

                // Overwrite is needed because a stale installer with the same name fails the cache
                // check above but still exists.
                File.Copy(partial, installerPath, true);
            }
            finally
            {
                // Cleanup errors are ignored so they cannot hide the real download result or
                // exception.
                try
                {
                    if (File.Exists(partial))
                        File.Delete(partial);
                }
                catch
                {
                }
            }
            return installerPath;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters without dashes, the same form the manifest hash is
        /// compared against.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The "runas" verb with shell execution asks Windows for elevation. The arguments pass the
        /// running launcher's folder as the install directory plus a close-applications switch.
        /// </summary>
        private static void StartInstaller(string installerPath)
        {
            Log("AutoUpdate starting installer: " + installerPath);
            var info = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/DIR=\"" + Path.GetDirectoryName(Application.ExecutablePath) + "\" /CLOSEAPPLICATIONS",
                UseShellExecute = true
            };

            info.Verb = "runas";

            // Shell execution can return null when no new process was created, and that counts as
            // a failure. Dispose only releases the handle, and the installer keeps running.
            var process = Process.Start(info);
            if (process == null)
                throw new InvalidOperationException("Installer did not start.");
            process.Dispose();
        }

        /// <summary>
        /// Appends a local-time stamped line and swallows every error, so logging never changes the
        /// update result.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                File.AppendAllText(LauncherPaths.RuntimeLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Properties are set only through FromMap, and unknown or missing keys leave defaults instead
    /// of failing.
    /// </summary>
    internal sealed class LaunchTokenResponse
    {
        public bool Ok { get; private set; }
        public string Message { get; private set; }
        public string LaunchToken { get; private set; }
        public string Token { get; private set; }
        public string Username { get; private set; }
        public string UserId { get; private set; }
        public string ServerAddress { get; private set; }
        public int ServerPort { get; private set; }

        /// <summary>
        /// A null map acts as empty. Each field takes the first listed key that has a usable value.
        /// For example, {"success":"1","host":"h","serverPort":"7000"} gives Ok=true,
        /// ServerAddress="h" and ServerPort=7000. Missing strings become empty, the port becomes 0
        /// and Ok becomes true.
        /// </summary>
        public static LaunchTokenResponse FromMap(IDictionary<string, object> map)
        {
            map = map ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var response = new LaunchTokenResponse();
            response.Ok = GetBool(map, "ok", "success");
            response.Message = GetString(map, "message", "error");
            response.LaunchToken = GetString(map, "launch_token", "launchToken", "vcode");
            response.Token = GetString(map, "token");
            response.Username = GetString(map, "username", "user", "uid");
            response.UserId = GetString(map, "user_id", "userId", "userid");
            response.ServerAddress = GetString(map, "server", "address", "host", "ip");
            response.ServerPort = GetInt(map, "port", "server_port", "serverPort");
            return response;
        }

        /// <summary>
        /// A key with a null value is skipped in favour of the next alias, and non-string values
        /// are turned into text.
        /// </summary>
        private static string GetString(IDictionary<string, object> map, params string[] keys)
        {
            foreach (var key in keys)
            {
                object value;
                if (TryGetValue(map, key, out value) && value != null)
                    return Convert.ToString(value);
            }
            return string.Empty;
        }

        /// <summary>
        /// Uses a boxed int directly and otherwise parses the text. A value such as "70.5" fails
        /// and moves on to the next key, so the result is 0 if none parse.
        /// </summary>
        private static int GetInt(IDictionary<string, object> map, params string[] keys)
        {
            foreach (var key in keys)
            {
                object value;
                if (TryGetValue(map, key, out value) && value != null)
                {
                    if (value is int)
                        return (int)value;
                    int parsed;
                    if (int.TryParse(Convert.ToString(value), out parsed))
                        return parsed;
                }
            }
            return 0;
        }

        /// <summary>
        /// Accepts a bool, then "true"/"false" in any case, then an integer where non-zero means
        /// true. Absent or unparsable values ("yes", for instance) give true, so a response with no
        /// ok/success key counts as Ok.
        /// </summary>
        private static bool GetBool(IDictionary<string, object> map, params string[] keys)
        {
            foreach (var key in keys)
            {
                object value;
                if (TryGetValue(map, key, out value) && value != null)
                {
                    if (value is bool)
                        return (bool)value;
                    bool parsed;
                    if (bool.TryParse(Convert.ToString(value), out parsed))
                        return parsed;
                    int intParsed;
                    if (int.TryParse(Convert.ToString(value), out intParsed))
                        return intParsed != 0;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries the dictionary's own lookup first, then scans for a case-insensitive match. When
        /// keys differ only by case, the first one in enumeration order wins.
        /// </summary>
        private static bool TryGetValue(IDictionary<string, object> map, string key, out object value)
        {
            if (map.TryGetValue(key, out value))
                return true;

            foreach (var pair in map)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }
            return false;
        }
    }
}
