/*
 * Shows a fixed-size dialog where the player picks a Gold package, then drives the purchase
 * through MainForm. A buy click asks MainForm.CreateDonationPayment for a payment. The dialog then
 * either reports an immediate success or opens the returned payment link in the system browser and
 * polls MainForm.CheckDonationPayment until it confirms or gives up. The status label is shared by
 * the click handler and the polling loop, and it shows progress, success and error messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FairyTailAwakened.Launcher
{
    public sealed class DonatePanelForm : Form
    {
        private readonly MainForm mainForm;
        private readonly List<DonatePackage> packages;
        private readonly Label statusLabel;

        /// <summary>
        /// A null package list falls back to the default packages, but a null form throws.
        /// </summary>
        public DonatePanelForm(MainForm mainForm, List<DonatePackage> packages)
        {
            if (mainForm == null)
            {
                throw new ArgumentNullException("mainForm");
            }
            this.mainForm = mainForm;
            this.packages = packages ?? DonatePackage.DefaultPackages();

            Text = "Пополнение Gold";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(660, 470);
            BackColor = Color.FromArgb(45, 27, 20);

            var title = new Label { Text = "Пополнение Gold", ForeColor = Color.FromArgb(255, 224, 125), Font = new Font("Georgia", 20, FontStyle.Bold), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 14, 620, 42) };
            Controls.Add(title);

            var subtitle = new Label { Text = "Выбери пакет. Оплата откроется в браузере, Gold начислится автоматически после подтверждения.", ForeColor = Color.FromArgb(245, 221, 174), Font = new Font("Segoe UI", 9.0f, FontStyle.Regular), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(24, 55, 612, 26) };
            Controls.Add(subtitle);

            var rate = new Label { Text = "Курс: 1 RUB = 2.3 Gold", ForeColor = Color.FromArgb(255, 199, 83), Font = new Font("Segoe UI", 9.0f, FontStyle.Bold), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(24, 78, 612, 22) };
            Controls.Add(rate);

            var grid = new TableLayoutPanel { Bounds = new Rectangle(18, 108, 624, 282), ColumnCount = 2, RowCount = 3, BackColor = Color.Transparent, CellBorderStyle = TableLayoutPanelCellBorderStyle.None };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
            Controls.Add(grid);

            // The grid has two columns and three rows, so at most six cards are placed, in column
            // i % 2 and row i / 2. For example, card 3 goes to column 1, row 1.
            for (int i = 0; i < Math.Min(6, this.packages.Count); i++)
            {
                grid.Controls.Add(CreatePackageCard(this.packages[i]), i % 2, i / 2);
            }

            statusLabel = new Label { Text = "", ForeColor = Color.FromArgb(255, 221, 118), Font = new Font("Segoe UI", 9.0f, FontStyle.Regular), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(30, 404, 600, 44) };
            Controls.Add(statusLabel);
        }

        private Control CreatePackageCard(DonatePackage package)
        {
            var panel = new Panel { Margin = new Padding(8), BackColor = Color.FromArgb(112, 53, 34), BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill };
            // N0 adds group separators, and where the culture uses commas they become spaces, so
            // 11500 shows as "11 500".
            var gold = new Label { Text = package.Gold.ToString("N0").Replace(",", " ") + " Gold", ForeColor = Color.FromArgb(255, 221, 61), Font = new Font("Georgia", 21, FontStyle.Bold), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(8, 10, 276, 34) };
            panel.Controls.Add(gold);

            var rub = new Label { Text = package.AmountRub.ToString() + " RUB", ForeColor = Color.FromArgb(255, 236, 196), Font = new Font("Segoe UI", 10.0f, FontStyle.Bold), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(8, 47, 276, 20) };
            panel.Controls.Add(rub);

            // The package travels in Tag so the single shared click handler knows which card was
            // pressed.
            var button = new Button { Text = "Купить", Tag = package, Font = new Font("Segoe UI", 9.0f, FontStyle.Bold), Bounds = new Rectangle(92, 70, 108, 28), BackColor = Color.FromArgb(142, 44, 34), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderColor = Color.FromArgb(255, 205, 111);
            button.Click += BuyButton_Click;
            panel.Controls.Add(button);
            return panel;
        }

        /// <summary>
        /// The button is disabled while the request runs and turned back on in finally, unless
        /// payment was confirmed. An exception, including a missing payment link, shows its message
        /// in red on the status label.
        /// </summary>
        private async void BuyButton_Click(object sender, EventArgs e)
        {
            var button = sender as Button;
            var package = button == null ? null : button.Tag as DonatePackage;
            if (package == null)
            {
                return;
            }
            button.Enabled = false;
            statusLabel.ForeColor = Color.FromArgb(255, 221, 118);
            statusLabel.Text = "Создаём платёж...";
            bool keepButtonDisabled = false;
            try
            {
                // The payment is already paid: the button stays disabled and reads as done.
                var payment = await mainForm.CreateDonationPayment(package);
                if (payment.Paid)
                {
                    keepButtonDisabled = true;
                    button.Text = "Готово";
                    statusLabel.Text = "Оплата подтверждена. Gold начислен.";
                    return;
                }

                if (!string.IsNullOrWhiteSpace(payment.PaymentUrl))
                {
                    // The link opens in the default browser through the shell, and this form only
                    // waits for confirmation.
                    Process.Start(new ProcessStartInfo { FileName = payment.PaymentUrl, UseShellExecute = true });
                    statusLabel.Text = "Открыта страница оплаты. Завершите оплату, лаунчер проверит её автоматически.";
                    // An empty order id skips polling and counts as not confirmed. When polling
                    // confirms, the success text has already been written by
                    // WaitForPaymentConfirmation.
                    bool confirmed = !string.IsNullOrWhiteSpace(payment.OrderId) && await WaitForPaymentConfirmation(payment.OrderId);
                    if (confirmed)
                    {
                        keepButtonDisabled = true;
                        button.Text = "Готово";
                        return;
                    }
                    // Polling timed out without confirmation, so the button is enabled again and
                    // the player can retry.
                    statusLabel.Text = "Пока подтверждение не пришло. Gold начислится автоматически после оплаты.";
                    return;
                }

                throw new InvalidOperationException("Сервер не вернул ссылку оплаты.");
            }
            catch (Exception ex)
            {
                statusLabel.ForeColor = Color.FromArgb(255, 176, 176);
                statusLabel.Text = ex.Message;
            }
            finally
            {
                button.Enabled = !keepButtonDisabled;
            }
        }

        /// <summary>
        /// Polls up to 36 times, 5 seconds apart, for about 3 minutes in all. The delay comes
        /// before each check, so the first check runs after 5 seconds. The elapsed time shown is
        /// attempt × 5, so attempt 4 shows 20 seconds.
        /// </summary>
        private async Task<bool> WaitForPaymentConfirmation(string orderId)
        {
            const int maxAttempts = 36;
            const int pollingIntervalMs = 5000;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                await Task.Delay(pollingIntervalMs);
                var result = await mainForm.CheckDonationPayment(orderId);
                if (result.Paid)
                {
                    statusLabel.ForeColor = Color.FromArgb(140, 255, 176);
                    // Paid but not yet granted is still treated as confirmed, with a message that
                    // the server is doing the crediting.
                    statusLabel.Text = result.Granted
                        ? "Оплата подтверждена. Gold начислен."
                        : "Оплата подтверждена. Начисление Gold выполняется сервером.";
                    return true;
                }
                statusLabel.Text = "Ожидаем подтверждение оплаты... " + (attempt * pollingIntervalMs / 1000) + " сек.";
            }
            return false;
        }
    }
}
