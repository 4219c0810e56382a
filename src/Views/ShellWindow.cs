/*
 * Builds the main window: a navigation list on the left and a content area on the right, both
 * driven by a table of key, label and page factory. Selecting an entry creates its page on the
 * first visit and caches it by key, so later visits show the same instance with its state.
 * OpenPage turns keys into list positions, ApplyBackground sets the window brush from settings,
 * and Logout deletes the session and opens a new login window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ModUpdater2.Pages;
using ModUpdater2.Services;

namespace ModUpdater2.Views;

/// <summary>
/// 主窗口：左侧导航，右侧内容区；每个页面首次打开时创建一次，之后复用。
/// </summary>
public class ShellWindow : Window
{
    /// <summary>
    /// The order here is the list order; ShowSelected and OpenPage both rely on nav item i being
    /// entry i.
    /// </summary>
    private readonly (string Key, string Label, Func<UIElement> Create)[] _entries;
    /// <summary>
    /// Holds the pages built so far, keyed by entry key; nothing ever removes them while the window
    /// lives.
    /// </summary>
    private readonly Dictionary<string, UIElement> _pages = new();
    private readonly ListBox _nav = new() { Width = 170, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(8, 16, 8, 16) };
    private readonly ContentControl _content = new();

    public ShellWindow(ApiClientService api, string username)
    {
        Title = "模组更新器";
        Width = 1100;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Each factory captures api and username, and no page is built until ShowSelected first
        // needs it.
        _entries = new (string, string, Func<UIElement>)[]
        {
            ("home", "首页", () => new HomePage(api, username)),
            ("download", "下载中心", () => new DownloadCenterPage(api, username)),
            ("community", "社区", () => new ApiSectionsPage(api, "🏘️ 社区", new[]
            {
                ("论坛", "/forum/posts", false, new ApiSectionsPage.FieldDef[] { new("title", "标题"), new("author", "作者"), new("created_at", "时间") }),
                ("每日任务", "/tasks", true, new ApiSectionsPage.FieldDef[] { new("name", "任务"), new("description", "说明"), new("reward", "奖励"), new("completed", "已完成") }),
            })),
            ("vote", "投票", () => new VotePage(api, username)),
            ("suggest", "意见箱", () => new SuggestPage(api, username)),
            ("season", "周目", () => new SeasonPage(api, username)),
            ("shop", "商店", () => new ShopPage(api, username)),
            ("ysm", "YSM 皮肤", () => new YsmSkinPage(api, username)),
            ("profile", "个人资料", () => new ProfilePage(api, username)),
            ("settings", "设置", () => new SettingsPage(api, username)),
        };
        foreach (var (_, label, _) in _entries)
            _nav.Items.Add(new ListBoxItem { Content = label, FontSize = 14, Padding = new Thickness(12, 8, 12, 8) });
        // This is subscribed before SelectedIndex is set to 0 below, so that assignment opens the
        // home page.
        _nav.SelectionChanged += (_, _) => ShowSelected();

        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_content, 1);
        layout.Children.Add(_nav);
        layout.Children.Add(_content);
        Content = layout;

        var s = SessionStore.LoadSettings();
        // A missing key passes null, which ApplyBackground treats as the default background.
        ApplyBackground(s.TryGetValue("background", out var bg) ? bg?.ToString() : null,
                        s.TryGetValue("background_image", out var img) ? img?.ToString() : null);
        _nav.SelectedIndex = 0;

        // 新手引导：首次自动弹出 1 次
        ContentRendered += (_, _) =>
        {
            // ContentRendered fires after the first draw, so the guide opens as a modal over a
            // visible shell.
            if (GuideWindow.ShouldAutoShow()) new GuideWindow(username) { Owner = this }.ShowDialog();
        };
    }

    private void ShowSelected()
    {
        if (_nav.SelectedIndex < 0) return;
        var (key, _, create) = _entries[_nav.SelectedIndex];
        // For example, opening "shop" twice calls ShopPage's factory only once, because the second
        // visit finds the dictionary entry.
        if (!_pages.TryGetValue(key, out var page)) _pages[key] = page = create();
        _content.Content = page;
    }

    /// <summary>
    /// Opens a page by key, case-insensitively; the older quick-entry keys map to the page that
    /// now holds them. Unknown keys do nothing.
    /// </summary>
    public void OpenPage(string key)
    {
        // For example, "Mods" lowers to "mods", maps to "download" and selects index 1. "help"
        // stays "help", matches no entry, and the selection is left unchanged.
        var k = key.ToLowerInvariant() switch
        {
            "update" or "mods" or "resources" or "backup" or "logs" or "game" => "download",
            "players" => "profile",
            "config" or "about" => "settings",
            var other => other,
        };
        var index = Array.FindIndex(_entries, e => e.Key == k);
        if (index >= 0) _nav.SelectedIndex = index;
    }

    /// <summary>"deep" 深色；"image" 用本地图片（文件不存在或无法读取时回到默认）；其余为默认背景。</summary>
    public void ApplyBackground(string? background, string? imagePath)
    {
        if (background == "deep")
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x24, 0x2E));
            return;
        }
        // File.Exists returns false for a null path, so a missing image setting falls through to
        // the default background.
        if (background == "image" && File.Exists(imagePath))
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open and
                // decode errors are raised inside this try.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(imagePath);
                bmp.EndInit();
                Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
                return;
            }
            catch { /* 图片损坏 → 默认背景 */ }
        }
        Background = (Brush)FindResource("PageBgBrush");
    }

    /// <summary>退出登录：删除会话，回到登录窗口（登录成功后由 LoginWindow 打开新的主窗口）。</summary>
    public void Logout()
    {
        SessionStore.DeleteSession();
        new LoginWindow().Show();
        Close();
    }
}
