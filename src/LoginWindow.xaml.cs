/*
 * Signs in with account and password, then writes the returned token and username into the shared
 * AppConfig, saves it, and opens MainWindow with that same config object before closing itself.
 */
using System.Windows;
using MelreRix.Services;

namespace MelreRix;

/// <summary>
/// 登录窗口：账号密码登录，成功后保存令牌与用户名并打开主窗口；会员购买入口打开充值窗口。
/// </summary>
public partial class LoginWindow : Window
{
    private readonly AppConfig _config;

    public LoginWindow(AppConfig config)
    {
        InitializeComponent();
        _config = config;
        AccountBox.Text = _config.Username ?? "";
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var account = AccountBox.Text.Trim();
        // Only the account is trimmed for this check; the password is checked and sent exactly as
        // typed.
        if (account.Length == 0 || PasswordBox.Password.Length == 0)
        {
            StatusText.Text = "请输入账号和密码";
            return;
        }
        LoginButton.IsEnabled = false;
        StatusText.Text = "";
        // DeviceId is made once by AppConfig.Load; the server ties the session to this machine.
        var (ok, message, data) = await new ApiService().LoginAsync(account, PasswordBox.Password, _config.DeviceId);
        LoginButton.IsEnabled = true;
        var token = data?.Value<string>("token");
        // A reported success that carries no token still counts as a failure; the server's message
        // is shown when there is one, otherwise the generic text.
        if (!ok || string.IsNullOrEmpty(token))
        {
            StatusText.Text = string.IsNullOrEmpty(message) ? "登录失败" : message;
            return;
        }
        _config.UserToken = token;
        // Falls back to the typed account when the response has no username.
        _config.Username = data?.Value<string>("username") ?? account;
        _config.Save();
        new MainWindow(_config).Show();
        Close();
    }

    private void BuyVip_Click(object sender, RoutedEventArgs e)
        => new RechargeVerifyWindow { Owner = this }.ShowDialog();
}
