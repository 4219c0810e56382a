/*
 * Runs the account sign-in window for the app: password login, registration with an emailed code,
 * password reset, and QQ scan login, all by HTTP calls to one login service. Each successful path,
 * whether login, register-with-tokens, or QQ, builds an ApiClientService and ends in
 * CompleteLogin. CompleteLogin saves or deletes the stored session, sends a background login
 * notice, and either returns a dialog result or opens the shell window. QQ login opens the
 * authorization page in a browser, then a modal wait dialog polls for the scan result. If the QQ
 * account has no linked account, a second modal dialog offers binding, registering or cancelling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ModUpdater2.Services;

namespace ModUpdater2.Views;

/// <summary>
/// 登录 / 注册 / 忘记密码窗口（登录 + 注册 + 忘记密码 + QQ 扫码登录）。
/// </summary>
public partial class LoginWindow : Window
{
    // 登录服务直连
    private static readonly HttpClient ApiHttp = new()
    {
        BaseAddress = new Uri("https://login.modupdater.example"),
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>登录成功后的 API 客户端（已带本次会话的 AccessToken/RefreshToken）。</summary>
    public ApiClientService? ApiResult { get; private set; }

    /// <summary>登录成功后的用户名（即会话 Username；启动页/主窗口用它打招呼）。</summary>
    public string? Username { get; private set; }

    /// <summary>
    /// Pre-fills the account from the stored session and ticks "remember", so a later login keeps
    /// saving the session instead of deleting it.
    /// </summary>
    public LoginWindow()
    {
        InitializeComponent();

        // A stored session with a blank or whitespace username leaves the box empty and "remember"
        // unticked.
        var session = SessionStore.LoadSession();
        if (!string.IsNullOrWhiteSpace(session.Username))
        {
            AccountBox.Text = session.Username;
            RememberBox.IsChecked = true;
        }
    }

    /// <summary>
    /// Shared by every form on the window; it sets the text and makes the status block visible,
    /// since the click handlers collapse it before a new attempt.
    /// </summary>
    private void ShowStatus(TextBlock target, string msg)
    {
        target.Text = msg;
        target.Visibility = Visibility.Visible;
    }

    // ===== 登录 =====
    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        var account = AccountBox.Text.Trim();
        var password = PasswordBox.Password;
        // The account is trimmed but the password is not, so a password of only spaces still
        // counts as non-empty here.
        if (account.Length == 0 || password.Length == 0)
        {
            ShowStatus(LoginStatus, "账号和密码不能为空");
            return;
        }

        // The button stays disabled until the finally block, which blocks a second concurrent
        // login while the first is awaited.
        LoginButton.IsEnabled = false;
        LoginStatus.Visibility = Visibility.Collapsed;

        try
        {
            // 先用一个空的会话容器（未登录）去调 LoginAsync
            var api = new ApiClientService(new SessionStore.SessionData("", "", ""));
            // LoginAsync fills the tokens on this same instance; any failure it throws lands in
            // the catch and its message is shown as the status.
            var result = await api.LoginAsync(account, password);
            CompleteLogin(api, result.Username);
        }
        catch (Exception ex)
        {
            ShowStatus(LoginStatus, ex.Message);
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// 登录完成后的统一收尾：<br/>-勾选"记住账号"时保存会话，否则删除；<br/>-若勾选"跳过登录"，保存一份跳过登录的会话；<br/>-进主窗口：模态显示时置 DialogResult=true 交回调用方；否则
    /// Show 主窗口再关登录窗口。
    /// </summary>
    private void CompleteLogin(ApiClientService api, string username)
    {
        // These are read by whoever showed this window modally, once DialogResult comes back true.
        ApiResult = api;
        Username = username;

        // Unticked "remember" deletes any stored session, so a previous account is forgotten on
        // the next start.
        if (RememberBox.IsChecked == true) SessionStore.SaveSession(api.AccessToken ?? "", api.RefreshToken ?? "", username);
        else SessionStore.DeleteSession();

        // The skip-login record is saved separately from the remembered session, so it is written
        // even when "remember" is off.
        if (SkipLoginBox.IsChecked == true)
        {
            SessionStore.SaveSkipLogin(username, api.AccessToken!, api.RefreshToken!);
        }

        // fire-and-forget 登录推送：POST /notify-login {player_name, access_token}，5 秒超时，失败静默吞掉。
        NotifyLoginFireAndForget(username, api.AccessToken!);

        // IsThreadModal is true while this window runs under ShowDialog; setting DialogResult then
        // closes it and hands the result back to the caller instead of opening a new shell.
        if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
        {
            DialogResult = true;
            return;
        }

        var shell = new ShellWindow(api, username);
        // MainWindow is pointed at the shell before Close, so closing the login window is not
        // treated as closing the app's main window.
        Application.Current.MainWindow = shell;
        Close();
        shell.Show();
    }

    /// <summary>fire-and-forget 调 POST /notify-login：<br/>
    /// 形状 {"player_name", "access_token"}；5 秒超时；失败/超时静默吞掉，不影响本地登录。</summary>
    private static void NotifyLoginFireAndForget(string playerName, string accessToken)
    {
        // No notice is sent for a blank player name.
        if (string.IsNullOrWhiteSpace(playerName)) return;
        // The discarded task is never awaited, so the caller returns at once and neither the
        // outcome nor any exception reaches the UI.
        _ = Task.Run(async () =>
        {
            try
            {
                // A separate short-lived client gives this call its own 5-second timeout, apart
                // from the shared 20-second one.
                using var http = new HttpClient
                {
                    BaseAddress = new Uri("https://login.modupdater.example"),
                    Timeout = TimeSpan.FromSeconds(5),
                };
                // The response is disposed unread; its status is not checked.
                using var resp = await http.PostAsJsonAsync(
                    "/notify-login", new { player_name = playerName, access_token = accessToken });
            }
            catch { /* 静默失败 */ }
        });
    }

    // ===== 忘记密码 =====
    private void OnForgotPassword(object sender, RoutedEventArgs e)
    {
        // Copies the login account into the reset email box, then switches to tab index 2, which
        // holds the reset fields.
        FpEmailBox.Text = AccountBox.Text.Trim();
        AuthTabs.SelectedIndex = 2;
    }

    // ===== 注册：获取验证码 =====
    private async void OnSendRegCode(object sender, RoutedEventArgs e)
    {
        var email = RegEmailBox.Text.Trim();
        // Empty email stops here without a request.
        if (email.Length == 0) { ShowStatus(RegStatus, "请先填邮箱"); return; }
        try
        {
            using var resp = await ApiHttp.PostAsJsonAsync(
                "/send-verify-code", new { email, type = "register" });
            var body = await resp.Content.ReadAsStringAsync();
            // Success is judged by finding the exact text "code":200 in the raw body, not by the
            // HTTP status; any other body is shown in full.
            ShowStatus(RegStatus, body.Contains("\"code\":200") ? "✅ 验证码已发送到邮箱" : $"发送失败：{body}");
        }
        catch (Exception ex) { ShowStatus(RegStatus, $"发送失败：{ex.Message}"); }
    }

    // ===== 注册：提交 =====
    private async void OnRegisterClick(object sender, RoutedEventArgs e)
    {
        var email = RegEmailBox.Text.Trim();
        var code = RegCodeBox.Text.Trim();
        var password = RegPwBox.Password;
        var username = RegNameBox.Text.Trim();
        // Trimmed values are checked, so input of only spaces is treated as empty; the password is
        // checked untrimmed.
        if (email.Length == 0 || username.Length == 0 || code.Length == 0 || password.Length == 0)
        {
            ShowStatus(RegStatus, "邮箱、玩家名、验证码、密码必填");
            return;
        }
        // IsChecked is a nullable bool, so both false and null block registration here.
        if (AgreeBox.IsChecked != true)
        {
            ShowStatus(RegStatus, "请先阅读并勾选「我已阅读并同意注册须知」");
            return;
        }

        RegButton.IsEnabled = false;
        try
        {
            using var resp = await ApiHttp.PostAsJsonAsync(
                "/register", new { email, password, code, username });
            var body = await resp.Content.ReadAsStringAsync();
            // A body without "code":200 is shown as an error and cut to its first 200 characters,
            // so a long server page cannot flood the status line.
            if (!body.Contains("\"code\":200"))
            {
                ShowStatus(RegStatus, body.Length > 200 ? body[..200] : body);
                return;
            }

            // 服务端可能一次性返回 token + refresh_token(= 注册即登录)
            string? access = null, refresh = null, serverUsername = null;
            try
            {
                // The tokens are optional; a body that is not valid JSON is swallowed below and
                // registration still counts as successful, just without auto-login.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Tokens are read from a "data" object when one exists, otherwise from the root,
                // e.g. {"code":200,"data":{"access_token":"x"}} reads "x" from data.
                var dataEl = root.TryGetProperty("data", out var dEl) && dEl.ValueKind == JsonValueKind.Object ? dEl : root;
                if (dataEl.TryGetProperty("access_token", out var a)) access = a.GetString();
                if (dataEl.TryGetProperty("refresh_token", out var r)) refresh = r.GetString();
                if (dataEl.TryGetProperty("username", out var u)) serverUsername = u.GetString();
            }
            catch (JsonException) { }

            // An access token means the server signed the user in on registration; a missing
            // refresh token becomes an empty string.
            if (!string.IsNullOrEmpty(access))
            {
                ShowStatus(RegStatus, "✅ 注册成功，正在自动登录...");
                // The server's username wins over the typed one when present.
                var api = new ApiClientService(new SessionStore.SessionData(access!, refresh ?? "", serverUsername ?? username));
                CompleteLogin(api, serverUsername ?? username);
            }
            else
            {
                ShowStatus(RegStatus, "✅ 注册成功！请切到「登录」页登录");
                // The player name box is kept, but email, code and password are cleared after a
                // registration without tokens.
                RegEmailBox.Clear(); RegCodeBox.Clear(); RegPwBox.Clear();
            }
        }
        catch (Exception ex) { ShowStatus(RegStatus, $"注册失败：{ex.Message}"); }
        finally { RegButton.IsEnabled = true; }
    }

    // ===== 忘记密码：发验证码 =====
    private async void OnSendFpCode(object sender, RoutedEventArgs e)
    {
        var email = FpEmailBox.Text.Trim();
        if (email.Length == 0) { ShowStatus(FpStatus, "请先填注册邮箱"); return; }
        try
        {
            // Sends only the email; the code typed later is checked by the reset request.
            using var resp = await ApiHttp.PostAsJsonAsync("/forgot-password", new { email });
            var body = await resp.Content.ReadAsStringAsync();
            ShowStatus(FpStatus, body.Contains("\"code\":200") ? "✅ 验证码已发送到邮箱" : $"发送失败：{body}");
        }
        catch (Exception ex) { ShowStatus(FpStatus, $"发送失败：{ex.Message}"); }
    }

    // ===== 忘记密码：提交重置 =====
    private async void OnResetPasswordClick(object sender, RoutedEventArgs e)
    {
        var email = FpEmailBox.Text.Trim();
        var code = FpCodeBox.Text.Trim();
        var newPw = FpNewPwBox.Password;
        // Email and code are trimmed before the empty check; the new password is not.
        if (email.Length == 0 || code.Length == 0 || newPw.Length == 0)
        {
            ShowStatus(FpStatus, "邮箱、验证码、新密码必填");
            return;
        }

        FpButton.IsEnabled = false;
        try
        {
            using var resp = await ApiHttp.PostAsJsonAsync(
                "/reset-password", new { email, code, new_password = newPw });
            var body = await resp.Content.ReadAsStringAsync();
            // The same "code":200 text test decides success; otherwise the body is shown, cut to
            // 200 characters.
            ShowStatus(FpStatus, body.Contains("\"code\":200") ? "✅ 密码已重置，请切到「登录」页用新密码登录" : (body.Length > 200 ? body[..200] : body));
        }
        catch (Exception ex) { ShowStatus(FpStatus, $"重置失败：{ex.Message}"); }
        finally { FpButton.IsEnabled = true; }
    }

    // ===== QQ 扫码登录:开 QQ 授权页 + 阻塞等扫码 =====
    private async void OnQqLogin(object sender, RoutedEventArgs e)
    {
        // Format "N" gives 32 hex digits without hyphens; this one id links the authorization URL
        // request to every later poll.
        var sessionId = Guid.NewGuid().ToString("N");
        LoginButton.IsEnabled = false;
        LoginStatus.Visibility = Visibility.Collapsed;

        try
        {
            // 1) 打开 QQ 授权页
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // The response must hold data.login_url; a missing property throws and is reported by
            // the catch at the end.
            var loginResp = await http.GetStringAsync(
                $"https://login.modupdater.example/qq-login?session_id={sessionId}");
            using var loginDoc = JsonDocument.Parse(loginResp);
            var loginUrl = loginDoc.RootElement.GetProperty("data").GetProperty("login_url").GetString();
            // Only an https URL is passed to the browser; anything else aborts with an error
            // before the wait dialog opens.
            if (string.IsNullOrEmpty(loginUrl) || !loginUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("服务端未返回有效的 QQ 授权地址");
            }
            BrowserService.OpenUrl(loginUrl);

            // 2) 阻塞等待(扫码 → 轮询 → 200 发 token / 302 未绑定 / 410 失效 / 500 出错)
            var wait = new QqScanWaitDialog(sessionId) { Owner = this };
            // ShowDialog blocks here until the wait dialog closes, whether by a result, the cancel
            // button or the window's close box.
            wait.ShowDialog();
            // Result starts as Cancelled, so a dialog closed by the user before any result reaches
            // the default branch.
            switch (wait.Result)
            {
                // ① 已绑定:发 token,登录
                case QqScanWaitDialog.QqPollOutcome.Success:
                    ShowStatus(LoginStatus, "✅ 扫码成功，正在登录...");
                    // Access is non-null here because the wait dialog only reports Success after
                    // checking it is non-empty.
                    var qqApi = new ApiClientService(new SessionStore.SessionData(wait.Access!, wait.Refresh ?? "", wait.QqUsername ?? "QQ用户"));
                    // The profile nickname is preferred as the display name, falling back to the
                    // polled username and then a fixed label.
                    var prof = await qqApi.GetProfileAsync();
                    CompleteLogin(qqApi, prof?.Nickname ?? wait.QqUsername ?? "QQ用户");
                    break;
                // ② 未绑定:弹绑定窗提供两个选择
                case QqScanWaitDialog.QqPollOutcome.Unbound:
                    ShowStatus(LoginStatus, "该 QQ 未绑定账号，请在弹窗中绑定已有账号或注册新账号");
                    // TempToken is non-empty here because Unbound is only reported after that
                    // check in the polling loop.
                    var bind = new QqBindDialog(wait.TempToken!, wait.QqNickname ?? "QQ用户") { Owner = this };
                    bind.ShowDialog();
                    // GoRegister is checked first because the register button closes the dialog
                    // without a DialogResult.
                    if (bind.GoRegister)
                    {
                        AuthTabs.SelectedIndex = 1; // 切到「注册」页
                        ShowStatus(LoginStatus, "请在「注册」页注册新账号");
                    }
                    else if (bind.DialogResult == true && !string.IsNullOrEmpty(bind.Access))
                    {
                        // Reached only when the bind call set DialogResult true, which happens
                        // only after a non-empty access token was read.
                        ShowStatus(LoginStatus, "✅ 绑定成功，正在登录...");
                        var boundApi = new ApiClientService(new SessionStore.SessionData(bind.Access!, bind.Refresh ?? "", bind.BoundUsername ?? "QQ用户"));
                        CompleteLogin(boundApi, bind.BoundUsername ?? "QQ用户");
                    }
                    else
                    {
                        // Covers both cancelling and closing the bind dialog after a failed
                        // attempt.
                        ShowStatus(LoginStatus, "已取消绑定，可重新点击「QQ 扫码登录」");
                    }
                    break;
                // 410 二维码失效:提示重扫
                case QqScanWaitDialog.QqPollOutcome.Expired:
                    ShowStatus(LoginStatus, "二维码已失效，请重新点击「QQ 扫码登录」重新扫码");
                    break;
                // 轮询超时
                case QqScanWaitDialog.QqPollOutcome.Timeout:
                    ShowStatus(LoginStatus, "等待超时，请重试");
                    break;
                // ③ 500 / 网络异常
                case QqScanWaitDialog.QqPollOutcome.Error:
                    ShowStatus(LoginStatus, $"QQ 登录异常：{wait.ErrorMessage}");
                    break;
                // Reached for Cancelled, meaning the user closed the wait dialog before any
                // result.
                default:
                    ShowStatus(LoginStatus, "已取消 QQ 扫码登录");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Catches failures from the URL request, its JSON and GetProfileAsync; the outcomes
            // handled in the switch do not come here.
            ShowStatus(LoginStatus, $"QQ 登录异常：{ex.Message}");
        }
        finally
        {
            // Re-enables the password login button that was disabled for the whole QQ flow.
            LoginButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// 模态等待：后台轮询 /check-qq-login 直到扫码结果。<br/>
    /// - 轮询用 HttpClient(AllowAutoRedirect=false)：未绑定时服务端返回 302，
    ///   所以必须关掉自动跳转，否则 302 会被跟随；<br/>
    /// - 结果判定：302 未绑定；code==200 成功；code==410 二维码已失效；code==500 出错；其余继续轮询；
    /// - 进度点 450ms 动画：「等待扫码确认」后逐一追加「.」（循环）。
    /// </summary>
    private sealed class QqScanWaitDialog : Window
    {
        public enum QqPollOutcome
        {
            Cancelled,
            Success,
            Unbound,
            Expired,
            Timeout,
            Error,
        }

        /// <summary>
        /// Each attempt waits 2 seconds first, so 90 attempts take at least 180 seconds plus
        /// request time before Timeout.
        /// </summary>
        private const int MaxPolls = 90; // 轮询上限：90 × 2s = 180s

        private readonly string _sessionId;
        private readonly TextBlock _statusText;
        private readonly TextBlock _hintText;
        private readonly Button _actionButton;
        /// <summary>
        /// Drives the trailing-dots animation on the UI thread; it is stopped by every ending path.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _dotsTimer;
        /// <summary>
        /// Created by PollAsync and cancelled from the Closed handler, which is how closing the
        /// window stops the loop.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Dot count for the animation, cycling 0 to 3.
        /// </summary>
        private int _dots;
        /// <summary>
        /// Set by the first of Finish or OnExpired so that later calls change nothing.
        /// </summary>
        private bool _finished;

        /// <summary>轮询结果（success / unbound / expired / timeout / error / cancelled）。</summary>
        public QqPollOutcome Result { get; private set; } = QqPollOutcome.Cancelled;

        /// <summary>success 时持有 access_token（服务端直接下发会话）。</summary>
        public string? Access { get; private set; }

        /// <summary>success 时持有 refresh_token。</summary>
        public string? Refresh { get; private set; }

        /// <summary>success 时的用户名（回退用户名）。</summary>
        public string? QqUsername { get; private set; }

        /// <summary>unbound 时持有 temp_token（绑定弹窗用）。</summary>
        public string? TempToken { get; private set; }

        /// <summary>unbound 时的 QQ 昵称。</summary>
        public string? QqNickname { get; private set; }

        /// <summary>error 时的错误文本。</summary>
        public string? ErrorMessage { get; private set; }

        public QqScanWaitDialog(string sessionId)
        {
            _sessionId = sessionId;
            Title = "QQ 扫码登录";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            // Application.Current may be null, and the brush is only applied when the resource
            // exists and is a Brush.
            if (Application.Current?.TryFindResource("PageBgBrush") is Brush bg)
            {
                Background = bg;
            }

            // 状态文字（进度动画点附加）
            _statusText = new TextBlock
            {
                Text = "等待扫码确认",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };

            _hintText = new TextBlock
            {
                Text = "已在浏览器中打开 QQ 授权页，请在浏览器中扫码并确认登录。\n扫码确认后本窗口将自动完成登录。",
                Foreground = Brushes.DimGray,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                LineHeight = 20,
                Margin = new Thickness(0, 10, 0, 0),
            };

            _actionButton = new Button
            {
                Content = "取消等待",
                Padding = new Thickness(28, 7, 28, 7),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 0),
            };
            // Closing fires Closed, which cancels polling; Result stays Cancelled unless an
            // outcome was already set.
            _actionButton.Click += (_, _) => Close();

            var panel = new StackPanel
            {
                Margin = new Thickness(28, 24, 28, 24),
            };
            panel.Children.Add(_statusText);
            panel.Children.Add(_hintText);
            panel.Children.Add(_actionButton);
            Content = panel;

            // 进度点动画：450ms 循环追加「.」
            _dotsTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(450),
            };
            _dotsTimer.Tick += (_, _) =>
            {
                // Counts 1, 2, 3, 0: after three dots the next tick wraps to zero and shows the
                // bare text.
                _dots = (_dots + 1) % 4;
                _statusText.Text = "等待扫码确认" + new string('.', _dots);
            };

            // Polling starts only once the window is loaded, i.e. after ShowDialog has displayed
            // it.
            Loaded += async (_, _) => await PollAsync();
            // Cancelling the token ends a pending delay or request with
            // OperationCanceledException, which PollAsync takes as a silent close.
            Closed += (_, _) => _cts?.Cancel();
        }

        /// <summary>轮询循环：2s 间隔、最多 MaxPolls 次；按结果收尾。</summary>
        private async Task PollAsync()
        {
            _dotsTimer.Start();
            // The local copy keeps the catch filters below on this run's token even though the
            // field is shared.
            var cts = _cts = new CancellationTokenSource();
            // AllowAutoRedirect = false：不跟随 302，只认 HTTP 状态码
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                BaseAddress = new Uri("https://login.modupdater.example"),
                Timeout = TimeSpan.FromSeconds(20),
            };

            try
            {
                // Any body that matches none of the checks below is treated as still waiting and
                // the loop continues.
                for (int i = 0; i < MaxPolls; i++)
                {
                    await Task.Delay(2000, cts.Token);
                    // The 302 status is checked before the body text, because an unbound reply is
                    // signalled by status, not by a "code" value.
                    using var resp = await http.GetAsync($"/check-qq-login?session_id={_sessionId}", cts.Token);
                    var body = await resp.Content.ReadAsStringAsync(cts.Token);

                    // 服务端 302:未绑定(必须优先判断 302)
                    if (resp.StatusCode == HttpStatusCode.Found)
                    {
                        (TempToken, QqNickname) = ParseTempToken(body);
                        // An unbound reply without a temp token cannot be bound, so it is reported
                        // as an error instead of Unbound.
                        if (string.IsNullOrEmpty(TempToken))
                        {
                            Finish(QqPollOutcome.Error, "该 QQ 未绑定账号，但未取到绑定凭证，请重试");
                            return;
                        }
                        Finish(QqPollOutcome.Unbound);
                        return;
                    }

                    // 200:已绑定,直接发 token
                    if (body.Contains("\"code\":200"))
                    {
                        (Access, Refresh, QqUsername) = ParseTokens(body);
                        // Success requires a non-empty access token; the caller relies on this
                        // when it uses Access without a null check.
                        if (string.IsNullOrEmpty(Access))
                        {
                            Finish(QqPollOutcome.Error, "QQ 已确认，但会话缺少 token，请改用账号密码登录");
                            return;
                        }
                        Finish(QqPollOutcome.Success);
                        return;
                    }

                    // 410:二维码已失效,在本窗口提示重扫
                    if (body.Contains("\"code\":410"))
                    {
                        // An expired code keeps the window open and only changes its text and
                        // button, so the user sees the message before closing it.
                        OnExpired();
                        return;
                    }

                    // 500:服务端出错(message 取根节点 message)
                    if (body.Contains("\"code\":500"))
                    {
                        // Falls back to a fixed text when the body has no usable root "message".
                        var msg = "未知原因";
                        try
                        {
                            using var d500 = JsonDocument.Parse(body);
                            if (d500.RootElement.TryGetProperty("message", out var mv))
                                msg = mv.GetString() ?? msg;
                        }
                        catch { /* 解析失败保留兜底 */ }
                        // Finish closes the dialog, which fires Closed; that cancel does nothing
                        // here because the loop has already returned.
                        Finish(QqPollOutcome.Error, msg);
                        return;
                    }

                    // 其他(轮询中)继续下一轮
                }

                // 轮询超时
                Finish(QqPollOutcome.Timeout);
            }
            catch (OperationCanceledException) when (!cts.IsCancellationRequested)
            {
                // A cancellation while this run's own token is not cancelled comes from the
                // HttpClient 20-second timeout, so it is reported as a network timeout.
                Finish(QqPollOutcome.Error, "网络请求超时，请检查网络后重试");
            }
            catch (OperationCanceledException)
            {
                // Closed 事件主动取消,静默
                _dotsTimer.Stop();
            }
            catch (Exception ex)
            {
                Finish(QqPollOutcome.Error, ex.Message);
            }
        }

        /// <summary>
        /// Unlike Finish, this does not close the window; the user's close then returns Expired to
        /// the caller.
        /// </summary>
        private void OnExpired()
        {
            if (_finished) return;
            _finished = true;
            Result = QqPollOutcome.Expired;
            _dotsTimer.Stop();
            _statusText.Text = "二维码已失效";
            _hintText.Text = "请关闭本窗口，重新点击「QQ 扫码登录」重新扫码。";
            _actionButton.Content = "关闭";
        }

        /// <summary>
        /// Shared exit for every outcome except Expired; the guard keeps the first result if it is
        /// reached twice.
        /// </summary>
        private void Finish(QqPollOutcome outcome, string? errorMessage = null)
        {
            if (_finished) return;
            _finished = true;
            ErrorMessage = errorMessage;
            Result = outcome;
            _dotsTimer.Stop();
            Close();
        }

        /// <summary>
        /// Reads temp_token and qq_nickname from the root first, e.g. {"temp_token":"t"} gives
        /// ("t", null); if the root has no temp_token, both are read from a "data" object.
        /// </summary>
        private static (string? tempToken, string? qqNickname) ParseTempToken(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // When temp_token is on the root, the nickname is only looked up on the root too.
                if (root.TryGetProperty("temp_token", out var tt))
                    return (tt.GetString(), root.TryGetProperty("qq_nickname", out var nn) ? nn.GetString() : null);
                if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                    return (data.TryGetProperty("temp_token", out var tt2) ? tt2.GetString() : null,
                            data.TryGetProperty("qq_nickname", out var nn2) ? nn2.GetString() : null);
            }
            catch (JsonException) { }
            // Invalid JSON, or no temp_token on the root and no data object, gives (null, null),
            // which the caller turns into an error.
            return (null, null);
        }

        /// <summary>
        /// Uses the "data" object when present, otherwise the root, and returns null for each
        /// missing field; invalid JSON gives three nulls.
        /// </summary>
        private static (string? access, string? refresh, string? username) ParseTokens(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var data = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : root;
                return (data.TryGetProperty("access_token", out var a) ? a.GetString() : null,
                        data.TryGetProperty("refresh_token", out var r) ? r.GetString() : null,
                        data.TryGetProperty("username", out var u) ? u.GetString() : null);
            }
            catch (JsonException) { }
            return (null, null, null);
        }
    }

    /// <summary>
    /// 「该 QQ 未绑定账号」弹窗。<br/>
    /// 字段：账号（邮箱或用户名）、账号密码（非 QQ 密码）。
    /// 动作：绑定（POST /qq/bind）→ 成功时响应带 token 直接登录；<br/>
    /// 注册（由主登录窗口读取 GoRegister 属性切换 Tab）；取消。
    /// </summary>
    private sealed class QqBindDialog : Window
    {
        /// <summary>
        /// The short-lived credential from the unbound poll result, sent with the account and
        /// password to link the two.
        /// </summary>
        private readonly string _tempToken;
        private readonly TextBox _accountBox;
        private readonly PasswordBox _passwordBox;
        private readonly TextBlock _status;
        private readonly Button _bindButton;

        /// <summary>绑定成功返回的 access_token。</summary>
        public string? Access { get; private set; }

        /// <summary>绑定成功返回的 refresh_token。</summary>
        public string? Refresh { get; private set; }

        /// <summary>绑定成功返回的用户名。</summary>
        public string? BoundUsername { get; private set; }

        /// <summary>为 true 时父窗口应切换到「注册」Tab（绑定窗口关闭后由 LoginWindow 读取）。</summary>
        public bool GoRegister { get; private set; }

        /// <summary>
        /// Shown modally after an Unbound result; the caller reads GoRegister, DialogResult and the
        /// token properties once it closes.
        /// </summary>
        public QqBindDialog(string tempToken, string qqNickname)
        {
            _tempToken = tempToken;
            Title = "QQ 未绑定 - 绑定已有账号";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            _accountBox = new TextBox { Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 0) };
            _passwordBox = new PasswordBox { Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 0) };
            _status = new TextBlock
            {
                Foreground = Brushes.Firebrick,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed,
            };

            _bindButton = new Button
            {
                Content = "确认绑定",
                Padding = new Thickness(0, 8, 0, 8),
                Margin = new Thickness(0, 16, 0, 0),
            };
            _bindButton.Click += OnBindClick;

            var registerButton = new Button
            {
                Content = "注册新账号",
                Padding = new Thickness(0, 8, 0, 8),
                Margin = new Thickness(0, 8, 0, 0),
            };
            // Register closes without a DialogResult, so the caller only sees GoRegister set.
            registerButton.Click += (_, _) => { GoRegister = true; Close(); };

            var cancelButton = new Button
            {
                Content = "取消",
                Padding = new Thickness(0, 8, 0, 8),
                Margin = new Thickness(0, 8, 0, 0),
            };
            // Plain close leaves GoRegister false and no tokens, which the caller treats as
            // cancelled.
            cancelButton.Click += (_, _) => Close();

            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = $"QQ 昵称：{qqNickname}",
                FontWeight = FontWeights.Bold,
            });
            panel.Children.Add(new TextBlock
            {
                Text = "该 QQ 尚未绑定任何账号。可输入已有账号完成绑定后登录，或注册新账号。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 10),
            });
            panel.Children.Add(new TextBlock { Text = "账号（邮箱或用户名）" });
            panel.Children.Add(_accountBox);
            panel.Children.Add(new TextBlock { Text = "密码", Margin = new Thickness(0, 10, 0, 0) });
            panel.Children.Add(_passwordBox);
            panel.Children.Add(_bindButton);
            panel.Children.Add(registerButton);
            panel.Children.Add(cancelButton);
            panel.Children.Add(_status);

            Content = panel;
        }

        private async void OnBindClick(object sender, RoutedEventArgs e)
        {
            var account = _accountBox.Text.Trim();
            var password = _passwordBox.Password;
            if (account.Length == 0 || password.Length == 0)
            {
                ShowBindStatus("账号和密码不能为空");
                return;
            }

            // Disabled while the request is pending so a second bind cannot start; re-enabled in
            // finally even when binding fails.
            _bindButton.IsEnabled = false;
            try
            {
                using var http = new HttpClient
                {
                    BaseAddress = new Uri("https://login.modupdater.example"),
                    Timeout = TimeSpan.FromSeconds(15),
                };
                using var resp = await http.PostAsJsonAsync(
                    "/qq/bind", new { temp_token = _tempToken, account, password });
                var body = await resp.Content.ReadAsStringAsync();
                // A body without "code":200 stays in the dialog with the message cut to 200
                // characters, so the user can retry.
                if (!body.Contains("\"code\":200"))
                {
                    ShowBindStatus(body.Length > 200 ? body[..200] : body);
                    return;
                }

                using var doc = JsonDocument.Parse(body);
                // A success body without "data" throws here, and the catch shows it as a bind
                // failure.
                var data = doc.RootElement.GetProperty("data");
                Access = data.TryGetProperty("access_token", out var a) ? a.GetString() : null;
                Refresh = data.TryGetProperty("refresh_token", out var r) ? r.GetString() : null;
                BoundUsername = data.TryGetProperty("username", out var u) ? u.GetString() : null;
                // Binding may succeed on the server yet return no token; the dialog then stays
                // open and no login happens.
                if (string.IsNullOrEmpty(Access))
                {
                    ShowBindStatus("绑定成功，但响应缺少 token，请改用账号密码登录");
                    return;
                }
                // Setting DialogResult on a window shown with ShowDialog closes it and lets the
                // caller log in with these tokens.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ShowBindStatus($"绑定失败：{ex.Message}");
            }
            finally
            {
                _bindButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same role as ShowStatus on the main window, for this dialog's own status line.
        /// </summary>
        private void ShowBindStatus(string msg)
        {
            _status.Text = msg;
            _status.Visibility = Visibility.Visible;
        }
    }
}
