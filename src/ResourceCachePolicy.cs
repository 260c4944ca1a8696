/*
 * A request handler runs before each request it handles loads. When the URL is http or https on
 * one of two fixed hosts with a matching path, it rewrites the request headers. The request
 * continues in every case.
 */
using System;
using CefSharp; using CefSharp.Handler;
namespace FairyTailAwakened.Launcher {
    // Requests for the game's pages, scripts, styles, client and UI/XML assets
    // bypass the HTTP cache so that an update is not hidden by stale copies.
    sealed class ResourceCachePolicy : ResourceRequestHandler {
        /// <summary>
        /// The host must equal one of the two names exactly, while path tests ignore case;
        /// "/index.HTML" matches, and so does the root "/".
        /// </summary>
        internal static bool RequiresFreshCopy(string url) {
            Uri uri;
            if(!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != "http" && uri.Scheme != "https")
                || (uri.Host != "play-portal.example" && uri.Host != "www.play-portal.example"))
                return false;
            var path = uri.AbsolutePath;
            return path == "/" || path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/Game.swf", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/assets/ui/", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/assets/xml/", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".css", StringComparison.OrdinalIgnoreCase);
        }
        protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback) {
            if(RequiresFreshCopy(request.Url)) {
                var headers = request.Headers;
                headers["Cache-Control"] = "no-cache, no-store";
                headers["Pragma"] = "no-cache";
                // Removing the validators stops the server from answering 304, so the full body is
                // sent.
                headers.Remove("If-Modified-Since");
                headers.Remove("If-None-Match");
                // The edited collection is assigned back so the changes reach the request.
                request.Headers = headers;
            }
            return CefReturnValue.Continue;
        }
    }
}
