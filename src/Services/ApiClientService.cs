using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModUpdater2.Models;

namespace ModUpdater2.Services;

/// <summary>
/// 登录服务 API 客户端。服务端统一返回 {"code":200,"message":"…","data":…}，登录后带 Bearer token。
/// </summary>
/// <remarks>
/// App.OnStartup blocks on GetProfileAsync on the UI thread, so every await in this class uses
/// ConfigureAwait(false); resuming on the UI thread there would deadlock the start.
/// </remarks>
public class ApiClientService
{
    private const string DefaultApiBase = "https://login.modupdater.example";

    /// <summary>Server keys are snake_case; the models use PascalCase names.</summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _base;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }

    public ApiClientService(SessionStore.SessionData session)
    {
        AccessToken = session.AccessToken;
        RefreshToken = session.RefreshToken;
        _base = ApiBase;
    }

    /// <summary>
    /// API 地址可在设置文件中配置：settings.json 里 "api_base": "http://host:port"；未配置时用登录服务地址。
    /// </summary>
    public static string ApiBase => BaseUrlSetting("api_base", DefaultApiBase);

    /// <summary>
    /// A base URL from settings.json, trimmed and without a trailing slash. The setting may arrive
    /// as a plain string or as a JsonElement; a non-string element such as a number is used as its
    /// raw JSON text. A missing or blank value, or any failure reading settings, gives the fallback.
    /// </summary>
    public static string BaseUrlSetting(string key, string fallback)
    {
        try
        {
            if (SessionStore.LoadSettings().TryGetValue(key, out var v))
            {
                var s = v switch
                {
                    string str => str,
                    JsonElement el when el.ValueKind == JsonValueKind.String => el.GetString(),
                    JsonElement el2 => el2.GetRawText(),
                    _ => null,
                };
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim().TrimEnd('/');
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>An http(s) URL is used as is; anything else is a path on the API base.</summary>
    public static string ResolveUrl(string url, string? apiBase = null) =>
        url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? url
            : (apiBase ?? ApiBase) + (url.StartsWith('/') ? url : "/" + url);

    // =================== 通用请求 ===================

    public Task<JsonElement> SendForDataAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default) =>
        SendAsync(method, path, body is null ? null : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), ct);

    /// <summary>
    /// Returns the envelope's data, a default element when absent. A non-success status, or a body
    /// code other than 200, throws ApiError.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, ResolveUrl(path, _base)) { Content = content };
        if (!string.IsNullOrEmpty(AccessToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        JsonElement root = default;
        try { root = JsonSerializer.Deserialize<JsonElement>(text); }
        catch (JsonException) { }
        var isObject = root.ValueKind == JsonValueKind.Object;
        int? code = isObject && root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var n) ? n : null;
        var data = isObject && root.TryGetProperty("data", out var d) ? d : default;

        if (!resp.IsSuccessStatusCode || (code is not null && code != 200))
        {
            var errCode = code ?? (int)resp.StatusCode;
            var message = isObject && root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            throw new ApiError(errCode, string.IsNullOrWhiteSpace(message) ? $"请求失败（{errCode}）" : message, data);
        }
        return data;
    }

    private async Task<T?> GetDataAsync<T>(string path) where T : class
    {
        var data = await SendForDataAsync(HttpMethod.Get, path).ConfigureAwait(false);
        return data.ValueKind == JsonValueKind.Object ? data.Deserialize<T>(JsonOpts) : null;
    }

    private static string Str(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    // =================== 账号 ===================

    /// <summary>POST /login；成功后本客户端改用返回的 token，并返回会话（是否保存由登录窗口决定）。</summary>
    public async Task<SessionStore.SessionData> LoginAsync(string account, string password)
    {
        var data = await SendForDataAsync(HttpMethod.Post, "/login", new { account, password }).ConfigureAwait(false);
        var session = new SessionStore.SessionData(Str(data, "access_token"), Str(data, "refresh_token"), Str(data, "username"));
        AccessToken = session.AccessToken;
        RefreshToken = session.RefreshToken;
        return session;
    }

    public Task<ProfileData?> GetProfileAsync() => GetDataAsync<ProfileData>("/user/profile");

    public Task UpdateProfileAsync(string nickname, string bio) =>
        SendForDataAsync(HttpMethod.Post, "/user/profile", new { nickname, bio });

    public Task ChangePasswordAsync(string oldPassword, string newPassword) =>
        SendForDataAsync(HttpMethod.Post, "/user/change-password", new { old_password = oldPassword, new_password = newPassword });

    /// <summary>POST /user/avatar，multipart 文件字段 avatar。</summary>
    public async Task UploadAvatarAsync(string path)
    {
        // The request disposes the form, which disposes the file content and its stream.
        var file = new StreamContent(File.OpenRead(path));
        file.Headers.ContentType = new MediaTypeHeaderValue(Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
        var form = new MultipartFormDataContent { { file, "avatar", Path.GetFileName(path) } };
        await SendAsync(HttpMethod.Post, "/user/avatar", form, default).ConfigureAwait(false);
    }

    public Task<byte[]?> GetAvatarBytesAsync(string url) => GetImageBytesAsync(url);

    /// <summary>Any failure gives null, so callers fall back to a placeholder.</summary>
    public async Task<byte[]?> GetImageBytesAsync(string url)
    {
        try { return await _http.GetByteArrayAsync(ResolveUrl(url, _base)).ConfigureAwait(false); }
        catch { return null; }
    }

    // =================== 社区 / 商店 ===================

    public Task CreateSuggestionAsync(string content) =>
        SendForDataAsync(HttpMethod.Post, "/suggestions", new { content });

    public Task VotePollAsync(int pollId, int optionId) =>
        SendForDataAsync(HttpMethod.Post, $"/polls/{pollId}/vote", new { option_id = optionId });

    public Task<JsonElement> BuyShopItemAsync(int itemId) =>
        SendForDataAsync(HttpMethod.Post, "/shop/buy", new { item_id = itemId });

    // =================== 下载中心 ===================

    public async Task<PackLinksData> GetPackLinksAsync() =>
        await GetDataAsync<PackLinksData>("/update/pack-links").ConfigureAwait(false) ?? new PackLinksData();

    public async Task<ManifestData> GetManifestAsync() =>
        await GetDataAsync<ManifestData>("/update/manifest").ConfigureAwait(false) ?? new ManifestData();

    public async Task<List<ModWikiItem>> GetModsListAsync()
    {
        var data = await SendForDataAsync(HttpMethod.Get, "/mods/list").ConfigureAwait(false);
        return data.ValueKind == JsonValueKind.Object && data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
            ? items.Deserialize<List<ModWikiItem>>(JsonOpts) ?? new()
            : new();
    }
}
