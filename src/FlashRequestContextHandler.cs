/*
 * Sets how the browser context treats plugins and resource requests. Every request gets a fresh
 * ResourceCachePolicy. Any plugin whose MIME type, name or description mentions Flash is allowed.
 * When the context starts, three plugin content preferences are set to 1.
 */
using CefSharp;

namespace FairyTailAwakened.Launcher
{
    public sealed class FlashRequestContextHandler : IRequestContextHandler
    {
        public IResourceRequestHandler GetResourceRequestHandler(
            IBrowser browser,
            IFrame frame,
            IRequest request,
            bool isNavigation,
            bool isDownload,
            string requestInitiator,
            ref bool disableDefaultHandling)
        {
            // A new handler instance is returned for every request, and none is shared.
            return new ResourceCachePolicy();
        }

        /// <summary>
        /// A plugin matches when "flash" appears anywhere in the MIME type, name or description,
        /// ignoring case, so a shockwave-flash MIME type matches. Null values are treated as empty.
        /// True with Allow overrides the policy, and false leaves the default decision.
        /// </summary>
        public bool OnBeforePluginLoad(
            string mimeType,
            string pluginUrl,
            bool isMainFrame,
            string topOriginUrl,
            WebPluginInfo pluginInfo,
            ref PluginPolicy pluginPolicy)
        {
            var mime = mimeType ?? string.Empty;
            var name = pluginInfo == null ? string.Empty : pluginInfo.Name ?? string.Empty;
            var description = pluginInfo == null ? string.Empty : pluginInfo.Description ?? string.Empty;
            if (mime.IndexOf("flash", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("flash", System.StringComparison.OrdinalIgnoreCase) >= 0
                || description.IndexOf("flash", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                pluginPolicy = PluginPolicy.Allow;
                return true;
            }
            return false;
        }

        public void OnRequestContextInitialized(IRequestContext requestContext)
        {
            SetPreference(requestContext, "profile.default_content_setting_values.plugins", 1);
            SetPreference(requestContext, "profile.managed_default_content_settings.plugins", 1);
            SetPreference(requestContext, "profile.content_settings.plugin_whitelist.adobe-flash-player", 1);
        }

        /// <summary>
        /// A failed preference is only written to the console when an error text comes back, and it
        /// never throws, so startup continues.
        /// </summary>
        private static void SetPreference(IRequestContext requestContext, string name, object value)
        {
            string error;
            if (!requestContext.SetPreference(name, value, out error) && !string.IsNullOrWhiteSpace(error))
            {
                System.Console.WriteLine("[CEF preference] " + name + ": " + error);
            }
        }
    }
}
