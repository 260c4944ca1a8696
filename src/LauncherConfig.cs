/*
 * Loads launcher settings from a JSON file beside the executable, checks the required URLs and
 * fills defaults for the optional ones. SiteUrl, GamePageUrl and LaunchTokenEndpoint must be
 * absolute URLs. StartUrl falls back to SiteUrl, the update manifest URL is derived from SiteUrl,
 * and FlashVersion gets a fixed default.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace FairyTailAwakened.Launcher
{
    public sealed class LauncherConfig
    {
        public string SiteUrl { get; set; }
        public string StartUrl { get; set; }
        public string GamePageUrl { get; set; }
        public string LaunchTokenEndpoint { get; set; }
        public string FlashVersion { get; set; }
        /// <summary>
        /// The initializer runs when the serializer creates the object, so auto-update stays on
        /// unless the JSON sets it to false.
        /// </summary>
        public bool EnableAutoUpdate { get; set; } = true;
        public string UpdateManifestUrl { get; set; }

        public static LauncherConfig Load()
        {
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.config.json");
            if (!File.Exists(configPath))
            {
                throw new FileNotFoundException("launcher.config.json not found near launcher executable.", configPath);
            }

            var json = File.ReadAllText(configPath);
            var serializer = new JavaScriptSerializer();
            var config = serializer.Deserialize<LauncherConfig>(json);
            if (config == null)
            {
                throw new InvalidOperationException("launcher.config.json is empty or invalid.");
            }

            // SiteUrl is checked first because StartUrl and UpdateManifestUrl may be derived from
            // it.
            config.SiteUrl = RequireAbsoluteUrl(config.SiteUrl, "SiteUrl");
            if (string.IsNullOrWhiteSpace(config.StartUrl))
            {
                config.StartUrl = config.SiteUrl;
            }
            else
            {
                config.StartUrl = RequireAbsoluteUrl(config.StartUrl, "StartUrl");
            }
            config.GamePageUrl = RequireAbsoluteUrl(config.GamePageUrl, "GamePageUrl");
            config.LaunchTokenEndpoint = RequireAbsoluteUrl(config.LaunchTokenEndpoint, "LaunchTokenEndpoint");
            if (string.IsNullOrWhiteSpace(config.UpdateManifestUrl))
            {
                // The derived manifest URL is not checked again, since SiteUrl has already passed
                // the check.
                config.UpdateManifestUrl = config.SiteUrl.TrimEnd('/') + "/downloads/launcher-version.json";
            }
            else
            {
                config.UpdateManifestUrl = RequireAbsoluteUrl(config.UpdateManifestUrl, "UpdateManifestUrl");
            }
            if (string.IsNullOrWhiteSpace(config.FlashVersion))
            {
                config.FlashVersion = "32.0.0.371";
            }
            return config;
        }

        /// <summary>
        /// Returns the URL as Uri renders it with trailing slashes removed, so a bare host, which
        /// Uri gives a slash, comes back without one. Empty and relative values throw with the
        /// setting's name.
        /// </summary>
        private static string RequireAbsoluteUrl(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(name + " is required in launcher.config.json.");
            }
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                throw new InvalidOperationException(name + " must be an absolute URL.");
            }
            return uri.ToString().TrimEnd('/');
        }
    }
}
