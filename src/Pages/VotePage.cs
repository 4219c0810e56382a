/*
 * Builds a WPF page that lists server polls fetched from the API, with one card per poll. Each
 * card shows a status badge, the poll's options as capsule-shaped radio buttons, vote counts and a
 * percentage bar for each option. The Loaded event runs LoadAsync, which gets "/polls" and passes
 * each poll element to BuildPollCard; that method uses MakeStatusBadge and BuildPctBar for its
 * parts. The card and radio styles are built once in the constructor and shared by every card on
 * the page. Checking an option sends a vote and then reloads the whole list, so what is shown
 * always comes from the server's latest reply.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ModUpdater2.Services;

namespace ModUpdater2.Pages;

public class VotePage : UserControl
{
    private readonly ApiClientService _api;
    private readonly StackPanel _list = new();
    /// <summary>
    /// Sits in row 1 of the layout and shows the loading text or the error text; it is emptied when
    /// a load succeeds.
    /// </summary>
    private readonly TextBlock _status = new() { Foreground = (Brush)Application.Current.TryFindResource("MutedBrush") };
    /// <summary>
    /// Both styles are created once per page and reused by every poll card and option button that
    /// LoadAsync builds.
    /// </summary>
    private readonly Style _itemCardStyle;
    private readonly Style _capsuleRadioStyle;

    public VotePage(ApiClientService api, string username)
    {
        _api = api;
        _itemCardStyle = BuildItemCardStyle();
        _capsuleRadioStyle = BuildCapsuleRadioStyle();
        var muted = (Brush)Application.Current.TryFindResource("MutedBrush");
        var root = new Grid { Margin = new Thickness(24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock { Text = "🗳️ 投票中心", FontSize = 20, FontWeight = FontWeights.Bold });
        header.Children.Add(new TextBlock { Text = "参与服务器投票：每个投票限投一票，投票后可改投", FontSize = 12, Foreground = muted, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        Grid.SetRow(_status, 1);
        root.Children.Add(_status);

        var card = new Border { Style = (Style)Application.Current.TryFindResource("CardBorder") };
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };
        card.Child = scroll;
        Grid.SetRow(card, 2);
        root.Children.Add(card);

        Content = root;
        // WPF can raise Loaded again each time the page returns to the visual tree, so the list is
        // fetched and rebuilt on each showing.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        _status.Text = "加载中...";
        // Empties the list while the request runs, so old cards are not shown under the loading
        // text.
        _list.Children.Clear();
        try
        {
            var data = await _api.SendForDataAsync(HttpMethod.Get, "/polls", null);
            // If "polls" is missing, the default JsonElement has ValueKind Undefined, and the
            // check below treats it like an empty list. The short-circuit ensures GetArrayLength
            // is only called on an actual array.
            var polls = data.TryGetProperty("polls", out var pl) ? pl : default;
            // Builds the cards through the dispatcher so the controls are created and added on the
            // UI thread.
            await Dispatcher.InvokeAsync(() =>
            {
                _status.Text = "";
                // Clears again right before adding cards. If loads overlap, such as a reload
                // started by a vote, each dispatched callback runs in turn and the last one wins,
                // so cards are not doubled.
                _list.Children.Clear();
                if (polls.ValueKind != JsonValueKind.Array || polls.GetArrayLength() == 0)
                {
                    _list.Children.Add(new TextBlock { Text = "当前没有进行中的投票", Foreground = (Brush)FindResource("MutedBrush") });
                    return;
                }
                foreach (JsonElement p in polls.EnumerateArray())
                    _list.Children.Add(BuildPollCard(p));
            });
        }
        catch (Exception ex) { await Dispatcher.InvokeAsync(() => _status.Text = "加载失败：" + ex.Message); }
    }

    /// <summary>
    /// Turns one poll JSON object into a bordered card. Missing or mistyped fields fall back to 0
    /// or "" instead of failing.
    /// </summary>
    private System.Windows.UIElement BuildPollCard(JsonElement poll)
    {
        // Int returns 0 when the key is missing or not a number. A fractional or out-of-range
        // number makes GetInt32 throw, and LoadAsync's catch reports that as a load failure.
        int Int(JsonElement j, string k) => j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
        string Str(JsonElement j, string k) => j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var muted = (Brush)FindResource("MutedBrush");

        int id = Int(poll, "id");
        string title = Str(poll, "title");
        string desc = Str(poll, "description");
        string endTime = Str(poll, "end_time");
        int totalVotes = Int(poll, "total_votes");
        // A missing or null my_vote means the player has not voted. If my_vote is present but not
        // a number, hasVoted is true while myVoteId stays -1, so no option is pre-checked. Using
        // -1 also keeps it from matching options whose id defaulted to 0.
        bool hasVoted = poll.TryGetProperty("my_vote", out var myV) && myV.ValueKind != JsonValueKind.Null;
        int myVoteId = hasVoted && myV.ValueKind == JsonValueKind.Number ? myV.GetInt32() : -1;

        string status = Str(poll, "status");
        // A non-empty status decides first, and only "ended", "closed" or "finished" count as
        // ended. Without a status, is_active decides: true or a nonzero number means running,
        // while anything else (false, 0, a string) means ended. With neither field, the poll
        // counts as ended only if end_time parses and is earlier than local now. The result only
        // chooses the badge; options are built the same way either way.
        bool ended = status.Length > 0
            ? status == "ended" || status == "closed" || status == "finished"
            : (poll.TryGetProperty("is_active", out var ia) ? (ia.ValueKind != JsonValueKind.True && !(ia.ValueKind == JsonValueKind.Number && ia.GetInt32() != 0)) : (DateTime.TryParse(endTime, out var dt) && dt < DateTime.Now));

        var card = new Border { Style = _itemCardStyle, Margin = new Thickness(0, 0, 0, 12) };
        var sp = new StackPanel();

        var tRow = new Grid();
        tRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tt = new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(tt, 0); tRow.Children.Add(tt);
        var pill = MakeStatusBadge(ended);
        Grid.SetColumn(pill, 1); tRow.Children.Add(pill);
        sp.Children.Add(tRow);

        if (!string.IsNullOrEmpty(desc))
            sp.Children.Add(new TextBlock { Text = desc, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        if (!string.IsNullOrEmpty(endTime))
            sp.Children.Add(new TextBlock { Text = "截止：" + endTime[..Math.Min(16, endTime.Length)], Foreground = muted, FontSize = 11, Margin = new Thickness(0, 4, 0, 0) });

        // Added before the total line, so the options appear above it even though they are filled
        // in later.
        var barsPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        sp.Children.Add(barsPanel);

        var totalText = new TextBlock { Text = $"总票数：{totalVotes}", Foreground = muted, FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
        sp.Children.Add(totalText);

        if (poll.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
        {
            // The divisor is kept at least 1 so it is never zero. The percentage uses the server's
            // total_votes, not a sum of the option counts. For example, 3 votes out of 8 gives
            // 37.5. If an option's count exceeds the total, the text can show over 100%, but
            // BuildPctBar clamps the bar.
            int safeTotal = Math.Max(1, totalVotes);
            foreach (JsonElement op in opts.EnumerateArray())
            {
                int oid = Int(op, "id");
                string label = Str(op, "name");
                int vote = Int(op, "votes");
                double pct = totalVotes > 0 ? vote * 100.0 / safeTotal : 0;
                bool isMyPick = myVoteId == oid;

                var optRow = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
                var optLine = new Grid();
                optLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                optLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var rb = new RadioButton
                {
                    Content = isMyPick ? $"{label}（我的一票）" : label,
                    IsChecked = isMyPick,
                    GroupName = $"poll_{id}",
                    Style = _capsuleRadioStyle,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                // Attached for every option so a voted poll can be changed. The handler is
                // attached after IsChecked is set in the initializer, so pre-checking the
                // player's pick never sends a vote. Only a later user selection fires it.
                rb.Checked += async (_, _) =>
                {
                    try
                    {
                        // After a successful vote, the whole list is reloaded so the counts and
                        // the "my vote" label come from the server. On failure, the reload also
                        // resets the checked option back to the server's recorded pick. LoadAsync
                        // is not awaited and handles its own errors.
                        await _api.VotePollAsync(id, oid);
                        MessageBox.Show("投票成功！");
                        _ = LoadAsync();
                    }
                    catch (Exception ex) { MessageBox.Show("投票失败：" + ex.Message); _ = LoadAsync(); }
                };
                Grid.SetColumn(rb, 0); optLine.Children.Add(rb);
                var pctText = new TextBlock { Text = $"{vote} 票（{pct:F1}%）", Foreground = muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                Grid.SetColumn(pctText, 1); optLine.Children.Add(pctText);
                optRow.Children.Add(optLine);
                optRow.Children.Add(BuildPctBar(pct));
                barsPanel.Children.Add(optRow);
            }
            // Only shown when the poll has an options array and the player has already voted.
            if (hasVoted)
                sp.Children.Add(new TextBlock
                {
                    Text = "已投票。再次选择选项可改投。",
                    Foreground = muted,
                    FontSize = 11,
                    Margin = new Thickness(0, 4, 0, 0)
                });
        }

        card.Child = sp;
        return card;
    }

    /// <summary>
    /// Builds the shared poll card style. On hover, it swaps the background and border for the
    /// primary color at alpha 15 and 85 out of 255.
    /// </summary>
    private static Style BuildItemCardStyle()
    {
        var primaryColor = ((SolidColorBrush)Application.Current.TryFindResource("PrimaryBrush")).Color;

        var style = new Style(typeof(Border));
        style.Setters.Add(new Setter(Border.BackgroundProperty, (Brush)Application.Current.TryFindResource("SurfaceBrush")));
        style.Setters.Add(new Setter(Border.BorderBrushProperty, (Brush)Application.Current.TryFindResource("BorderBrush")));
        style.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Border.CornerRadiusProperty, (CornerRadius)Application.Current.TryFindResource("CardRadius")));
        style.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(16, 12, 16, 12)));

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Tint(primaryColor, 15)));
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, Tint(primaryColor, 85)));
        style.Triggers.Add(hover);
        return style;
    }

    /// <summary>
    /// Replaces the default radio glyph with a rounded border that holds a small dot and the
    /// content. Triggers restyle the named parts "bd" and "dot".
    /// </summary>
    private static Style BuildCapsuleRadioStyle()
    {
        var primaryColor = ((SolidColorBrush)Application.Current.TryFindResource("PrimaryBrush")).Color;
        var primary = (Brush)Application.Current.TryFindResource("PrimaryBrush");
        var border = (Brush)Application.Current.TryFindResource("BorderBrush");
        var muted = (Brush)Application.Current.TryFindResource("MutedBrush");
        var textColor = (Brush)Application.Current.TryFindResource("TextBrush");

        var style = new Style(typeof(RadioButton));
        style.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(ForegroundProperty, textColor));
        // A null focus visual removes the dashed keyboard-focus rectangle around the capsule.
        style.Setters.Add(new Setter(FocusVisualStyleProperty, null));

        var template = new ControlTemplate(typeof(RadioButton));
        var container = new FrameworkElementFactory(typeof(Border), "bd");
        container.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        container.SetValue(Border.BorderBrushProperty, border);
        container.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        container.SetValue(Border.CornerRadiusProperty, new CornerRadius(16));
        container.SetValue(Border.PaddingProperty, new Thickness(12, 6, 12, 6));

        var dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse), "dot");
        dot.SetValue(WidthProperty, 8d);
        dot.SetValue(HeightProperty, 8d);
        dot.SetValue(System.Windows.Shapes.Shape.FillProperty, muted);
        dot.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        dot.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));

        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.AppendChild(dot);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(content);

        container.AppendChild(panel);
        template.VisualTree = container;

        // The checked trigger is added after this one, so when a checked option is hovered its
        // stronger tint wins on the shared background property.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Tint(primaryColor, 15)) { TargetName = "bd" });
        template.Triggers.Add(hover);

        var ck = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
        ck.Setters.Add(new Setter(Border.BackgroundProperty, Tint(primaryColor, 26)) { TargetName = "bd" });
        ck.Setters.Add(new Setter(Border.BorderBrushProperty, primary) { TargetName = "bd" });
        ck.Setters.Add(new Setter(System.Windows.Shapes.Shape.FillProperty, primary) { TargetName = "dot" });
        // FontWeight set on the border is inherited by the ContentPresenter's text, so the checked
        // label turns bold.
        ck.Setters.Add(new Setter(System.Windows.Documents.TextElement.FontWeightProperty, FontWeights.Bold) { TargetName = "bd" });
        template.Triggers.Add(ck);

        var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        dis.Setters.Add(new Setter(OpacityProperty, 0.55) { TargetName = "bd" });
        template.Triggers.Add(dis);

        style.Setters.Add(new Setter(TemplateProperty, template));
        return style;
    }

    /// <summary>
    /// Draws a horizontal bar whose fill width follows pct. The two star columns split the track,
    /// for example 37.5* and 62.5* for 37.5%. At 0 the fill column has no width.
    /// </summary>
    private System.Windows.UIElement BuildPctBar(double pct)
    {
        // Clamping to 0–100 keeps 100 - safe from going negative, since negative grid lengths are
        // not allowed.
        double safe = Math.Max(0, Math.Min(100, pct));
        var primary = ((SolidColorBrush)Application.Current.TryFindResource("PrimaryBrush")).Color;
        var primaryHover = ((SolidColorBrush)Application.Current.TryFindResource("PrimaryHoverBrush")).Color;
        // An angle of 0 runs the gradient left to right. Freezing makes the brush immutable so it
        // can be shared without change tracking.
        var grad = new System.Windows.Media.LinearGradientBrush(primary, primaryHover, 0d);
        grad.Freeze();

        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(safe, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - safe, GridUnitType.Star) });
        var fill = new Border { Background = grad, CornerRadius = new CornerRadius(4) };
        Grid.SetColumn(fill, 0);
        bar.Children.Add(fill);
        return new Border
        {
            Height = 8,
            Margin = new Thickness(0, 4, 0, 0),
            CornerRadius = new CornerRadius(4),
            Background = (Brush)Application.Current.TryFindResource("BorderBrush"),
            Child = bar,
        };
    }

    /// <summary>
    /// Builds the running or ended pill. It uses the accent brush for the text and the same color
    /// at a low alpha (26 or 20) for the background. The accent resource must be a SolidColorBrush
    /// for the cast to work.
    /// </summary>
    private static Border MakeStatusBadge(bool ended)
    {
        var accent = (Brush)Application.Current.TryFindResource(ended ? "MutedBrush" : "SuccessBrush");
        var bg = Tint(((SolidColorBrush)accent).Color, ended ? (byte)20 : (byte)26);
        return new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = ended ? "已结束" : "进行中", Foreground = accent, FontSize = 11 },
        };
    }

    /// <summary>
    /// Keeps the color's RGB channels and replaces its alpha, for example alpha 15 gives a faint
    /// wash of the color. The brush is frozen so it can be reused safely by styles and triggers.
    /// </summary>
    private static SolidColorBrush Tint(Color color, byte alpha)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }
}
