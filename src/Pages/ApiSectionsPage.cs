/*
 * Builds a page with a bold title and one tab per configured API section. Each tab fetches JSON
 * from its endpoint when it loads and shows the result as a list of cards. The constructor splits
 * each section tuple into _sections (title, endpoint, auth flag) and _fieldSpecs (fields, row
 * cap), so that tab index i finds both halves. LoadSectionAsync downloads and parses the JSON,
 * then RenderSection runs through the dispatcher, finds the row array and turns each object row
 * into a card. A failure replaces the tab's loading placeholder with an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModUpdater2.Services;

namespace ModUpdater2.Pages;

/// <summary>透明 TabControl，Tab 居中，标题固定左上角。</summary>
public class ApiSectionsPage : UserControl
{
    private readonly ApiClientService _api;
    private readonly string _title;
    private readonly (string Title, string Endpoint, bool RequiresAuth)[] _sections;
    private TextBlock _titleText = null!;
    private TabControl _tabs = null!;

    public ApiSectionsPage(
        ApiClientService api,
        string title,
        (string Title, string Endpoint, bool RequiresAuth, FieldDef[] Fields)[] sections,
        int maxRowsPerTab = 100)
    {
        _api = api;
        _title = title;
        // Both arrays are built from the same sections array in the same order, so one index
        // addresses a section's request data and its display data alike; maxRowsPerTab is copied
        // into every entry.
        _sections = sections.Select(s => (s.Title, s.Endpoint, s.RequiresAuth)).ToArray();
        _fieldSpecs = sections.Select(s => (s.Fields, maxRowsPerTab)).ToArray();

        var app = Application.Current;
        var layout = new Grid { Margin = new Thickness(24) };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _titleText = new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(_titleText, 0);

        _tabs = new TabControl
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        Grid.SetRow(_tabs, 1);

        layout.Children.Add(_titleText);
        layout.Children.Add(_tabs);
        Content = layout;

        // Each tab starts with a loading placeholder inside host; the load handler later clears
        // and refills that same panel.
        for (var i = 0; i < _sections.Length; i++)
        {
            var tabItem = new TabItem
            {
                Header = _sections[i].Title,
                Style = app.TryFindResource("CenterTabItem") as Style
            };
            var host = new StackPanel();
            host.Children.Add(new TextBlock
            {
                Text = "加载中...",
                Foreground = app.TryFindResource("MutedBrush") as Brush
            });
            tabItem.Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = host
            };
            _tabs.Items.Add(tabItem);

            // Copies i so each handler captures its own index; the loop variable itself would
            // equal _sections.Length by the time any Loaded event fires.
            var index = i;
            // Loading starts from the tab item's Loaded event, so a section is fetched when WPF
            // loads its tab, and fetched again whenever Loaded is raised again.
            tabItem.Loaded += async (_, _) => await LoadSectionAsync(index, host);
        }

        if (_tabs.Items.Count > 0)
        {
            _tabs.SelectedIndex = 0;
        }
    }

    private readonly (FieldDef[] Fields, int MaxRows)[] _fieldSpecs;

    private async Task LoadSectionAsync(int index, StackPanel host)
    {
        var (_, endpoint, requiresAuth) = _sections[index];
        var fields = _fieldSpecs[index].Fields;
        var maxRows = _fieldSpecs[index].MaxRows;

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20), BaseAddress = new Uri("https://login.modportal.example") };
            // The bearer header carries the token the api service holds at request time; sections
            // without the flag send no Authorization header.
            if (requiresAuth)
            {
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", _api.AccessToken);
            }

            // A non-success status, a timeout or malformed JSON throws here or at Parse and ends
            // up in the catch block.
            var raw = await http.GetStringAsync(endpoint);
            var data = JsonDocument.Parse(raw).RootElement;

            // Rendering creates WPF elements, so it runs through the application dispatcher.
            Application.Current.Dispatcher.Invoke(() => RenderSection(host, data, fields, maxRows));
        }
        catch (Exception ex)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Clearing removes the loading placeholder so only the error text remains.
                host.Children.Clear();
                host.Children.Add(new TextBlock
                {
                    Text = "加载失败：" + ex.Message,
                    Foreground = (Brush)Application.Current.TryFindResource("DangerBrush")!,
                    TextWrapping = TextWrapping.Wrap
                });
            });
        }
    }

    private static void RenderSection(StackPanel host, JsonElement data, FieldDef[] fields, int maxRows)
    {
        host.Children.Clear();

        // A top-level array is used as it is. For an object, the keys are tried in the listed
        // order, taking the first whose value is an array, or, if the value is an object, the
        // first listed nested key holding an array. For example, {"data":{"posts":[…]}} yields the
        // posts array, and {"data":"x","items":[…]} skips data and uses items. Anything else
        // yields no rows.
        IEnumerable<JsonElement> rows;
        if (data.ValueKind == JsonValueKind.Array)
        {
            rows = data.EnumerateArray().ToList();
        }
        else if (data.ValueKind == JsonValueKind.Object)
        {
            IEnumerable<JsonElement>? chosen = null;
            foreach (var key in new[] { "data", "items", "posts", "polls", "suggestions", "seasons", "tasks", "mods", "list", "records" })
            {
                if (!data.TryGetProperty(key, out var container)) continue;
                if (container.ValueKind == JsonValueKind.Array)
                {
                    chosen = container.EnumerateArray().ToList();
                    break;
                }

                if (container.ValueKind == JsonValueKind.Object)
                {
                    foreach (var nested in new[] { "posts", "polls", "suggestions", "seasons", "tasks", "list", "items", "records" })
                    {
                        if (container.TryGetProperty(nested, out var arr) && arr.ValueKind == JsonValueKind.Array)
                        {
                            chosen = arr.EnumerateArray().ToList();
                            break;
                        }
                    }

                    // Ends the outer key search once a nested array is found; otherwise a later
                    // key's array could replace the choice.
                    if (chosen is not null) break;
                }
            }

            rows = chosen ?? Enumerable.Empty<JsonElement>();
        }
        else
        {
            rows = Enumerable.Empty<JsonElement>();
        }

        var app = Application.Current;
        var cardStyle = app.TryFindResource("CardBorder") as Style;
        var muted = app.TryFindResource("MutedBrush") as Brush;

        // The cap applies before non-object rows are skipped, so those rows still count toward
        // maxRows. If every taken row is a non-object, the panel stays empty without the
        // empty-content message.
        var limited = rows.Take(maxRows).ToList();
        if (limited.Count == 0)
        {
            host.Children.Add(new TextBlock { Text = "暂无内容", Foreground = muted });
            return;
        }

        foreach (var row in limited)
        {
            if (row.ValueKind != JsonValueKind.Object) continue;

            var border = new Border { Style = cardStyle, Margin = new Thickness(0, 0, 0, 8) };
            var panel = new StackPanel();
            // first stays true until a field is shown; the first non-blank field becomes the
            // card's unlabelled bold heading.
            var first = true;

            foreach (var field in fields)
            {
                if (!row.TryGetProperty(field.Key, out var value)) continue;

                // Numbers keep their raw JSON text, so 3.50 shows as "3.50"; null, objects and
                // arrays become empty and are dropped by the blank check. For example, fields
                // (title, author) on {"author":"A"} make "A" the bold heading because title is
                // missing.
                string text = value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString() ?? "",
                    JsonValueKind.Number => value.GetRawText(),
                    JsonValueKind.True => "是",
                    JsonValueKind.False => "否",
                    _ => ""
                };

                if (string.IsNullOrWhiteSpace(text)) continue;

                var tb = new TextBlock
                {
                    Text = first ? text : field.Label + "：" + text,
                    FontWeight = first ? FontWeights.Bold : FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                if (!first) tb.Foreground = muted;
                panel.Children.Add(tb);
                first = false;
            }

            // Still true means no listed field had a non-blank value, so a placeholder keeps the
            // card from being empty.
            if (first)
            {
                panel.Children.Add(new TextBlock { Text = "（无展示字段）", Foreground = muted });
            }

            border.Child = panel;
            host.Children.Add(border);
        }
    }

    /// <summary>
    /// Key is the JSON property read from each row; Label prefixes its value on every line after a
    /// card's first.
    /// </summary>
    public record FieldDef(string Key, string Label);
}
