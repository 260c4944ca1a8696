/*
 * Checks that a string is an absolute HTTPS address on port 443 with no user info and one of four
 * fixed hosts. Open hands only such an address to the system shell, which shows it in the default
 * browser.
 */
using System;
using System.Diagnostics;

namespace FairyTailAwakened.Launcher {
public static class PaymentBrowser {
    // Принимаем только известные HTTPS-страницы интернет-эквайринга, чтобы
    // нельзя было открыть произвольный URL в обычном браузере.
    public static bool IsPaymentUrl(string value) {
        Uri url;
        if(!Uri.TryCreate(value, UriKind.Absolute, out url)
            || url.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(url.UserInfo)
            || url.Port != 443) return false;

        // Lowercasing makes the match against the lowercase host list independent of letter case.
        var host = url.Host.ToLowerInvariant();
        return host == "pay.tbank.ru" || host == "pay-test.tbank.ru"
            || host == "securepayments.tinkoff.ru"
            || host == "pay.linksecurepayment.com";
    }

    public static void Open(string value) {
        if(!IsPaymentUrl(value)) throw new ArgumentException("Недопустимый адрес страницы оплаты.");
        Process.Start(new ProcessStartInfo { FileName = value, UseShellExecute = true });
    }
}
}
