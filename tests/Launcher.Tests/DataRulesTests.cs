using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace FairyTailAwakened.Launcher.Tests
{
    public class DataRulesTests
    {
        [Theory]
        [InlineData("https://pay.tbank.ru/pay/1", true)]
        [InlineData("https://PAY-TEST.tbank.ru/pay/1", true)]
        [InlineData("https://securepayments.tinkoff.ru/pay", true)]
        [InlineData("https://pay.linksecurepayment.com/pay", true)]
        [InlineData("http://pay.tbank.ru/pay/1", false)]
        [InlineData("https://pay.tbank.ru:8443/pay/1", false)]
        [InlineData("https://user:secret@pay.tbank.ru/pay/1", false)]
        [InlineData("pay/1", false)]
        [InlineData("https://pay.tbank.ru.example/pay/1", false)]
        public void PaymentPageRule(string url, bool allowed)
        {
            Assert.Equal(allowed, PaymentBrowser.IsPaymentUrl(url));
        }

        [Fact]
        public void RefusedPaymentPageIsNotOpened()
        {
            Assert.Throws<ArgumentException>(() => PaymentBrowser.Open("https://evil.example/pay"));
        }

        [Fact]
        public void DonationPackagesAndPaymentResults()
        {
            var packages = DonatePackage.DefaultPackages();
            Assert.Equal(new[] { 460, 1380, 2300, 4600, 11500, 23000 }, packages.Select(p => p.Gold));
            Assert.Equal("donate-200-rub", packages[0].Id);

            var camel = DonationPaymentResult.FromJson("{\"paymentUrl\":\"https://pay.tbank.ru/a\",\"payment_url\":\"x\",\"orderId\":\"o1\",\"paid\":true,\"granted\":true,\"status\":\"CONFIRMED\"}");
            Assert.Equal(new object[] { "https://pay.tbank.ru/a", "o1", true, true, "CONFIRMED" }, new object[] { camel.PaymentUrl, camel.OrderId, camel.Paid, camel.Granted, camel.Status });
            var snake = DonationPaymentResult.FromJson("{\"payment_url\":\"https://pay.tbank.ru/b\",\"order_id\":\"o2\"}");
            Assert.Equal(new object[] { "https://pay.tbank.ru/b", "o2", false, false, "" }, new object[] { snake.PaymentUrl, snake.OrderId, snake.Paid, snake.Granted, snake.Status });
            var empty = DonationPaymentResult.FromJson("{}");
            Assert.Equal(new object[] { "", "" }, new object[] { empty.PaymentUrl, empty.OrderId });
        }

        [Fact]
        public void LaunchResponseReadsAliasesFlagsAndPorts()
        {
            var full = LaunchTokenResponse.FromMap(new Dictionary<string, object>
            {
                { "success", false }, { "ok", true }, { "LAUNCH_TOKEN", "lt" }, { "vcode", "old" }, { "uid", "u" }, { "userId", "7" }, { "ip", "game.local" }, { "port", "x" }, { "server_port", 4000 }
            });
            Assert.Equal(new object[] { true, "lt", "u", "7", "game.local", 4000 }, new object[] { full.Ok, full.LaunchToken, full.Username, full.UserId, full.ServerAddress, full.ServerPort });
            Assert.False(LaunchTokenResponse.FromMap(new Dictionary<string, object> { { "ok", "0" } }).Ok);
            Assert.False(LaunchTokenResponse.FromMap(new Dictionary<string, object> { { "ok", "false" }, { "error", "denied" } }).Ok);
            Assert.True(LaunchTokenResponse.FromMap(null).Ok);
            Assert.Equal(4001, LaunchTokenResponse.FromMap(new Dictionary<string, object> { { "port", "4001" } }).ServerPort);
        }

        [Fact]
        public void QueryStringDecodesAndFallsBack()
        {
            const string url = "https://play-portal.example/game.html?name=a+b%2Bc&Port=1&port=4000&flag";
            Assert.Equal("a b+c", QueryString.Get(url, "name"));
            Assert.Equal(4000, QueryString.GetInt(url, "PORT", 0));
            Assert.Equal(string.Empty, QueryString.Get(url, "missing"));
            Assert.Equal(5, QueryString.GetInt(url, "flag", 5));
            Assert.Equal(5, QueryString.GetInt("https://play-portal.example/?", "port", 5));
        }
    }
}
