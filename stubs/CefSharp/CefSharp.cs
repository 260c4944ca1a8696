// Stand-in for CefSharp (assembly CefSharp), which the package registry does not serve and whose
// native Chromium cannot run here. It holds only the members that the launcher calls; the browser
// itself is the plain ChromiumWebBrowser in ChromiumWebBrowser.cs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using CefSharp.WinForms;

namespace CefSharp
{
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        internal static string FlashVersion { get; private set; }

        public static bool Initialize(CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            string version;
            settings.CefCommandLineArgs.TryGetValue("ppapi-flash-version", out version);
            FlashVersion = version;
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }

        public static void EnableHighDPISupport()
        {
        }
    }

    public enum LogSeverity { Default, Error }

    public enum PluginPolicy { Allow, Block }

    public enum CefReturnValue { Cancel, Continue }

    public enum WindowOpenDisposition { NewForegroundTab }

    public interface IWebBrowser { }

    public interface IBrowser { }

    public interface IFrame { }

    public interface IPopupFeatures { }

    public interface IWindowInfo { }

    public interface IBrowserSettings { }

    public interface IRequestCallback { }

    public interface IBrowserProcessHandler { }

    public interface IRequest
    {
        string Url { get; }
        NameValueCollection Headers { get; set; }
    }

    public sealed class Request : IRequest
    {
        private NameValueCollection headers = new NameValueCollection();

        public Request(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }

        // The getter hands out a copy, so edits count only once they are assigned back, as
        // ResourceCachePolicy does.
        public NameValueCollection Headers
        {
            get { return new NameValueCollection(headers); }
            set { headers = new NameValueCollection(value); }
        }
    }

    public interface IResourceRequestHandler
    {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
    }

    public sealed class WebPluginInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public interface IRequestContext
    {
        bool SetPreference(string name, object value, out string error);
    }

    public interface IRequestContextHandler
    {
        IResourceRequestHandler GetResourceRequestHandler(IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
        bool OnBeforePluginLoad(string mimeType, string pluginUrl, bool isMainFrame, string topOriginUrl, WebPluginInfo pluginInfo, ref PluginPolicy pluginPolicy);
        void OnRequestContextInitialized(IRequestContext requestContext);
    }

    public sealed class RequestContextSettings
    {
        public string CachePath { get; set; }
    }

    public sealed class RequestContext : IRequestContext
    {
        public readonly Dictionary<string, object> Preferences = new Dictionary<string, object>();

        public RequestContext(RequestContextSettings settings, IRequestContextHandler requestContextHandler)
        {
            Handler = requestContextHandler;
            if (Handler != null)
            {
                Handler.OnRequestContextInitialized(this);
            }
        }

        internal IRequestContextHandler Handler { get; private set; }

        public bool SetPreference(string name, object value, out string error)
        {
            Preferences[name] = value;
            error = null;
            return true;
        }
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public sealed class AddressChangedEventArgs : EventArgs
    {
        public AddressChangedEventArgs(IWebBrowser browser, string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
    }
}

namespace CefSharp.Handler
{
    public class ResourceRequestHandler : IResourceRequestHandler
    {
        protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return CefReturnValue.Continue;
        }

        CefReturnValue IResourceRequestHandler.OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return OnBeforeResourceLoad(chromiumWebBrowser, browser, frame, request, callback);
        }
    }
}

namespace CefSharp.WinForms
{
    public sealed class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public bool PackLoadingDisabled { get; set; }
        public string CachePath { get; set; }
        public string UserDataPath { get; set; }
        public string LogFile { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }
}
