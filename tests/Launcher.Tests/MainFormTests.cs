using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Xunit;

namespace FairyTailAwakened.Launcher.Tests
{
    public class MainFormTests
    {
        private static LauncherConfig Config(LocalServer server)
        {
            return new LauncherConfig { SiteUrl = server.Url, StartUrl = server.Url + "/", GamePageUrl = server.Url + "/game.html", LaunchTokenEndpoint = server.Url + "/api/launch-token" };
        }

        private static void PumpUntil(Func<bool> done)
        {
            for (var until = DateTime.UtcNow.AddSeconds(15); !done() && DateTime.UtcNow < until; Thread.Sleep(10))
                Application.DoEvents();
        }

        // Runs the popup and returns the caption of the dialog that it opens, closing that dialog.
        private static string DialogOf(ILifeSpanHandler handler, string url, string frameName)
        {
            string shown = null;
            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (sender, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToArray())
                {
                    shown = form.Text;
                    form.Close();
                }
            };
            timer.Start();
            Assert.True(Popup(handler, url, frameName));
            PumpUntil(() => shown != null);
            timer.Dispose();
            return shown;
        }

        private static bool Popup(ILifeSpanHandler handler, string url, string frameName)
        {
            var noJavascriptAccess = false;
            IWebBrowser newBrowser;
            return handler.OnBeforePopup(null, null, null, url, frameName, WindowOpenDisposition.NewForegroundTab, true, null, null, null, ref noJavascriptAccess, out newBrowser);
        }

        [Fact]
        public void PopupsOpenTheDonatePanelOrThePaymentPageOrStayInTheBrowser()
        {
            using (var server = new LocalServer(hit => (200, "<title>portal</title>")))
            using (var form = new MainForm(Config(server)))
            {
                form.Show();
                var handler = form.Controls.OfType<ChromiumWebBrowser>().Single().LifeSpanHandler;
                Assert.Equal("Пополнение Gold", DialogOf(handler, "fta://donate", "_blank"));
                Assert.Equal("Пополнение Gold", DialogOf(handler, server.Url + "/shop", "donateFrame"));
                // Debian's Mono cannot hand a URL to a system browser: the launcher says so in a message box.
                Assert.Equal("Fairy Tail Awakened", DialogOf(handler, "https://pay-test.tbank.ru/pay?orderId=1", "_blank"));
                Assert.False(Popup(handler, server.Url + "/news", "_blank"));
            }
        }

        [Fact]
        public void DonationPaymentIsCreatedThenChecked()
        {
            using (var server = new LocalServer(hit =>
                hit.Body.Contains("amount=200") ? (401, "")
                : hit.Path.StartsWith("/api/donate/create") ? (200, "{\"orderId\":\"o 1\",\"paymentUrl\":\"https://pay-test.tbank.ru/pay\",\"paid\":false}")
                : (200, "{\"paid\":true,\"granted\":true,\"status\":\"CONFIRMED\"}")))
            using (var form = new MainForm(Config(server)))
            {
                // The calls run off this thread: the form's synchronization context is not pumped here.
                var created = Task.Run(() => form.CreateDonationPayment(DonatePackage.DefaultPackages()[1])).Result;
                var checkedResult = Task.Run(() => form.CheckDonationPayment(created.OrderId)).Result;
                Assert.Throws<InvalidOperationException>(() => Task.Run(() => form.CreateDonationPayment(DonatePackage.DefaultPackages()[0])).GetAwaiter().GetResult());

                var hits = server.Hits.ToArray();
                Assert.Equal("POST /api/donate/create token=&package=donate-600-rub&amount=600", hits[0].Method + " " + hits[0].Path + " " + hits[0].Body);
                Assert.Equal("GET /api/donate/status?orderId=o%201&token=", hits[1].Method + " " + hits[1].Path);
                Assert.Equal("https://pay-test.tbank.ru/pay", created.PaymentUrl);
                Assert.True(checkedResult.Paid && checkedResult.Granted);
            }
        }

        [Fact]
        public void GamePageIsLoadedAgainWithTheLaunchToken()
        {
            using (var server = new LocalServer(hit => hit.Path == "/api/launch-token"
                ? (200, "{\"ok\":true,\"launch_token\":\"LT 1\",\"token\":\"s2\",\"user_id\":\"7\",\"server\":\"game.local\",\"port\":4000}")
                : (200, "<title>game</title>")))
            {
                var config = Config(server);
                config.StartUrl = config.GamePageUrl + "?token=s1";
                using (var form = new MainForm(config))
                {
                    form.Show();
                    PumpUntil(() => server.Hits.Any(h => h.Path.Contains("launch_token")));
                }
                var hits = server.Hits.ToArray();
                Assert.Equal("token=s1", hits.Single(h => h.Path == "/api/launch-token").Body);
                Assert.Equal("/game.html?launch_token=LT%201&user_id=7&server=game.local&port=4000", hits.Last().Path);
            }
        }
    }
}
