/*
 * Intercepts popup windows opened by the embedded page and sends them to the main form instead.
 * Payment links are handed to MainForm.OpenPaymentInBrowser, and donate links or frames open the
 * in-app donate panel. Any other popup is left to the browser's default handling.
 */
using System;
using CefSharp;

namespace FairyTailAwakened.Launcher
{
    public sealed class DonateLifeSpanHandler : ILifeSpanHandler
    {
        private readonly MainForm mainForm;

        /// <summary>
        /// The form is required because every intercepted popup is forwarded to it.
        /// </summary>
        public DonateLifeSpanHandler(MainForm mainForm)
        {
            if (mainForm == null)
            {
                throw new ArgumentNullException("mainForm");
            }
            this.mainForm = mainForm;
        }

        /// <summary>
        /// Returning true cancels the popup after handing it to the form, and returning false lets
        /// the browser create it as usual.
        /// </summary>
        public bool OnBeforePopup(
            IWebBrowser chromiumWebBrowser,
            IBrowser browser,
            IFrame frame,
            string targetUrl,
            string targetFrameName,
            WindowOpenDisposition targetDisposition,
            bool userGesture,
            IPopupFeatures popupFeatures,
            IWindowInfo windowInfo,
            IBrowserSettings browserSettings,
            ref bool noJavascriptAccess,
            out IWebBrowser newBrowser)
        {
            newBrowser = null;
            // The payment check runs first, so a payment link opened in a frame named with
            // "donate" still goes to the payment path.
            if (PaymentBrowser.IsPaymentUrl(targetUrl))
            {
                mainForm.OpenPaymentInBrowser(targetUrl);
                return true;
            }
            // Matches a link that starts with the donate scheme or a frame name that contains
            // "donate", both ignoring case.
            if ((!string.IsNullOrWhiteSpace(targetUrl) && targetUrl.StartsWith("fta://donate", StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(targetFrameName) && targetFrameName.IndexOf("donate", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                mainForm.OpenDonatePanel();
                return true;
            }
            return false;
        }

        public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        /// <summary>
        /// False lets the browser's normal close sequence go ahead.
        /// </summary>
        public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            return false;
        }

        public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }
    }
}
