/*
 * Builds the onboarding window in code: a greeting with the user's name, a hint line, three
 * clickable cards and two buttons, all in a scroll viewer. Brushes and styles are looked up from
 * application resources by key. Each button and card calls MarkSeen, which writes "guide_seen" =
 * "1" to the settings store. ShouldAutoShow reads that same key, and both are static, so callers
 * can check or set the flag without creating a window. A card also closes the window and asks the
 * main ShellWindow to open the page named by the card's key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModUpdater2.Services;

namespace ModUpdater2.Views;

/// <summary>
/// 新手引导：首次自动弹出 1 次，「设置 → 查看新手引导」可随时重看。
/// </summary>
public class GuideWindow : Window
{
    /// <summary>
    /// Used only in the greeting line.
    /// </summary>
    private readonly string _username;

    public GuideWindow(string username)
    {
        _username = username;
        Title = "新手引导 · 模组更新器";
        Width = 560;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        // TryFindResource returns null for a missing key; only this background falls back to
        // white, while the other lookups assign whatever they get.
        Background = (Brush?)System.Windows.Application.Current.TryFindResource("PageBgBrush") ?? Brushes.White;
        Content = BuildContent();
    }

    private UIElement BuildContent()
    {
        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 20) };
        panel.Children.Add(new TextBlock
        {
            Text = "🎉 欢迎来到青石小镇，" + _username + "！",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush?)System.Windows.Application.Current.TryFindResource("TextBrush")
        });
        panel.Children.Add(new TextBlock
        {
            Text = "三步上手，30 秒看完（之后可在「设置 → 查看新手引导」随时重看）",
            FontSize = 12,
            Foreground = (Brush?)System.Windows.Application.Current.TryFindResource("MutedBrush"),
            Margin = new Thickness(0, 6, 0, 18)
        });

        panel.Children.Add(GuideCard("⬇\uFE0F", "第一步 · 下载游戏", "「下载中心」任选：云盘包解压即用；直链整合包拖进 PCL2/HMCL 安装。", "download"));
        panel.Children.Add(GuideCard("🎮", "第二步 · 补模组 & 领奖励", "装好后一键同步最新模组与枪包；每日任务、游戏时长都能赚喵喵币。", "game"));
        panel.Children.Add(GuideCard("🏘\uFE0F", "第三步 · 融入大家", "论坛闲聊、参与投票；对服务器有想法直接投意见箱，管理组都看。", "community"));

        var go = new Button { Content = "🚀 开始体验", Style = (Style?)System.Windows.Application.Current.TryFindResource("PrimaryButton"), Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        // This button and the skip button do the same thing and differ only in label and style.
        go.Click += (_, _) => { MarkSeen(); Close(); };
        panel.Children.Add(go);

        var skip = new Button { Content = "跳过，不再自动弹出", Style = (Style?)System.Windows.Application.Current.TryFindResource("GhostIconButton"), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        skip.Click += (_, _) => { MarkSeen(); Close(); };
        panel.Children.Add(skip);

        // The window is fixed at 560 by 460 and cannot be resized, so the scroll viewer is what
        // keeps lower content reachable.
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
    }

    /// <summary>
    /// Lays out icon, text and arrow in three columns: the outer two are sized to content, and the
    /// middle star column takes the rest so the description wraps.
    /// </summary>
    private Border GuideCard(string icon, string title, string desc, string pageKey)
    {
        var iconBlock = new TextBlock { Text = icon, FontSize = 26, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textPanel.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush?)System.Windows.Application.Current.TryFindResource("TextBrush") });
        textPanel.Children.Add(new TextBlock { Text = desc, FontSize = 12, Foreground = (Brush?)System.Windows.Application.Current.TryFindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        var arrow = new TextBlock { Text = "›", FontSize = 20, Foreground = (Brush?)System.Windows.Application.Current.TryFindResource("MutedBrush"), VerticalAlignment = VerticalAlignment.Center };

        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        System.Windows.Controls.Grid.SetColumn(iconBlock, 0);
        System.Windows.Controls.Grid.SetColumn(textPanel, 1);
        System.Windows.Controls.Grid.SetColumn(arrow, 2);
        grid.Children.Add(iconBlock);
        grid.Children.Add(textPanel);
        grid.Children.Add(arrow);

        var card = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = (Brush?)System.Windows.Application.Current.TryFindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 12, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = grid
        };
        // The flag is saved first, then the window closes, then navigation runs. If the main
        // window is not a ShellWindow, the cast yields null and no page opens.
        card.MouseLeftButtonUp += (_, _) =>
        {
            MarkSeen();
            Close();
            (System.Windows.Application.Current.MainWindow as ShellWindow)?.OpenPage(pageKey);
        };
        // Hovering swaps the border to the primary brush, and MouseLeave restores the normal
        // border brush.
        card.MouseEnter += (_, _) => card.BorderBrush = (Brush?)System.Windows.Application.Current.TryFindResource("PrimaryBrush");
        card.MouseLeave += (_, _) => card.BorderBrush = (Brush?)System.Windows.Application.Current.TryFindResource("BorderBrush");
        return card;
    }

    public static void MarkSeen()
    {
        // Any load or save failure is swallowed, so the window still closes, but the flag may not
        // be stored and the guide can auto-show again.
        try
        {
            var s = SessionStore.LoadSettings();
            s["guide_seen"] = "1";
            SessionStore.SaveSettings(s);
        }
        catch { }
    }

    public static bool ShouldAutoShow()
    {
        try
        {
            var s = SessionStore.LoadSettings();
            // Returns true when the key is missing or its value is anything but "1"; a null value
            // is treated as unseen.
            return !(s.TryGetValue("guide_seen", out var v) && v?.ToString() == "1");
        }
        catch { return false; }
    }
}
