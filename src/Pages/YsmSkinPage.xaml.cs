/*
 * Lets a player redeem a code by posting it, a player name, a public flag and a picked skin file
 * as a multipart form to the YSM service, then shows the returned model id and skin path. A 409
 * reply that carries a duplicate flag leads to a Yes/No prompt, and a Yes sends a JSON confirm
 * request on the same HttpClient. Side actions fetch the user's unused codes with a bearer token
 * and list the player's upload history, each in a window built in code. _filePath goes from
 * PickFile to OnUpload, and _lastModelId goes from ShowSuccessResult to OnCopyModelId. Server
 * replies are read through lenient JSON helpers that accept missing or differently named fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using ModUpdater2.Services;
// WPF controls (CheckBox, ProgressBar, Button, Clipboard…) live in System.Windows.Controls
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;

namespace ModUpdater2.Pages
{
    public partial class YsmSkinPage : UserControl
    {
        // YSM 上传服务地址可在设置文件中配置：settings.json 里 "ysm_api_base": "http://host:port"
        private static readonly string YsmBase = LoadYsmBase();
        /// <summary>
        /// A const is a compile-time constant, so LoadYsmBase can read it even though YsmBase is
        /// declared above it. A static readonly field here would still be null while YsmBase is
        /// initialized.
        /// </summary>
        private const string DefaultYsmBase = "http://api.modupdater.example:8080";

        private readonly ApiClientService _api;
        /// <summary>
        /// Stays null until a file is picked. OnUpload checks again that the file still exists,
        /// because it can be removed after it was picked.
        /// </summary>
        private string? _filePath;

        /// <summary>
        /// The api service is kept only for its AccessToken in GetUserItemsAsync. The username just
        /// pre-fills the player field, and the user may edit it.
        /// </summary>
        public YsmSkinPage(ApiClientService api, string username)
        {
            InitializeComponent();
            _api = api;
            PlayerBox.Text = username;
            YsmAddrText.Text = "YSM 服务地址：" + YsmBase + "（可在设置文件 settings.json 中配置 ysm_api_base 修改）";
        }

        // Any failure while reading settings falls back to DefaultYsmBase instead of failing the
        // static initializer, which would make the page type unusable.
        private static string LoadYsmBase() => ApiClientService.BaseUrlSetting("ysm_api_base", DefaultYsmBase);

        private void PickFile(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择 YSM 皮肤文件",
                Filter = "YSM 皮肤 (*.ysm;*.zip)|*.ysm;*.zip"
            };
            // ShowDialog returns bool?, so cancel or closing the dialog returns here and keeps the
            // earlier selection.
            if (dlg.ShowDialog() != true) return;
            _filePath = dlg.FileName;
            var fi = new FileInfo(_filePath);
            // Shows the size in KB rounded to whole numbers: 1536000 bytes gives 1500 KB, and
            // anything under 512 bytes shows 0 KB.
            FileText.Text = $"{Path.GetFileName(_filePath)}（{fi.Length / 1024.0:F0} KB）";
        }

        private async void OnUpload(object sender, RoutedEventArgs e)
        {
            var code = CodeBox.Text.Trim();
            var player = PlayerBox.Text.Trim();
            // Trimmed text means a field with only whitespace counts as empty.
            if (code.Length == 0 || player.Length == 0 || _filePath is null || !File.Exists(_filePath))
            {
                StatusText.Text = "请填写兑换码、玩家名并选择皮肤文件（.ysm/.zip）。";
                return;
            }

            // Checks the extension again, ignoring case, so a file named .YSM passes and any other
            // type is rejected before network work begins.
            var ext = Path.GetExtension(_filePath).ToLowerInvariant();
            if (ext != ".ysm" && ext != ".zip")
            {
                StatusText.Text = "仅支持 .ysm / .zip 文件。";
                return;
            }

            // Disabling the button stops a second upload from starting while this one runs; the
            // finally block turns it back on for every outcome.
            UploadButton.IsEnabled = false;
            ResultPanel.Visibility = Visibility.Collapsed;
            // Progress values are fixed stage markers, not bytes sent.
            SetProgress(20, "准备上传文件...");

            try
            {
                // Each click gets its own client with a five-minute limit for large files.
                // HandleDuplicateAsync runs inside this using scope, so it can reuse the client
                // before it is disposed.
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                using var form = new MultipartFormDataContent();
                form.Add(new StringContent(code), "code");
                form.Add(new StringContent(player), "player_name");
                // IsChecked is bool?, so an indeterminate checkbox sends "false".
                form.Add(new StringContent(PublicBox.IsChecked == true ? "true" : "false"), "is_public");

                // The stream must stay open until PostAsync has read it through the StreamContent;
                // await using closes it when the method leaves the try block.
                await using var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read);
                var fc = new StreamContent(fs);
                fc.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The third argument puts the file's name in the part's Content-Disposition, next
                // to the three text fields.
                form.Add(fc, "skin_file", Path.GetFileName(_filePath));

                SetProgress(60, "上传中...");
                // PostAsync does not throw on an error status, so those cases go through the
                // branches below. Transport failures and the timeout's cancellation go to the
                // catch.
                using var resp = await http.PostAsync(YsmBase + "/upload_v2", form);
                var body = await resp.Content.ReadAsStringAsync();
                SetProgress(90, "服务器处理中...");

                // The body is parsed on failure too, so a server message can be shown. Non-JSON
                // gives an Undefined element, and ExtractMessage then falls back to the raw text.
                var json = TryParse(body);
                var msg  = ExtractMessage(json, body);

                // Branches in order: success fills the result card; a 409 with a duplicate flag
                // asks for confirmation; any other 409 is reported as a same-MD5 duplicate; every
                // other status goes through FriendlyError.
                if (resp.IsSuccessStatusCode)
                {
                    SetProgress(100);
                    ShowSuccessResult(json);
                    StatusText.Text = "✅ 上传成功！" + msg + "（生效方式见下方结果卡提示）";
                }
                else if (resp.StatusCode == HttpStatusCode.Conflict && GetBool(json, "duplicate"))
                {
                    await HandleDuplicateAsync(http, json, code, player);
                }
                else if (resp.StatusCode == HttpStatusCode.Conflict)
                {
                    SetProgress(0);
                    StatusText.Text = "⚠ 重复上传（MD5 相同）：" + msg;
                }
                else
                {
                    SetProgress(0);
                    var status = (int)resp.StatusCode;
                    // For example, a 403 shows the fixed code-invalid text instead of whatever the
                    // server wrote.
                    StatusText.Text = $"❌ 上传失败（HTTP {status}）：{FriendlyError(status, msg)}";
                }
            }
            catch (Exception ex)
            {
                SetProgress(0);
                StatusText.Text = "❌ 上传异常：" + ex.Message;
            }
            finally
            {
                UploadButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Only 403 and 404 get fixed wording; every other status shows the server's own message.
        /// </summary>
        private static string FriendlyError(int status, string msg) => status switch
        {
            403 => "兑换码无效或已使用",
            404 => "玩家不存在（需先进过服务器）",
            _ => msg
        };

        /// <summary>
        /// Reads the values from the 409 body and falls back to the user's input. The model id
        /// falls back to a placeholder text, and that text is then sent as original_model_id in the
        /// confirm request.
        /// </summary>
        private async Task HandleDuplicateAsync(HttpClient http, JsonElement json, string code, string player)
        {
            SetProgress(0);
            var origModelId = GetString(json, "original_model_id", "未知");
            var codeUsed = GetString(json, "code", code);
            var playerName = GetString(json, "player_name", player);
            // Passing an empty body means the fallback is empty when the reply has no message or
            // error field.
            var serverMsg = ExtractMessage(json, "");

            var confirm = System.Windows.MessageBox.Show(OwnerWindow,
                $"文件内容已存在（与已有模型「{origModelId}」重复）。\n是否继续授权给该玩家？\n\n玩家：{playerName}\n兑换码：{codeUsed}",
                "检测到重复文件",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
            {
                StatusText.Text = ("⚠ 重复上传（MD5 相同）：" + serverMsg + "（已取消授权）").Trim();
                return;
            }

            StatusText.Text = "正在确认重复授权...";
            SetProgress(60);
            try
            {
                // The serializer keeps the anonymous type's property names, so the JSON keys are
                // code, player_name and original_model_id exactly as written.
                var body = new { code = codeUsed, player_name = playerName, original_model_id = origModelId };
                using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using var resp = await http.PostAsync(YsmBase + "/confirm_duplicate", content);
                var text = await resp.Content.ReadAsStringAsync();
                SetProgress(90);

                // The confirm reply is handled like the upload reply: parsed for a message
                // whatever the status, and success fills the same result card.
                var jsonR = TryParse(text);
                var msgR  = ExtractMessage(jsonR, text);

                if (resp.IsSuccessStatusCode)
                {
                    SetProgress(100);
                    ShowSuccessResult(jsonR);
                    StatusText.Text = "✅ 重复文件已授权！" + msgR;
                }
                else
                {
                    SetProgress(0);
                    var status = (int)resp.StatusCode;
                    StatusText.Text = $"❌ 授权失败（HTTP {status}）：{FriendlyError(status, msgR)}";
                }
            }
            catch (Exception ex)
            {
                SetProgress(0);
                StatusText.Text = "❌ 授权异常：" + ex.Message;
            }
        }

        /// <summary>
        /// Top-level model_id and skin_path are read first, and a nested data object fills
        /// whichever is still empty. For example, {"data":{"model_id":"abc"}} shows abc and a
        /// not-returned note for the path.
        /// </summary>
        private void ShowSuccessResult(JsonElement json)
        {
            var modelId  = GetString(json, "model_id", "");
            var skinPath = GetString(json, "skin_path", "");

            if (json.ValueKind == JsonValueKind.Object && json.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                modelId  = modelId.Length  > 0 ? modelId  : GetString(data, "model_id", "");
                skinPath = skinPath.Length > 0 ? skinPath : GetString(data, "skin_path", "");
            }

            // An empty id leaves the copy button disabled, so OnCopyModelId never copies a stale
            // or missing value.
            _lastModelId = modelId;
            ResultModelId.Text = modelId.Length > 0 ? modelId : "（服务器未返回）";
            ResultSkinPath.Text = skinPath.Length > 0 ? skinPath : "（服务器未返回）";
            CopyModelIdButton.IsEnabled = modelId.Length > 0;
            ResultPanel.Visibility = Visibility.Visible;
        }

        private string _lastModelId = "";

        private async void OnCopyModelId(object sender, RoutedEventArgs e)
        {
            // The clipboard can throw while another process holds it open; the error then goes to
            // the status text and no "copied" feedback is shown.
            if (_lastModelId.Length > 0)
            {
                try { System.Windows.Clipboard.SetText(_lastModelId); }
                catch (Exception ex) { StatusText.Text = "❌ 复制失败：" + ex.Message; return; }
                // The button stays disabled during the 1.5-second feedback. A second click during
                // that time would otherwise save the "copied" text as the old content and never
                // restore the label.
                if (sender is Button btn)
                {
                    var old = btn.Content; btn.Content = "已复制 ✓"; btn.IsEnabled = false;
                    await Task.Delay(1500);
                    btn.Content = old; btn.IsEnabled = true;
                }
            }
        }

        private void SetProgress(int value, string? phase = null)
        {
            // Clamp keeps the bar within 0 to 100 even if a caller passes a value outside that
            // range.
            UploadProgress.Value = Math.Clamp(value, 0, 100);
            if (phase is not null) StatusText.Text = phase;
        }

        // ---- 我的兑换码 ----

        private async void PickMyCode(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "正在获取我的兑换码...";
                // Drops codes whose status is "used" in any letter case, and entries without a
                // code. Any other status, including a missing one, is kept.
                var codes = (await GetUserItemsAsync()).Where(it =>
                    !string.Equals(it.Status, "used", StringComparison.OrdinalIgnoreCase) && it.Code.Length > 0).ToList();
                StatusText.Text = "";
                if (codes.Count == 0)
                {
                    System.Windows.MessageBox.Show(OwnerWindow, "你还没有未使用的 YSM 兑换码，请先到兑换码商店购买。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // A null result means the picker was closed without a choice, so the code box
                // keeps its current text.
                var selected = ShowCodePicker(codes);
                if (selected is not null) CodeBox.Text = selected;
            }
            catch (Exception ex)
            {
                StatusText.Text = "❌ 获取兑换码失败：" + ex.Message;
            }
        }

        /// <summary>
        /// The ListBox has no item template, so it shows each item through ToString. The created
        /// part is left out when that value is empty.
        /// </summary>
        private sealed record CodeItem(string Code, string Name, string Created, string Status)
        {
            public override string ToString() => Code + " ｜ " + Name + (Created.Length > 0 ? " ｜ " + Created : "");
        }

        private async Task<List<CodeItem>> GetUserItemsAsync()
        {
            // This request goes to the login host, not YsmBase, and sends the api service's access
            // token.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://login.modupdater.example/user/items");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _api.AccessToken);
            using var resp = await http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            // Throwing here lets PickMyCode's catch show the status and the server message in the
            // status text.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}：{ExtractMessage(TryParse(body), body)}");

            var json = TryParse(body);
            // Undefined means TryParse failed. Only the first 200 characters of the body are
            // shown.
            if (json.ValueKind == JsonValueKind.Undefined)
                throw new InvalidOperationException("响应不是有效 JSON：" + (body.Length > 200 ? body[..200] : body));

            // 逐层降到数组：根对象可能是裸数组，也可能包在 data / items 里
            var arr = json;
            if (arr.ValueKind == JsonValueKind.Object)
            {
                if (arr.TryGetProperty("data", out var d)) arr = d;
                else if (arr.TryGetProperty("items", out var it)) arr = it;
            }
            // The second check covers a nested shape such as {"data":{"items":[...]}}. A root with
            // both data and items has already taken data.
            if (arr.ValueKind == JsonValueKind.Object && arr.TryGetProperty("items", out var items2)) arr = items2;

            var list = new List<CodeItem>();
            if (arr.ValueKind == JsonValueKind.Array)
                foreach (var el in arr.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    var code = GetString(el, "code");
                    // Fallbacks are evaluated first and passed in, so item_name is used when it is
                    // present and name is used otherwise.
                    var name = GetString(el, "item_name", GetString(el, "name"));
                    var created = GetString(el, "created_at", GetString(el, "created"));
                    var status = GetString(el, "status");
                    list.Add(new CodeItem(code, name, created, status));
                }
            return list;
        }

        private string? ShowCodePicker(List<CodeItem> items)
        {
            // Set only inside SelectAndClose. It stays null when the dialog is closed with cancel
            // or the window's close button.
            string? result = null;
            var dlg = new Window { Title = "选择 YSM 兑换码", Width = 520, Height = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = OwnerWindow, ResizeMode = ResizeMode.NoResize };
            var list = new ListBox { Margin = new Thickness(12), FontSize = 13 };
            foreach (var it in items) list.Items.Add(it);

            void SelectAndClose()
            {
                if (list.SelectedItem is CodeItem c) { result = c.Code; dlg.Close(); }
                else System.Windows.MessageBox.Show(dlg, "请先选择一个兑换码。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            var ok = new Button { Content = "使用选中兑换码", Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 0) };
            // Uses the PrimaryButton style only if that key resolves to a Style; otherwise the
            // default look remains.
            if (TryFindResource("PrimaryButton") is Style ps) ok.Style = ps;
            var cancel = new Button { Content = "取消", Padding = new Thickness(14, 7, 14, 7) };
            ok.Click += (_, _) => SelectAndClose();
            cancel.Click += (_, _) => dlg.Close();
            list.MouseDoubleClick += (_, _) => SelectAndClose();

            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(12, 0, 12, 12) };
            panel.Children.Add(ok); panel.Children.Add(cancel);

            // In a DockPanel the last child fills the remaining space, so the bottom-docked button
            // row is added before the list.
            DockPanel.SetDock(panel, System.Windows.Controls.Dock.Bottom);
            var root = new DockPanel();
            root.Children.Add(panel);
            root.Children.Add(list);
            dlg.Content = root;
            // ShowDialog blocks until the window closes, so result holds the final choice when it
            // is returned.
            dlg.ShowDialog();
            return result;
        }

        // ---- 上传历史 ----

        private sealed record HistoryRecord(string Time, string ModelId, bool Duplicate, string Md5);

        private async void OnShowHistory(object sender, RoutedEventArgs e)
        {
            var player = PlayerBox.Text.Trim();
            if (player.Length == 0)
            {
                StatusText.Text = "请先填写游戏内玩家名。";
                return;
            }
            HistoryButton.IsEnabled = false;
            StatusText.Text = "正在获取上传历史...";
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                // GetStringAsync throws on an error status, which lands in the catch below. The
                // player name is escaped so spaces and symbols stay within the query value.
                var body = await http.GetStringAsync(YsmBase + "/history?player=" + Uri.EscapeDataString(player));
                var json = TryParse(body);
                // Accepts either an object with a history array or a bare array; any other shape
                // yields no rows.
                var arr = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("history", out var h) ? h : json;

                var rows = new List<HistoryRecord>();
                if (arr.ValueKind == JsonValueKind.Array)
                    foreach (var el in arr.EnumerateArray())
                    {
                        if (el.ValueKind != JsonValueKind.Object) continue;
                        var t = GetString(el, "upload_time", GetString(el, "time", GetString(el, "uploaded_at")));
                        // Keeps the first 19 characters, a year-month-day date with time to the
                        // second, and drops fractions or offsets. Strings without a hyphen, such
                        // as plain numbers, are left whole.
                        if (t.Length > 19 && t.Contains('-')) t = t[..19];
                        rows.Add(new HistoryRecord(
                            t,
                            GetString(el, "model_id", GetString(el, "model")),
                            GetBool(el, "is_duplicate", GetBool(el, "duplicate")),
                            GetString(el, "file_md5", GetString(el, "md5"))));
                    }

                // An empty history shows a message box instead of an empty window, and clears the
                // loading text.
                if (rows.Count == 0)
                {
                    StatusText.Text = "";
                    System.Windows.MessageBox.Show(OwnerWindow, "玩家 " + player + " 暂无上传记录。", "上传历史", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                ShowHistoryWindow(player, rows);
                StatusText.Text = "";
            }
            catch (Exception ex)
            {
                StatusText.Text = "❌ 获取上传历史失败：" + ex.Message;
            }
            finally
            {
                HistoryButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds one bordered card per record inside a scroll viewer, with a close button docked
        /// below, and shows it modally.
        /// </summary>
        private void ShowHistoryWindow(string player, List<HistoryRecord> records)
        {
            var dlg = new Window { Title = "YSM 上传历史 — " + player, Width = 640, Height = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = OwnerWindow };
            var root = new StackPanel { Margin = new Thickness(12) };
            foreach (var r in records)
            {
                // Theme brushes are used when the resources define them; the fixed colors apply
                // only when a key is missing.
                var card = new Border { Background = ResBrush("SurfaceBrush", System.Windows.Media.Brushes.White), BorderBrush = ResBrush("BorderBrush", System.Windows.Media.Brushes.LightGray), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8) };
                var sp = new StackPanel();
                sp.Children.Add(new System.Windows.Controls.TextBlock { FontWeight = System.Windows.FontWeights.Bold, Text = (r.Duplicate ? "🔁 重复" : "🆕 首次") + " ｜ 模型：" + (r.ModelId.Length > 0 ? r.ModelId : "未知"), TextWrapping = TextWrapping.Wrap });
                sp.Children.Add(new System.Windows.Controls.TextBlock { Foreground = ResBrush("MutedBrush", System.Windows.Media.Brushes.Gray), FontSize = 11, Margin = new Thickness(0, 2, 0, 0), Text = "时间：" + (r.Time.Length > 0 ? r.Time : "未知") + (r.Md5.Length > 0 ? " ｜ MD5：" + r.Md5 : ""), TextWrapping = TextWrapping.Wrap });
                card.Child = sp;
                root.Children.Add(card);
            }
            var close = new Button { Content = "关闭", Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(12), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            close.Click += (_, _) => dlg.Close();
            DockPanel.SetDock(close, System.Windows.Controls.Dock.Bottom);
            var dock = new DockPanel();
            dock.Children.Add(close);
            dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root });
            dlg.Content = dock;
            dlg.ShowDialog();
        }

        private Window OwnerWindow => System.Windows.Window.GetWindow(this);

        /// <summary>
        /// A key that is missing or holds something other than a Brush gives the fallback.
        /// </summary>
        private System.Windows.Media.Brush ResBrush(string key, System.Windows.Media.Brush fallback) => TryFindResource(key) as System.Windows.Media.Brush ?? fallback;

        // ---- JSON 辅助（System.Text.Json） ----

        private static JsonElement TryParse(string body)
        {
            // An invalid or empty body returns the default JsonElement, whose ValueKind is
            // Undefined; callers check for that instead of catching.
            try { return JsonSerializer.Deserialize<JsonElement>(body); }
            catch { return default; }
        }

        /// <summary>
        /// Prefers message over error. A string is returned as text and any other value as its raw
        /// JSON, so {"error":{"code":1}} gives {"code":1}. Without either field the body is
        /// returned, cut to 300 characters.
        /// </summary>
        private static string ExtractMessage(JsonElement json, string body)
        {
            try
            {
                if (json.ValueKind == JsonValueKind.Object)
                {
                    if (json.TryGetProperty("message", out var m)) return m.ValueKind == JsonValueKind.String ? m.GetString() ?? body : m.GetRawText();
                    if (json.TryGetProperty("error", out var er)) return er.ValueKind == JsonValueKind.String ? er.GetString() ?? body : er.GetRawText();
                }
            }
            catch { }
            return body.Length > 300 ? body[..300] : body;
        }

        /// <summary>
        /// Strings come back as they are, and numbers and booleans as their raw text (42 gives
        /// "42", true gives "true"). Null, objects, arrays and missing properties give the
        /// fallback.
        /// </summary>
        private static string GetString(JsonElement el, string prop, string fallback = "")
            => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? fallback
                : el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v2) && v2.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
                    ? v2.GetRawText()
                    : fallback;

        /// <summary>
        /// Strings count as true only for "true", "True", "1" or "yes", and any other string is
        /// false, not the fallback. Numbers are true when nonzero, so 0.0 is false. Null or other
        /// kinds return the fallback.
        /// </summary>
        private static bool GetBool(JsonElement el, string prop, bool fallback = false)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v)) return fallback;
            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => v.GetString() is "true" or "True" or "1" or "yes",
                JsonValueKind.Number => v.GetDouble() != 0,
                _ => fallback
            };
        }
    }
}
