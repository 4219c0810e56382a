/*
 * Builds a WPF page with three server-fed areas: pack downloads (direct files from a pack-files
 * endpoint plus two share-link cards), an incremental sync list driven by a manifest, and a
 * clickable list of mod entries. The constructor starts four independent loads, and each one hands
 * its result to the UI thread through Dispatcher.InvokeAsync. Syncing rests on shared state:
 * _modsDir (saved as last_mods_dir), _localSha (file name to SHA-256, filled by ScanLocal) and
 * _owned (files the updater placed, each with a baseline hash and group, persisted through
 * SessionStore). StatusOf combines the three to classify each manifest entry; RebuildModList
 * renders the result, SyncSelected and DownloadOneFileAsync download files and update tracking,
 * and CleanupRemoved moves tracked files that left the manifest into backup folders. Busy flags
 * and cancellation sources allow only one pack download and one sync at a time.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ModUpdater2.Models;
using ModUpdater2.Services;

namespace ModUpdater2.Pages;

/// <summary>下载中心：整合包直链与网盘入口、增量模组同步、模组百科。</summary>
public partial class DownloadCenterPage : System.Windows.Controls.UserControl
{
    // 静态入口默认值，服务端未给出对应链接时兜底
    private static readonly Dictionary<string, PackLink> DefaultLinks = new()
    {
        ["pan_123"] = new PackLink { Url = "https://share.123pan.example/s/EXAMPLE-SHARE?pwd=XXXX", Code = "XXXX", Label = "123 云盘" },
        ["pan_quark"] = new PackLink { Url = "https://pan.quark.example/s/EXAMPLE-SHARE?pwd=YYYY", Code = "YYYY", Label = "夸克网盘" },
    };

    private readonly ApiClientService _api;
    private readonly string _username;
    private readonly SessionStore.SessionData _session;

    /// <summary>
    /// Replaced as a whole by LoadPackLinksAsync. It starts empty, so a BuildMethodCards call that
    /// runs before the server answers, such as the one from LoadManifestAsync, falls back to
    /// DefaultLinks.
    /// </summary>
    private PackLinksData _pack = new();
    /// <summary>
    /// Stays empty until LoadManifestAsync succeeds, and a failed reload keeps the previous value;
    /// CleanupRemoved refuses to run while it has no files and no removed entries.
    /// </summary>
    private ManifestData _manifest = new();
    /// <summary>
    /// File name to tracking entry. It is reassigned after every sync, and CleanupRemoved reloads
    /// it from disk to throw away in-memory changes when the user declines the move.
    /// </summary>
    private Dictionary<string, SessionStore.OwnedEntry> _owned = new();
    private readonly Dictionary<string, string> _localSha = new();          // readonly：只清空，禁止整体替换
    private string _modsDir = "";
    /// <summary>
    /// Stays false until the first ScanLocal. Until then StatusOf returns "unscanned" for every
    /// entry, so no checkbox starts checked.
    /// </summary>
    private bool _scanned;
    /// <summary>
    /// Belongs to the manifest sync; null before the first sync, so CancelSync is a no-op until
    /// then.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _syncBusy;
    private bool _packBusy;                   // 整合包直链下载是否进行中
    private bool _cleanupBusy;
    /// <summary>
    /// Non-null only while a direct pack download runs; the finally block in DownloadPackAsync
    /// clears it, so CancelPackDirectDownload does nothing when idle.
    /// </summary>
    private CancellationTokenSource? _packDirectCts;

    private const string CardFooterNote = "整合包已包含全部模组；之后的模组更新用「📦 增量模组」页";

    public DownloadCenterPage(ApiClientService api, string username)
    {
        // Controls must exist before RestoreLastModsDir writes ModsDirText and before any load
        // fills its panel.
        InitializeComponent();
        _api = api;
        _username = username;
        // Session and tracking data are read synchronously, so _owned is ready before any scan or
        // status check.
        _session = SessionStore.LoadSession();
        _owned = SessionStore.LoadOwned();
        // Runs before the network loads so that _modsDir is already set when the manifest arrives;
        // its scan is deferred.
        RestoreLastModsDir();
        // 整合包区独立加载，不依赖 packlinks
        LoadPackFilesAsync();
        // Neither these loads nor the one above are awaited, so they run concurrently and finish
        // in any order; each catches its own failures and reports them in its own area.
        LoadPackLinksAsync();
        LoadManifestAsync();
        LoadWikiAsync();
    }

    /// <summary>启动时恢复上次选的 mods 目录并自动扫描（玩家选过一次即可，免每次重选）。</summary>
    private void RestoreLastModsDir()
    {
        try
        {
            // A missing key just returns; stored values are turned into a string with ToString, so
            // a null value becomes "" and is rejected below.
            if (!SessionStore.LoadSettings().TryGetValue("last_mods_dir", out var d)) return;
            var dir = d?.ToString() ?? "";
            // A folder that was deleted or renamed since last time is ignored, and the page waits
            // for the user to pick a new one.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            _modsDir = dir;
            ModsDirText.Text = $"本地模组目录：{dir}（已自动恢复，后台扫描中...）";
            // The delay runs on a pool thread, and ScanLocal is then marshalled back through the
            // Dispatcher because it touches controls.
            _ = Task.Run(async () =>
            {
                await Task.Delay(300);   // 让出主线程先完成首屏布局
                await Dispatcher.InvokeAsync(ScanLocal);
            });
        }
        catch { }
    }

    // =================== 入口与方式（pack-links 驱动） ===================

    private async Task LoadPackLinksAsync()
    {
        // On any failure the page falls back to an empty PackLinksData, so the cards still render
        // from DefaultLinks and the version line reads "（未设置）".
        try { _pack = await _api.GetPackLinksAsync(); }
        catch { _pack = new PackLinksData(); }

        await Dispatcher.InvokeAsync(() =>
        {
            var ver = string.IsNullOrWhiteSpace(_pack.PackVersion) ? "（未设置）" : _pack.PackVersion;
            PackVersionText.Text = $"整合包版本：{ver}";
            PackChangelogText.Text = string.IsNullOrWhiteSpace(_pack.PackChangelog) ? "三种下载方式任选其一；本体整合包拖进 PCL2/HMCL 安装后，回「📦 增量模组」页补全最新模组与枪包。" : _pack.PackChangelog;
            BuildMethodCards();

            // 整合包版本确认提示：本地记的 last_seen ≠ 服务器当前版本（且 last_seen 非空表示用户安装过）→ 提示重下
            var settings = SessionStore.LoadSettings();
            // last_seen_pack_version is written only by AckPackVersion, from the acknowledge
            // button or after a finished direct download.
            var last = settings.TryGetValue("last_seen_pack_version", out var ls) ? ls?.ToString() : null;
            // A missing update_notify setting counts as on; a stored one goes through
            // SettingsPage.UnwrapBool.
            var notify = !settings.TryGetValue("update_notify", out var un) || SettingsPage.UnwrapBool(un);
            // The banner appears only while 有更新时通知我 is on, and only when a previous
            // acknowledgement (a completed direct pack download or the acknowledge button) exists
            // and differs from the current version.
            if (notify && !string.IsNullOrWhiteSpace(_pack.PackVersion) && !string.IsNullOrEmpty(last) && last != _pack.PackVersion)
            {
                // Example: last "1.2", server "1.3" → banner names 1.3 and "上次确认为 1.2"; with no
                // stored last value the banner stays hidden even when the server version is set.
                BannerText.Text = $"⚠️ 整合包已更新至 {_pack.PackVersion}" + (string.IsNullOrEmpty(_pack.PackChangelog) ? "" : $"：{_pack.PackChangelog}") + $"（你上次确认为 {last}）。请通过网盘重新下载整合包；增量模组可正常同步。";
                PackBanner.Visibility = Visibility.Visible;
            }
        });
    }

    /// <summary>
    /// Called both after pack links load and after the manifest loads, so it clears the panel first
    /// to avoid duplicate cards.
    /// </summary>
    private void BuildMethodCards()
    {
        MethodCards.Children.Clear();
        // 方式一：123 云盘；方式二：夸克网盘（链接/提取码优先取服务端配置）
        (string key, string title, string audience)[] cards =
        {
            ("pan_123", "方式一 ☁️ 123 云盘（推荐，速度快）", "适合：所有玩家 —— 速度最快最稳，下载后解压到任意目录即可玩。"),
            ("pan_quark", "方式二 ☁️ 夸克网盘（备用）", "适合：123 云盘打不开或限速时 —— 同样解压即用。"),
        };
        foreach (var (key, title, audience) in cards)
        {
            // Same rule as ResolvePackLink: a server entry is used only when its Url is non-blank;
            // otherwise the whole default entry, including its code, is used.
            var link = _pack.Links != null && _pack.Links.TryGetValue(key, out var pl) && !string.IsNullOrWhiteSpace(pl.Url)
                ? pl
                : DefaultLinks[key];
            var url = link.Url;
            var code = link.Code;
            // 无提取码时，链接本身已含提取码
            var steps = string.IsNullOrWhiteSpace(code)
                ? "① 点「打开云盘页面」（链接内已含提取码）  ② 下载整合包  ③ 解压到任意目录即可玩（装好后回「📦 增量模组」补全模组与枪包）"
                : $"① 点「打开云盘页面」  ② 输入提取码 {code}（可点「复制提取码」）  ③ 下载整合包  ④ 解压到任意目录即可玩（回「📦 增量模组」补全模组）";
            // The button row is handed back through out, so buttons can be appended after the card
            // is built.
            var card = BuildMethodCard(title, audience, steps, $"云盘地址：{url}", out var btnRow);
            AddCardButton(btnRow, "🌐 打开云盘页面", () => BrowserService.OpenUrl(url));
            if (!string.IsNullOrWhiteSpace(code))
            {
                // Built here rather than with AddCardButton because its click handler has to
                // change its own Content.
                var copyBtn = new Button
                {
                    Content = "📋 复制提取码",
                    Style = (Style)FindResource("PrimaryButton"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(10, 0, 0, 0),
                };
                copyBtn.Click += (_, _) =>
                {
                    // The clipboard can be held by another process, so a failed SetText shows a
                    // message box instead of escaping the handler.
                    try { Clipboard.SetText(code); copyBtn.Content = "✅ 已复制"; }
                    catch (Exception ex) { MessageBox.Show($"复制提取码失败：{ex.Message}"); }
                };
                btnRow.Children.Add(copyBtn);
            }
            MethodCards.Children.Add(card);
        }
    }

    /// <summary>
    /// Card layout from top to bottom: title, audience, steps, the optional monospace detail line,
    /// the button row, then the fixed footer note.
    /// </summary>
    private Border BuildMethodCard(string title, string audience, string steps, string detail, out StackPanel btnRow)
    {
        var border = new Border { Style = (Style)FindResource("CardBorder"), Margin = new Thickness(0, 0, 0, 12) };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = audience, Foreground = (Brush)FindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        panel.Children.Add(new TextBlock { Text = steps, Foreground = (Brush)FindResource("MutedBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        if (!string.IsNullOrWhiteSpace(detail))
        {
            panel.Children.Add(new TextBlock { Text = detail, Foreground = (Brush)FindResource("MutedBrush"), FontSize = 11, FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        }
        btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(btnRow);
        panel.Children.Add(new TextBlock
        {
            Text = CardFooterNote,
            Foreground = (Brush)FindResource("MutedBrush"), FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });
        border.Child = panel;
        return border;
    }

    private Button AddCardButton(StackPanel btnRow, string text, Action onClick)
    {
        // Only buttons after the first get a 10-pixel left margin, so spacing appears between
        // buttons and not before the first one.
        var btn = new Button
        {
            Content = text,
            Style = (Style)FindResource("PrimaryButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = btnRow.Children.Count > 0 ? new Thickness(10, 0, 0, 0) : new Thickness(0),
        };
        btn.Click += (_, _) => onClick();
        btnRow.Children.Add(btn);
        return btn;
    }

    private static void TryDeleteFile(string path)
    {
        // Any error is swallowed; it is used only to remove a leftover .tmp after a cancelled or
        // failed pack download.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    // 把服务器当前整合包版本记为「玩家已确认」
    private void AckPackVersion(object sender, RoutedEventArgs e)
    {
        // Saved to settings, so later LoadPackLinksAsync runs compare the server version against
        // this acknowledged value.
        var s = SessionStore.LoadSettings();
        s["last_seen_pack_version"] = _pack.PackVersion;
        SessionStore.SaveSettings(s);
        // Hides the banner at once, without waiting for the next pack-links load.
        PackBanner.Visibility = Visibility.Collapsed;
    }

    // =================== 整合包直链下载（GET /update/pack-files） ===================

    private async Task LoadPackFilesAsync()
    {
        // Fetched with a dedicated HttpClient and a 15-second timeout, not through _api.
        var files = new List<PackDirectFile>();
        string? error = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // Because of ConfigureAwait(false) the rest of the method can run off the UI thread,
            // which is why the card is built through the Dispatcher.
            using var resp = await http.GetAsync("https://login.modupdater.example/update/pack-files").ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Only a numeric body code other than 200 counts as an error; a missing or non-numeric
            // code is accepted.
            if (root.TryGetProperty("code", out var code) && code.ValueKind == System.Text.Json.JsonValueKind.Number && code.GetInt32() != 200)
                throw new ApiError(code.GetInt32(), $"code {code.GetInt32()}", default);
            // A body without data.files as an array yields an empty list, which is shown the same
            // way as a failure but without error text.
            if (root.TryGetProperty("data", out var data) && data.TryGetProperty("files", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var f in arr.EnumerateArray())
                    files.Add(new PackDirectFile
                    {
                        Name = f.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                        Size = f.TryGetProperty("size", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt64() : 0,
                        Mtime = f.TryGetProperty("mtime", out var m) ? m.GetString() ?? "" : "",
                        Url = f.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "",
                    });
            }
        }
        catch (Exception ex)
        {
            // Rows parsed before the exception are discarded, so the card shows the fallback
            // instead of a partial list.
            files = new List<PackDirectFile>();
            error = ex.Message;
        }
        await Dispatcher.InvokeAsync(() => BuildPackDirectCard(files, error));
    }

    private void BuildPackDirectCard(List<PackDirectFile> files, string? error)
    {
        PackDirectList.Children.Clear();
        // An empty list, whether from an error or from a server with no files, switches the area
        // to share links plus a retry button.
        if (files.Count == 0)
        {
            PackDirectStateText.Text = "⚠️ 服务端暂未就绪，可用下方网盘下载" + (string.IsNullOrWhiteSpace(error) ? "" : $"（直链接口：{error}）");
            PackDirectStateText.Foreground = (Brush)FindResource("WarningBrush");
            PackDirectList.Children.Add(new TextBlock { Text = "整合包（nast.zip）在以下网盘同样可以下载：", Foreground = (Brush)FindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap });
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            AddCardButton(row, "🌐 打开 123 云盘", () => BrowserService.OpenUrl(ResolvePackLink("pan_123").Url));
            AddCardButton(row, "🌐 打开夸克网盘", () => BrowserService.OpenUrl(ResolvePackLink("pan_quark").Url));
            var retry = new Button { Content = "🔄 重试直链", Style = (Style)FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(10, 0, 0, 0) };
            // Retrying runs the whole load again; BuildPackDirectCard clears the list first, so
            // rows are not duplicated.
            retry.Click += (_, _) => LoadPackFilesAsync();
            row.Children.Add(retry);
            PackDirectList.Children.Add(row);
            return;
        }
        PackDirectStateText.Text = "以下整合包可通过服务器直链下载：";
        PackDirectStateText.Foreground = (Brush)FindResource("MutedBrush");
        // Files are shown in server order, one row each.
        foreach (var f in files) PackDirectList.Children.Add(BuildPackDirectFileRow(f));
    }

    private FrameworkElement BuildPackDirectFileRow(PackDirectFile f)
    {
        var border = new Border { Style = (Style)FindResource("CardBorder"), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8) };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = f.Name, FontSize = 14, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
        left.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(f.Mtime) ? FormatSize(f.Size) : $"{FormatSize(f.Size)} · 更新时间 {f.Mtime}",
            Foreground = (Brush)FindResource("MutedBrush"), FontSize = 11, Margin = new Thickness(0, 2, 0, 0),
        });
        // Relative URLs get the server base prepended, using the same rule DownloadPackAsync
        // applies before it downloads.
        if (!string.IsNullOrWhiteSpace(f.Url))
            left.Children.Add(new TextBlock { Text = $"直链：{(f.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? f.Url : "https://login.modupdater.example" + f.Url)}", Foreground = (Brush)FindResource("MutedBrush"), FontSize = 11, FontFamily = new FontFamily("Consolas"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var btn = new Button
        {
            Content = "⬇️ 下载整合包",
            Style = (Style)FindResource("AccentButton"),
            FontSize = 14,
            Padding = new Thickness(18, 10, 18, 10),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // The returned task is not observed; DownloadPackAsync catches its own errors and reports
        // them.
        btn.Click += (_, _) => DownloadPackAsync(f);
        Grid.SetColumn(btn, 1);
        grid.Children.Add(btn);

        border.Child = grid;
        return border;
    }

    // 首选 Links[key]，缺失/为空则回退 DefaultLinks
    private PackLink ResolvePackLink(string key)
    {
        if (_pack.Links != null && _pack.Links.TryGetValue(key, out var l) && !string.IsNullOrWhiteSpace(l.Url)) return l;
        return DefaultLinks[key];
    }

    /// <summary>
    /// Binary thresholds: 2048 → "2 KB", 5242880 → "5.0 MB", 3221225472 → "3.00 GB"; values under
    /// 1024 print as raw bytes.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024 / 1024:F2} GB";
        if (bytes >= 1024 * 1024) return $"{bytes / 1024.0 / 1024:F1} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F0} KB";
        return $"{bytes} B";
    }

    // 直链下载整合包：选择保存目录 → 流式写入 .tmp，完成后重命名为目标文件（中断/失败不留半成品覆盖目标）
    private async Task DownloadPackAsync(PackDirectFile f)
    {
        // Only one direct pack download at a time; a second click gets a message instead of a
        // second stream.
        if (_packBusy) { MessageBox.Show("整合包下载进行中，请等待完成或点「取消下载」"); return; }
        if (string.IsNullOrWhiteSpace(f.Url)) { MessageBox.Show("该文件没有可用直链，请用下方网盘下载"); return; }
        // Relative links are resolved against the server base, the same way BuildPackDirectFileRow
        // displays them.
        var url = f.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? f.Url : "https://login.modupdater.example" + f.Url;

        var ofd = new OpenFolderDialog { Title = $"选择保存 {f.Name} 的目录" };
        try
        {
            // The dialog opens in the last mods folder when that folder still exists; any settings
            // error just leaves the default start folder.
            if (SessionStore.LoadSettings().TryGetValue("last_mods_dir", out var d))
            {
                var dir = d?.ToString();
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) ofd.InitialDirectory = dir;
            }
        }
        catch { }
        if (ofd.ShowDialog() != true) return;
        var saveDir = ofd.FolderName;
        // Path.GetFileName drops any directory part of the server-supplied name, so "a/b/nast.zip"
        // is saved as "nast.zip" in saveDir; a name that ends in a separator falls back to
        // nast.zip below.
        var fileName = string.IsNullOrWhiteSpace(f.Name) ? "nast.zip" : Path.GetFileName(f.Name);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "nast.zip";
        var savePath = Path.Combine(saveDir, fileName);
        // Declining the overwrite cancels before any network traffic or busy state.
        if (File.Exists(savePath) && MessageBox.Show($"目标目录已存在 {fileName}，覆盖它吗？\n\n{savePath}", "覆盖确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var tmpPath = savePath + ".tmp"; // 临时文件：失败/取消只删它，不碰已有的 savePath

        // Busy state and visible controls are set before the try, so the finally block always
        // undoes them.
        _packBusy = true;
        _packDirectCts = new CancellationTokenSource();
        PackDirectProgress.Value = 0;
        PackDirectProgress.Visibility = Visibility.Visible;
        PackDirectCancelButton.Visibility = Visibility.Visible;
        PackDirectDownloadText.Text = $"准备下载：{savePath}";

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(60) };
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
            // instead of being buffered in memory.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _packDirectCts.Token);
            resp.EnsureSuccessStatusCode();
            // When no Content-Length is sent, total is -1; the bar stays at 0 and the text shows
            // only bytes received and speed.
            var total = resp.Content.Headers.ContentLength ?? -1;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            long done = 0;
            // Starting at -1000 ms makes the first chunk already pass the 100 ms check, so
            // progress appears at once.
            var lastUi = TimeSpan.FromMilliseconds(-1000);
            await using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            await using (var stream = await resp.Content.ReadAsStreamAsync(_packDirectCts.Token))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, _packDirectCts.Token)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), _packDirectCts.Token);
                    done += read;
                    // UI updates are throttled to at most one every 100 ms, however small the
                    // chunks are.
                    if (sw.Elapsed - lastUi >= TimeSpan.FromMilliseconds(100))
                    {
                        lastUi = sw.Elapsed;
                        // done is copied into a local because the dispatcher callback runs
                        // later, while done keeps growing.
                        var bytes = done;
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            // Example: 50 MiB received of 200 MiB → bar at 25 and text "25%".
                            PackDirectProgress.Value = total > 0 ? (double)bytes * 100 / total : 0;
                            PackDirectDownloadText.Text = total > 0
                                ? $"{fileName} {(double)bytes * 100 / total:F0}% · {FormatSize(bytes)}/{FormatSize(total)} · {SpeedText(bytes, sw.Elapsed)}"
                                : $"{fileName} 已下载 {FormatSize(bytes)} · {SpeedText(bytes, sw.Elapsed)}";
                        });
                    }

                    // Checks once more after each write, so a cancel between chunks stops the loop
                    // even when a read completes.
                    _packDirectCts.Token.ThrowIfCancellationRequested();
                }
            }

            // Runs after both await-using blocks have closed the file, so the .tmp has no open
            // handle; overwrite replaces an existing target the user already agreed to replace.
            File.Move(tmpPath, savePath, overwrite: true);
            PackDirectProgress.Value = 100;
            PackDirectDownloadText.Text = $"下载完成：{savePath}";
            // The finished download counts as acknowledging the server version, which saves it and
            // hides the banner.
            AckPackVersion(this, new RoutedEventArgs());   // 直链装的就是当前版本
            MessageBox.Show($"{fileName} 下载完成！\n\n① 打开 PCL2 / HMCL → 版本设置 → 导入整合包，选择这个 zip 安装\n② 装好后回到「📦 增量模组」页一键同步：补全新模组与 tacz 枪包", "下载完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            // A cancel removes only the .tmp and shows no dialog; an earlier file at savePath is
            // left alone.
            PackDirectDownloadText.Text = "已取消";
            TryDeleteFile(tmpPath);
        }
        catch (Exception ex)
        {
            PackDirectDownloadText.Text = $"下载失败：{ex.Message}";
            TryDeleteFile(tmpPath);
            MessageBox.Show($"下载失败：{ex.Message}\n\n可改用下方网盘下载。", "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The reset happens on success, cancel and failure alike, so the next download can
            // start and the cancel button stops acting.
            _packBusy = false;
            _packDirectCts = null;
            PackDirectProgress.Visibility = Visibility.Collapsed;
            PackDirectCancelButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Signals the token the download loop reads; the loop then throws and lands in the
    /// cancellation handler.
    /// </summary>
    private void CancelPackDirectDownload(object sender, RoutedEventArgs e) => _packDirectCts?.Cancel();

    /// <summary>
    /// Under one second the speed shows "…"; example: 50 MiB in 10 s → "5.0 MB/s".
    /// </summary>
    private static string SpeedText(long bytes, TimeSpan elapsed) =>
        elapsed.TotalSeconds < 1 ? "…" : $"{bytes / 1024.0 / 1024 / elapsed.TotalSeconds:F1} MB/s";

    // =================== 增量模组（/update/manifest 驱动） ===================

    private async Task LoadManifestAsync()
    {
        // On failure the previous manifest stays in place and the list is not rebuilt, so rows
        // from an earlier load remain.
        try { _manifest = await _api.GetManifestAsync(); }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() => ManifestInfoText.Text = $"⚠️ 清单加载失败：{ex.Message}");
            return;
        }
        await Dispatcher.InvokeAsync(() =>
        {
            // These counts do not apply the .jar filter that SyncableFiles uses, so they can be
            // higher than the number of rows shown.
            var newMods = _manifest.Files.Count(f => f.Group == "new_mod" && f.Kind == "mod");
            var tacz = _manifest.Files.Count(f => f.Group == "tacz" && f.Kind == "pack_zip");
            ManifestInfoText.Text = $"清单 v{_manifest.ManifestVersion} · 整合包版本 {_manifest.PackVersion} · " +
                                    $"服务器在架：追加模组 {newMods} + 枪包 {tacz} · 已下架记录 {_manifest.Removed.Count}";
            // Cards are rebuilt again in case the pack links arrived in between.
            BuildMethodCards();
        });
        // Re-renders the sync list so statuses reflect the new manifest against the hashes already
        // scanned.
        RebuildModList();
    }

    private void ReloadManifest(object sender, RoutedEventArgs e)
    {
        // The task is discarded; LoadManifestAsync reports its own failures in ManifestInfoText.
        _ = LoadManifestAsync();
    }

    /// <summary>
    /// The only entries shown, selectable and treated as current by CleanupRemoved. Group and Kind
    /// are compared exactly and case-sensitively here, unlike TargetDirFor.
    /// </summary>
    private IEnumerable<ManifestFile> SyncableFiles => _manifest.Files.Where(f =>
        (f.Group == "new_mod" && f.Kind == "mod" && f.Name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) ||
        (f.Group == "tacz" && f.Kind == "pack_zip"));

    private void PickModsDir(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择本地 mods 文件夹（建议 .minecraft\\mods 或版本隔离目录下的 mods）" };
        if (dialog.ShowDialog() != true) return;
        // The choice is saved before scanning, and a failed save is ignored so the scan still
        // runs.
        _modsDir = dialog.FolderName;
        // 记住选择，下次打开启动器自动恢复
        try
        {
            var s = SessionStore.LoadSettings();
            s["last_mods_dir"] = _modsDir;
            SessionStore.SaveSettings(s);
        }
        catch { }
        ScanLocal();
    }

    /// <summary>
    /// Parent of the mods folder, with trailing separators trimmed first: "C:\g\mods\" → "C:\g".
    /// Without a parent, _modsDir itself is used.
    /// </summary>
    private string GameRootDir() => Path.GetDirectoryName(_modsDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? _modsDir;
    private string TaczDir() => Path.Combine(GameRootDir(), "tacz");
    /// <summary>
    /// tacz entries go to a tacz folder next to mods; every other group goes into mods.
    /// </summary>
    private string TargetDirFor(ManifestFile f) => string.Equals(f.Group, "tacz", StringComparison.OrdinalIgnoreCase) ? TaczDir() : _modsDir;
    /// <summary>
    /// Uses the recorded group instead of the manifest, so files that have left the manifest can
    /// still be located.
    /// </summary>
    private string DirForOwned(string name) => _owned.TryGetValue(name, out var e) && string.Equals(e.group, "tacz", StringComparison.OrdinalIgnoreCase) ? TaczDir() : _modsDir;

    // 放在 mods 目录里的枪包 zip 迁移到 tacz 文件夹。
    // 只动清单里的枪包文件名，绝不碰 jar。
    private int MigrateLegacyTacz()
    {
        // Runs on a pool thread from ScanLocal and reads _manifest there.
        if (string.IsNullOrEmpty(_modsDir) || !Directory.Exists(_modsDir)) return 0;
        var packNames = _manifest.Files
            .Where(f => string.Equals(f.Group, "tacz", StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Without tacz entries in the manifest there is nothing to recognise, so no zip is
        // touched.
        if (packNames.Count == 0) return 0;
        var taczDir = TaczDir();
        var moved = 0;
        try
        {
            Directory.CreateDirectory(taczDir);
            // Only top-level .zip files in mods whose names match a manifest tacz name, ignoring
            // case, are moved.
            foreach (var zip in Directory.EnumerateFiles(_modsDir, "*.zip"))
            {
                var name = Path.GetFileName(zip);
                if (!packNames.Contains(name)) continue;
                var target = Path.Combine(taczDir, name);
                // An existing copy in tacz is deleted first so the move can succeed; if it cannot
                // be deleted, that zip stays in mods.
                if (File.Exists(target)) { try { File.Delete(target); } catch (IOException) { continue; } }
                try { File.Move(zip, target); moved++; } catch (IOException) { /* 游戏运行中锁定文件：下次再迁 */ }
            }
        }
        catch { }
        return moved;
    }

    /// <summary>
    /// async void because it is called from handlers and the Dispatcher; its own catches keep
    /// exceptions from escaping.
    /// </summary>
    private async void ScanLocal()
    {
        SyncStatus.Text = "正在计算本地文件哈希（首次较慢，请稍候）...";
        // 只清空，不替换字典引用
        _localSha.Clear();
        _scanned = true;
        // 文件 I/O 全部放后台线程，UI 线程只做最后的状态渲染（再大的目录也不会卡主线程）
        var dir = _modsDir;
        try
        {
            // 1) 旧枪包 zip 从 mods 迁入 tacz 文件夹（后台线程，读清单+移文件）
            var migrated = await Task.Run(MigrateLegacyTacz);

            // 2) 扫 mods 根目录的 .jar 与 tacz 文件夹的 .zip 算 sha
            var result = await Task.Run(() =>
            {
                var map = new Dictionary<string, string>();
                int scanned = 0;
                // Every top-level file counts toward scanned, but only .jar files up to 256 MiB
                // are hashed; larger jars get no entry, and StatusOf then treats them as "same".
                // EnumerateFiles does not descend, so mods_backup is not scanned.
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    var name = Path.GetFileName(file);
                    var fi = new FileInfo(file);
                    scanned++;
                    if (name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && fi.Length <= 256L * 1024 * 1024)
                        map[name] = DownloadService.ComputeSha256Async(file, CancellationToken.None).GetAwaiter().GetResult();
                }
                var taczDir = TaczDir();
                if (Directory.Exists(taczDir))
                {
                    foreach (var file in Directory.EnumerateFiles(taczDir, "*.zip"))
                    {
                        var name = Path.GetFileName(file);
                        scanned++;
                        // tacz zips are hashed up to 512 MiB.
                        if (new FileInfo(file).Length <= 512L * 1024 * 1024)
                            map[name] = DownloadService.ComputeSha256Async(file, CancellationToken.None).GetAwaiter().GetResult();
                    }
                }
                return (map, scanned);
            });

            // 把扫描结果合进已有字典（不替换字典引用），完成后一次性渲染
            foreach (var kv in result.map) _localSha[kv.Key] = kv.Value;
            ModsDirText.Text = $"本地模组目录：{dir}（{result.scanned} 个文件，含 tacz 枪包）";
            // Runs after the hashes are merged, because adoption depends on the local hashes.
            ClaimOwned();
            SyncStatus.Text = migrated > 0 ? $"已自动把 {migrated} 个枪包 zip 从 mods 迁移到 tacz 文件夹" : "";
        }
        catch (Exception ex)
        {
            SyncStatus.Text = "扫描失败：" + ex.Message;
            try { RebuildModList(); } catch { }   // 扫描失败也尽量把 UI 状态回到可用
            return;
        }

        try
        {
            RebuildModList();   // 扫描已在后台完成，这里只渲染
        }
        catch (Exception ex)
        {
            SyncStatus.Text = "渲染失败：" + ex.Message;   // 扫描结果仍然有效，不让渲染崩溃吞掉它
        }
    }

    // 接管本地已存在的同名文件：同名且哈希等于服务器哈希、且本记录尚未记账 → 记为更新器部署的文件。
    private void ClaimOwned()
    {
        var changed = false;
        foreach (var f in SyncableFiles)
        {
            if (string.IsNullOrEmpty(f.Sha256)) continue;
            if (_owned.ContainsKey(f.Name)) continue;                                  // 已记过账，按原逻辑走
            if (_localSha.TryGetValue(f.Name, out var cur) && cur == f.Sha256)
            {
                _owned[f.Name] = new SessionStore.OwnedEntry
                {
                    baseline_sha256 = f.Sha256,
                    installed_at = DateTimeOffset.Now.ToUnixTimeSeconds(),
                    group = f.Group,
                };
                changed = true;
            }
        }
        if (changed) SessionStore.SaveOwned(_owned);
    }

    private string StatusOf(ManifestFile f)
    {
        // Status strings also drive sorting: ordered as strings they run new, player, same,
        // unscanned, updated.
        if (!_scanned) return "unscanned";
        var target = TargetDirFor(f);
        var localPath = Path.Combine(target, f.Name);
        // The path depends on the group, so a tacz zip left in mods counts as "new".
        if (!File.Exists(localPath))
        {
            // 本地文件不存在：残留的哈希一并清掉
            _localSha.Remove(f.Name);
            return "new";
        }
        if (string.IsNullOrEmpty(f.Sha256) || !_localSha.TryGetValue(f.Name, out var ls)) return "same"; // 无 sha 或未算哈希：已存在视为已同步
        if (ls == f.Sha256) return "same";

        // 本地哈希 ≠ 服务器哈希：
        //  → 有记账且本地哈希偏离记账 = 玩家改过 = player（保护）；
        //  → 否则视为服务器推了新版 = updated（升级）
        string? baseline = null;
        // Example: baseline A, server now B. A local A gives "updated"; a local C gives "player";
        // with no tracking entry, any local hash other than B gives "updated".
        if (_owned.TryGetValue(f.Name, out var e)) baseline = e.baseline_sha256;
        if (!string.IsNullOrEmpty(baseline) && ls != baseline) return "player";   // 记账过且本地哈希变了 → 玩家改的
        return "updated";
    }

    /// <summary>
    /// Each keystroke rebuilds the whole list, including a StatusOf file check per entry.
    /// </summary>
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e) => RebuildModList();

    private void RebuildModList()
    {
        ModList.Children.Clear();
        var newCount = 0; var updateCount = 0; var total = 0;
        // Matched as a case-insensitive substring of the file name.
        var keyword = SearchBox.Text.Trim();

        string[] groupOrder = { "new_mod", "tacz" };
        string[] groupNames = { "📦 新增模组（整合包之外，由更新器分发）", "🔫 枪械包（自动放到版本目录 tacz 文件夹）" };
        for (var gi = 0; gi < groupOrder.Length; gi++)
        {
            var key = groupOrder[gi];
            ModList.Children.Add(new TextBlock { Text = groupNames[gi], FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("PrimaryBrush"), Margin = new Thickness(2, 10, 0, 6) });

            // StatusOf runs while sorting and again per row below, and each call checks the file
            // system.
            var list = SyncableFiles.Where(f => f.Group == key)
                .Where(f => string.IsNullOrEmpty(keyword) || f.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => StatusOf(f)).ThenBy(f => f.Name).ToList();
            if (list.Count == 0)
            {
                ModList.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(keyword) ? "该组当前无条目" : "无匹配条目", Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(2, 0, 0, 6) });
                continue;
            }

            foreach (var f in list)
            {
                var s = StatusOf(f);
                if (s == "new") newCount++;
                if (s == "updated") updateCount++;
                total++;

                var border = new Border { Style = (Style)FindResource("CardBorder"), Margin = new Thickness(0, 0, 0, 6) };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // 单独下载按钮

                // new and updated start checked; player rows are disabled, so they cannot be
                // selected. Tag carries the entry, and SelectUpdates and SyncSelected find the
                // checkbox as grid child 0, so it must stay the first child added.
                var cb = new CheckBox
                {
                    IsChecked = (s == "new" || s == "updated"),
                    IsEnabled = s != "player",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                    Tag = f,
                };
                Grid.SetColumn(cb, 0);
                grid.Children.Add(cb);

                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                info.Children.Add(new TextBlock { Text = f.Name, TextTrimming = TextTrimming.CharacterEllipsis });
                info.Children.Add(new TextBlock { Text = $"{f.Group} · {f.SizeText}", Foreground = (Brush)FindResource("MutedBrush"), FontSize = 11 });
                Grid.SetColumn(info, 1);
                grid.Children.Add(info);

                // The default arm covers "same".
                var (tag, brush) = s switch
                {
                    "new" => ("🆕 新增", (Brush)FindResource("WarningBrush")),
                    "updated" => ("🔄 更新", (Brush)FindResource("PrimaryBrush")),
                    "player" => ("⚠ 本地改过（只读）", (Brush)FindResource("WarningBrush")),
                    "unscanned" => ("○ 未扫描", (Brush)FindResource("MutedBrush")),
                    _ => ("✓ 已同步", (Brush)FindResource("SuccessBrush")),
                };
                var tagText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontWeight = FontWeights.Bold, Text = tag, Foreground = brush };
                Grid.SetColumn(tagText, 2);
                grid.Children.Add(tagText);

                var dlBtn = new Button { Content = "⬇️", Style = (Style)FindResource("PrimaryButton"), VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 3, 8, 3), ToolTip = "单独下载此文件" };
                dlBtn.Click += (_, _) => DownloadOneFileAsync(f);
                Grid.SetColumn(dlBtn, 3);
                grid.Children.Add(dlBtn);

                border.Child = grid;
                ModList.Children.Add(border);
            }
        }
        // total counts every rendered row, whatever its status.
        CountText.Text = (string.IsNullOrEmpty(keyword) ? "" : $"搜索「{keyword}」· ") + $"可同步 {total} · 新增 {newCount} · 更新 {updateCount}";

        if (_manifest.Removed.Count > 0)
        {
            ModList.Children.Add(new TextBlock { Text = $"🗄️ 服务器已下架（{_manifest.Removed.Count}，仅更新器部署过的会被移入备份）", FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(2, 16, 0, 6) });
            // 显示最近下架的前 50 条
            var recent = _manifest.Removed.OrderByDescending(r => r.RemovedSince).Take(50);
            foreach (var r in recent)
            {
                // Shown as month-day in local time.
                var when = r.RemovedSince > 0 ? DateTimeOffset.FromUnixTimeSeconds(r.RemovedSince).LocalDateTime.ToString("MM-dd") : "";
                ModList.Children.Add(new TextBlock { Text = $"🗄️ {r.Name}（{r.Group}）{when}", Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(4, 0, 0, 3), TextTrimming = TextTrimming.CharacterEllipsis });
            }
        }
    }

    /// <summary>
    /// Only rendered rows are reset, so rows hidden by the search filter keep no state; header
    /// TextBlocks are skipped because only Borders are examined.
    /// </summary>
    private void SelectUpdates(object sender, RoutedEventArgs e)
    {
        foreach (var border in ModList.Children.OfType<Border>())
        {
            if (border.Child is not Grid g) continue;
            var cb = g.Children[0] as CheckBox;
            if (cb?.Tag is not ManifestFile f) continue;
            var s = StatusOf(f);
            cb.IsChecked = (s == "new" || s == "updated");
        }
    }

    /// <summary>
    /// Selection comes from the rendered checkboxes, so an active search limits what gets synced.
    /// </summary>
    private async void SyncSelected(object sender, RoutedEventArgs e)
    {
        if (_syncBusy) { MessageBox.Show("下载进行中，请先完成或取消当前任务"); return; }
        var selected = new List<(CheckBox cb, ManifestFile file)>();
        foreach (var border in ModList.Children.OfType<Border>())
        {
            if (border.Child is not Grid g) continue;
            var cb = g.Children[0] as CheckBox;
            if (cb?.Tag is not ManifestFile f) continue;
            if (cb.IsChecked == true) selected.Add((cb, f));
        }
        if (selected.Count == 0) { MessageBox.Show("没有勾选任何模组"); return; }
        if (string.IsNullOrEmpty(_modsDir)) { MessageBox.Show("请先选择本地 mods 目录"); return; }

        _syncBusy = true;
        _cts = new CancellationTokenSource();
        CancelButton.Visibility = Visibility.Visible;
        Progress.Visibility = Visibility.Visible;

        try
        {
            // Works on a fresh copy from disk and assigns it to _owned only after the loop.
            var owned = SessionStore.LoadOwned();
            var i = 0;
            var failed = new List<string>();
            foreach (var (cb, f) in selected)
            {
                if (_cts.IsCancellationRequested) break;
                i++;
                // Updated before each file: with 3 files the bar shows 33, 66, 100 (integer
                // division).
                Progress.Value = (i * 100) / selected.Count;
                SyncStatus.Text = $"下载 {i}/{selected.Count}：{f.Name}";
                try
                {
                    // Returns the hash of what was written; when blank, the manifest hash is used
                    // as the baseline and the local hash.
                    var actual = await DownloadService.DownloadOneAsync(
                        new DownloadService.DownloadRequest(f.Name, f.Url, f.Sha256, f.Group),
                        TargetDirFor(f),
                        new Progress<(int pct, string text)>(t => SyncStatus.Text = t.text),
                        _cts.Token);
                    // Recording the written hash as the baseline lets StatusOf later flag local
                    // edits as "player".
                    owned[f.Name] = new SessionStore.OwnedEntry { baseline_sha256 = string.IsNullOrEmpty(actual) ? f.Sha256 : actual, installed_at = DateTimeOffset.Now.ToUnixTimeSeconds(), group = f.Group };
                    _localSha[f.Name] = string.IsNullOrEmpty(actual) ? f.Sha256 : actual;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { SyncStatus.Text = $"⚠️ {f.Name}：{ex.Message}"; failed.Add($"{f.Name}：{ex.Message}"); }
            }
            // Tracking is saved even after a cancel, so files finished before the cancel stay
            // tracked, and _owned takes this copy so StatusOf, ClaimOwned and cleanup see it.
            SessionStore.SaveOwned(owned);
            _owned = owned;
            // The completion text counts only the files that finished and lists any that failed.
            if (!_cts.IsCancellationRequested) SyncStatus.Text = $"同步完成（{selected.Count - failed.Count} 个）。旧文件已备份至 mods_backup。" + (failed.Count > 0 ? $"\n⚠️ {failed.Count} 个失败：" + string.Join("；", failed) : "");
            // Re-renders so finished files show their new status.
            RebuildModList();
        }
        finally
        {
            _syncBusy = false;
            Progress.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Does what one SyncSelected iteration does, saving tracking right away; it checks the mods
    /// folder before the busy flag.
    /// </summary>
    private async Task DownloadOneFileAsync(ManifestFile f)
    {
        if (string.IsNullOrEmpty(_modsDir)) { MessageBox.Show("请先选择本地 mods 目录"); return; }
        if (_syncBusy) { MessageBox.Show("下载进行中，请先完成或取消当前任务"); return; }

        _syncBusy = true;
        _cts = new CancellationTokenSource();
        CancelButton.Visibility = Visibility.Visible;
        Progress.Visibility = Visibility.Visible;
        SyncStatus.Text = $"下载：{f.Name}";

        try
        {
            var owned = SessionStore.LoadOwned();
            var actual = await DownloadService.DownloadOneAsync(
                new DownloadService.DownloadRequest(f.Name, f.Url, f.Sha256, f.Group),
                TargetDirFor(f),
                new Progress<(int pct, string text)>(t => SyncStatus.Text = t.text),
                _cts.Token);
            owned[f.Name] = new SessionStore.OwnedEntry { baseline_sha256 = string.IsNullOrEmpty(actual) ? f.Sha256 : actual, installed_at = DateTimeOffset.Now.ToUnixTimeSeconds(), group = f.Group };
            SessionStore.SaveOwned(owned);
            _owned = owned;
            _localSha[f.Name] = string.IsNullOrEmpty(actual) ? f.Sha256 : actual;
            // After a late cancel the message is skipped, while the tracking for the finished file
            // is kept.
            if (!_cts.IsCancellationRequested) SyncStatus.Text = $"{f.Name} 下载完成。旧文件已备份至 mods_backup。";
        }
        catch (OperationCanceledException) { SyncStatus.Text = "已取消"; }
        catch (Exception ex) { SyncStatus.Text = $"⚠️ {f.Name}：{ex.Message}"; }
        finally
        {
            _syncBusy = false;
            Progress.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            // Re-renders even after failure or cancel, so the row always shows the current state.
            RebuildModList();   // 刷新「已同步/更新」状态
        }
    }

    /// <summary>
    /// Cancels whichever sync currently owns _cts, the batch or a single download.
    /// </summary>
    private void CancelSync(object sender, RoutedEventArgs e) => _cts?.Cancel();

    // 清理旧模组：只动「更新器本来就部署过、且已从服务器下架」的文件，玩家自己的模组/整合包自带模组一律不碰
    private async void CleanupRemoved(object sender, RoutedEventArgs e)
    {
        // A second click while cleanup runs is ignored without a message.
        if (_cleanupBusy) return;
        if (string.IsNullOrEmpty(_modsDir)) { MessageBox.Show("请先选择本地 mods 目录"); return; }

        // Without a loaded manifest every tracked mod would look retired, so cleanup waits for one.
        if (_manifest.Files.Count == 0 && _manifest.Removed.Count == 0) { SyncStatus.Text = "⚠️ 清单未加载，无法判断哪些模组已下架，请先刷新清单"; return; }
        // Candidates are tracked names no longer among the current syncable names, compared
        // without case; files never tracked are never candidates.
        var currentNames = SyncableFiles.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Sorted so the preview and the results come out in a stable order.
        var candidates = _owned.Keys.Where(n => !currentNames.Contains(n)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        if (candidates.Count == 0) { MessageBox.Show("没有更新器部署过、且已从服务器下架的模组。\n（整合包自带模组与玩家自装模组不受清理影响）"); return; }

        _cleanupBusy = true;
        SyncStatus.Text = "正在校验清理候选文件（计算哈希）...";
        try
        {
            var backupDir = Path.Combine(_modsDir, "mods_backup");
            var released = new List<string>();
            var ambiguous = new List<string>();
            var toMove = new List<string>();
            foreach (var name in candidates)
            {
                var path = Path.Combine(DirForOwned(name), name);
                if (!File.Exists(path)) { _owned.Remove(name); released.Add(name); continue; }   // 玩家已自行删/改名 → 解除跟踪
                string actual;
                // A file that cannot be read is treated as ambiguous and stays tracked.
                try { actual = await DownloadService.ComputeSha256Async(path, CancellationToken.None); }
                catch { ambiguous.Add(name); continue; }
                var baseline = _owned[name].baseline_sha256;
                // Hashes are compared without case. Example: baseline "ab12" with the file now
                // "cd34" → ambiguous and skipped; a blank baseline is also ambiguous.
                if (string.IsNullOrEmpty(baseline) || !string.Equals(actual, baseline, StringComparison.OrdinalIgnoreCase)) ambiguous.Add(name);
                else toMove.Add(name);
            }

            // Even with nothing to move, tracking is saved so entries released above persist, and
            // a rescan refreshes the list.
            if (toMove.Count == 0)
            {
                SessionStore.SaveOwned(_owned);
                var msg = "没有需要移动的文件。";
                if (released.Count > 0) msg += $"\n已删/改名（解除跟踪）{released.Count} 个";
                if (ambiguous.Count > 0) msg += $"\n⚠ 有 {ambiguous.Count} 个文件被本地修改过，已跳过（仍受跟踪保护）：\n" + string.Join("\n", ambiguous.Take(10));
                MessageBox.Show(msg, "清理旧模组"); SyncStatus.Text = "";
                ScanLocal();
                return;
            }

            // The preview shows the first 15 names, then the total.
            var preview = string.Join("\n", toMove.Take(15)) + (toMove.Count > 15 ? $"\n…（共 {toMove.Count} 个）" : "");
            if (MessageBox.Show($"将把以下 {toMove.Count} 个更新器部署过的文件移入 mods_backup：\n\n{preview}\n\n" +
                                "确认移动？（游戏缺这些模组时可从 mods_backup 手动恢复）",
                "确认清理已下架模组", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                _owned = SessionStore.LoadOwned();   // 取消则丢弃内存里的解除跟踪
                SyncStatus.Text = ""; return;
            }

            var moved = new List<string>();
            foreach (var name in toMove)
            {
                try
                {
                    var fromDir = DirForOwned(name);
                    // Example with mods at "C:\g\mods": tacz files go to "C:\g\mods_backup", mods
                    // files to "C:\g\mods\mods_backup".
                    var backupTarget = string.Equals(fromDir, TaczDir(), StringComparison.OrdinalIgnoreCase)
                        ? Path.Combine(GameRootDir(), "mods_backup") : backupDir;
                    Directory.CreateDirectory(backupTarget);
                    var target = Path.Combine(backupTarget, name);
                    // An older backup with the same name is replaced so the move does not fail on
                    // the name clash.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(Path.Combine(fromDir, name), target);
                    // Tracking is dropped only after a successful move; files that fail stay
                    // tracked and are retried on the next cleanup.
                    _owned.Remove(name); moved.Add(name);
                }
                catch { /* 文件被占用 → 下次再清 */ }
            }
            // Saves both the moved removals and any releases from the check pass.
            SessionStore.SaveOwned(_owned);
            var doneMsg = $"清理完成：移动 {moved.Count} 个到 mods_backup";
            if (released.Count > 0) doneMsg += $"\n已删/改名（解除跟踪）{released.Count} 个";
            if (ambiguous.Count > 0) doneMsg += $"\n⚠ 有 {ambiguous.Count} 个文件被本地修改过，已跳过（仍受跟踪保护）：\n" + string.Join("\n", ambiguous.Take(10));
            MessageBox.Show(doneMsg, "清理旧模组");
            SyncStatus.Text = "";
            // Rescans so hashes and statuses reflect the moved files.
            ScanLocal();
        }
        finally { _cleanupBusy = false; }
    }

    // =================== 模组百科 ===================
    private async Task LoadWikiAsync()
    {
        try
        {
            // Only the first 200 items are rendered, in server order.
            var items = await _api.GetModsListAsync();
            await Dispatcher.InvokeAsync(() =>
            {
                WikiList.Children.Clear();
                foreach (var i in items.Take(200))
                {
                    // Each card captures its own WikiItem, so every click opens that entry's URL.
                    var item = new WikiItem(i.DisplayName, i.File, i.Url);
                    var border = new Border { Style = (Style)FindResource("CardBorder"), Margin = new Thickness(0, 0, 0, 6) };
                    var stack = new StackPanel();
                    stack.Children.Add(new TextBlock { Text = item.DisplayName, FontWeight = FontWeights.Bold });
                    stack.Children.Add(new TextBlock { Text = item.File, Foreground = (Brush)FindResource("MutedBrush"), FontSize = 11 });
                    border.Child = stack;
                    border.Cursor = System.Windows.Input.Cursors.Hand;
                    border.MouseLeftButtonUp += (_, _) => BrowserService.OpenUrl(item.Url);
                    WikiList.Children.Add(border);
                }
                // An empty server list shows a single placeholder line.
                if (WikiList.Children.Count == 0)
                    WikiList.Children.Add(new TextBlock { Text = "清单为空", Foreground = (Brush)FindResource("MutedBrush") });
            });
        }
        catch (Exception ex)
        {
            // The error line is added on the UI thread because the failure may surface off it.
            await Dispatcher.InvokeAsync(() => WikiList.Children.Add(new TextBlock { Text = "加载失败：" + ex.Message, Foreground = (Brush)FindResource("DangerBrush") }));
        }
    }

    /// <summary>
    /// One entry of the pack-files response; missing fields keep these defaults ("" or 0).
    /// </summary>
    private sealed class PackDirectFile
    {
        public long Size { get; set; }
        public string Name { get; set; } = "";
        public string Mtime { get; set; } = "";
        public string Url { get; set; } = "";
    }

    /// <summary>
    /// Holds the three values a mod card shows and opens.
    /// </summary>
    private record WikiItem(string DisplayName, string File, string Url);
}
