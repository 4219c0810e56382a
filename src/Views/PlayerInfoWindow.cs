/*
 * Shows one player's public profile in a small tool window. The constructor builds a panel that
 * holds only a loading line and starts the fetch on Loaded. LoadAsync asks the server for
 * /players/{name} with the stored session. It then replaces the panel with the name, an optional
 * coloured title and a level and playtime line, or writes the error into the loading line.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModUpdater2.Models;
using ModUpdater2.Services;

namespace ModUpdater2.Views;

/// <summary>
/// 玩家公开资料（首页点击在线玩家名打开）：昵称、称号、等级、在线时长。
/// </summary>
public class PlayerInfoWindow : Window
{
    /// <summary>
    /// There is no snake_case policy here, so only keys that match property names
    /// case-insensitively, or that ProfileData names with JsonPropertyName, are filled.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly StackPanel _panel = new() { Margin = new Thickness(24, 20, 24, 20) };
    private readonly TextBlock _status = new()
    {
        Text = "加载中...",
        TextWrapping = TextWrapping.Wrap,
        Foreground = (Brush?)System.Windows.Application.Current.TryFindResource("MutedBrush"),
    };

    public PlayerInfoWindow(string playerName)
    {
        Title = "玩家资料 · " + playerName;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        Background = (Brush?)System.Windows.Application.Current.TryFindResource("PageBgBrush") ?? Brushes.White;
        _panel.Children.Add(_status);
        Content = _panel;
        Loaded += async (_, _) => await LoadAsync(playerName);
    }

    private async Task LoadAsync(string playerName)
    {
        try
        {
            var api = new ApiClientService(SessionStore.LoadSession());
            // The name is escaped so that spaces or slashes stay inside one path segment.
            var data = await api.SendForDataAsync(HttpMethod.Get, "/players/" + Uri.EscapeDataString(playerName));
            var p = data.ValueKind == JsonValueKind.Object ? data.Deserialize<ProfileData>(JsonOpts) : null;
            // A data value that is not an object, such as null, lands here; an ApiError or a
            // network failure goes to the catch instead.
            if (p is null) { _status.Text = "加载失败：未找到该玩家"; return; }

            // The loading line is removed only after a profile has been read; every failure path
            // keeps it and rewrites its text.
            _panel.Children.Clear();
            _panel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(p.Nickname) ? p.Username : p.Nickname,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush?)System.Windows.Application.Current.TryFindResource("TextBrush"),
            });
            if (!string.IsNullOrWhiteSpace(p.Title))
            {
                var title = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
                McText.Apply(title, p.Title.Trim());
                _panel.Children.Add(title);
            }
            // Playtime is in seconds: 5430 gives 1小时30分钟 (5430/3600 = 1; 5430%3600 = 1830, and
            // 1830/60 = 30).
            _panel.Children.Add(new TextBlock
            {
                Text = $"Lv.{p.Level} · 在线时长 {p.Playtime / 3600}小时{p.Playtime % 3600 / 60}分钟",
                Foreground = (Brush?)System.Windows.Application.Current.TryFindResource("MutedBrush"),
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
        catch (Exception ex)
        {
            _status.Text = "加载失败：" + ex.Message;
        }
    }
}
