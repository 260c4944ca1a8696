// Stand-in for CefSharp's WinForms browser control: a plain browser with no Chromium. Each page and
// each of its scripts, style sheets and embeds is requested through the request context handler
// and fetched with HttpClient; each <embed> asks the handler for its plugin policy. It shows the
// title, the address, the plugins and the links; a link with a target goes to the LifeSpanHandler.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly IRequestContextHandler contextHandler;
        private readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };

        public ChromiumWebBrowser(string address, IRequestContext requestContext = null)
        {
            Address = address;
            var context = requestContext as RequestContext;
            contextHandler = context == null ? null : context.Handler;
            Controls.Add(page);
        }

        public string Address { get; private set; }

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public event EventHandler<AddressChangedEventArgs> AddressChanged;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Load(Address);
        }

        public void Load(string url)
        {
            Task.Run(() =>
            {
                var lines = new List<string> { url };
                var links = new List<string[]>();
                try
                {
                    var html = Fetch(url, url, true);
                    var title = Regex.Match(html, @"<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    lines.Insert(0, WebUtility.HtmlDecode(title.Groups[1].Value));
                    foreach (Match tag in Regex.Matches(html, @"<(script|link|embed)\b([^>]*)>", RegexOptions.IgnoreCase))
                    {
                        var name = tag.Groups[1].Value.ToLowerInvariant();
                        var embed = name == "embed";
                        var src = Resolve(url, Attribute(tag.Groups[2].Value, name == "link" ? "href" : "src"));
                        if (src == null) continue;
                        if (embed)
                        {
                            var policy = PluginPolicy.Block;
                            var plugin = new WebPluginInfo { Name = "Shockwave Flash", Description = "Shockwave Flash " + Cef.FlashVersion };
                            if (contextHandler != null)
                                contextHandler.OnBeforePluginLoad(Attribute(tag.Groups[2].Value, "type"), src, true, url, plugin, ref policy);
                            lines.Add(plugin.Name + " " + src + ": " + policy);
                            if (policy != PluginPolicy.Allow) continue;
                        }
                        try
                        {
                            Fetch(src, url, false);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    foreach (Match link in Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    {
                        var href = Resolve(url, Attribute(link.Groups[1].Value, "href"));
                        if (href != null)
                            links.Add(new[] { WebUtility.HtmlDecode(Regex.Replace(link.Groups[2].Value, "<[^>]*>", "")), href, Attribute(link.Groups[1].Value, "target") });
                    }
                }
                catch (Exception ex)
                {
                    lines.Add(ex.GetBaseException().Message);
                }
                BeginInvoke((Action)(() => Show(lines, links)));
                Address = url;
                var handler = AddressChanged;
                if (handler != null) handler(this, new AddressChangedEventArgs(this, url));
            });
        }

        private string Fetch(string url, string initiator, bool isNavigation)
        {
            var request = new Request(url);
            if (contextHandler != null)
            {
                var disableDefaultHandling = false;
                var handler = contextHandler.GetResourceRequestHandler(null, null, request, isNavigation, false, initiator, ref disableDefaultHandling);
                if (handler != null && handler.OnBeforeResourceLoad(this, null, null, request, null) != CefReturnValue.Continue)
                    throw new OperationCanceledException("Request cancelled: " + url);
            }
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                var headers = request.Headers;
                foreach (string name in headers)
                    message.Headers.TryAddWithoutValidation(name, headers[name]);
                using (var response = Http.SendAsync(message).Result)
                {
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }

        private void Show(List<string> lines, List<string[]> links)
        {
            page.Controls.Clear();
            page.Controls.Add(new Label { Text = lines[0], AutoSize = true, UseMnemonic = false, Font = new Font(Font.FontFamily, 14, FontStyle.Bold) });
            for (int i = 1; i < lines.Count; i++)
                page.Controls.Add(new Label { Text = lines[i], AutoSize = true, UseMnemonic = false });
            foreach (var link in links)
            {
                var label = new LinkLabel { Text = link[0], AutoSize = true };
                label.LinkClicked += (sender, e) => Task.Run(() => Navigate(link[1], link[2]));
                page.Controls.Add(label);
            }
        }

        private void Navigate(string url, string target)
        {
            var noJavascriptAccess = false;
            IWebBrowser newBrowser;
            if (string.IsNullOrEmpty(target) || LifeSpanHandler == null
                || !LifeSpanHandler.OnBeforePopup(this, null, null, url, target, WindowOpenDisposition.NewForegroundTab, true, null, null, null, ref noJavascriptAccess, out newBrowser))
                Load(url);
        }

        private static string Attribute(string attributes, string name)
        {
            var match = Regex.Match(attributes, @"\b" + name + @"\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        private static string Resolve(string baseUrl, string url)
        {
            Uri resolved;
            return url != null && Uri.TryCreate(new Uri(baseUrl), url, out resolved) ? resolved.ToString() : null;
        }
    }
}
