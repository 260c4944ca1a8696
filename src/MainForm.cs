using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace FairyTailAwakened.Launcher
{
    public sealed class MainForm : Form
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly LauncherConfig config;
        private readonly ChromiumWebBrowser browser;
        private LaunchTokenResponse launch;
        private string sessionToken = string.Empty;

        public MainForm(LauncherConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            this.config = config;

            Text = "Fairy Tail Awakened";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1280, 800);

            var context = new RequestContext(new RequestContextSettings { CachePath = LauncherPaths.RequestContextCacheDir }, new FlashRequestContextHandler());
            browser = new ChromiumWebBrowser(config.StartUrl, context) { Dock = DockStyle.Fill };
            browser.LifeSpanHandler = new DonateLifeSpanHandler(this);
            browser.AddressChanged += Browser_AddressChanged;
            Controls.Add(browser);

            var menu = new MenuStrip();
            var updateItem = new ToolStripMenuItem("Проверить обновления");
            updateItem.Click += UpdateItem_Click;
            menu.Items.Add(updateItem);
            var cacheItem = new ToolStripMenuItem("Очистить кэш");
            cacheItem.Click += CacheItem_Click;
            menu.Items.Add(cacheItem);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }

        private async void UpdateItem_Click(object sender, EventArgs e)
        {
            if (await LauncherUpdater.CheckAndStartUpdateIfNeededAsync(config, true))
            {
                Close();
            }
        }

        private void CacheItem_Click(object sender, EventArgs e)
        {
            Program.ClearCacheOnExit = true;
            Close();
        }

        public void OpenPaymentInBrowser(string url)
        {
            BeginInvoke((Action)(() =>
            {
                try
                {
                    PaymentBrowser.Open(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Не удалось открыть страницу оплаты: " + ex.Message, "Fairy Tail Awakened", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }));
        }

        public void OpenDonatePanel()
        {
            BeginInvoke((Action)(() =>
            {
                using (var panel = new DonatePanelForm(this, null))
                {
                    panel.ShowDialog(this);
                }
            }));
        }

        public async Task<DonationPaymentResult> CreateDonationPayment(DonatePackage package)
        {
            var fields = new Dictionary<string, string>
            {
                { "token", DonationToken() },
                { "package", package.Id },
                { "amount", package.AmountRub.ToString() }
            };
            using (var response = await Http.PostAsync(config.SiteUrl + "/api/donate/create", new FormUrlEncodedContent(fields)))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Сервер отклонил создание платежа: HTTP " + (int)response.StatusCode + ".");
                }
                return DonationPaymentResult.FromJson(await response.Content.ReadAsStringAsync());
            }
        }

        public async Task<DonationPaymentResult> CheckDonationPayment(string orderId)
        {
            var url = config.SiteUrl + "/api/donate/status?orderId=" + Uri.EscapeDataString(orderId) + "&token=" + Uri.EscapeDataString(DonationToken());
            return DonationPaymentResult.FromJson(await Http.GetStringAsync(url));
        }

        private string DonationToken()
        {
            return launch != null && !string.IsNullOrEmpty(launch.Token) ? launch.Token : sessionToken;
        }

        // The browser raises this on its own thread, so the launch is started on the UI thread.
        private void Browser_AddressChanged(object sender, AddressChangedEventArgs e)
        {
            var address = e.Address ?? string.Empty;
            if (address.StartsWith(config.GamePageUrl, StringComparison.OrdinalIgnoreCase) && QueryString.Get(address, "launch_token").Length == 0)
            {
                BeginInvoke((Action)(() => RequestLaunch(QueryString.Get(address, "token"))));
            }
        }

        private async void RequestLaunch(string token)
        {
            sessionToken = token;
            var content = new FormUrlEncodedContent(new Dictionary<string, string> { { "token", token } });
            using (var response = await Http.PostAsync(config.LaunchTokenEndpoint, content))
            {
                var map = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                var result = LaunchTokenResponse.FromMap(map);
                if (!result.Ok)
                {
                    MessageBox.Show(this, result.Message, "Fairy Tail Awakened", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                launch = result;
                browser.Load(config.GamePageUrl
                    + "?launch_token=" + Uri.EscapeDataString(result.LaunchToken)
                    + "&user_id=" + Uri.EscapeDataString(result.UserId)
                    + "&server=" + Uri.EscapeDataString(result.ServerAddress)
                    + "&port=" + result.ServerPort);
            }
        }
    }
}
