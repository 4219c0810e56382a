/*
 * Fetches the season list from the API's /seasons endpoint and shows one card row per season. The
 * constructor lays out a four-row grid: title, subtitle, a status line and a scrollable card that
 * holds _list. It then hooks LoadAsync to Loaded, so the data is fetched again each time the
 * control is loaded. LoadAsync shows a loading message, awaits the request and rebuilds the rows
 * on the dispatcher. Any exception goes to the status line.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ModUpdater2.Services;

namespace ModUpdater2.Pages;

public class SeasonPage : UserControl
{
    private readonly ApiClientService _api;
    /// <summary>
    /// Container that LoadAsync clears and refills; it is the ScrollViewer's content inside the
    /// card.
    /// </summary>
    private readonly StackPanel _list = new();
    /// <summary>
    /// Status line in grid row 2 that shows loading and error text. An empty season list is shown
    /// inside _list instead.
    /// </summary>
    private readonly TextBlock _status = new() { Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush") };

    public SeasonPage(ApiClientService api, string username)
    {
        _api = api;

        var c = new Grid { Margin = new Thickness(24) };
        c.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        c.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        c.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The last row is star-sized, so the card takes the remaining height and the ScrollViewer
        // scrolls instead of stretching the page.
        c.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var title = new TextBlock { Text = "🌍 周目", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2) };
        c.Children.Add(title); Grid.SetRow(title, 0);
        var sub = new TextBlock { Text = "服务器的每个时代都是一段旅程，这里记录你参与过的所有周目", FontSize = 12, Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush"), Margin = new Thickness(0, 0, 0, 12) };
        c.Children.Add(sub); Grid.SetRow(sub, 1);

        c.Children.Add(_status); Grid.SetRow(_status, 2);
        var card = new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Padding = new Thickness(14) };
        card.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };
        Grid.SetRow(card, 3);
        c.Children.Add(card);

        Content = c;
        // Loaded can fire more than once in WPF. Each time triggers a full reload, and the Clear
        // calls keep rows from piling up.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _status.Text = "加载中...";
        // Cleared before the request so stale rows vanish while the fetch is pending.
        _list.Children.Clear();
        // A failed request, a missing response or a JSON read error ends in the catch. The list
        // stays empty and the message shows in _status.
        try
        {
            var response = await _api.SendForDataAsync(HttpMethod.Get, "/seasons");
            // A missing "seasons" key yields a default JsonElement whose ValueKind is Undefined,
            // which the array check below treats as empty.
            var seasons = response.TryGetProperty("seasons", out var s) ? s : default;
            await Dispatcher.InvokeAsync(() =>
            {
                _status.Text = "";
                // Cleared again inside the dispatcher callback. If two loads overlap, the later
                // callback wipes the earlier rows before adding its own.
                _list.Children.Clear();
                // GetArrayLength runs only after the Array check passes, because calling it on a
                // non-array element throws.
                if (seasons.ValueKind != JsonValueKind.Array || seasons.GetArrayLength() == 0)
                {
                    _list.Children.Add(new TextBlock { Text = "暂无周目记录", Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush") });
                    return;
                }

                // Str returns "" for missing or non-string fields, and Num returns 0 for missing
                // or non-number fields, so a sparse season object still renders. GetInt32 throws
                // on fractional or out-of-range numbers.
                static string Str(string k, in JsonElement e) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                static int Num(string k, in JsonElement e) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

                foreach (var se in seasons.EnumerateArray())
                {
                    // Active means JSON true or any non-zero number. False, strings, null or a
                    // missing key all count as ended.
                    var isActive = se.TryGetProperty("is_active", out var a) && (a.ValueKind == JsonValueKind.True || (a.ValueKind == JsonValueKind.Number && a.GetInt32() != 0));
                    // isActive picks one of two colour sets for the capsule background, capsule
                    // text and left stripe.
                    var bg = isActive ? System.Windows.Media.Color.FromArgb(0x16, 0x2E, 0xA0, 0x4F) : System.Windows.Media.Color.FromArgb(0x14, 0x8A, 0x8A, 0x8A);
                    var fg = isActive ? System.Windows.Media.Color.FromArgb(0xE6, 0x1B, 0x7F, 0x3B) : System.Windows.Media.Color.FromArgb(0xE6, 0x60, 0x60, 0x60);
                    var stripeColor = isActive ? System.Windows.Media.Color.FromRgb(0x2E, 0xA0, 0x4F) : System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A);

                    var row = new Border
                    {
                        CornerRadius = new CornerRadius(12),
                        Background = System.Windows.Media.Brushes.White,
                        BorderBrush = (System.Windows.Media.Brush)Application.Current.TryFindResource("BorderBrush"),
                        BorderThickness = new Thickness(1),
                        Margin = new Thickness(0, 0, 0, 10),
                        Padding = new Thickness(14, 12, 14, 12),
                    };
                    var g = new Grid();
                    // Three columns: an auto-width stripe, star-width text and an auto-width
                    // status capsule.
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var stripe = new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = new System.Windows.Media.SolidColorBrush(stripeColor), Margin = new Thickness(0, 2, 12, 2) };
                    Grid.SetColumn(stripe, 0);

                    var inner = new StackPanel();
                    inner.Children.Add(new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 15, Text = Str("name", in se) });
                    // The end-time part is appended only when end_time is a non-empty string, so a
                    // running season shows just its start.
                    inner.Children.Add(new TextBlock { Text = "开始：" + Str("start_time", in se) + (string.IsNullOrEmpty(Str("end_time", in se)) ? "" : " · 结束：" + Str("end_time", in se)), Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0) });
                    // my_playtime is split as seconds: 7384 gives 7384/3600 = 2 hours and
                    // 7384%3600 = 184, /60 = 3 minutes.
                    inner.Children.Add(new TextBlock { Text = $"👥 玩家数 {Num("players_count", in se)} · ⏱ 我的时长 {Num("my_playtime", in se) / 3600}小时{Num("my_playtime", in se) % 3600 / 60}分", Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"), FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
                    Grid.SetColumn(inner, 1);

                    var pill = UiFx.MakeCapsule(isActive ? "进行中" : "已结束", bg, fg);
                    Grid.SetColumn(pill, 2);

                    g.Children.Add(stripe);
                    g.Children.Add(inner);
                    g.Children.Add(pill);
                    row.Child = g;
                    UiFx.AttachHoverLift(row);
                    _list.Children.Add(row);
                }
            });
        }
        catch (Exception ex) { await Dispatcher.InvokeAsync(() => _status.Text = "加载失败：" + ex.Message); }
    }
}
