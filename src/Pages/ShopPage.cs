/*
 * A tabbed WPF shop page with three tabs: buying titles, buying shop items and redeeming coins,
 * and browsing market quotes. Most data arrives as JsonElement trees from
 * ApiClientService.SendForDataAsync; the title vault and the market calls use their own
 * HttpClient. Replies are read through tolerant helpers (GetStr, GetBool, NumberToText, GetDbl)
 * that fall back to empty, false or zero. The constructor builds every tab, then starts the item
 * and title-catalog loads without awaiting them, and building the market tab starts the market
 * load. Shared state ties the tabs together: busy flags gate buttons, _presetPriceMap is consulted
 * by preview, validation and purchase, and _rate feeds the redeem preview; modal dialogs keep
 * their own state in captured locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ModUpdater2.Models;
using ModUpdater2.Services;
using System.Threading.Tasks;

namespace ModUpdater2.Pages;

public class ShopPage : UserControl
{
    /// <summary>
    /// Supplies the JSON data calls, profile, purchase and image fetches; its AccessToken is also
    /// read by SendTitlesRequestAsync to build the bearer header for the vault requests.
    /// </summary>
    private readonly ApiClientService _api;
    /// <summary>
    /// Refilled by LoadAsync with one card per shop item; it is cleared at the start of each render
    /// so reloading never duplicates cards.
    /// </summary>
    private readonly StackPanel _list = new();

    // ---- 我的兑换码 ----
    private readonly StackPanel _myItemsList = new();

    // ---- 状态 / 余额 ----
    private readonly System.Windows.Controls.TextBlock _status = new() { Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Written by RefreshBalanceAsync, and also directly by RedeemAsync when the redeem reply
    /// carries a remaining balance; it keeps its old text when the profile call fails or returns
    /// null.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _balance = new() { Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush"), Margin = new Thickness(0, 0, 0, 10) };

    // ---- 兑换汇率区 ----
    private readonly System.Windows.Controls.TextBlock _rateText = new() { Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Starts at 100 so the preview has an amount as soon as a rate is known; each text change
    /// reruns UpdateRedeemPreview.
    /// </summary>
    private readonly System.Windows.Controls.TextBox _redeemInput = new() { Text = "100", Width = 120 };
    private readonly System.Windows.Controls.TextBlock _redeemPreview = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
    private readonly System.Windows.Controls.Button _redeemButton = new() { Content = "💱 兑换", Style = (Style)Application.Current.TryFindResource("PrimaryButton"), Margin = new Thickness(12, 0, 0, 0) };
    /// <summary>
    /// Game coins per shop coin. It stays 1.0 until LoadRateAsync succeeds, and it is forced back
    /// to 1.0 for missing, non-positive or unreadable rates.
    /// </summary>
    private double _rate = 1.0;

    // ---- 称号商店 UI ----
    private readonly System.Windows.Controls.TextBlock _myTitleBadgeText = new() { FontWeight = FontWeights.SemiBold, FontSize = 13, Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("PrimaryBrush"), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Wraps _myTitleBadgeText; the child is attached in the constructor because a field
    /// initializer cannot refer to another instance field.
    /// </summary>
    private readonly System.Windows.Controls.Border _myTitleBadge = new() { Background = (System.Windows.Media.Brush)Application.Current.TryFindResource("PrimarySoftBrush"), CornerRadius = new CornerRadius(11), Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Controls.TextBlock _titleCoinsText = new() { FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
    private readonly System.Windows.Controls.TextBlock _titleStatus = new() { Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Rebuilt by RenderPresets; it shows a placeholder line while loading, when the catalog is
    /// empty or when the load fails.
    /// </summary>
    private readonly System.Windows.Controls.WrapPanel _presetPanel = new() { Margin = new Thickness(0, 0, 0, 12) };
    private readonly System.Windows.Controls.TextBox _customInput = new() { Width = 220 };
    private readonly System.Windows.Controls.TextBlock _customPreview = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), FontWeight = FontWeights.Bold };
    /// <summary>
    /// Shows the trimmed custom input through McText.Apply, or a grey placeholder text while the
    /// input is empty.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _mcPreview = new() { FontSize = 17, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 0) };
    private readonly System.Windows.Controls.TextBlock _customHint = new() { TextWrapping = TextWrapping.Wrap };
    private readonly System.Windows.Controls.Button _customBuyButton = new() { Content = "购买称号", Style = (Style)Application.Current.TryFindResource("PrimaryButton"), Margin = new Thickness(12, 0, 0, 0) };

    /// <summary>
    /// Holds the preset buy buttons of the current render so ApplyTitleBusy can toggle them; it is
    /// emptied whenever the preset panel is cleared, so buttons from an earlier render are not
    /// touched.
    /// </summary>
    private readonly List<System.Windows.Controls.Button> _titleBuyButtons = new();

    // ---- 市场行情 ----
    private record MarketItem(string Id, string Name, string NameEn, double Price, double Buy, double Sell, double Change, int Ops, string IconB64);
    /// <summary>
    /// Keeps the items of the last successful market load; RenderMarketList filters and sorts this
    /// list, so search and sort changes need no new request.
    /// </summary>
    private readonly List<MarketItem> _marketItems = new();
    private readonly StackPanel _marketList = new();
    private readonly System.Windows.Controls.TextBox _marketSearch = new() { Width = 200 };
    private readonly System.Windows.Controls.ComboBox _marketSort = new() { Width = 130, MinHeight = 30 };
    private readonly System.Windows.Controls.TextBlock _marketStatus = new() { Foreground = System.Windows.Media.Brushes.Gray, FontSize = 12 };
    /// <summary>
    /// Makes LoadMarketAsync return at once when a load is already running, e.g. after a quick
    /// second click on refresh.
    /// </summary>
    private bool _marketBusy;
    /// <summary>
    /// Maps an item id to downloaded icon bytes; LoadMarketIcon decodes the stored bytes for a
    /// cached id instead of fetching again.
    /// </summary>
    private readonly Dictionary<string, byte[]> _mktIconCache = new();

    /// <summary>
    /// True while BuyTitleAsync has a request outstanding; ApplyTitleBusy and UpdateCustomPreview
    /// read it to keep the title purchase buttons disabled meanwhile.
    /// </summary>
    private bool _titleBusy;
    /// <summary>
    /// Defaults used until the catalog supplies price_per_char and max_len; a later catalog without
    /// them keeps the values last received.
    /// </summary>
    private int _titlePricePerChar = 20;
    private int _titleMaxLen = 8;
    /// <summary>
    /// Maps each preset name exactly as the catalog sends it, colour codes included, to its price.
    /// Ordinal comparison means typed input must match character for character, case included.
    /// </summary>
    private readonly Dictionary<string, int> _presetPriceMap = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds the whole visual tree first, then wires the input handlers, and finally starts the
    /// shop and title-catalog loads without awaiting, so the constructor returns at once. The
    /// market tab starts its own load while BuildMarketTab runs.
    /// </summary>
    public ShopPage(ApiClientService api, string username)
    {
        _api = api;

        _myTitleBadge.Child = _myTitleBadgeText;

        var root = new Grid { Margin = new Thickness(24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 sizes to the heading; the star row takes the remaining height so the tab control
        // fills the page.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var title = new System.Windows.Controls.TextBlock { Text = "🛒 兑换商店", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) };
        Grid.SetRow(title, 0);

        var tabControl = new TabControl { Style = (Style)Application.Current.TryFindResource("CenterTabControl"), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0) };
        Grid.SetRow(tabControl, 1);
        // Tab contents are built here so every shared field control is placed in the tree before
        // any load writes into it.
        tabControl.Items.Add(new TabItem { Header = "👑 称号商店", Style = (Style)Application.Current.TryFindResource("CenterTabItem"), Content = BuildTitleShopTab() });
        tabControl.Items.Add(new TabItem { Header = "🛒 商品兑换", Style = (Style)Application.Current.TryFindResource("CenterTabItem"), Content = BuildShopTab() });
        tabControl.Items.Add(new TabItem { Header = "📈 市场行情", Style = (Style)Application.Current.TryFindResource("CenterTabItem"), Content = BuildMarketTab() });

        root.Children.Add(title);
        root.Children.Add(tabControl);
        Content = root;

        // Typing recomputes the preview from the current _rate, which is the 1.0 default until
        // LoadRateAsync finishes.
        _redeemInput.TextChanged += (_, _) => UpdateRedeemPreview();
        _redeemButton.Click += async (_, _) => await RedeemAsync();

        _customInput.TextChanged += (_, _) => UpdateCustomPreview();
        _customBuyButton.Click += async (_, _) => await BuyCustomTitleAsync();

        // Both loads run concurrently and nobody observes their tasks; each catches failures of
        // its requests and reports them in a status text rather than throwing here.
        _ = LoadAsync();
        _ = LoadTitleCatalogAsync();
    }

    /// <summary>
    /// Four auto-height rows for balance, status, redeem card and redeem codes sit above a star
    /// row, so the scrollable item list takes whatever height is left.
    /// </summary>
    private Grid BuildShopTab()
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        for (var i = 0; i < 4; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        Grid.SetRow(_balance, 0);
        Grid.SetRow(_status, 1);

        var redeemCard = BuildRedeemCard();
        Grid.SetRow(redeemCard, 2);

        var myItemsCard = BuildMyItemsCard();
        Grid.SetRow(myItemsCard, 3);

        // The ScrollViewer sits inside the card, so only the item list scrolls while the rows
        // above stay fixed.
        var listHost = new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list } };
        Grid.SetRow(listHost, 4);

        grid.Children.Add(_balance);
        grid.Children.Add(_status);
        grid.Children.Add(redeemCard);
        grid.Children.Add(myItemsCard);
        grid.Children.Add(listHost);
        return grid;
    }

    /// <summary>
    /// Refreshes the balance first, then fetches /shop/items and builds one card per item on the UI
    /// thread. The rate and redeem-code loads are started at the end whether the item load
    /// succeeded or not.
    /// </summary>
    private async Task LoadAsync()
    {
        await RefreshBalanceAsync();

        try
        {
            var root = await _api.SendForDataAsync(HttpMethod.Get, "/shop/items");
            // A missing items property leaves a default JsonElement whose ValueKind is Undefined;
            // the check below treats it like an empty list.
            var items = root.TryGetProperty("items", out var it) ? it : default;
            await Dispatcher.InvokeAsync(() =>
            {
                _list.Children.Clear();
                // GetArrayLength runs only when the kind is Array because || short-circuits;
                // calling it on another kind would throw.
                if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
                {
                    _list.Children.Add(new System.Windows.Controls.TextBlock { Text = "商店暂无商品", Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush") });
                    return;
                }
                foreach (var item in items.EnumerateArray())
                {
                    // Missing fields fall back to 0 or an empty string, so an item without a price
                    // shows 🪙 0.
                    var id = item.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
                    var name = item.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? "" : "";
                    var desc = item.TryGetProperty("description", out var dEl) ? dEl.GetString() ?? "" : "";
                    var price = item.TryGetProperty("price", out var pEl) ? pEl.GetInt32() : 0;

                    var card = new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Margin = new Thickness(0, 0, 0, 8) };
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    info.Children.Add(new System.Windows.Controls.TextBlock { Text = name, FontWeight = FontWeights.Bold });
                    info.Children.Add(new System.Windows.Controls.TextBlock { Text = desc, Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush"), FontSize = 11, TextWrapping = TextWrapping.Wrap });
                    Grid.SetColumn(info, 0);
                    row.Children.Add(info);

                    var action = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    action.Children.Add(new System.Windows.Controls.TextBlock { Text = $"🪙 {price}", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });

                    var cardButtons = new List<System.Windows.Controls.Button>();

                    var buyBtn = new System.Windows.Controls.Button { Content = "🪙 喵喵币购买", Style = (Style)Application.Current.TryFindResource("PrimaryButton"), Tag = (id, name) };
                    // Each handler closes over its own card's id, name and price, so the
                    // confirmation and the request always refer to the card that was clicked.
                    buyBtn.Click += async (_, _) =>
                    {
                        // Declining returns before any button is disabled or any request is sent.
                        if (MessageBox.Show($"花费 {price} 喵喵币购买「{name}」？", "确认购买", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                        // Disables only this card's three buttons; other cards stay clickable
                        // during the purchase.
                        SetCardButtonsBusy(true);
                        try
                        {
                            var res = await _api.BuyShopItemAsync(id);
                            var code = "";
                            if (res.ValueKind == JsonValueKind.Object)
                            {
                                // The redeem code is taken from the first of these keys present in
                                // the reply; a reply with none of them still counts as success,
                                // just without a code to show or copy.
                                foreach (var k in new[] { "code", "redeem_code", "code_text" })
                                {
                                    if (res.TryGetProperty(k, out var v)) { code = v.GetString() ?? ""; break; }
                                }
                            }
                            MessageBox.Show(string.IsNullOrEmpty(code) ? "购买成功！" : $"购买成功！兑换码：\n{code}\n\n（已复制到剪贴板）", "购买成功");
                            // Clipboard.SetText can throw while another process holds the
                            // clipboard; that failure is ignored, and the code has already been
                            // shown in the message box.
                            if (!string.IsNullOrEmpty(code)) { try { Clipboard.SetText(code); } catch { } }
                            _status.Text = "购买成功。";
                            // The balance is refetched and the redeem-code list reloaded so the
                            // new code appears there; the list reload is not awaited, so the
                            // buttons come back without waiting for it.
                            await RefreshBalanceAsync();
                            _ = LoadMyItemsAsync();
                        }
                        catch (Exception ex) { MessageBox.Show($"购买失败：{ex.Message}"); }
                        finally { SetCardButtonsBusy(false); }
                    };
                    cardButtons.Add(buyBtn);
                    var aliBtn = new System.Windows.Controls.Button { Content = "📱 支付宝扫码", Margin = new Thickness(8, 0, 0, 0) };
                    var afdBtn = new System.Windows.Controls.Button { Content = "💜 爱发电兑换", Margin = new Thickness(8, 0, 0, 0) };
                    cardButtons.Add(aliBtn);
                    cardButtons.Add(afdBtn);
                    // Local function called by the buy handler above. By the time any click
                    // happens, cardButtons holds all three buttons, so the whole card is toggled
                    // together.
                    void SetCardButtonsBusy(bool busy)
                    {
                        foreach (var b in cardButtons) b.IsEnabled = !busy;
                    }

                    // Both dialogs are modal and handle their own requests; only the QR payment
                    // flow needs the item id.
                    aliBtn.Click += (_, _) => OpenAlipayWindow(id, name);
                    afdBtn.Click += (_, _) => OpenAfdianDialog();

                    action.Children.Add(buyBtn);
                    action.Children.Add(aliBtn);
                    action.Children.Add(afdBtn);
                    Grid.SetColumn(action, 1);
                    row.Children.Add(action);

                    card.Child = row;
                    _list.Children.Add(card);
                }
            });
        }
        catch (Exception ex)
        {
            // The error goes to _status, and _list keeps whatever it showed before the failed
            // load.
            await Dispatcher.InvokeAsync(() => { _status.Text = $"加载失败：{ex.Message}"; });
        }

        // Started after the item list so a failing item load still gets a rate and the redeem
        // codes.
        _ = LoadRateAsync();
        _ = LoadMyItemsAsync();
    }

    /// <summary>
    /// Any failure, and a null profile, leaves the previous balance text in place; callers await it
    /// only to order the refresh after their own update.
    /// </summary>
    private async Task RefreshBalanceAsync()
    {
        try
        {
            var profile = await _api.GetProfileAsync();
            if (profile != null) _balance.Text = $"余额：🪙 {profile.Coins} 喵喵币";
        }
        catch { /* 忽略 */ }
    }

    /// <summary>
    /// Builds the title tab around shared fields that LoadTitleCatalogAsync fills later: badge,
    /// coin text, status line, preset panel and the custom-title card. The loading placeholders set
    /// here stay until the first catalog load finishes or fails.
    /// </summary>
    private System.Windows.UIElement BuildTitleShopTab()
    {
        var muted = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush");
        var root = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

        var myCard = new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Margin = new Thickness(0, 0, 0, 12) };
        var myRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        myRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "🎖️ 我的称号：", VerticalAlignment = VerticalAlignment.Center });
        _myTitleBadgeText.Text = "加载中...";
        myRow.Children.Add(_myTitleBadge);
        myRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "🪙 余额：", VerticalAlignment = VerticalAlignment.Center, Foreground = muted, Margin = new Thickness(24, 0, 0, 0) });
        myRow.Children.Add(_titleCoinsText);
        var refreshBtn = new System.Windows.Controls.Button { Content = "🔄 刷新", Style = (Style)Application.Current.TryFindResource("GhostIconButton"), Margin = new Thickness(24, 0, 0, 0) };
        // Reloads the whole catalog, which also rebuilds the presets and updates the badge, coins
        // and custom preview.
        refreshBtn.Click += (_, _) => _ = LoadTitleCatalogAsync();
        myRow.Children.Add(refreshBtn);
        var vaultBtn = new System.Windows.Controls.Button { Content = "🎒 称号仓库", Style = (Style)Application.Current.TryFindResource("GhostIconButton"), Margin = new Thickness(8, 0, 0, 0) };
        // The vault dialog is modal and fetches its own data each time it opens.
        vaultBtn.Click += (_, _) => OpenTitleVaultDialog();
        myRow.Children.Add(vaultBtn);
        myCard.Child = myRow;
        root.Children.Add(myCard);

        var presetsHeader = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        presetsHeader.Children.Add(new System.Windows.Controls.TextBlock { Text = "🏷️ 预设称号", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        _titleStatus.Margin = new Thickness(12, 0, 0, 0);
        presetsHeader.Children.Add(_titleStatus);
        root.Children.Add(presetsHeader);
        _presetPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "加载中...", Foreground = muted });
        root.Children.Add(_presetPanel);

        root.Children.Add(BuildCustomTitleCard());

        // The whole tab scrolls as one, since the wrap panel of presets can grow to many rows.
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
    }

    /// <summary>
    /// _customHint gets its first text here from CustomHintText, which reads the still-empty input
    /// and so shows the general rule with the default length and price.
    /// </summary>
    private Border BuildCustomTitleCard()
    {
        var muted = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush");
        var card = new StackPanel();
        card.Children.Add(new System.Windows.Controls.TextBlock { Text = "✨ 自定义称号", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        _customHint.Text = CustomHintText();
        _customHint.Foreground = muted;
        card.Children.Add(_customHint);
        card.Children.Add(new System.Windows.Controls.TextBlock { Text = "支持颜色代码：&a~&f 基础色、&l 粗体、&#ff00aa RGB（颜色代码不计费）。示例：&b&l星空&#ff88cc之旅", FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(new System.Windows.Controls.TextBlock { Text = "称号内容：", VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(_customInput);
        row.Children.Add(_customPreview);
        row.Children.Add(_customBuyButton);
        card.Children.Add(row);
        card.Children.Add(new System.Windows.Controls.TextBlock { Text = "游戏内效果预览：", FontSize = 11, Foreground = muted, Margin = new Thickness(0, 10, 0, 0) });
        card.Children.Add(_mcPreview);

        return new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Child = card };
    }

    /// <summary>
    /// Reads pricing and limits first, then updates all title-tab controls in a single dispatcher
    /// call. On failure the preset panel is replaced by a retry prompt and the badge shows the
    /// failure text.
    /// </summary>
    private async Task LoadTitleCatalogAsync()
    {
        _titleStatus.Text = "称号目录加载中...";
        try
        {
            var root = await _api.SendForDataAsync(HttpMethod.Get, "/titles/catalog");
            // Each property read first checks that root is an object, because TryGetProperty
            // throws for other kinds, e.g. a default element when the reply has no data.
            var presets = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("presets", out var p) ? p : default;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("custom", out var customProp) && customProp.ValueKind == JsonValueKind.Object)
            {
                // Only numeric values replace the limits; a string or null keeps the current
                // value.
                if (customProp.TryGetProperty("price_per_char", out var ppc) && ppc.ValueKind == JsonValueKind.Number) _titlePricePerChar = ppc.GetInt32();
                if (customProp.TryGetProperty("max_len", out var ml) && ml.ValueKind == JsonValueKind.Number) _titleMaxLen = ml.GetInt32();
            }

            // GetStr tries my_title, then title; a numeric value is taken as its raw text.
            var myTitle = GetStr(root, "my_title", "title");
            var coins = "";
            // NumberToText prints whole numbers without decimals, e.g. 1500 as 1500; a fractional
            // value such as 12.5 falls back to its raw JSON text.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("coins", out var cEl) && cEl.ValueKind == JsonValueKind.Number) coins = NumberToText(cEl);

            await Dispatcher.InvokeAsync(() =>
            {
                // Setting Text to empty drops the inlines of the previous render before Apply
                // writes the new title.
                _myTitleBadgeText.Text = "";
                McText.Apply(_myTitleBadgeText, string.IsNullOrEmpty(myTitle) ? "（暂无称号）" : myTitle);
                _titleCoinsText.Text = coins.Length == 0 ? "--" : coins;
                _titleStatus.Text = "";
                // Presets are rendered before UpdateCustomPreview so the preview sees the fresh
                // price map and limits; input that now matches a newly added preset switches to
                // the preset wording.
                RenderPresets(presets);
                UpdateCustomPreview();
            });
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                _titleStatus.Text = $"称号目录加载失败：{ex.Message}";
                _myTitleBadgeText.Text = "（加载失败）";
                _presetPanel.Children.Clear();
                // Emptied together with the panel so ApplyTitleBusy does not toggle buttons that
                // are no longer shown.
                _titleBuyButtons.Clear();
                _presetPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "加载失败，请点击「🔄 刷新」重试", Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush") });
            });
        }
    }

    /// <summary>
    /// The presets are rebuilt from scratch on every catalog load, `_presetPriceMap` included, so
    /// a preset that disappears from the catalog no longer counts as one.
    /// </summary>
    private void RenderPresets(JsonElement presets)
    {
        _presetPanel.Children.Clear();
        _titleBuyButtons.Clear();
        _presetPriceMap.Clear();
        var muted = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush");
        // A missing or non-array presets value shows the empty notice; the button list and price
        // map stay empty, so every typed title is then handled as custom.
        if (presets.ValueKind != JsonValueKind.Array || presets.GetArrayLength() == 0)
        {
            _presetPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "暂无预设称号", Foreground = muted });
            return;
        }

        foreach (var item in presets.EnumerateArray())
        {
            var name = GetStr(item, "name", "title");
            var price = 0;
            if (item.TryGetProperty("price", out var pEl) && pEl.ValueKind == JsonValueKind.Number) price = pEl.GetInt32();
            // With duplicate names the map keeps the later entry's price, while both cards are
            // still shown with their own listed prices.
            _presetPriceMap[name] = price;

            var card = new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Width = 150, Margin = new Thickness(0, 0, 12, 12) };
            var stack = new StackPanel();
            var nameBadge = new System.Windows.Controls.TextBlock { FontWeight = FontWeights.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
            McText.Apply(nameBadge, name);
            stack.Children.Add(nameBadge);
            stack.Children.Add(new System.Windows.Controls.TextBlock { Text = $"🪙 {price} 喵喵币", Foreground = muted, FontSize = 11, Margin = new Thickness(0, 2, 0, 8), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });

            var buyBtn = new System.Windows.Controls.Button { Content = "购买", Style = (Style)Application.Current.TryFindResource("PrimaryButton") };
            // The plain form is used only in the confirmation text; the purchase sends the name
            // with its colour codes.
            var plainName = McText.Strip(name);
            buyBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            // Each button captures its own name, plainName and price, so prompt and request match
            // the clicked card.
            buyBtn.Click += async (_, _) =>
            {
                if (MessageBox.Show($"花费 {price} 喵喵币购买称号「{plainName}」？", "确认购买", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                // BuyTitleAsync validates again; a name in the preset map passes without the
                // custom length and character rules.
                await BuyTitleAsync(name);
            };
            _titleBuyButtons.Add(buyBtn);
            stack.Children.Add(buyBtn);
            card.Child = stack;
            _presetPanel.Children.Add(card);
        }

        // New buttons start enabled; this applies the current _titleBusy, e.g. when a purchase is
        // still pending while a catalog reload completes.
        ApplyTitleBusy();
    }

    /// <summary>
    /// Runs on every keystroke and after each catalog load. A preset name takes a separate path
    /// showing its listed price; anything else is priced as visible length times
    /// _titlePricePerChar, e.g. 3 visible characters at 20 each shows 需 60 喵喵币.
    /// </summary>
    private void UpdateCustomPreview()
    {
        var title = _customInput.Text.Trim();
        if (_presetPriceMap.TryGetValue(title, out var presetPrice))
        {
            _customPreview.Text = $"预设称号 · 标价 {presetPrice} 喵喵币";
            _customHint.Text = "✨ 这是预设称号，按标价购买（长度与字符不受自定义限制）";
            _customHint.Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("PrimaryBrush");
            // For a preset the button ignores the custom rules and is blocked only while a
            // purchase is running.
            _customBuyButton.IsEnabled = !_titleBusy;
            McText.Apply(_mcPreview, title);
            return;
        }

        var visible = McText.VisibleLength(title);
        // Zero visible characters shows no price at all rather than 0.
        _customPreview.Text = visible == 0 ? "" : $"需 {visible * _titlePricePerChar} 喵喵币";
        _customHint.Text = CustomHintText();
        var valid = IsCustomInputValid();
        // Empty input keeps the muted colour so an untouched field is not shown as an error; only
        // non-empty invalid input turns red.
        _customHint.Foreground = valid || title.Length == 0
            ? (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush")
            : (System.Windows.Media.Brush)Application.Current.TryFindResource("DangerBrush");
        _customBuyButton.IsEnabled = valid && !_titleBusy;
        McText.Apply(_mcPreview, title.Length == 0 ? "&7在左侧输入称号，这里实时预览…" : title);
    }

    /// <summary>
    /// Checks run in a fixed order and the first that fails picks the message: empty input, total
    /// length over 64, visible length over _titleMaxLen, then McText.IsValidTitle. When all pass it
    /// reports both counts, e.g. a 6-character input for which VisibleLength returns 2 reads 2/8 字
    /// with 4 colour-code characters.
    /// </summary>
    private string CustomHintText()
    {
        var t = _customInput.Text.Trim();
        var visible = McText.VisibleLength(t);
        if (t.Length == 0)
            return $"仅支持中文/字母/数字/_/·/×（可穿插颜色代码），最长 {_titleMaxLen} 字，{_titlePricePerChar} 喵喵币/字";
        // The 64 limit counts every character including colour codes, whereas _titleMaxLen is
        // compared with the count from VisibleLength.
        if (t.Length > 64)
            return $"总长超限：含颜色代码最多 64 字符，当前 {t.Length}";
        if (visible > _titleMaxLen)
            return $"超出可见字数限制：当前 {visible} 字（色码不计费），最长 {_titleMaxLen} 字";
        if (!McText.IsValidTitle(t, _titleMaxLen))
            return "包含不支持的字符（可见部分仅中文/字母/数字/_/·/×，色码格式 &e 或 &#ff00aa）";
        return $"{visible}/{_titleMaxLen} 字（另含色码 {t.Length - visible} 字符，不计费）";
    }

    /// <summary>
    /// Preset names are accepted outright; otherwise empty input is invalid and anything else is
    /// whatever McText.IsValidTitle reports for the current _titleMaxLen.
    /// </summary>
    private bool IsCustomInputValid()
    {
        var t = _customInput.Text.Trim();
        if (_presetPriceMap.ContainsKey(t)) return true;
        return t.Length > 0 && McText.IsValidTitle(t, _titleMaxLen);
    }

    /// <summary>
    /// Validates the trimmed input, builds a confirmation with either the preset price or the
    /// per-character total, then hands off to BuyTitleAsync, which validates once more right before
    /// sending.
    /// </summary>
    private async Task BuyCustomTitleAsync()
    {
        var title = _customInput.Text.Trim();
        if (!ValidateTitle(title, out var reason)) { MessageBox.Show(reason, "无法购买"); return; }
        // Mirrors the preview: e.g. 4 visible characters × 20 per character = 80. It is computed
        // for every title but appears only in the custom wording.
        var visible = McText.VisibleLength(title);
        var cost = visible * _titlePricePerChar;
        // A preset name typed here is charged its listed price, as the preview shows.
        var question = _presetPriceMap.TryGetValue(title, out var presetPrice)
            ? $"花费 {presetPrice} 喵喵币购买称号「{McText.Strip(title)}」？"
            : $"自定义称号「{title}」需要 {cost} 喵喵币（{visible} 个可见字符 × {_titlePricePerChar}/字），确定购买？";
        if (MessageBox.Show(question, "确认购买", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await BuyTitleAsync(title);
    }

    /// <summary>
    /// Matches a whole string of one or more characters from the CJK range U+4E00–U+9FA5, ASCII
    /// letters and digits, underscore, middle dot or multiplication sign; a colour-code &amp; does
    /// not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TitleCharRegex = new(@"^[\u4e00-\u9fa5A-Za-z0-9_·×]+$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Presets return true before the length and character checks, so a preset may exceed 64
    /// characters or use characters custom titles reject. reason stays empty whenever true is
    /// returned.
    /// </summary>
    private bool ValidateTitle(string title, out string reason)
    {
        reason = "";
        if (title.Length == 0) { reason = "称号不能为空。"; return false; }
        if (_presetPriceMap.ContainsKey(title)) return true;
        if (title.Length > 64) { reason = $"称号过长：含颜色代码最多 64 字符，当前 {title.Length}。"; return false; }
        if (!McText.IsValidTitle(title, _titleMaxLen)) { reason = $"自定义称号仅支持中文、字母、数字、_、·、×（可穿插色码 &e / &#ff00aa），最长 {_titleMaxLen} 字。"; return false; }
        return true;
    }

    /// <summary>
    /// Shared purchase path for presets and custom titles. _titleBusy is set before the request and
    /// cleared in finally, so the buttons recover even when the request throws; on success it shows
    /// the result, refreshes the shop-tab balance and reloads the catalog without awaiting it.
    /// </summary>
    private async Task BuyTitleAsync(string title)
    {
        if (!ValidateTitle(title, out var reason)) { MessageBox.Show(reason, "无法购买"); return; }
        _titleBusy = true;
        ApplyTitleBusy();
        try
        {
            var root = await _api.SendForDataAsync(HttpMethod.Post, "/titles/buy", new { title });
            var coins = "";
            // new_coins is optional; when it is absent the dialog omits the remaining-coins line
            // and the coin text waits for the catalog reload.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("new_coins", out var cEl) && cEl.ValueKind == JsonValueKind.Number) coins = NumberToText(cEl);
            bool granted = true;
            // Only an explicit false marks the in-game grant as undelivered; a missing key, true
            // or any other kind keeps granted true.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("granted_in_game", out var gEl) && gEl.ValueKind == JsonValueKind.False) granted = false;
            var gameNote = granted ? "\n🎮 已同步发放到游戏内（0 = 永久）" : "\n⚠️ 游戏内发放暂未送达，请联系管理员补发";
            MessageBox.Show(coins.Length == 0
                ? "称号购买成功！\n新称号：" + title + gameNote
                : $"称号购买成功！\n新称号：{title}\n剩余喵喵币：🪙 {coins}{gameNote}", "购买成功");
            _titleStatus.Text = "称号购买成功。";
            if (coins.Length > 0) _titleCoinsText.Text = coins;
            await RefreshBalanceAsync();
            // The reload is not awaited, so finally may clear _titleBusy before it ends;
            // RenderPresets then applies whatever busy state holds at that moment.
            _ = LoadTitleCatalogAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"购买失败：{ex.Message}");
        }
        finally
        {
            _titleBusy = false;
            ApplyTitleBusy();
        }
    }

    /// <summary>
    /// The custom button also needs valid input, so clearing busy does not enable it for empty or
    /// invalid text.
    /// </summary>
    private void ApplyTitleBusy()
    {
        foreach (var btn in _titleBuyButtons) btn.IsEnabled = !_titleBusy;
        _customBuyButton.IsEnabled = !_titleBusy && IsCustomInputValid();
    }

    /// <summary>
    /// Modal vault window whose state lives in locals captured by the nested functions.
    /// LoadVaultAsync fetches /titles/mine through SendTitlesRequestAsync and calls BuildRows; each
    /// wear button calls WearTitleAsync, which reloads the vault after a successful wear. The load
    /// starts before ShowDialog, whose message loop runs the awaited continuation while the window
    /// is open.
    /// </summary>
    private void OpenTitleVaultDialog()
    {
        var owner = Window.GetWindow(this);
        var win = new Window { Title = "🎒 称号仓库", Width = 480, SizeToContent = SizeToContent.Height, WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner, Owner = owner, ResizeMode = ResizeMode.NoResize };
        var muted = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush");
        var statusLabel = new System.Windows.Controls.TextBlock { Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        var vaultList = new StackPanel();
        // Shared by BuildRows and SetWearBusy so rows rebuilt during a wear request come up
        // disabled.
        var wearButtons = new List<System.Windows.Controls.Button>();
        bool wearBusy = false;
        void SetWearBusy(bool busy)
        {
            wearBusy = busy;
            foreach (var b in wearButtons) b.IsEnabled = !wearBusy;
        }
        void BuildRows(JsonElement items)
        {
            vaultList.Children.Clear();
            wearButtons.Clear();
            // statusLabel is cleared in both branches so the loading text disappears once rows or
            // the empty notice are shown.
            if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
            {
                statusLabel.Text = "";
                vaultList.Children.Add(new System.Windows.Controls.TextBlock { Text = "还没有称号记录，去下方购买第一个称号吧", Foreground = muted });
                return;
            }
            statusLabel.Text = "";
            foreach (var it in items.EnumerateArray())
            {
                var title = GetStr(it, "title", "name");
                var count = 0;
                // count stays 0 when absent or non-numeric and is then left out of the meta line.
                if (it.TryGetProperty("count", out var cEl) && cEl.ValueKind == JsonValueKind.Number) count = cEl.GetInt32();
                var first = GetStr(it, "first_at", "created_at");
                // Longer dates are cut to their first 19 characters, so a timestamp with
                // fractional seconds or a zone suffix loses that tail.
                if (first.Length > 19) first = first.Substring(0, 19);
                // GetBool accepts true, a non-zero integer, or the strings true and 1; anything
                // else means the title is not worn.
                var wearing = GetBool(it, "wearing");

                var card = new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Margin = new Thickness(0, 0, 0, 8) };
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var nameTb = new System.Windows.Controls.TextBlock { FontWeight = FontWeights.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap };
                McText.Apply(nameTb, title);
                info.Children.Add(nameTb);
                // Yields e.g. 拥有 2 次 · 最早获得 followed by the date, or just one part when the other
                // is missing; with neither part no meta line is added.
                var metaText = count > 0 ? $"拥有 {count} 次" : "";
                if (first.Length > 0) metaText = metaText.Length == 0 ? "最早获得 " + first : metaText + " · 最早获得 " + first;
                if (metaText.Length > 0) info.Children.Add(new System.Windows.Controls.TextBlock { Text = metaText, Foreground = muted, FontSize = 11, TextWrapping = TextWrapping.Wrap });
                Grid.SetColumn(info, 0);
                row.Children.Add(info);

                // The worn title gets a badge instead of a button, so it cannot be worn again from
                // this list.
                if (wearing)
                {
                    var badge = new Border { Background = (System.Windows.Media.Brush)Application.Current.TryFindResource("BorderBrush"), CornerRadius = new CornerRadius(11), Padding = new Thickness(12, 3, 12, 3), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                    badge.Child = new System.Windows.Controls.TextBlock { Text = "佩戴中", Foreground = muted, FontWeight = FontWeights.SemiBold, FontSize = 12 };
                    Grid.SetColumn(badge, 1);
                    row.Children.Add(badge);
                }
                else
                {
                    var wearBtn = new System.Windows.Controls.Button { Content = "佩戴", Style = (Style)Application.Current.TryFindResource("PrimaryButton"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                    // Each button captures its own row's title.
                    wearBtn.Click += async (_, _) => await WearTitleAsync(title);
                    wearButtons.Add(wearBtn);
                    Grid.SetColumn(wearBtn, 1);
                    row.Children.Add(wearBtn);
                }

                card.Child = row;
                vaultList.Children.Add(card);
            }

            // Applies the current flag to the new buttons: during a wear, LoadVaultAsync rebuilds
            // the rows while wearBusy is still true, and the wear's finally re-enables them.
            SetWearBusy(wearBusy);
        }

        // Asks for confirmation, posts the title to /titles/wear, updates the page badge, reloads
        // the vault, and reports when the in-game sync is deferred.
        async Task WearTitleAsync(string title)
        {
            if (MessageBox.Show(win, "免费换戴称号「" + McText.Strip(title) + "」？（不消耗喵喵币）", "确认佩戴", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            SetWearBusy(true);
            try
            {
                var root = await SendTitlesRequestAsync(HttpMethod.Post, "/titles/wear", new { title });
                var applied = true;
                // granted of false or integer 0 means the wear was stored but not yet applied in
                // game; a missing key counts as applied.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("granted", out var gEl))
                {
                    if (gEl.ValueKind == JsonValueKind.False) applied = false;
                    else if (gEl.ValueKind == JsonValueKind.Number && gEl.GetInt32() == 0) applied = false;
                }
                // Updates the shop page badge directly; the title catalog itself is not reloaded
                // here.
                McText.Apply(_myTitleBadgeText, title);
                // The reload writes its own loading or error text, so the success text is set
                // afterwards; if the reload fails, its error text is replaced by the success text.
                await LoadVaultAsync();
                statusLabel.Text = "佩戴成功。";
                if (!applied) MessageBox.Show(win, "已佩戴，游戏内同步稍后自动补发", "提示");
            }
            catch (Exception ex)
            {
                MessageBox.Show(win, $"佩戴失败：{ex.Message}", "佩戴失败");
            }
            finally { SetWearBusy(false); }
        }

        // Shows a loading text, then rebuilds the rows from the items array; a failed request
        // leaves the previous rows and shows the error in statusLabel.
        async Task LoadVaultAsync()
        {
            statusLabel.Text = "称号仓库加载中...";
            try
            {
                var root = await SendTitlesRequestAsync(HttpMethod.Get, "/titles/mine");
                var items = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("items", out var it) ? it : default;
                BuildRows(items);
            }
            catch (Exception ex)
            {
                statusLabel.Text = $"称号仓库加载失败：{ex.Message}";
            }
        }

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = "🎒 称号仓库", FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = "仓库收录你在客户端购买/佩戴过的称号；游戏内活动获得的称号请进游戏佩戴", FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        content.Children.Add(statusLabel);
        content.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 420, Content = vaultList });

        win.Content = content;
        // Started before ShowDialog blocks this method; the dialog's message loop runs the
        // continuation.
        _ = LoadVaultAsync();
        win.ShowDialog();
    }

    /// <summary>
    /// Sends one request through a new HttpClient with a 30-second timeout and the bearer token
    /// read from _api at call time, adding a JSON body only when payload is non-null. The reply is
    /// checked in order: HTTP failure, then an envelope code other than 200, then a non-object
    /// body, each throwing InvalidOperationException with the best message found. Returns the data
    /// property, or a default element when there is none.
    /// </summary>
    private async Task<JsonElement> SendTitlesRequestAsync(HttpMethod method, string path, object? payload = null)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var req = new HttpRequestMessage(method, "https://login.shop-server.example" + path);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _api.AccessToken);
        if (payload != null) req.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
        using var resp = await http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        // Parsed before the status check so an error body can still supply its message.
        var json = TryParseJsonBody(body);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}：{ExtractApiMessage(json, body)}");
        // A numeric code other than 200 is an error even with HTTP success; a missing or
        // non-numeric code is not checked.
        if (json.ValueKind == JsonValueKind.Object && json.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.Number && codeEl.GetInt32() != 200) throw new InvalidOperationException(ExtractApiMessage(json, body));
        if (json.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("服务器返回了无法解析的数据");
        return json.TryGetProperty("data", out var d) ? d : default;
    }

    /// <summary>
    /// Returns a default element (ValueKind Undefined) for empty or non-JSON bodies, e.g. an HTML
    /// error page, so callers fall into their non-object handling.
    /// </summary>
    private static JsonElement TryParseJsonBody(string body)
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<JsonElement>(body); }
        catch { return default; }
    }

    /// <summary>
    /// Prefers a string message, then a string error; otherwise it returns the raw body capped at
    /// 300 characters, so a 1,000-character page is cut to its first 300.
    /// </summary>
    private static string ExtractApiMessage(JsonElement json, string body)
    {
        try
        {
            if (json.ValueKind == JsonValueKind.Object)
            {
                if (json.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) return m.GetString() ?? body;
                if (json.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) return e.GetString() ?? body;
            }
        }
        catch { }
        return body.Length > 300 ? body[..300] : body;
    }

    private Border BuildRedeemCard()
    {
        var stack = new StackPanel();
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "💱 兑换游戏币", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        stack.Children.Add(_rateText);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(new System.Windows.Controls.TextBlock { Text = "消耗喵喵币：", VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(_redeemInput);
        row.Children.Add(_redeemPreview);
        row.Children.Add(_redeemButton);
        stack.Children.Add(row);
        return new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Margin = new Thickness(0, 0, 0, 12), Child = stack };
    }

    /// <summary>
    /// Accepts the rate as a JSON number or a numeric string; missing, zero, negative or unparsable
    /// values fall back to 1.0. Success and failure both end in UpdateRedeemPreview so the preview
    /// reflects the final _rate.
    /// </summary>
    private async Task LoadRateAsync()
    {
        try
        {
            var data = await _api.SendForDataAsync(HttpMethod.Get, "/redeem/rate");
            double rate = 1.0;
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("rate", out var r))
            {
                if (r.ValueKind == JsonValueKind.Number) rate = r.GetDouble();
                else if (r.ValueKind == JsonValueKind.String && double.TryParse(r.GetString(), out var parsed)) rate = parsed;
            }
            _rate = rate > 0 ? rate : 1.0;
            // 0.## prints at most two decimals without trailing zeros, e.g. 1.5 shows as 1.5 and
            // 2.0 as 2.
            _rateText.Text = $"汇率：1 喵喵币 = {_rate:0.##} 游戏金币";
        }
        catch (Exception ex)
        {
            _rate = 1.0;
            _rateText.Text = $"汇率获取失败（{ex.Message}），按 1 喵喵币 = 1 游戏金币 估算";
        }
        UpdateRedeemPreview();
    }

    /// <summary>
    /// Non-integers, zero and negatives clear the preview. Math.Round rounds halves to even: 3
    /// coins at rate 0.5 give 1.5 → 2, while 5 coins at 0.5 give 2.5 → 2.
    /// </summary>
    private void UpdateRedeemPreview()
    {
        if (!int.TryParse(_redeemInput.Text.Trim(), out var amount) || amount <= 0)
        {
            _redeemPreview.Text = "";
            return;
        }
        var game = Math.Round(amount * _rate);
        _redeemPreview.Text = $"≈ 可获得 {game:0.##} 游戏金币";
    }

    /// <summary>
    /// Repeats the preview's parsing and rounding so the confirmation matches what was shown. Only
    /// the integer amount is sent, so the game-coin figure in the dialogs is an estimate computed
    /// on this side.
    /// </summary>
    private async Task RedeemAsync()
    {
        if (!int.TryParse(_redeemInput.Text.Trim(), out var amount) || amount <= 0)
        {
            MessageBox.Show("请输入有效的兑换数量（正整数）。", "提示");
            return;
        }
        var game = Math.Round(amount * _rate);
        if (MessageBox.Show($"确定消耗 {amount} 喵喵币兑换约 {game:0.##} 游戏金币吗？\n金币将发放到你在服务器中的角色。", "确认兑换", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

        // Only the button is disabled; the amount was already parsed, so editing the input now
        // does not change this request.
        _redeemButton.IsEnabled = false;
        try
        {
            var res = await _api.SendForDataAsync(HttpMethod.Post, "/redeem/game-coins", new { amount });

            string remaining = "";
            if (res.ValueKind == JsonValueKind.Object)
            {
                // The first of these keys that holds a number becomes the remaining balance;
                // non-numeric values are skipped, and with no match the message omits the line.
                foreach (var key in new[] { "new_coins", "balance", "coins", "remaining", "remaining_coins" })
                {
                    if (res.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number)
                    {
                        remaining = NumberToText(v);
                        break;
                    }
                }
            }

            var msg = $"兑换成功！获得约 {game:0.##} 游戏金币。";
            if (remaining.Length > 0) msg += $"\n剩余喵喵币：{remaining}";
            MessageBox.Show(msg, "兑换成功");
            _status.Text = "兑换成功。";
            // Shown at once; RefreshBalanceAsync then overwrites it with the profile value if that
            // call succeeds.
            if (remaining.Length > 0) _balance.Text = $"余额：🪙 {remaining} 喵喵币";
            await RefreshBalanceAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"兑换失败：{ex.Message}");
        }
        finally
        {
            _redeemButton.IsEnabled = true;
        }
    }

    // ==================== 支付宝支付（扫码弹窗） ====================

    private void OpenAlipayWindow(int itemId, string itemName)
    {
        // Opens a modal payment window. CreateOrderAsync posts /pay/create, shows the QR image and
        // link, and starts a 3-second DispatcherTimer whose ticks poll /pay/status until the order
        // is paid, closed, expired, failed or unknown, or the deadline passes. All state is kept
        // in locals shared by the nested functions and handlers; closing the window stops the
        // timer and cancels requests through cts.
        var owner = Window.GetWindow(this);
        var muted = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush");

        var win = new Window
        {
            Title = "支付宝支付",
            Width = 500,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize
        };

        var qrImage = new System.Windows.Controls.Image { Width = 200, Height = 200, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Visibility = Visibility.Hidden };
        var amountLabel = new System.Windows.Controls.TextBlock { Text = "金额：-- 元", FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.DarkOrange, Margin = new Thickness(0, 0, 0, 4) };
        var orderLabel = new System.Windows.Controls.TextBlock { Foreground = muted, Margin = new Thickness(0, 0, 0, 8) };
        var linkBox = new System.Windows.Controls.TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Text = "正在创建订单...", Margin = new Thickness(0, 4, 0, 8) };
        var statusLabel = new System.Windows.Controls.TextBlock { Text = "正在创建订单...", Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        var helperLabel = new System.Windows.Controls.TextBlock { Text = "支付完成后请回到本窗口等待，支付成功会自动展示兑换码。", Foreground = muted, FontSize = 11, TextWrapping = TextWrapping.Wrap };
        var copyBtn = new System.Windows.Controls.Button { Content = "📋 复制支付链接", IsEnabled = false };
        var openBtn = new System.Windows.Controls.Button { Content = "🌐 打开支付页面", IsEnabled = false, Margin = new Thickness(8, 0, 0, 0) };
        var closeBtn = new System.Windows.Controls.Button { Content = "取消", Margin = new Thickness(8, 0, 0, 0) };
        var regenBtn = new System.Windows.Controls.Button { Content = "🔄 重新生成二维码", Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };

        // Empty until an order is created and reset by regenerate; the tick handler does nothing
        // while it is empty.
        string orderNo = "";
        string payUrl = "";
        // finished stops polling and disables copy/open; polling prevents overlapping ticks, since
        // the timer keeps ticking while a status request is awaited; inFlight counts create and
        // poll requests so regenerate cannot start during either.
        bool finished = false;
        bool polling = false;
        int inFlight = 0;
        int pollCount = 0;
        int consecutiveFailures = 0;
        // Half a minute beyond the 15 minutes the status text mentions; at a 3-second interval
        // that allows about 310 ticks before the timeout message.
        var deadline = DateTime.UtcNow.AddMinutes(15.5);
        var cts = new CancellationTokenSource();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

        // Copy and open need an idle, unfinished window with a URL; regenerate only needs no
        // request in flight, so it still works after finish.
        void UpdateButtonVisibility()
        {
            var idle = inFlight == 0 && !finished;
            copyBtn.IsEnabled = idle && payUrl.Length > 0;
            openBtn.IsEnabled = idle && payUrl.Length > 0;
            regenBtn.IsEnabled = inFlight == 0;
        }

        // Does not cancel cts, so a request already running may still complete; the finished and
        // checkingOrder checks after each await discard its result.
        void Finish()
        {
            finished = true;
            timer.Stop();
            UpdateButtonVisibility();
        }

        void OnPollFailure()
        {
            // 一次抖动不立即报错，静默继续轮询（继续计时），连续多次才提示网络问题
            consecutiveFailures++;
            // Two failed polls in a row change nothing visible; the third and every later one show
            // the count, and any successful reply resets it to 0.
            if (consecutiveFailures >= 3)
                statusLabel.Text = $"网络不稳定，正在自动重试…（连续第 {consecutiveFailures} 次查询失败）";
        }

        // 15 分钟无人支付检查：轮询 /pay/status，支付成功后展示兑换码
        timer.Tick += async (_, _) =>
        {
            // Skips the tick after finish, while a previous poll is still awaited, or before an
            // order exists.
            if (finished || polling || orderNo.Length == 0) return;
            // Captured so a reply for an order replaced by regenerate is dropped after the await.
            var checkingOrder = orderNo;
            if (DateTime.UtcNow >= deadline)
            {
                Finish();
                statusLabel.Text = "等待支付超时。若你已完成支付，兑换码会自动发放到「我的兑换码」；也可点击「🔄 重新生成二维码」重试。";
                regenBtn.Visibility = Visibility.Visible;
                return;
            }

            polling = true;
            inFlight++;
            UpdateButtonVisibility();
            try
            {
                // If this throws OperationCanceledException while cts is cancelled, the window has
                // closed and it is ignored; any other cancellation, such as the HTTP timeout, and
                // any other non-404, non-401 error count as a poll failure, but only while the
                // order is still current.
                var res = await _api.SendForDataAsync(HttpMethod.Get, "/pay/status?order_no=" + Uri.EscapeDataString(checkingOrder), null, cts.Token);
                // Window closed, polling finished, or the order regenerated during the await: the
                // reply is dropped.
                if (finished || orderNo != checkingOrder) return;
                consecutiveFailures = 0;
                // Comparison ignores case; any other value, including empty, counts as still
                // waiting and bumps the poll counter.
                var status = GetStr(res, "status", "state");
                if (status.Equals("paid", StringComparison.OrdinalIgnoreCase))
                {
                    Finish();
                    var code = GetStr(res, "code", "redeem_code", "code_text");
                    if (code.Length > 0) { try { Clipboard.SetText(code); } catch { } }
                    // Owned by win so the box stays above the payment window; the window closes
                    // only after the box is dismissed.
                    MessageBox.Show(win, code.Length == 0 ? "支付成功！兑换码生成中，请稍后在「我的兑换码」中查看。" : $"支付成功！兑换码：\n{code}\n\n（已复制到剪贴板，并放入「我的兑换码」）", "支付成功");
                    _status.Text = "支付宝支付成功。";
                    await RefreshBalanceAsync();
                    _ = LoadMyItemsAsync();
                    win.Close();
                }
                else if (status.Equals("closed", StringComparison.OrdinalIgnoreCase) || status.Equals("expired", StringComparison.OrdinalIgnoreCase))
                {
                    Finish();
                    statusLabel.Text = "订单已超时失效（超过 15 分钟未支付）。请点击「🔄 重新生成二维码」重新下单。";
                    regenBtn.Visibility = Visibility.Visible;
                }
                else if (status.Equals("failed", StringComparison.OrdinalIgnoreCase))
                {
                    Finish();
                    statusLabel.Text = "订单支付失败，未扣款。请点击「🔄 重新生成二维码」重新下单。";
                    regenBtn.Visibility = Visibility.Visible;
                }
                else
                {
                    pollCount++;
                    statusLabel.Text = $"等待扫码支付…（第 {pollCount} 次查询）";
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
            catch (OperationCanceledException) { if (finished || orderNo != checkingOrder) return; OnPollFailure(); }
            catch (ApiError ex) when (ex.Code == 404)
            {
                // An unknown order ends polling and offers regenerate, unless the reply belongs to
                // an order already replaced.
                if (finished || orderNo != checkingOrder) return;
                Finish();
                statusLabel.Text = "订单不存在或已被清理。请点击「🔄 重新生成二维码」重新下单。";
                regenBtn.Visibility = Visibility.Visible;
            }
            catch (ApiError ex) when (ex.Code == 401)
            {
                // An expired login ends polling; unlike the other end states, the regenerate
                // button is not made visible here.
                if (finished || orderNo != checkingOrder) return;
                Finish();
                statusLabel.Text = "登录已失效，请重新登录后重新发起支付。";
            }
            catch (Exception) { if (finished || orderNo != checkingOrder) return; OnPollFailure(); }
            finally
            {
                // Also runs for the early returns inside the try, so polling and inFlight are
                // restored on every path.
                polling = false;
                inFlight--;
                UpdateButtonVisibility();
            }
        };

        // Stops the timer and cancels cts, so requests given cts.Token end in cancellation, which
        // both request handlers swallow.
        win.Closed += (_, _) =>
        {
            finished = true;
            timer.Stop();
            cts.Cancel();
        };

        // Posts the item id and fills the amount, order number, QR and link from the reply, trying
        // several key names for each. Polling starts whenever an order number came back, even
        // without a payment URL.
        async Task CreateOrderAsync()
        {
            inFlight++;
            UpdateButtonVisibility();
            try
            {
                var res = await _api.SendForDataAsync(HttpMethod.Post, "/pay/create", new { item_id = itemId }, cts.Token);
                // A window closed during the request leaves finished true; the reply is ignored
                // and the timer never starts.
                if (finished) return;
                orderNo = GetStr(res, "order_no");
                var amount = GetStr(res, "amount_yuan", "amount");
                if (amount.Length > 0) amountLabel.Text = "金额：" + amount + " 元";
                if (orderNo.Length > 0) orderLabel.Text = "订单号：" + orderNo;
                // The first present of qr_code, qr_url and pay_url is both encoded into the QR
                // image and shown as text.
                payUrl = GetStr(res, "qr_code", "qr_url", "pay_url");
                if (payUrl.Length > 0)
                {
                    ShowQrCode(qrImage, payUrl);
                    linkBox.Text = payUrl;
                    statusLabel.Text = "请用支付宝扫码，或复制/打开下方链接完成支付（15 分钟内有效）。";
                }
                else
                {
                    statusLabel.Text = "未获取到支付链接，请点击「🔄 重新生成二维码」重试。";
                    regenBtn.Visibility = Visibility.Visible;
                }
                if (orderNo.Length > 0 && !finished)
                {
                    pollCount = 0;
                    consecutiveFailures = 0;
                    timer.Start();
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
            catch (ApiError ex) when (ex.Code == 503 && ex.Message.Contains("支付未配置"))
            {
                // A 503 whose message contains the not-configured text gets this dedicated hint;
                // other 503s fall to the generic handler.
                statusLabel.Text = "支付渠道未配置，请联系站长使用爱发电兑换。";
                regenBtn.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                statusLabel.Text = $"创建订单失败：{ex.Message}。请点击「🔄 重新生成二维码」重试。";
                regenBtn.Visibility = Visibility.Visible;
            }
            finally
            {
                inFlight--;
                UpdateButtonVisibility();
            }
        }

        // ---- 重新生成二维码：废弃旧订单，重新下单 ----
        regenBtn.Click += async (_, _) =>
        {
            // Ignored while a create or poll request runs, so two orders are never created at once
            // from this window.
            if (inFlight > 0) return;
            // Resetting finished, the counters and the deadline lets the tick handler treat the
            // new order as a fresh one with another 15.5 minutes.
            timer.Stop();
            finished = false;
            orderNo = "";
            payUrl = "";
            pollCount = 0;
            consecutiveFailures = 0;
            deadline = DateTime.UtcNow.AddMinutes(15.5);
            regenBtn.Visibility = Visibility.Collapsed;
            qrImage.Visibility = Visibility.Hidden;
            amountLabel.Text = "金额：-- 元";
            orderLabel.Text = "";
            linkBox.Text = "正在重新生成二维码...";
            statusLabel.Text = "正在重新生成二维码...";
            await CreateOrderAsync();
        };

        // ---- 复制支付链接 ----
        copyBtn.Click += (_, _) =>
        {
            // Nothing to copy before an order URL exists; a clipboard failure is ignored and the
            // status keeps its text.
            if (payUrl.Length == 0) return;
            try { Clipboard.SetText(payUrl); statusLabel.Text = "已复制支付链接，请在支付宝中打开并完成支付，然后回到本窗口等待。"; }
            catch { }
        };

        // ---- 打开支付页面 ----
        openBtn.Click += (_, _) => BrowserService.OpenUrl(payUrl);

        closeBtn.Click += (_, _) => win.Close();

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        buttons.Children.Add(copyBtn);
        buttons.Children.Add(openBtn);
        buttons.Children.Add(regenBtn);
        buttons.Children.Add(closeBtn);

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = "购买：" + itemName, FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) });
        content.Children.Add(qrImage);
        content.Children.Add(amountLabel);
        content.Children.Add(orderLabel);
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = "支付链接：", Foreground = muted, Margin = new Thickness(0, 0, 0, 2) });
        content.Children.Add(linkBox);
        content.Children.Add(statusLabel);
        content.Children.Add(helperLabel);
        content.Children.Add(buttons);

        win.Content = content;
        // Order creation starts before ShowDialog blocks; its continuations run on the dialog's
        // message loop.
        _ = CreateOrderAsync();
        win.ShowDialog();
    }

    /// <summary>
    /// Turns the content into a PNG via QrCodeService.GeneratePng and loads it into a frozen
    /// bitmap. OnLoad caching reads the whole stream during EndInit, so disposing the MemoryStream
    /// when the method returns leaves the image usable. Any failure collapses the image control.
    /// </summary>
    private static void ShowQrCode(System.Windows.Controls.Image target, string content)
    {
        try
        {
            var png = QrCodeService.GeneratePng(content, 8);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            using var ms = new System.IO.MemoryStream(png);
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze();
            target.Source = image;
            target.Visibility = Visibility.Visible;
        }
        catch
        {
            target.Visibility = Visibility.Collapsed;
        }
    }

    // ==================== 爱发电兑换 ====================

    private void OpenAfdianDialog()
    {
        // Modal dialog for claiming an order placed on an external site: link buttons open the
        // product pages, and the typed order number is posted to a status or a claim endpoint.
        // inFlight disables both action buttons while either request runs; a successful claim
        // reloads the redeem codes and closes the window.
        var owner = Window.GetWindow(this);
        var muted = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush");

        var win = new Window
        {
            Title = "爱发电兑换",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize
        };

        // 两个爱发电商品页
        var links = new[]
        {
            ("🛒 前往爱发电购买（商品页 1）", "https://ifdian.net/item/00000000000000000000000000000001"),
            ("🛒 前往爱发电购买（商品页 2）", "https://afdian.com/p/00000000000000000000000000000002"),
        };

        var hint = new System.Windows.Controls.TextBlock { Text = "① 点击下方链接在爱发电下单  ② 复制订单号（爱发电订单详情页可查）  ③ 在此处兑换领取", FontSize = 12, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };

        var linkRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        // Deconstructs each (label, url) pair; each button captures its own url.
        foreach (var (label, url) in links)
        {
            var b = new System.Windows.Controls.Button { Content = label, Style = (Style)Application.Current.TryFindResource("PrimaryButton"), Margin = new Thickness(0, 0, 10, 0) };
            b.Click += (_, _) => BrowserService.OpenUrl(url);
            linkRow.Children.Add(b);
        }

        var orderLabel = new System.Windows.Controls.TextBlock { Text = "爱发电订单号（out_trade_no）：", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        var input = new System.Windows.Controls.TextBox { Margin = new Thickness(0, 4, 0, 12) };
        var checkBtn = new System.Windows.Controls.Button { Content = "🔍 查询状态" };
        var claimBtn = new System.Windows.Controls.Button { Content = "⚡ 兑换", Style = (Style)Application.Current.TryFindResource("PrimaryButton"), Margin = new Thickness(8, 0, 0, 0) };
        var closeBtn = new System.Windows.Controls.Button { Content = "取消", Margin = new Thickness(8, 0, 0, 0) };

        int inFlight = 0;
        void SetButtonsEnabled()
        {
            var enabled = inFlight == 0;
            checkBtn.IsEnabled = enabled;
            claimBtn.IsEnabled = enabled;
        }

        // Trims the input and rejects an empty value with a message, so neither request is sent
        // without an order number.
        bool TryGetOrderNo(out string orderNo)
        {
            orderNo = input.Text.Trim();
            if (orderNo.Length == 0) { MessageBox.Show(win, "请输入爱发电订单号。", "提示"); return false; }
            return true;
        }

        async Task CheckStatusAsync()
        {
            if (!TryGetOrderNo(out var orderNo)) return;
            inFlight++;
            SetButtonsEnabled();
            try
            {
                var res = await _api.SendForDataAsync(HttpMethod.Post, "/afdian/status", new { out_trade_no = orderNo });
                // Missing paid or claimed count as false, so a reply without them reads as unpaid.
                var paid = GetBool(res, "paid");
                var claimed = GetBool(res, "claimed");
                var code = GetStr(res, "code");
                var message = GetStr(res, "message");
                // Unpaid is checked first, then claimed. For a claimed order a code means it went
                // to this account; otherwise the server message, or a fallback text when that is
                // empty, is shown.
                if (!paid) MessageBox.Show(win, "该订单未支付。", "订单状态");
                else if (claimed) MessageBox.Show(win, code.Length > 0 ? $"该订单已发放到你的账号，兑换码：\n{code}" : string.IsNullOrEmpty(message) ? "该订单已发放给其他用户。" : message, "订单状态");
                else MessageBox.Show(win, "已支付但未发放，可以点击「兑换」领取。", "订单状态");
            }
            catch (Exception ex)
            {
                MessageBox.Show(win, $"查询失败：{ex.Message}", "订单状态");
            }
            finally
            {
                inFlight--;
                SetButtonsEnabled();
            }
        }

        async Task ClaimAsync()
        {
            if (!TryGetOrderNo(out var orderNo)) return;
            inFlight++;
            SetButtonsEnabled();
            try
            {
                var res = await _api.SendForDataAsync(HttpMethod.Post, "/afdian/claim", new { out_trade_no = orderNo });
                // Tries the same three code keys as the other purchase paths; success without a
                // code still closes the window and points to the redeem-code list.
                var code = GetStr(res, "code", "redeem_code", "code_text");
                if (code.Length > 0) { try { Clipboard.SetText(code); } catch { } }
                MessageBox.Show(win, code.Length == 0 ? "兑换成功！请稍后在「我的兑换码」中查看。" : $"兑换成功！YSM 皮肤兑换码：\n{code}\n\n（已复制到剪贴板，并放入「我的兑换码」）", "兑换成功");
                _status.Text = "爱发电兑换成功。";
                _ = LoadMyItemsAsync();
                win.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(win, $"兑换失败：{ex.Message}", "提示");
            }
            finally
            {
                inFlight--;
                SetButtonsEnabled();
            }
        }

        checkBtn.Click += async (_, _) => await CheckStatusAsync();
        claimBtn.Click += async (_, _) => await ClaimAsync();
        closeBtn.Click += (_, _) => win.Close();

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        buttons.Children.Add(checkBtn);
        buttons.Children.Add(claimBtn);
        buttons.Children.Add(closeBtn);

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = "💜 爱发电兑换（购买 YSM 皮肤 / 商品兑换码）", FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
        content.Children.Add(hint);
        content.Children.Add(linkRow);
        content.Children.Add(orderLabel);
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = "提示：下单时若在备注里填了你的用户名，系统会在订单确认后自动发放，无需手动兑换。", FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        content.Children.Add(input);
        content.Children.Add(buttons);

        win.Content = content;
        win.ShowDialog();
    }

    /// <summary>
    /// The list scrolls within 180 pixels so a long code history does not push the item list down
    /// the tab.
    /// </summary>
    private Border BuildMyItemsCard()
    {
        var stack = new StackPanel();
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        header.Children.Add(new System.Windows.Controls.TextBlock { Text = "🎟️ 我的兑换码", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        var refreshBtn = new System.Windows.Controls.Button { Content = "🔄 刷新", Margin = new Thickness(12, 0, 0, 0) };
        refreshBtn.Click += (_, _) => _ = LoadMyItemsAsync();
        header.Children.Add(refreshBtn);
        stack.Children.Add(header);
        _myItemsList.Children.Add(new System.Windows.Controls.TextBlock { Text = "加载中...", Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush") });
        stack.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 180, Content = _myItemsList });
        return new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Margin = new Thickness(0, 0, 0, 12), Child = stack };
    }

    /// <summary>
    /// Called after each successful purchase, payment and claim and from the refresh button; every
    /// call replaces the whole list, so overlapping calls end with whichever finishes last.
    /// </summary>
    private async Task LoadMyItemsAsync()
    {
        try
        {
            var root = await _api.SendForDataAsync(HttpMethod.Get, "/user/items");
            var items = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("items", out var it) ? it : default;
            await Dispatcher.InvokeAsync(() => RenderMyItems(items));
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                _myItemsList.Children.Clear();
                _myItemsList.Children.Add(new System.Windows.Controls.TextBlock { Text = "兑换码加载失败：" + ex.Message, Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap });
            });
        }
    }

    /// <summary>
    /// Each row shows the code, or a placeholder when absent, above a meta line joined with " · "
    /// from name, status and time, where empty name and time are skipped and status is always
    /// included.
    /// </summary>
    private void RenderMyItems(JsonElement items)
    {
        _myItemsList.Children.Clear();
        var muted = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush");
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
        {
            _myItemsList.Children.Add(new System.Windows.Controls.TextBlock { Text = "暂无兑换码记录", Foreground = muted });
            return;
        }

        foreach (var it in items.EnumerateArray())
        {
            var code = GetStr(it, "code", "redeem_code", "code_text");
            var itemName = GetStr(it, "item_name", "item", "name", "title");
            var statusRaw = GetStr(it, "status", "state");
            // Only used, compared without case, maps to 已使用; every other value, including empty,
            // shows 未使用.
            var status = statusRaw.Equals("used", StringComparison.OrdinalIgnoreCase) ? "已使用" : "未使用";
            // Five key names are tried in order for the time; the first string or number wins.
            var created = GetStr(it, "created_at", "created_time", "created", "time", "buy_time");

            var metaParts = new List<string>();
            if (!string.IsNullOrEmpty(itemName)) metaParts.Add(itemName);
            metaParts.Add(status);
            if (!string.IsNullOrEmpty(created)) metaParts.Add(created);

            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(new System.Windows.Controls.TextBlock { Text = string.IsNullOrEmpty(code) ? "（无兑换码）" : code, FontWeight = FontWeights.Bold });
            left.Children.Add(new System.Windows.Controls.TextBlock { Text = string.Join(" · ", metaParts), Foreground = muted, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(left, 0);
            row.Children.Add(left);

            // The code travels in Tag and is read back at click time; an empty code shows the
            // no-code message instead of copying.
            var copy = new System.Windows.Controls.Button { Content = "复制", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Tag = code };
            copy.Click += (_, _) =>
            {
                var c = copy.Tag as string ?? "";
                if (string.IsNullOrEmpty(c)) { MessageBox.Show("该记录没有可复制的兑换码。", "提示"); return; }
                try { Clipboard.SetText(c); _status.Text = "兑换码已复制到剪贴板。"; } catch { }
            };
            Grid.SetColumn(copy, 1);
            row.Children.Add(copy);

            _myItemsList.Children.Add(row);
        }
    }

    /// <summary>
    /// Returns the first key that is present and holds a string or number, numbers as raw JSON
    /// text, e.g. {"order_no": 123} gives "123". A key holding null, a bool or an object is skipped
    /// in favour of the next key; a non-object element or no match gives an empty string.
    /// </summary>
    private static string GetStr(JsonElement obj, params string[] keys)
    {
        if (obj.ValueKind != JsonValueKind.Object) return "";
        foreach (var k in keys)
        {
            if (obj.TryGetProperty(k, out var v))
            {
                if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
                if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
            }
        }
        return "";
    }

    /// <summary>
    /// true, a non-zero Int32 and the strings "true"/"1" give true. Examples: "True" parses as
    /// true, "1" fails bool.TryParse and then equals "1", "yes" gives false, 2 gives true, and 1.5
    /// fails TryGetInt32 and gives false.
    /// </summary>
    private static bool GetBool(JsonElement obj, string key)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(key, out var v)) return false;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => v.TryGetInt32(out var i) && i != 0,
            JsonValueKind.String => v.GetString() is var s && (!bool.TryParse(s, out var b) ? s == "1" : b),
            _ => false
        };
    }

    /// <summary>
    /// Whole numbers come back without decimals, e.g. 120 → "120"; 12.5 makes GetInt64 throw, so
    /// the raw text "12.5" is returned.
    /// </summary>
    private static string NumberToText(JsonElement v)
    {
        try { return v.GetInt64().ToString(); }
        catch { return v.GetRawText(); }
    }

    /// <summary>
    /// Returns 0 for a non-object element, a missing property or a non-numeric value; an exception
    /// while reading also yields 0.
    /// </summary>
    private static double GetDbl(JsonElement e, string prop)
    {
        try { return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var x) && x.ValueKind == JsonValueKind.Number ? x.GetDouble() : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Search and sort re-render from _marketItems without any request; only the refresh button and
    /// the initial call load data. The initial LoadMarketAsync starts while the page is being
    /// constructed, before the tab is ever shown.
    /// </summary>
    private System.Windows.UIElement BuildMarketTab()
    {
        var muted = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush");
        var root = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

        // 搜索排序
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        _marketSearch.Style = (Style)Application.Current.TryFindResource("TextInput");
        _marketSearch.TextChanged += (_, _) => RenderMarketList();
        bar.Children.Add(_marketSearch);
        // Order matters: RenderMarketList switches on SelectedIndex, so these entries must stay at
        // the positions its cases 1–4 expect.
        _marketSort.Items.Add("按涨跌排序");
        _marketSort.Items.Add("涨幅优先");
        _marketSort.Items.Add("跌幅优先");
        _marketSort.Items.Add("价格从高到低");
        _marketSort.Items.Add("成交最活跃");
        // Set before SelectionChanged is attached, so no render runs before data exists and the
        // loading line added below is not preceded by an empty-data notice.
        _marketSort.SelectedIndex = 0;
        _marketSort.SelectionChanged += (_, _) => RenderMarketList();
        bar.Children.Add(_marketSort);
        var refresh = new System.Windows.Controls.Button { Content = "🔄 刷新", Style = (Style)Application.Current.TryFindResource("GhostIconButton"), Margin = new Thickness(10, 0, 0, 0) };
        refresh.Click += (_, _) => _ = LoadMarketAsync();
        bar.Children.Add(refresh);
        _marketStatus.VerticalAlignment = VerticalAlignment.Center;
        _marketStatus.Margin = new Thickness(12, 0, 0, 0);
        bar.Children.Add(_marketStatus);
        root.Children.Add(bar);

        root.Children.Add(new System.Windows.Controls.TextBlock { Text = "数据实时同步自服务器经济系统（market.shop-server.example）；买入 = 你从市场购买的单价，卖出 = 你向市场出售的单价。点击物品查看价格走势。", FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        _marketList.Children.Add(new System.Windows.Controls.TextBlock { Text = "加载中...", Foreground = muted });
        var listHost = new Border { Style = (Style)Application.Current.TryFindResource("CardBorder"), Padding = new Thickness(12), Child = new ScrollViewer { MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _marketList } };
        root.Children.Add(listHost);

        _ = LoadMarketAsync();
        return root;
    }

    /// <summary>
    /// Fetches the market preview with its own 20-second HttpClient and no authorization header,
    /// requires an envelope code of 200, and maps each item with fallback key names. A missing
    /// code, data or items property makes GetProperty throw into the catch, which replaces the list
    /// with an error line.
    /// </summary>
    private async Task LoadMarketAsync()
    {
        // Returns without work while another load runs; finally clears the flag on every path.
        if (_marketBusy) return;
        _marketBusy = true;
        _marketStatus.Text = "加载行情...";
        try
        {
            string body;
            using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) })
            using (var req = new System.Net.Http.HttpRequestMessage(HttpMethod.Get, "https://login.shop-server.example/market/preview"))
                body = await (await http.SendAsync(req)).Content.ReadAsStringAsync();
            var doc = System.Text.Json.JsonDocument.Parse(body);
            var code = doc.RootElement.GetProperty("code").GetInt32();
            if (code != 200) throw new Exception("市场数据不可用");
            var items = doc.RootElement.GetProperty("data").GetProperty("items");

            var list = new List<MarketItem>();
            foreach (var x in items.EnumerateArray())
            {
                // Missing numbers become 0 via GetDbl, and the cast truncates ops, e.g. 12.9
                // becomes 12.
                list.Add(new MarketItem(
                    Id: GetStr(x, "id", "identifier"), Name: GetStr(x, "name", "title"), NameEn: GetStr(x, "name_en", "en"),
                    Price: GetDbl(x, "price"), Buy: GetDbl(x, "buy"), Sell: GetDbl(x, "sell"),
                    Change: GetDbl(x, "change"), Ops: (int)GetDbl(x, "ops"), IconB64: GetStr(x, "icon_b64", "icon")));
            }
            // Replaced only after the whole reply parsed, so a failed load keeps the previous
            // items for search and sort.
            _marketItems.Clear();
            _marketItems.AddRange(list);
            await Dispatcher.InvokeAsync(() =>
            {
                // The status counts items that carry an inline base64 icon and gives the encoded
                // length of the first such icon.
                var withIcon = list.Count(m => !string.IsNullOrEmpty(m.IconB64));
                var sample = list.FirstOrDefault(m => !string.IsNullOrEmpty(m.IconB64));
                _marketStatus.Text = $"共 {list.Count} 种物品 · 每分钟自动同步 · 图标 {withIcon}/{list.Count}" +
                    (sample == null ? "" : $" · 样本B64 {sample.IconB64.Length}B");
                RenderMarketList();
            });
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                _marketStatus.Text = "";
                _marketList.Children.Clear();
                _marketList.Children.Add(new System.Windows.Controls.TextBlock { Text = "市场行情暂时不可用（" + ex.Message + "）。主服在线时自动恢复，也可稍后点「刷新」。", Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap });
            });
        }
        finally { _marketBusy = false; }
    }

    /// <summary>
    /// Filters by a case-insensitive substring match on name, English name or id, then orders by
    /// the selected criterion; any index outside 1–4 orders by name. ToList runs the query once so
    /// the emptiness check and the loop do not evaluate it twice.
    /// </summary>
    private void RenderMarketList()
    {
        _marketList.Children.Clear();
        var keyword = _marketSearch.Text.Trim();
        IEnumerable<MarketItem> filtered = _marketItems;
        if (keyword.Length > 0)
            filtered = filtered.Where(m =>
                m.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                m.NameEn.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                m.Id.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        var sortList = _marketSort.SelectedIndex switch
        {
            1 => filtered.OrderByDescending(m => m.Change),      // 涨幅优先
            2 => filtered.OrderBy(m => m.Change),                // 跌幅优先
            3 => filtered.OrderByDescending(m => m.Price),       // 价格
            4 => filtered.OrderByDescending(m => m.Ops),         // 活跃
            _ => filtered.OrderBy(m => m.Name)                   // A-Z
        };
        filtered = sortList.ToList();
        // Distinguishes having no data at all from a filter that matches nothing.
        if (!filtered.Any())
        {
            _marketList.Children.Add(new System.Windows.Controls.TextBlock { Text = _marketItems.Count == 0 ? "暂无行情数据" : "没有匹配的物品", Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush") });
            return;
        }
        var muted = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush");
        foreach (var m in filtered)
        {
            // Rises are red, falls green and zero muted; the text has one decimal with an explicit
            // plus, e.g. 3.14 → +3.1%, -0.5 → -0.5%, 0 → 0.0%.
            var up = m.Change > 0 ? System.Windows.Media.Brushes.IndianRed : m.Change < 0 ? System.Windows.Media.Brushes.SeaGreen : muted;
            var chgText = (m.Change > 0 ? "+" : "") + m.Change.ToString("F1") + "%";

            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 4),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            row.MouseEnter += (_, _) => row.Background = (System.Windows.Media.Brush)Application.Current.TryFindResource("PrimarySoftBrush");
            row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new System.Windows.Controls.Image { Width = 26, Height = 26, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            // Invalid base64 or undecodable image data leaves the icon empty without affecting the
            // rest of the row.
            if (!string.IsNullOrEmpty(m.IconB64)) { try { icon.Source = ToMarketBitmap(Convert.FromBase64String(m.IconB64)); } catch { } }
            Grid.SetColumn(icon, 0);
            g.Children.Add(icon);

            var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            namePanel.Children.Add(new System.Windows.Controls.TextBlock { Text = m.Name, FontWeight = FontWeights.SemiBold, FontSize = 13 });
            namePanel.Children.Add(new System.Windows.Controls.TextBlock { Text = m.NameEn, FontSize = 10, Foreground = muted });
            Grid.SetColumn(namePanel, 1);
            g.Children.Add(namePanel);

            var pricePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            pricePanel.Children.Add(new System.Windows.Controls.TextBlock { Text = $"现价 {m.Price:F3}", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            pricePanel.Children.Add(new System.Windows.Controls.TextBlock { Text = $"  买 {m.Buy:F3}", FontSize = 11, Foreground = muted, VerticalAlignment = VerticalAlignment.Center });
            pricePanel.Children.Add(new System.Windows.Controls.TextBlock { Text = $"  卖 {m.Sell:F3}", FontSize = 11, Foreground = muted, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(pricePanel, 2);
            g.Children.Add(pricePanel);

            var chgPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            chgPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = chgText, FontWeight = FontWeights.Bold, Foreground = up, TextAlignment = TextAlignment.Right });
            chgPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = $"成交 {m.Ops}", FontSize = 10, Foreground = muted, TextAlignment = TextAlignment.Right });
            Grid.SetColumn(chgPanel, 3);
            g.Children.Add(chgPanel);

            row.Child = g;
            // foreach gives each iteration its own m, so every row opens the chart for its own
            // item.
            row.MouseLeftButtonUp += (_, _) => ShowMarketChart(m);
            _marketList.Children.Add(row);
        }
    }

    /// <summary>
    /// Checks _mktIconCache first and decodes cached bytes at once; otherwise it downloads through
    /// _api.GetImageBytesAsync, caches non-empty results and sets the image on the UI thread. As an
    /// async void method it cannot pass errors to a caller, so every exception is swallowed and the
    /// image keeps its current source.
    /// </summary>
    private async void LoadMarketIcon(string id, string url, System.Windows.Controls.Image target)
    {
        try
        {
            if (_mktIconCache.TryGetValue(id, out var cached)) { target.Source = ToMarketBitmap(cached); return; }
            var bytes = await _api.GetImageBytesAsync(url);
            if (bytes == null || bytes.Length == 0) return;
            _mktIconCache[id] = bytes;
            await Dispatcher.InvokeAsync(() => { target.Source = ToMarketBitmap(bytes); });
        }
        catch { }
    }

    /// <summary>
    /// Decodes at 52 pixels wide, twice the 26-pixel display size, with the height scaled to keep
    /// the aspect ratio; OnLoad lets the stream be disposed on return, and Freeze makes the bitmap
    /// usable from any thread.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage ToMarketBitmap(byte[] bytes)
    {
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        using var ms = new System.IO.MemoryStream(bytes);
        bitmap.BeginInit();
        bitmap.StreamSource = ms;
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = 52;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Modal window that fetches the item's history once it has loaded and draws the values as a
    /// polyline on a 460×200 canvas, with labels for the highest and lowest value. Fewer than two
    /// numeric points show a notice instead of a chart; a failed request leaves the status line
    /// showing the error.
    /// </summary>
    private void ShowMarketChart(MarketItem item)
    {
        var owner = Window.GetWindow(this);
        var win = new Window { Title = "📈 " + item.Name + " · 价格走势", Width = 520, Height = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner, ResizeMode = ResizeMode.NoResize };
        var status = new System.Windows.Controls.TextBlock { Text = "加载走势数据...", Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        var canvas = new System.Windows.Controls.Canvas { Width = 460, Height = 200 };
        canvas.Background = (System.Windows.Media.Brush)Application.Current.TryFindResource("SurfaceBrush");
        var summary = new System.Windows.Controls.TextBlock { FontSize = 12, Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("MutedBrush"), Margin = new Thickness(0, 8, 0, 0), TextAlignment = TextAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = $"{item.Name}（{item.NameEn}）· 现价 {item.Price:F3}", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        content.Children.Add(canvas);
        content.Children.Add(summary);
        content.Children.Add(status);
        win.Content = content;

        var chartColors = new[]
        {
            (Name: "line", Color: (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4a8af0")),
            (Name: "text", Color: (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#9db0d4"))
        };

        // Loading starts on Loaded, so the request runs only once the window is shown and
        // ShowDialog's message loop is running.
        async void OnLoaded(object? a, RoutedEventArgs b) => await LoadHistoryAsync();

        void DrawYLabel(double val, double yPos, string label, double h)
        {
            canvas.Children.Add(new System.Windows.Controls.TextBlock { Text = $"{label} {val:F3}", FontSize = 10, Foreground = new System.Windows.Media.SolidColorBrush(chartColors[1].Color) });
            var labelBlock = canvas.Children[^1];
            // Clamp keeps labels inside the canvas: with h = 200 the top limit is 0 and the bottom
            // limit 184, so a label for y = 12 sits at top 4 and one for y = 180 at top 172.
            System.Windows.Controls.Canvas.SetTop(labelBlock, Math.Clamp(yPos - 8, 0, h - 16));
            System.Windows.Controls.Canvas.SetLeft(labelBlock, 6);
        }

        void DrawChart(List<double> values)
        {
            status.Visibility = Visibility.Collapsed;
            // A single point cannot be placed, because x divides by values.Count - 1.
            if (values.Count < 2) { summary.Text = "该物品暂无足够的历史数据。"; return; }
            var min = values.Min(); var max = values.Max();
            // A flat series gets a range of 1 around its value so the y formula never divides by
            // zero; the line then sits at y = 12 + 176 × 0.5 = 100 for h = 200.
            if (max - min < 1e-9) { min -= 0.5; max += 0.5; }
            var w = canvas.Width;
            var h = canvas.Height;

            var line = new System.Windows.Shapes.Polyline { Stroke = new System.Windows.Media.SolidColorBrush(chartColors[0].Color), StrokeThickness = 2, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round };
            for (int i = 0; i < values.Count; i++)
            {
                // x spreads points evenly from 10 to w - 10: with 5 points and w = 460, point 2
                // sits at 10 + 440 × 2 / 4 = 230. y maps min to 188 and max to 12 for h = 200, so
                // higher prices draw higher.
                var x = 10 + (w - 20) * i / (values.Count - 1);
                var y = 12 + (h - 24) * (1 - (values[i] - min) / (max - min));
                line.Points.Add(new System.Windows.Point(x, y));
            }
            canvas.Children.Add(line);
            // The labels use the actual extremes of values, while the summary range uses min and
            // max, which differ from them by 0.5 on each side for a flat series.
            DrawYLabel(values.Max(), 12, "最高", h);
            DrawYLabel(values.Min(), h - 20, "最低", h);
            summary.Text = $"样本 {values.Count} 点 · 最新 {values[^1]:F3} · 区间 {min:F3} ~ {max:F3}（价格单位：喵喵币）";
        }

        async Task LoadHistoryAsync()
        {
            try
            {
                string body;
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                    body = await http.GetStringAsync("https://login.shop-server.example/market/history/" + Uri.EscapeDataString(item.Id));
                // A missing data or points property throws into the catch; points without a
                // numeric value are skipped, so a list of nulls ends in the not-enough-data
                // notice.
                var doc = System.Text.Json.JsonDocument.Parse(body);
                var points = doc.RootElement.GetProperty("data").GetProperty("points");
                var values = new List<double>();
                foreach (var p in points.EnumerateArray())
                    if (p.TryGetProperty("value", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number)
                        values.Add(v.GetDouble());
                await Dispatcher.InvokeAsync(() => DrawChart(values));
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => { status.Text = "走势加载失败：" + ex.Message; });
            }
        }

        win.Loaded += OnLoaded;
        win.ShowDialog();
    }
}
