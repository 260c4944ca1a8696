using System.Collections.Specialized;
using CefSharp;
using Xunit;

namespace FairyTailAwakened.Launcher.Tests
{
    public class BrowserPolicyTests
    {
        [Fact]
        public void PortalRequestGetsNoCacheHeadersAndLosesConditionalOnes()
        {
            var request = new Request("https://play-portal.example/game.html");
            request.Headers = new NameValueCollection { { "If-None-Match", "\"v1\"" }, { "If-Modified-Since", "Sat, 01 Jan 2026 00:00:00 GMT" }, { "Accept", "text/html" } };
            var disableDefaultHandling = false;
            var handler = new FlashRequestContextHandler().GetResourceRequestHandler(null, null, request, true, false, null, ref disableDefaultHandling);

            Assert.Equal(CefReturnValue.Continue, handler.OnBeforeResourceLoad(null, null, null, request, null));
            var headers = request.Headers;
            Assert.Equal("no-cache, no-store", headers["Cache-Control"]);
            Assert.Equal("no-cache", headers["Pragma"]);
            Assert.Null(headers["If-None-Match"]);
            Assert.Null(headers["If-Modified-Since"]);
            Assert.Equal("text/html", headers["Accept"]);
        }

        [Theory]
        [InlineData("https://play-portal.example/", true)]
        [InlineData("http://www.play-portal.example/news.HTML", true)]
        [InlineData("https://play-portal.example/Game.swf", true)]
        [InlineData("https://play-portal.example/assets/ui/skin.png", true)]
        [InlineData("https://play-portal.example/assets/xml/items.xml", true)]
        [InlineData("https://play-portal.example/js/app.js", true)]
        [InlineData("https://play-portal.example/css/site.css", true)]
        [InlineData("https://play-portal.example/images/logo.png", false)]
        [InlineData("https://cdn.example/game.html", false)]
        [InlineData("ftp://play-portal.example/game.html", false)]
        public void FreshCopyRule(string url, bool fresh)
        {
            Assert.Equal(fresh, ResourceCachePolicy.RequiresFreshCopy(url));
        }

        [Fact]
        public void FlashIsAllowedByMimeNameOrDescriptionAndOthersAreLeft()
        {
            var handler = new FlashRequestContextHandler();
            var pdf = new WebPluginInfo { Name = "PDF Viewer", Description = "Portable Document Format" };
            var cases = new[]
            {
                new { Mime = "application/x-shockwave-flash", Plugin = pdf, Allowed = true },
                new { Mime = "application/octet-stream", Plugin = new WebPluginInfo { Name = "Shockwave Flash" }, Allowed = true },
                new { Mime = "", Plugin = new WebPluginInfo { Name = "PPAPI", Description = "Flash plugin" }, Allowed = true },
                new { Mime = "application/pdf", Plugin = pdf, Allowed = false }
            };
            foreach (var c in cases)
            {
                var policy = PluginPolicy.Block;
                Assert.Equal(c.Allowed, handler.OnBeforePluginLoad(c.Mime, "https://play-portal.example/Game.swf", true, "https://play-portal.example/", c.Plugin, ref policy));
                Assert.Equal(c.Allowed ? PluginPolicy.Allow : PluginPolicy.Block, policy);
            }
        }

        [Fact]
        public void ContextStartSetsThePluginPreferences()
        {
            var context = new RequestContext(new RequestContextSettings(), new FlashRequestContextHandler());

            Assert.Equal(1, context.Preferences["profile.default_content_setting_values.plugins"]);
            Assert.Equal(1, context.Preferences["profile.managed_default_content_settings.plugins"]);
            Assert.Equal(1, context.Preferences["profile.content_settings.plugin_whitelist.adobe-flash-player"]);
        }
    }
}
