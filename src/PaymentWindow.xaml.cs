/*
 * Shows the chosen plan and the payment link for one order, opens the link in the default browser
 * when the window loads, and polls the order every three seconds. The Loaded handler starts three
 * things: the browser launch, a price lookup that runs in the background and rewrites the plan
 * line, and the polling loop. The Closed handler cancels the token source that the loop watches,
 * so closing the window in any way ends the polling. Only the paid branch sets DialogResult to
 * true; a cancelled or closed order leaves the window open with a message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MelreRix.Services;

namespace MelreRix;

/// <summary>
/// 支付窗口 — 显示所选套餐与支付链接（自动在浏览器打开），轮询订单状态；
/// 仅在订单已支付时 DialogResult 为 true。
/// </summary>
public partial class PaymentWindow : Window
{
    private readonly ApiService _api = new();
    private readonly string? _token;
    private readonly string _payUrl;
    private readonly string? _orderNo;
    /// <summary>
    /// Shared by PollAsync and the Closed handler; cancelling it is the only way the loop is
    /// stopped from outside.
    /// </summary>
    private readonly CancellationTokenSource _pollCts = new();

    /// <summary>
    /// token 与 orderNo 用于查询订单；plan 是价格表里的套餐键，getPrices 取套餐名称与价格。
    /// </summary>
    public PaymentWindow(string? token, string payUrl, string? orderNo, string plan,
        Func<Task<(bool success, Dictionary<string, (string name, int days, double price)> prices)>> getPrices)
    {
        InitializeComponent();
        _token = token;
        _payUrl = payUrl;
        _orderNo = orderNo;
        PlanText.Text = "套餐: " + plan;
        PayUrlBox.Text = payUrl;

        Loaded += async (_, _) =>
        {
            OpenPayUrl();
            // Not awaited, so a slow price lookup does not hold back the first poll.
            _ = ShowPlanAsync(plan, getPrices);
            await PollAsync(_pollCts.Token);
        };
        // Closing the window (paid, cancelled or by the user) ends the polling loop.
        Closed += (_, _) => _pollCts.Cancel();
    }

    private async Task ShowPlanAsync(string plan,
        Func<Task<(bool success, Dictionary<string, (string name, int days, double price)> prices)>> getPrices)
    {
        try
        {
            var (ok, prices) = await getPrices();
            // If the lookup fails, returns no table, or lacks this key, the text set in the
            // constructor stays, showing only the raw plan key; exceptions are swallowed below for
            // the same result.
            if (ok && prices != null && prices.TryGetValue(plan, out var p))
                PlanText.Text = $"套餐: {p.name}（{p.days} 天）  ¥{p.price:F2}";
        }
        catch { }
    }

    /// <summary>每 3 秒查询一次订单，直到已支付、订单取消/关闭或窗口关闭。</summary>
    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The wait comes before each query, so the first check happens three seconds after
            // load; a cancel during the wait ends the loop without an error.
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (OperationCanceledException) { return; }

            var (ok, status) = await _api.QueryPaymentAsync(_token!, _orderNo!);
            // Checked again after the query because the window may have closed while it ran;
            // setting DialogResult on a closed window would throw.
            if (ct.IsCancellationRequested) return;
            // A failed query reports "pending", so network errors simply keep the loop waiting.
            if (!ok) continue;

            switch (status)
            {
                case "paid":
                    StatusText.Text = "支付成功";
                    // Setting DialogResult closes the dialog; only this path reports success.
                    DialogResult = true;
                    return;
                case "cancelled":
                case "closed":
                    // Returns without setting DialogResult, so the window stays open with this
                    // message and the caller gets no success when it is closed.
                    StatusText.Text = "订单已取消或关闭，请重新下单";
                    return;
                default:
                    StatusText.Text = "等待支付…（支付完成后本窗口会自动关闭）";
                    break;
            }
        }
    }

    private void OpenPayUrl()
    {
        try
        {
            // UseShellExecute lets the shell open the URL with the default browser; without it
            // Process.Start would try to run the URL as a program.
            Process.Start(new ProcessStartInfo(_payUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The error is only shown, so the user can still copy the link from PayUrlBox or retry
            // through OpenPay_Click.
            StatusText.Text = "无法打开浏览器，请复制上方链接手动支付: " + ex.Message;
        }
    }

    private void OpenPay_Click(object sender, RoutedEventArgs e) => OpenPayUrl();

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DragGuard.ShouldDrag(e))
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
