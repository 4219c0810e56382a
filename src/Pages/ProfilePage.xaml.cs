/*
 * Shows and edits the signed-in user's account page. LoadAsync fetches the profile, then uses the
 * dispatcher to rebuild the header, info rows and security panel and to fill the edit form.
 * Rendering starts background loads for game-ID bindings and the avatar, which later update the
 * controls they own. Avatar upload and nickname/bio save call the API and then rerun LoadAsync, so
 * the whole page redraws from server data. _profile is the shared state, set only after a
 * successful load, and _suppressSkipToggle keeps checkbox updates made in code from writing the
 * stored skip-login setting.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ModUpdater2.Models;
using ModUpdater2.Services;

namespace ModUpdater2.Pages;

public partial class ProfilePage : UserControl
{
    /// <summary>
    /// Maps level numbers 1 to 10 to display titles; RenderProfile falls back to the level-10 title
    /// for any level not in the table, such as 0 or 11.
    /// </summary>
    private static readonly Dictionary<int, string> LevelTitles = new()
    {
        [1] = "萌新", [2] = "初窥门径", [3] = "小有名气", [4] = "资深玩家", [5] = "社区大神",
        [6] = "传奇大佬", [7] = "超凡大师", [8] = "传说领主", [9] = "不朽神话", [10] = "至高无上"
    };

    /// <summary>
    /// Its AccessToken authorizes the profile request, and its helper methods make the other server
    /// calls on this page.
    /// </summary>
    private readonly ApiClientService _api;
    /// <summary>
    /// Bio text read straight from the profile JSON. It keeps its previous value when a response
    /// has no string bio, and it is copied into BioBox after each successful load.
    /// </summary>
    private string _bio = "";
    /// <summary>
    /// Null until LoadAsync succeeds. Avatar clicks are ignored while it is null, and the
    /// skip-login handler takes the username from it first.
    /// </summary>
    private ProfileData? _profile;
    /// <summary>
    /// True while an upload is in flight, so further clicks on the avatar do nothing until it
    /// finishes.
    /// </summary>
    private bool _uploadingAvatar;
    /// <summary>
    /// Set only inside SyncSkipLoginState, so that setting the checkbox from stored state does not
    /// run the save/clear branch of SkipLoginCheck_Changed.
    /// </summary>
    private bool _suppressSkipToggle;

    public ProfilePage(ApiClientService api, string username)
    {
        InitializeComponent();
        _api = api;
        // Started without awaiting, so the constructor returns before the profile arrives; request
        // and parse failures are caught inside LoadAsync and shown on the page.
        LoadAsync();
    }

    // ---------- 日志（诊断） ----------

    private const string WebAdminUrl = "https://login.modhub.example/webadmin";

    private static void Log(string msg)
    {
    }

    // ---------- 加载 ----------

    private async Task LoadAsync()
    {
        Log("LoadAsync start");
        ProfileData? p = null;
        string error = "";
        try
        {
            // Uses its own HttpClient with a 20-second timeout instead of the API client's
            // helpers. The bearer header is attached only when a token exists; otherwise the
            // request goes out without one.
            using var http = new HttpClient { BaseAddress = new Uri("https://login.modhub.example"), Timeout = TimeSpan.FromSeconds(20) };
            var tk = _api?.AccessToken;
            Log($"token prefix: {(tk ?? "(null)")[..Math.Min(20, (tk ?? "").Length)]}");
            if (!string.IsNullOrEmpty(tk))
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tk);

            using var resp = await http.GetAsync("/user/profile");
            var body = await resp.Content.ReadAsStringAsync();
            Log($"profile http {(int)resp.StatusCode} body: {body[..Math.Min(120, body.Length)]}");
            Log($"profile http {(int)resp.StatusCode}");

            // A non-JSON body or a network failure throws into the catch. A JSON body without a
            // data property leaves p null with an empty error, which still takes the failure
            // branch below.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("data", out var data))
            {
                // Case-insensitive matching lets JSON names that differ from ProfileData property
                // names only in letter case still bind.
                p = JsonSerializer.Deserialize<ProfileData>(data.GetRawText(), new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                // bio 直接从服务器 data 读取
                if (data.TryGetProperty("bio", out var bioEl) && bioEl.ValueKind == JsonValueKind.String)
                    _bio = bioEl.GetString() ?? "";
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Log("profile error: " + error);
        }

        // Control updates run through the dispatcher so they happen on the UI thread.
        await Dispatcher.InvokeAsync(() =>
        {
            // Both panels are cleared first because RenderProfile only appends to them, and
            // LoadAsync reruns after every edit.
            ProfileHeaderPanel.Children.Clear();
            ProfileInfoPanel.Children.Clear();
            if (p == null)
            {
                ProfileInfoPanel.Children.Add(new TextBlock
                {
                    Text = "加载失败（" + error + "）。请重启客户端刷新登录状态。",
                    Foreground = (Brush)FindResource("DangerBrush"),
                    TextWrapping = TextWrapping.Wrap
                });
                EditCard.Visibility = Visibility.Collapsed;
                return;
            }

            _profile = p;
            SyncSkipLoginState();
            RenderProfile(p);
            Log("RenderProfile done");
            RenderSecurity();
            Log("RenderSecurity done");
            // Falls back to the username when the nickname is blank, matching the display name
            // RenderProfile uses.
            NicknameBox.Text = string.IsNullOrWhiteSpace(p.Nickname) ? p.Username : p.Nickname;
            BioBox.Text = _bio;
            // Clears any status left from an earlier save attempt.
            EditStatusText.Text = "";
            EditCard.Visibility = Visibility.Visible;
        });
        Log("UI updated");
    }

    private void RenderProfile(ProfileData p)
    {
        var muted = (Brush)FindResource("MutedBrush");
        var name = string.IsNullOrWhiteSpace(p.Nickname) ? p.Username : p.Nickname;

        ProfileHeaderPanel.Children.Add(new TextBlock
        {
            Text = $"{name}（{p.Username}）",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // A null title counts as empty. A non-empty title shows the badge and replaces the level
        // line.
        var title = (p.Title ?? "").Trim();
        if (title.Length > 0)
        {
            // The badge text is emptied before McText.Apply writes the title into it.
            TitleBadgeText.Text = "";
            McText.Apply(TitleBadgeText, title);
            TitleBadge.Visibility = Visibility.Visible;
        }
        else TitleBadge.Visibility = Visibility.Collapsed;

        // 经验进度条
        int needed = p.NextLevelExp > 0 ? p.NextLevelExp : 1;
        // needed is at least 1, so the bar maximum is never zero and Exp is clamped into
        // 0..needed. For example, Exp 150 with NextLevelExp 100 fills the bar to 100 while the
        // text still reads 150/100, and NextLevelExp 0 gives a 0..1 bar.
        ExpProgress.Maximum = needed;
        AnimateExpBar(Math.Clamp(p.Exp, 0, needed));
        string levelTitle = LevelTitles.GetValueOrDefault(p.Level, "至高无上");
        // With a title, the line shows the title passed through McText.Strip instead of the level
        // number and level title.
        LevelTitleText.Text = title.Length > 0
            ? $"🏅 称号：{McText.Strip(title)}（经验 {p.Exp}/{needed}）"
            : $"Lv.{p.Level} · {levelTitle}（经验 {p.Exp}/{needed}）";

        // Local helper that appends one line to the info panel: a muted label, then the value in
        // bold after a space.
        void Row(string label, string value)
        {
            var tb = new TextBlock { Margin = new Thickness(0, 3, 0, 3) };
            tb.Inlines.Add(new System.Windows.Documents.Run(label) { Foreground = muted });
            tb.Inlines.Add(new System.Windows.Documents.Run(" " + value) { FontWeight = FontWeights.Bold });
            ProfileInfoPanel.Children.Add(tb);
        }
        Row("权限：", RoleDisplay(p.Role));
        Row("邮箱：", p.Email);
        Row("喵喵币：", p.Coins.ToString());
        Row("积分：", p.Points.ToString());
        Row("在线时长：", FormatPlaytime(p.Playtime));
        Row("QQ 绑定：", p.QqBound ? "已绑定" : "未绑定");

        // Kept in a field so LoadGameBindingsAsync can replace its text once bindings arrive. A
        // new row is built on every render.
        _gameBindRow = new TextBlock { Margin = new Thickness(0, 3, 0, 3), Cursor = Cursors.Hand };
        _gameBindRow.Inlines.Add(new System.Windows.Documents.Run("游戏ID绑定：") { Foreground = muted });
        _gameBindRow.MouseLeftButtonUp += (_, _) => ShowGameBindingDialog();
        ProfileInfoPanel.Children.Add(_gameBindRow);
        // Not awaited, so the row shows only its label until the request finishes.
        _ = LoadGameBindingsAsync();

        // 仅管理员显示 Web 管理地址入口
        AdminCard.Visibility = p.Role is "admin" or "super_admin" ? Visibility.Visible : Visibility.Collapsed;

        // Also not awaited. The placeholder appears at once, and the picture replaces it only if
        // the download decodes.
        _ = LoadAvatarAsync(p);
    }

    private TextBlock? _gameBindRow;

    private async Task LoadGameBindingsAsync()
    {
        // Before the first render there is no row to update.
        if (_gameBindRow is null) return;
        try
        {
            var el = await _api.SendForDataAsync(HttpMethod.Get, "/user/game-bindings");
            var names = new List<string>();
            // Only non-empty game_name strings are collected. A non-string game_name makes
            // GetString throw, and the catch below leaves the row unchanged.
            if (el.TryGetProperty("items", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var it in arr.EnumerateArray())
                    if (it.TryGetProperty("game_name", out var n) && n.GetString() is { Length: > 0 } g)
                        names.Add(g);
            // Bindings A and B give "A、B" plus the manage hint. No bindings give the unbound
            // prompt.
            var label = names.Count > 0 ? string.Join("、", names) : "未绑定（点击绑定）";
            // Captured so the update targets the row that existed when this call began, even if a
            // later render has replaced the field.
            var row = _gameBindRow;
            // Invoke blocks until the dispatcher applies the change. The inlines are rebuilt
            // rather than appended to, so repeated refreshes do not stack text.
            Dispatcher.Invoke(() =>
            {
                row.Inlines.Clear();
                row.Inlines.Add(new System.Windows.Documents.Run("游戏ID绑定：") { Foreground = (Brush)FindResource("MutedBrush") });
                row.Inlines.Add(new System.Windows.Documents.Run(names.Count > 0 ? label + "（点击管理）" : label) { FontWeight = FontWeights.Bold });
            });
        }
        catch { /* 加载失败保持现状 */ }
    }

    // 游戏ID绑定弹窗：支持绑定多个 + 解绑
    private void ShowGameBindingDialog()
    {
        // Modal window owned by the page's window. All its controls are built in code and captured
        // by the handlers below.
        var dlg = new Window
        {
            Title = "游戏ID绑定", Width = 420, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize, Background = (Brush)FindResource("SurfaceBrush")
        };

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "把你的游戏内玩家名绑定到本账号（改名后数据不丢）。没进过服的玩家没有 UUID，留空即可。",
            TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedBrush"),
            FontSize = 11.5, Margin = new Thickness(0, 0, 0, 10)
        });

        // 已绑定列表容器
        var listHost = new StackPanel();
        // listHost holds only the binding rows, so Reload can clear and refill it without touching
        // the input fields below it.
        panel.Children.Add(listHost);

        var nameBox = new TextBox { Style = (Style)FindResource("TextInput"), Margin = new Thickness(0, 10, 0, 0) };
        var uuidBox = new TextBox { Style = (Style)FindResource("TextInput"), Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(new TextBlock { Text = "游戏内玩家名（字母/数字/下划线，≤16字符）", FontSize = 11 });
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock { Text = "UUID（可选）", FontSize = 11, Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(uuidBox);

        var addBtn = new Button
        {
            Content = "绑定", Style = (Style)FindResource("PrimaryButton"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        panel.Children.Add(addBtn);
        dlg.Content = panel;

        // Fetches the binding list and rebuilds listHost. It runs when the dialog opens, after
        // each add and after each unbind; failures are ignored, so the previous list stays.
        async Task Reload()
        {
            try
            {
                var el = await _api.SendForDataAsync(HttpMethod.Get, "/user/game-bindings");
                var items = new List<JsonElement>();
                if (el.TryGetProperty("items", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    items = arr.EnumerateArray().ToList();
                listHost.Dispatcher.Invoke(() =>
                {
                    listHost.Children.Clear();
                    if (items.Count == 0)
                    {
                        listHost.Children.Add(new TextBlock
                        {
                            Text = "暂无绑定", Foreground = (Brush)FindResource("MutedBrush")
                        });
                        return;
                    }
                    foreach (var it in items)
                    {
                        // A missing or non-integer id becomes 0, which is still sent as-is when
                        // unbinding.
                        var id = it.TryGetProperty("id", out var vid) && vid.TryGetInt32(out var i) ? i : 0;
                        var gameName = it.TryGetProperty("game_name", out var vg) ? vg.GetString() ?? "" : "";
                        var uuid = it.TryGetProperty("uuid", out var vu) ? vu.GetString() ?? "" : "";
                        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        // The UUID itself is not displayed, only a marker that one is stored.
                        var tb = new TextBlock { Text = gameName + (uuid.Length > 0 ? "（有UUID）" : ""), VerticalAlignment = VerticalAlignment.Center };
                        Grid.SetColumn(tb, 0); row.Children.Add(tb);
                        var delBtn = new Button
                        {
                            Content = "解绑", FontSize = 11, Padding = new Thickness(8, 1, 8, 1)
                        };
                        // Each unbind button posts its row's id and then calls Reload, which
                        // replaces every row including this button. On error the button is
                        // re-enabled for another try.
                        delBtn.Click += async (_, _) =>
                        {
                            delBtn.IsEnabled = false;
                            try
                            {
                                await _api.SendForDataAsync(HttpMethod.Post, "/user/game-bindings/delete",
                                    new { id });
                                await Reload();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(dlg, ex.Message);
                                delBtn.IsEnabled = true;
                            }
                        };
                        Grid.SetColumn(delBtn, 1); row.Children.Add(delBtn);
                        listHost.Children.Add(row);
                    }
                });
            }
            catch { /* 忽略加载失败 */ }
        }

        // The name is trimmed and required. The uuid is added only when non-blank, so the request
        // body has one or two keys.
        addBtn.Click += async (_, _) =>
        {
            var n = nameBox.Text.Trim();
            if (n.Length == 0) { MessageBox.Show(dlg, "请输入游戏内玩家名"); return; }
            addBtn.IsEnabled = false;
            try
            {
                var body = new Dictionary<string, object?> { ["game_name"] = n };
                var u = uuidBox.Text.Trim();
                if (u.Length > 0) body["uuid"] = u;
                var el = await _api.SendForDataAsync(HttpMethod.Post, "/user/game-bindings", body);
                // Shows the server's message when the response has one, otherwise a default
                // success text.
                var msg = el.TryGetProperty("message", out var vm) ? vm.GetString() : "绑定成功";
                MessageBox.Show(dlg, msg, "绑定", MessageBoxButton.OK, MessageBoxImage.Information);
                nameBox.Clear(); uuidBox.Clear();
                // Refreshes the dialog list first, then starts a refresh of the page's summary row
                // without awaiting it.
                await Reload();
                _ = LoadGameBindingsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(dlg, ex.Message, "绑定失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { addBtn.IsEnabled = true; }
        };

        // Reload starts before ShowDialog. ShowDialog blocks this method but keeps pumping
        // messages, so the list fills in while the dialog is open.
        _ = Reload();
        dlg.ShowDialog();
    }

    /// <summary>
    /// Animates Value from 0 to target over 500 ms with ease-out. BeginAnimation replaces any
    /// running animation, so each reload restarts the fill from empty.
    /// </summary>
    private void AnimateExpBar(double target)
    {
        var anim = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 0, To = target, Duration = TimeSpan.FromMilliseconds(500),
            EasingFunction = new System.Windows.Media.Animation.CubicEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        ExpProgress.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, anim);
    }

    /// <summary>
    /// Rounds down to whole minutes and hours: 59 gives 59 seconds, 125 gives 2 minutes, and 3725
    /// gives 1 hour 2 minutes. Values below 60, including negative ones, are printed as seconds.
    /// </summary>
    private static string FormatPlaytime(int seconds)
    {
        if (seconds < 60) return $"{seconds}秒";
        if (seconds < 3600) return $"{seconds / 60}分钟";
        return $"{seconds / 3600}小时{(seconds % 3600) / 60}分钟";
    }

    /// <summary>
    /// Any role other than the two admin values, including an empty string, is shown as a regular
    /// player.
    /// </summary>
    private static string RoleDisplay(string role) => role switch
    {
        "super_admin" => "超级管理员",
        "admin" => "管理员",
        _ => "普通玩家"
    };

    private async Task LoadAvatarAsync(ProfileData p)
    {
        var name = string.IsNullOrWhiteSpace(p.Nickname) ? p.Username : p.Nickname;
        ShowAvatarPlaceholder(name); // 先显示默认头像
        if (string.IsNullOrWhiteSpace(p.Avatar))
        {
            Log("avatar empty -> placeholder");
            return;
        }
        // The API client does the download; null or empty bytes mean no usable image.
        var bytes = await _api.GetAvatarBytesAsync(p.Avatar);
        await Dispatcher.InvokeAsync(() =>
        {
            if (bytes == null || bytes.Length == 0)
            {
                Log("avatar download failed -> placeholder");
                ShowAvatarPlaceholder(name);
                return;
            }
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using var ms = new MemoryStream(bytes);
                bmp.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the using-scoped MemoryStream
                // can be disposed right after.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                // A frozen bitmap is immutable and can be used from any thread.
                bmp.Freeze();
                AvatarBorder.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
                AvatarPlaceholder.Visibility = Visibility.Collapsed;
                Log("avatar loaded");
            }
            catch (Exception ex)
            {
                Log("avatar decode error: " + ex.Message);
                // A decode failure falls back to the placeholder initial.
                ShowAvatarPlaceholder(name);
            }
        });
    }

    private void ShowAvatarPlaceholder(string displayName)
    {
        AvatarBorder.Background = new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xD9));
        // Takes the first UTF-16 character of the trimmed name and upper-cases it: " alice" gives
        // "A", and null or blank gives "?".
        var first = displayName?.Trim() is { Length: > 0 } s ? s[..1].ToUpperInvariant() : "?";
        AvatarPlaceholder.Text = first;
        AvatarPlaceholder.Visibility = Visibility.Visible;
    }

    // ---------- 头像上传 ----------

    private async void AvatarBorder_Click(object sender, MouseButtonEventArgs e)
    {
        if (_uploadingAvatar || _profile == null) return;
        var owner = Window.GetWindow(this);
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择头像",
            Filter = "图片文件 (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        // Cancelling the picker returns before the upload flag is touched.
        if (dlg.ShowDialog(owner) != true) return;

        // The flag is set only after a file is chosen and is cleared in finally, whether the
        // upload succeeds or throws.
        _uploadingAvatar = true;
        try
        {
            Log("avatar upload start: " + dlg.FileName);
            await _api.UploadAvatarAsync(dlg.FileName);
            Log("avatar upload ok");
            MessageBox.Show(owner, "头像上传成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            // A full reload redraws the page, which fetches the avatar again from the updated
            // profile.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log("avatar upload error: " + ex.Message);
            MessageBox.Show(owner, "头像上传失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _uploadingAvatar = false; }
    }

    // ---------- 资料编辑 ----------

    private async void SaveProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var nickname = NicknameBox.Text.Trim();
        var bio = BioBox.Text.Trim();
        // The nickname must be non-blank after trimming; the bio may be empty.
        if (nickname.Length == 0) { EditStatusText.Text = "昵称不能为空"; return; }

        SaveProfileButton.IsEnabled = false;
        EditStatusText.Text = "保存中...";
        try
        {
            await _api.UpdateProfileAsync(nickname, bio);
            Log($"profile saved: nickname={nickname}");
            MessageBox.Show(Window.GetWindow(this), "资料更新成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            // The success text is written after LoadAsync because the reload clears
            // EditStatusText.
            await LoadAsync();
            EditStatusText.Text = "✅ 资料已更新";
        }
        catch (Exception ex)
        {
            Log("profile save error: " + ex.Message);
            // On failure the page is not reloaded, so the form keeps the user's edits.
            EditStatusText.Text = "保存失败：" + ex.Message;
        }
        finally { SaveProfileButton.IsEnabled = true; }
    }

    // ---------- 退出登录 ----------

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // Logout goes through the shell window only when the page is hosted in one; otherwise
        // confirming does nothing more.
        if (MessageBox.Show(owner, "确定要退出登录吗？", "退出登录",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Log("logout confirmed");
        (owner as Views.ShellWindow)?.Logout();
    }

    // ---------- 导航：跳转到商店页 ----------

    private void OpenShopButton_Click(object sender, RoutedEventArgs e)
    {
        // Navigation works only when the hosting window is the shell window.
        Log("open shop page from profile");
        (Window.GetWindow(this) as Views.ShellWindow)?.OpenPage("shop");
    }

    // 打开 Web 管理地址
    private void OpenWebAdminButton_Click(object sender, RoutedEventArgs e)
    {
        Log("open web admin");
        BrowserService.OpenUrl(WebAdminUrl);
    }

    // 同步「记住登录」勾选状态 + 提示文字（静默，不触发写入）
    private void SyncSkipLoginState()
    {
        _suppressSkipToggle = true;
        // The stored token parts are discarded here. A non-blank saved username alone means the
        // option is on.
        var (saved, _, _) = SessionStore.LoadSkipLogin();
        var on = !string.IsNullOrWhiteSpace(saved);
        SkipLoginCheck.IsChecked = on;
        SkipStatusText.Text = on
            ? $"已开启（本机记录：{saved}），下次启动将跳过登录验证"
            : "未开启：下次启动需要正常登录";
        _suppressSkipToggle = false;
    }

    private void SkipLoginCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSkipToggle) return;
        // Takes the username from the loaded profile, else from the saved session; without either,
        // nothing is written.
        var username = _profile?.Username;
        if (string.IsNullOrWhiteSpace(username))
            username = SessionStore.LoadSession().Username; // 兜底：用当前会话已保存的用户名
        if (string.IsNullOrWhiteSpace(username))
        {
            SkipStatusText.Text = "⚠️ 无法获取当前用户名，设置未保存";
            return;
        }

        if (SkipLoginCheck.IsChecked == true)
        {
            // The access token comes from the live API client, falling back to the stored session.
            // The refresh token always comes from the session, and null values are saved as empty
            // strings.
            var sess = SessionStore.LoadSession();
            var tk = _api?.AccessToken;
            if (string.IsNullOrWhiteSpace(tk)) tk = sess.AccessToken;
            SessionStore.SaveSkipLogin(username, tk ?? "", sess.RefreshToken ?? "");
            SkipStatusText.Text = $"✅ 已开启：本机将记住 {username} 并跳过登录验证";
            Log("skip login saved for " + username);
        }
        else
        {
            // Unchecking removes the stored skip-login record entirely.
            SessionStore.ClearSkipLogin();
            SkipStatusText.Text = "已关闭：下次启动需要正常登录";
            Log("skip login cleared");
        }
    }

    // ---------- 安全设置 ----------

    private void RenderSecurity()
    {
        // Rebuilt from scratch on every load, so each handler below captures fresh input boxes.
        SecurityPanel.Children.Clear();
        var muted = (Brush)FindResource("MutedBrush");

        SecurityPanel.Children.Add(new TextBlock { Text = "当前密码", Margin = new Thickness(0, 0, 0, 4) });
        var oldPw = new PasswordBox { Padding = new Thickness(8, 7, 8, 7) };
        SecurityPanel.Children.Add(oldPw);

        SecurityPanel.Children.Add(new TextBlock { Text = "新密码", Margin = new Thickness(0, 10, 0, 4) });
        var newPw = new PasswordBox { Padding = new Thickness(8, 7, 8, 7) };
        SecurityPanel.Children.Add(newPw);

        var pwBtn = new Button { Content = "修改密码", Style = (Style)FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        var pwStatus = new TextBlock { Foreground = muted, Margin = new Thickness(0, 6, 0, 0) };
        SecurityPanel.Children.Add(pwBtn); SecurityPanel.Children.Add(pwStatus);

        pwBtn.Click += async (_, _) =>
        {
            // Checked on the client: the old password must be non-empty and the new one at least 6
            // characters, so a 5-character new password is rejected before any request.
            if (oldPw.Password.Length == 0 || newPw.Password.Length < 6)
            { pwStatus.Text = "旧密码必填，新密码至少 6 位"; return; }
            pwBtn.IsEnabled = false;
            try
            {
                await _api.ChangePasswordAsync(oldPw.Password, newPw.Password);
                pwStatus.Text = "✅ 密码已修改";
                // The boxes are cleared only on success, so a failed attempt keeps what was typed.
                oldPw.Clear(); newPw.Clear();
            }
            catch (Exception ex) { pwStatus.Text = "修改失败：" + ex.Message; }
            finally { pwBtn.IsEnabled = true; }
        };

        SecurityPanel.Children.Add(new TextBlock { Text = "新用户名", Margin = new Thickness(0, 18, 0, 4) });
        var nameBox = new TextBox { Style = (Style)FindResource("TextInput") };
        SecurityPanel.Children.Add(nameBox);

        var nameBtn = new Button { Content = "修改用户名", Style = (Style)FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        var nameStatus = new TextBlock { Foreground = muted, Margin = new Thickness(0, 6, 0, 0) };
        SecurityPanel.Children.Add(nameBtn); SecurityPanel.Children.Add(nameStatus);

        nameBtn.Click += async (_, _) =>
        {
            if (nameBox.Text.Trim().Length == 0) { nameStatus.Text = "请输入新用户名"; return; }
            nameBtn.IsEnabled = false;
            try
            {
                // Sends the trimmed name as new_username. The status line reports only that the
                // request was submitted.
                await _api.SendForDataAsync(HttpMethod.Post, "/user/change-username",
                    new { new_username = nameBox.Text.Trim() });
                nameStatus.Text = "✅ 已提交（如需邮箱验证码请按后端提示操作）";
            }
            catch (Exception ex) { nameStatus.Text = "修改失败：" + ex.Message; }
            finally { nameBtn.IsEnabled = true; }
        };
    }
}
