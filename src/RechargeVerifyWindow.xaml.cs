/*
 * Lets someone pay for a membership plan without signing in. It loads plan prices when the window
 * opens and emails a "recharge" verification code to the typed address. On confirm, it asks the
 * server to check username, email and code and to create a payment order. A successful order opens
 * a modal PaymentWindow; when that closes, the results are stored in the public properties and
 * this window closes with DialogResult true. The send-code button is locked by a one-second
 * DispatcherTimer countdown, and control opacity follows AppConfig both at startup and live.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix;

/// <summary>
/// 充值验证窗口 — 输入用户名/邮箱/验证码后直接跳转到套餐选择与支付，无需先登录客户端。
/// 服务端通过邮箱验证码校验身份，验证码邮件与注册/绑定邮箱一致。
/// </summary>
public partial class RechargeVerifyWindow : Window
{
    private readonly ApiService _api;
    private string? _selectedPlan;
    /// <summary>
    /// Maps a plan key such as "1month" to its display name, days and sale price. It starts empty,
    /// so Plan_Click ignores clicks until prices load, and a successful load replaces it whole.
    /// </summary>
    private Dictionary<string, (string name, int days, double sale)> _plans = new();
    /// <summary>
    /// Non-null only while a countdown runs.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _sendCodeTimer;
    private int _sendCodeCountdown;

    /// <summary>
    /// These three are set only after the server accepts an order, so a caller reading them after a
    /// failed attempt sees null or false.
    /// </summary>
    public string? VerifiedUsername { get; private set; }
    public string? PaymentToken { get; private set; }
    public bool PaymentCompleted { get; private set; }

    public RechargeVerifyWindow()
    {
        InitializeComponent();
        _api = new ApiService();

        Loaded += async (_, _) =>
        {
            await LoadPricesAsync();
        };

        // 每次打开时读取最新透明度，并订阅实时变更
        AppConfig.OnControlOpacityChanged += ApplyWindowOpacity;
        // AppConfig's event is static, so without this unsubscribe it would keep calling into a
        // closed window; stopping the timer keeps ticks from touching this window's button after
        // close.
        Closed += (s, e) =>
        {
            AppConfig.OnControlOpacityChanged -= ApplyWindowOpacity;
            _sendCodeTimer?.Stop();
        };
        // Applies the saved opacity once; later changes arrive through the subscribed event.
        var appConfig = AppConfig.Load();
        ApplyWindowOpacity(appConfig.ControlOpacity);
    }


    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DragGuard.ShouldDrag(e))
            DragMove();
    }

    private async Task LoadPricesAsync()
    {
        try
        {
            (bool ok, Dictionary<string, (string name, int days, double sale)>? plans) = await _api.GetPricesAsync();
            // If the call fails, returns no plans or throws, the price labels and _plans stay as
            // they were.
            if (ok && plans != null)
            {
                _plans = plans;
                // 更新价格显示
                if (plans.TryGetValue("1month", out var p1)) Price1Month.Text = $"¥{p1.sale:F2}";
                if (plans.TryGetValue("3month", out var p3)) Price3Month.Text = $"¥{p3.sale:F2}";
                if (plans.TryGetValue("6month", out var p6)) Price6Month.Text = $"¥{p6.sale:F2}";
                if (plans.TryGetValue("12month", out var p12)) Price12Month.Text = $"¥{p12.sale:F2}";

                // 尚未选择时默认选中一个月套餐
                if (string.IsNullOrEmpty(_selectedPlan))
                {
                    // The one-month border is highlighted even if the server sent no "1month"
                    // entry, though the summary text is then not filled in.
                    _selectedPlan = "1month";
                    ResetPlanSelection(Plan1Month);
                    if (plans.TryGetValue("1month", out var first))
                        SelectedPlanText.Text = $"已选择: {first.name} - ¥{first.sale:F2}";
                }
            }
        }
        catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        var username = RechargeUsername.Text.Trim();
        var email = RechargeEmail.Text.Trim();

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email))
        {
            VerifyMessage.Text = "请先填写用户名和邮箱";
            return;
        }
        // Loose check: any text containing both '@' and '.' passes, e.g. "a@b.".
        if (!email.Contains('@') || !email.Contains('.'))
        {
            VerifyMessage.Text = "请输入正确的邮箱格式";
            return;
        }

        // Disabling blocks repeat requests; on success the button stays disabled until the
        // countdown ends.
        SendCodeButton.IsEnabled = false;
        SendCodeButton.Content = "发送中...";
        VerifyMessage.Text = "";

        try
        {
            // 充值场景：邮箱只用来接收验证码
            var (ok, msg) = await _api.SendVerifyCodeAsync(email, "recharge");
            if (ok)
            {
                VerifyMessage.Text = "验证码已发送，请查收邮箱";
                StartSendCodeCountdown(60);
            }
            else
            {
                // The server's message is shown when there is one, otherwise a generic text.
                VerifyMessage.Text = string.IsNullOrEmpty(msg) ? "验证码发送失败，请稍后再试" : msg;
                SendCodeButton.IsEnabled = true;
                SendCodeButton.Content = "获取验证码";
            }
        }
        catch (Exception ex)
        {
            VerifyMessage.Text = "发送失败: " + ex.Message;
            SendCodeButton.IsEnabled = true;
            SendCodeButton.Content = "获取验证码";
        }
    }

    private void StartSendCodeCountdown(int seconds)
    {
        // With seconds = 60 the button shows "60s", after 59 ticks "1s", and the 60th tick reaches
        // 0, stops the timer and re-enables the button as "重新发送".
        _sendCodeCountdown = seconds;
        SendCodeButton.Content = $"{_sendCodeCountdown}s";
        _sendCodeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _sendCodeTimer.Tick += (_, _) =>
        {
            _sendCodeCountdown--;
            if (_sendCodeCountdown <= 0)
            {
                _sendCodeTimer?.Stop();
                // Cleared so the Closed handler finds nothing left to stop.
                _sendCodeTimer = null;
                SendCodeButton.IsEnabled = true;
                SendCodeButton.Content = "重新发送";
            }
            else
            {
                SendCodeButton.Content = $"{_sendCodeCountdown}s";
            }
        };
        _sendCodeTimer.Start();
    }

    private void Plan_Click(object sender, MouseButtonEventArgs e)
    {
        // Each plan border's Tag holds its plan key, and the key must exist in _plans; otherwise
        // the click does nothing.
        if (sender is FrameworkElement fe && fe.Tag is string planKey && _plans.ContainsKey(planKey))
        {
            _selectedPlan = planKey;
            ResetPlanSelection(fe);
            var (name, _, sale) = _plans[planKey];
            SelectedPlanText.Text = $"已选择: {name} - ¥{sale:F2}";
        }
    }

    private void ResetPlanSelection(FrameworkElement selected)
    {
        // Only these four borders are restyled: the chosen one gets PrimaryBrush at thickness 2,
        // the rest PrimaryLightBrush at thickness 1.
        foreach (var border in new[] { Plan1Month, Plan3Month, Plan6Month, Plan12Month })
        {
            if (border == selected)
            {
                border.BorderBrush = FindResource("PrimaryBrush") as Brush;
                border.BorderThickness = new Thickness(2);
            }
            else
            {
                border.BorderBrush = FindResource("PrimaryLightBrush") as Brush;
                border.BorderThickness = new Thickness(1);
            }
        }
    }

    /// <summary>
    /// 校验输入后创建支付订单，并打开支付窗口
    /// </summary>
    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        var username = RechargeUsername.Text.Trim();
        var email = RechargeEmail.Text.Trim();
        var code = RechargeCode.Text.Trim();

        // Repeats SendCode_Click's checks, then also requires a code and a selected plan before
        // any network call.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email))
        {
            VerifyMessage.Text = "请填写用户名和邮箱";
            return;
        }
        if (!email.Contains('@') || !email.Contains('.'))
        {
            VerifyMessage.Text = "请输入正确的邮箱格式";
            return;
        }
        if (string.IsNullOrEmpty(code))
        {
            VerifyMessage.Text = "请输入邮箱验证码（未收到可点击\"获取验证码\"）";
            return;
        }
        if (string.IsNullOrEmpty(_selectedPlan))
        {
            VerifyMessage.Text = "请选择会员时长";
            return;
        }

        ConfirmButton.IsEnabled = false;
        ConfirmButton.Content = "验证中...";
        VerifyMessage.Text = "";

        try
        {
            // 服务端按 用户名 + 邮箱 + 邮箱验证码 校验身份，并创建支付订单
            var (ok, msg, payUrl, orderNo, paymentToken) =
                await _api.CreatePaymentByUserAsync(username, email, _selectedPlan, code);

            // An empty payment URL counts as failure even when ok is true, since the payment window
            // needs it. The button is re-enabled so the user can correct the code and retry.
            if (!ok || string.IsNullOrEmpty(payUrl))
            {
                VerifyMessage.Text = msg;
                ConfirmButton.IsEnabled = true;
                ConfirmButton.Content = "确认并前往支付";
                return;
            }

            VerifiedUsername = username;
            PaymentToken = paymentToken;

            // GetPricesAsync is passed as a delegate so the payment window can fetch prices on its
            // own; _selectedPlan is non-null here because it was checked above.
            var paymentWindow = new PaymentWindow(paymentToken, payUrl, orderNo, _selectedPlan!, _api.GetPricesAsync);
            paymentWindow.Owner = this;
            // Blocks until the payment window closes.
            paymentWindow.ShowDialog();

            // 支付窗口关闭后记录结果，并关闭当前窗口
            PaymentCompleted = paymentWindow.DialogResult == true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Catches exceptions from order creation and from the payment window step alike, and
            // re-enables the button for another try.
            VerifyMessage.Text = "验证失败: " + ex.Message;
            ConfirmButton.IsEnabled = true;
            ConfirmButton.Content = "确认并前往支付";
        }
    }

    /// <summary>
    /// 将透明度应用到窗口中所有 UI 控件
    /// </summary>
    private void ApplyWindowOpacity(double opacity)
    {
        // Handles a root Grid or a Border wrapping a Grid; any other layout gets no change.
        if (Content is Grid outerGrid)
        {
            SetChildrenOpacity(outerGrid, opacity);
        }
        else if (Content is Border outerBorder && outerBorder.Child is Grid innerGrid)
        {
            SetChildrenOpacity(innerGrid, opacity);
        }
    }

    private static void SetChildrenOpacity(Grid grid, double opacity)
    {
        // Only direct children are set. In WPF a child's opacity multiplies with its parent's, so
        // nested elements fade too; non-FrameworkElement children are skipped.
        foreach (UIElement child in grid.Children)
        {
            if (child is FrameworkElement fe)
                fe.Opacity = opacity;
        }
    }
}
