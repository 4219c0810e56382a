/*
 * Builds the home page: it greets the user, then starts two independent background loads from the
 * constructor. One load fetches the online players and renders a clickable name chip for each. The
 * other fetches announcements and shows at most three. Both loads call the shared API client and
 * write directly to named controls. Each catches its own exceptions and falls back to an offline
 * message or a "no announcements" notice. Quick-nav buttons pass their Tag string to the hosting
 * shell window.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModUpdater2.Services;

namespace ModUpdater2.Pages;

public partial class HomePage : UserControl
{
    private readonly ApiClientService _api;
    private readonly string _username;

    public HomePage(ApiClientService api, string username)
    {
        InitializeComponent();
        _api = api;
        _username = username;
        WelcomeText.Text = $"你好，{username} 👋";
        VersionText.Text = "当前版本 v2.1.7 · 旧版 1.7.4 数据不受影响";

        // The returned tasks are discarded so the constructor stays synchronous, and both loads
        // run concurrently. Each await resumes on the UI thread's context, so the later control
        // updates are made on the UI thread.
        _ = LoadServerStatusAsync();
        _ = LoadAnnouncementsAsync();
    }

    private async Task LoadServerStatusAsync()
    {
        try
        {
            var data = await _api.SendForDataAsync(HttpMethod.Get, "/server/players");
            var count = 0;
            // The count stays 0 if the property is missing, is not a number, or does not fit in an
            // Int32.
            if (data.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var n))
                count = n;

            var names = new List<string>();
            if (data.TryGetProperty("players", out var plist) && plist.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in plist.EnumerateArray())
                {
                    // A player may be an object with a "name" property or a bare value. An object
                    // without a name becomes "". A non-object uses its ToString text, so a numeric
                    // entry keeps its raw number.
                    var name = el.ValueKind == JsonValueKind.Object
                        ? (el.TryGetProperty("name", out var p) ? p.GetString() : null) ?? ""
                        : el.ToString();
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                }
            }

            // The empty state is shown only when both sources are empty. For example, count 3 with
            // no "players" array still reports three players online, just without chips.
            if (count <= 0 && names.Count == 0)
            {
                ServerStatusText.Text = "⚪ 服务器当前无人在线";
                ServerStatusText.Foreground = (Brush)FindResource("MutedBrush");
                ServerStatusDetail.Text = "";
                ServerStatusDetail.Visibility = Visibility.Collapsed;
                return;
            }

            // The count and the list can disagree, so the larger one wins. Count 5 with 2 names
            // shows 5; count 0 with 2 names shows 2.
            ServerStatusText.Text = $"🟢 服务器在线 {Math.Max(count, names.Count)} 人";
            ServerStatusText.Foreground = Brushes.ForestGreen;
            ServerStatusDetail.Text = names.Count > 0 ? "点击玩家名可查看公开资料" : "";
            ServerStatusDetail.Foreground = (Brush)FindResource("MutedBrush");
            ServerStatusDetail.Visibility = names.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            RenderPlayerChips(names);
        }
        catch (Exception ex)
        {
            // Any failure, including a failed request or unexpected JSON, lands here and shows the
            // exception message as the detail line, unless that message is blank.
            ServerStatusText.Text = "🔴 服务器离线或无法连接";
            ServerStatusText.Foreground = (Brush)FindResource("DangerBrush");
            ServerStatusDetail.Text = ex.Message;
            ServerStatusDetail.Foreground = (Brush)FindResource("DangerBrush");
            ServerStatusDetail.Visibility = string.IsNullOrWhiteSpace(ex.Message) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void RenderPlayerChips(List<string> names)
    {
        // The panel is cleared first so that rendering again replaces the chips instead of
        // appending to them.
        PlayersPanel.Children.Clear();
        if (names.Count == 0)
        {
            PlayersPanel.Visibility = Visibility.Collapsed;
            return;
        }
        PlayersPanel.Visibility = Visibility.Visible;

        foreach (var name in names)
        {
            var border = new Border
            {
                Background = (Brush)FindResource("PrimarySoftBrush"),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 8, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = name,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("PrimaryBrush")
                }
            };
            // Each foreach iteration has its own `name` variable, so each chip opens its own
            // player. Every click opens a new non-modal window owned by the page's window.
            border.MouseLeftButtonUp += (_, _) =>
            {
                var win = new ModUpdater2.Views.PlayerInfoWindow(name)
                {
                    Owner = Window.GetWindow(this)
                };
                win.Show();
            };
            PlayersPanel.Children.Add(border);
        }
    }

    private async Task LoadAnnouncementsAsync()
    {
        try
        {
            var data = await _api.SendForDataAsync(HttpMethod.Get, "/announcements");
            var items = new List<(string title, string content, string time)>();

            if (data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("items", out var itemsEl)
                && itemsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in itemsEl.EnumerateArray())
                {
                    // The loop stops once three items are collected. Skipped entries do not count
                    // toward this cap.
                    if (items.Count >= 3) break;
                    var title = GetStringSafe(el, "title");
                    var content = GetStringSafe(el, "content");
                    var time = GetStringSafe(el, "created_at");
                    // An entry with neither a title nor content is dropped, even if it has a time.
                    if (title.Length == 0 && content.Length == 0) continue;
                    items.Add((title, content, time));
                }
            }

            if (items.Count == 0) { ShowNoAnnouncements(); return; }

            AnnouncementsList.Children.Clear();
            for (var i = 0; i < items.Count; i++)
            {
                AnnouncementsList.Children.Add(BuildAnnouncementItem(items[i].title, items[i].content, items[i].time));
                // A divider goes between items only, never after the last one.
                if (i < items.Count - 1)
                    AnnouncementsList.Children.Add(new Border
                    {
                        Height = 1,
                        Background = (Brush)FindResource("BorderBrush"),
                        Opacity = 0.6,
                        Margin = new Thickness(0, 10, 0, 10)
                    });
            }
        }
        catch
        {
            // Any error is shown the same way as an empty list.
            ShowNoAnnouncements();
        }
    }

    private static Brush MutedBrushSafe()
    {
        // The method is static, so it cannot use the instance FindResource. It looks the brush up
        // in application resources and falls back to gray when there is no current application or
        // no matching brush.
        return System.Windows.Application.Current?.TryFindResource("MutedBrush") as Brush
               ?? System.Windows.Media.Brushes.Gray;
    }

    private static StackPanel BuildAnnouncementItem(string title, string content, string time)
    {
        var panel = new StackPanel();
        // A blank title gets a placeholder with no bullet. A non-blank title is prefixed with a
        // bullet.
        var titleText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(title) ? "（无标题）" : "• " + title,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(titleText);

        if (!string.IsNullOrWhiteSpace(content))
            panel.Children.Add(new TextBlock
            {
                Text = content,
                Foreground = MutedBrushSafe(),
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

        if (!string.IsNullOrWhiteSpace(time))
            panel.Children.Add(new TextBlock
            {
                Text = $"🕐 {time}",
                FontSize = 11,
                Foreground = MutedBrushSafe(),
                Opacity = 0.9,
                Margin = new Thickness(0, 4, 0, 0)
            });
        return panel;
    }

    private void ShowNoAnnouncements()
    {
        AnnouncementsList.Children.Clear();
        AnnouncementsList.Children.Add(new TextBlock
        {
            Text = "暂无公告",
            Foreground = MutedBrushSafe()
        });
    }

    private static string GetStringSafe(JsonElement e, string prop)
    {
        try
        {
            // Non-object elements and missing properties yield "" instead of throwing.
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(prop, out var p)) return "";
            // Numbers keep their raw JSON text, so 12.50 stays "12.50". Booleans become "true" or
            // "false", and null, arrays and objects all become "".
            return p.ValueKind switch
            {
                JsonValueKind.String => p.GetString() ?? "",
                JsonValueKind.Number => p.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => ""
            };
        }
        catch { return ""; }
    }

    private void QuickNav(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless the sender is a Button with a non-empty string Tag and the page
        // is hosted in a ShellWindow.
        if (sender is Button btn && btn.Tag is string tag && tag.Length > 0)
            (Window.GetWindow(this) as Views.ShellWindow)?.OpenPage(tag);
    }
}
