/*
 * Sets up process-wide error handling and chooses the first window at launch. The constructor
 * hooks three exception sources: UI-thread exceptions are logged, marked handled so the app keeps
 * running, and shown in a message box. AppDomain and unobserved task exceptions are only logged.
 * OnStartup then loads the saved config once and hands the same instance to either the login or
 * the main window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            DispatcherUnhandledException += (s, args) =>
            {
                // Logging and the dialog each sit in their own try, so a failing logger or message
                // box cannot throw out of the handler.
                try {
                    FileLogger.Error("DispatcherUnhandledException: " + args.Exception);
                } catch { }
                // Marking the exception handled stops WPF from shutting the application down.
                args.Handled = true;
                try {
                MessageBox.Show(args.Exception.Message, "监控机器人错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
            };
            // This handler only logs; it cannot mark the exception handled.
            AppDomain.CurrentDomain.UnhandledException += (s, args) => FileLogger.Error("UnhandledException: " + args.ExceptionObject?.ToString());
            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                FileLogger.Error("UnobservedTaskException: " + args.Exception);
                // SetObserved marks the faulted task's exception as observed after it has been
                // logged.
                args.SetObserved();
            };
        }

        /// <summary>启动：读取配置；没有保存的登录令牌时先登录，否则直接打开主窗口。</summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The token check decides the route: an empty or null token opens the login window,
            // and any other value skips straight to the main window.
            var config = AppConfig.Load();
            if (string.IsNullOrEmpty(config.UserToken))
                new LoginWindow(config).Show();
            else
                new MainWindow(config).Show();
        }
    }
}
