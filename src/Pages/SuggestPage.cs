/*
 * A WPF page built entirely in code lets the user submit a suggestion and lists the suggestions
 * the server returns, each with an optional delete button. The constructor builds the input card
 * and an empty list panel, and the Loaded event triggers the first LoadListAsync. A successful
 * submit or delete starts LoadListAsync again without awaiting it. LoadListAsync fetches
 * /suggestions through ApiClientService and rebuilds the rows on the dispatcher, using
 * StatusCapsule to turn each status string into a coloured label. Submit and delete both report
 * their outcome through the shared _status text block.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ModUpdater2.Services;

namespace ModUpdater2.Pages
{
    public class SuggestPage : UserControl
    {
        private readonly ApiClientService _api;
        /// <summary>
        /// Holds the suggestion rows inside the scroll viewer; every load clears it and fills it
        /// again from scratch.
        /// </summary>
        private readonly StackPanel _list = new StackPanel();
        /// <summary>
        /// AcceptsReturn lets Enter insert a line break instead of being ignored, so multi-line
        /// suggestions can be typed.
        /// </summary>
        private readonly TextBox _contentBox = new TextBox { AcceptsReturn = true, Height = 90, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        /// <summary>
        /// Shared message line for validation, submit and delete results; each new result
        /// overwrites the previous text.
        /// </summary>
        private readonly TextBlock _status = new TextBlock { Foreground = (Brush)Application.Current.TryFindResource("MutedBrush") };

        public SuggestPage(ApiClientService api, string username)
        {
            _api = api;
            _contentBox.Style = (Style)Application.Current.TryFindResource("TextInput");

            var root = new StackPanel { Margin = new Thickness(24) };
            root.Children.Add(new TextBlock { Text = "📮 意见箱", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2) });
            root.Children.Add(new TextBlock { Text = "每一条反馈管理组都会认真看，意见只有你自己和管理组可见", FontSize = 12, Foreground = (Brush)Application.Current.TryFindResource("MutedBrush"), Margin = new Thickness(0, 0, 0, 12) });

            var card = new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Margin = new Thickness(0, 0, 0, 14) };
            var cardPanel = new StackPanel();
            cardPanel.Children.Add(new TextBlock { Text = "向服务器提建议（匿名展示给管理组）", Margin = new Thickness(0, 0, 0, 6) });
            cardPanel.Children.Add(_contentBox);
            var submit = new Button { Content = "📮 提交建议", Style = (Style)Application.Current.TryFindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            // The button is disabled while the request runs so repeated clicks cannot send
            // duplicates, and the finally block re-enables it even when the call throws.
            submit.Click += async (_, _) =>
            {
                // Input that is empty or only whitespace is rejected before any request is made.
                if (_contentBox.Text.Trim().Length == 0) { _status.Text = "内容不能为空"; return; }
                submit.IsEnabled = false;
                try
                {
                    await _api.CreateSuggestionAsync(_contentBox.Text.Trim());
                    // The box is cleared only after a successful call, so the typed text survives
                    // a failed submit.
                    _contentBox.Clear();
                    _status.Text = "✅ 已提交，感谢反馈！";
                    // The refresh is fired and not awaited, so the button comes back at once;
                    // LoadListAsync catches its own errors and shows them in the list.
                    _ = LoadListAsync();
                }
                catch (Exception ex) { _status.Text = "提交失败：" + ex.Message; }
                finally { submit.IsEnabled = true; }
            };
            cardPanel.Children.Add(submit);
            cardPanel.Children.Add(_status);
            card.Child = cardPanel;
            root.Children.Add(card);

            root.Children.Add(UiFx.SectionTitle("🗂\uFE0F 已提交建议"));
            var listCard = new Border { Style = (Style)Application.Current.TryFindResource("CardBorder") };
            var scroll = new ScrollViewer { MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };
            listCard.Child = scroll;
            root.Children.Add(listCard);

            Content = root;
            // WPF can raise Loaded more than once, for example when the page is re-added to a
            // window, and each time the list is reloaded.
            Loaded += async (_, _) => await LoadListAsync();
        }

        private async System.Threading.Tasks.Task LoadListAsync()
        {
            _list.Children.Clear();
            // A placeholder stays visible until the request completes.
            _list.Children.Add(new TextBlock { Text = "加载中...", Foreground = (Brush)FindResource("MutedBrush") });
            try
            {
                var data = await _api.SendForDataAsync(HttpMethod.Get, "/suggestions");
                // When the property is missing, the default JsonElement has kind Undefined, which
                // the array check below treats the same as an empty list.
                var arr = data.TryGetProperty("suggestions", out var s) ? s : default;
                // Marshals the rebuild onto the UI thread, because the continuation after the
                // await may run elsewhere.
                await Dispatcher.InvokeAsync(() =>
                {
                    _list.Children.Clear();
                    if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
                    {
                        _list.Children.Add(new TextBlock { Text = "还没有建议，来提第一条吧", Foreground = (Brush)FindResource("MutedBrush") });
                        return;
                    }
                    var muted = (Brush)FindResource("MutedBrush");
                    foreach (var item in arr.EnumerateArray())
                    {
                        var content = item.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String ? (c.GetString() ?? "") : "（无内容）";
                        // Normalises id to text: a string is kept as is, an integer such as 42
                        // becomes "42", a non-integer number such as 1.5 keeps its raw text "1.5",
                        // and any other kind uses ToString. A missing id leaves it empty, and then
                        // no delete button is shown.
                        var id = ""; if (item.TryGetProperty("id", out var ide)) id = ide.ValueKind == JsonValueKind.String ? (ide.GetString() ?? "") : ide.ValueKind == JsonValueKind.Number ? (ide.TryGetInt64(out var lid) ? lid.ToString() : ide.GetRawText()) : ide.ToString();
                        var status = item.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() : null;
                        var time = "";
                        if (item.TryGetProperty("created_at", out var ct) && ct.ValueKind == JsonValueKind.String)
                        { var dt = ct.GetString() ?? ""; time = dt.Length > 16 ? dt.Substring(0, 16) : dt; }

                        var row = new Border { CornerRadius = new CornerRadius(12), Background = Brushes.White, BorderBrush = (Brush)Application.Current.TryFindResource("BorderBrush"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(14, 12, 14, 12) };
                        var inner = new StackPanel();
                        inner.Children.Add(new TextBlock { Text = content, TextWrapping = TextWrapping.Wrap });
                        var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                        if (time.Length > 0) meta.Children.Add(new TextBlock { Text = time, Foreground = muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
                        var capsule = StatusCapsule(status);
                        // The left margin is added only when a time label precedes the capsule, so
                        // the capsule never starts with a gap.
                        if (capsule != null) { if (time.Length > 0) capsule.Margin = new Thickness(8, 0, 0, 0); meta.Children.Add(capsule); }
                        inner.Children.Add(meta);
                        if (id.Length > 0)
                        {
                            // Drawn at 45% opacity so it stays unobtrusive, and raised to full
                            // opacity on hover by the handlers below.
                            var del = new Button { Content = "🗑 删除", Foreground = (Brush)Application.Current.TryFindResource("DangerBrush"), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), Opacity = 0.45 };
                            del.MouseEnter += (_, _) => del.Opacity = 1;
                            del.MouseLeave += (_, _) => del.Opacity = 0.45;
                            del.Click += async (_, _) =>
                            {
                                // Anything other than Yes aborts before the button is disabled.
                                if (MessageBox.Show("确定删除这条意见吗？", "删除意见", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                                del.IsEnabled = false;
                                // The id is appended straight to the route, and a success triggers
                                // an unawaited reload that rebuilds the whole list, including this
                                // button.
                                try { await _api.SendForDataAsync(HttpMethod.Delete, "/suggestions/" + id); _status.Text = "🗑 已删除"; _ = LoadListAsync(); }
                                catch (Exception ex) { _status.Text = "删除失败：" + ex.Message; }
                                finally { del.IsEnabled = true; }
                            };
                            inner.Children.Add(del);
                        }
                        row.Child = inner;
                        // Adds a 2-unit hover lift to each row.
                        UiFx.AttachHoverLift(row, 2);
                        _list.Children.Add(row);
                    }
                });
            }
            catch (Exception ex)
            {
                // A failed fetch or parse replaces the list contents with the error message.
                await Dispatcher.InvokeAsync(() =>
                {
                    _list.Children.Clear();
                    _list.Children.Add(new TextBlock { Text = "加载失败：" + ex.Message, Foreground = (Brush)FindResource("DangerBrush") });
                });
            }
        }

        /// <summary>
        /// The three known statuses map to fixed labels and colours. Any other non-empty value is
        /// shown verbatim in grey, and a null or empty status returns null so no capsule is added.
        /// </summary>
        private static Border? StatusCapsule(string? status) => status switch
        {
            "new" => UiFx.MakeCapsule("待处理", Color.FromArgb(26, 230, 142, 10), Color.FromRgb(180, 105, 0)),
            "read" => UiFx.MakeCapsule("已读", Color.FromArgb(26, 43, 108, 176), Color.FromRgb(43, 108, 176)),
            "done" => UiFx.MakeCapsule("已完成", Color.FromArgb(22, 46, 160, 79), Color.FromRgb(27, 127, 59)),
            _ when !string.IsNullOrEmpty(status) => UiFx.MakeCapsule(status!, Color.FromArgb(20, 136, 136, 136), Color.FromRgb(96, 96, 96)),
            _ => null
        };
    }
}
