/*
 * Runs the start-up sequence. It first installs a handler that shows any unhandled UI-thread
 * exception in a warning box instead of letting it end the app. It then loads the saved session
 * and the "auto_login" setting, which counts as on when the key is absent. With auto login on and
 * a saved token, it checks the token by fetching the profile. The shell opens on a valid profile,
 * or on any failure except an ApiError with a code below 500. Otherwise the login dialog decides
 * between opening the shell and shutting down.
 */
using System.Windows;
using System.Windows.Threading;
using ModUpdater2.Services;
using ModUpdater2.Views;

namespace ModUpdater2;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            System.Windows.MessageBox.Show("发生错误：" + args.Exception.Message, "模组更新器",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled lets the dispatcher keep running after the message
            // box.
            args.Handled = true;
        };

        var session = SessionStore.LoadSession();
        // 「自动登录」关闭时不用保存的 token，登录窗口仍会填好记住的账号；缺省为开启
        var autoLogin = !SessionStore.LoadSettings().TryGetValue("auto_login", out var al) || Pages.SettingsPage.UnwrapBool(al);
        if (autoLogin && !string.IsNullOrWhiteSpace(session.AccessToken))
        {
            var api = new ApiClientService(session);
            try
            {
                // This blocks the UI thread until the profile request finishes, so no window
                // appears during the check.
                var profile = api.GetProfileAsync().GetAwaiter().GetResult();
                if (profile != null)
                {
                    ShowShell(api, session.Username);
                    return;
                }
            }
            catch (Exception ex) when (ex is not ApiError { Code: < 500 })
            {
                // 网络或服务器暂时故障：保存的会话不删，照常进入主窗口
                System.Windows.MessageBox.Show("暂时无法验证登录状态：" + ex.Message, "模组更新器",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                ShowShell(api, session.Username);
                return;
            }
            catch { }
            // Reached on a null profile or an ApiError below 500, such as 401: the token is
            // rejected, so the session is removed before asking for login.
            SessionStore.DeleteSession();
        }
        ShowLogin();
    }

    private void ShowLogin()
    {
        var login = new LoginWindow();
        if (login.ShowDialog() == true)
        {
            ShowShell(login.ApiResult!, login.Username!);
        }
        else
        {
            Shutdown();
        }
    }

    private void ShowShell(ApiClientService api, string username)
    {
        var shell = new ShellWindow(api, username);
        System.Windows.Application.Current.MainWindow = shell;
        shell.Show();
        // Until the shell is up, closing the login dialog must not end the app; from here on
        // closing the last window does.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
    }
}
