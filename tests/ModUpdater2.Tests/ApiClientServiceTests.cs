/*
 * Runs ApiClientService against a TestServer whose Routes map a path to a status and body, and
 * which records each request. The tests cover login credentials and token take-over, refusal by
 * body code, the bearer header, HTTP error statuses, and snake_case mapping into ManifestData and
 * ProfileData.
 */
using System.Text.Json;
using ModUpdater2.Services;
using Xunit;

namespace ModUpdater2.Tests;

/// <summary>
/// Sharing the settings collection makes xUnit run these tests one after another with the other
/// classes in it, not in parallel.
/// </summary>
[Collection("settings")]
public class ApiClientServiceTests
{
    /// <summary>
    /// The token is empty by default, so SendAsync adds no Authorization header.
    /// </summary>
    private static ApiClientService Client(string token = "") => new(new SessionStore.SessionData(token, "", ""));

    [Fact]
    public async Task LoginPostsCredentialsAndReturnsTheSession()
    {
        using var server = new TestServer();
        server.Routes["/login"] = (200, """{"code":200,"message":"ok","data":{"access_token":"tok","refresh_token":"ref","username":"alex"}}""");
        var api = Client();

        var session = await api.LoginAsync("alex@example.org", "pw");

        var req = Assert.Single(server.Requests);
        Assert.Equal("POST", req.Method);
        using var body = JsonDocument.Parse(req.Body);
        Assert.Equal("alex@example.org", body.RootElement.GetProperty("account").GetString());
        Assert.Equal("pw", body.RootElement.GetProperty("password").GetString());
        Assert.Equal(new SessionStore.SessionData("tok", "ref", "alex"), session);
        // After login, the client uses the returned token for its later requests.
        Assert.Equal("tok", api.AccessToken);
    }

    [Fact]
    public async Task LoginRefusedByBodyCodeThrowsServerMessage()
    {
        using var server = new TestServer();
        // The HTTP status is 200 but the body code is 403, so the body code wins, becomes
        // ApiError.Code, and the server message is kept as is.
        server.Routes["/login"] = (200, """{"code":403,"message":"密码错误","data":null}""");

        var ex = await Assert.ThrowsAsync<ApiError>(() => Client().LoginAsync("alex", "bad"));

        Assert.Equal(403, ex.Code);
        Assert.Equal("密码错误", ex.Message);
    }

    [Fact]
    public async Task SendForDataSendsBearerTokenAndReturnsData()
    {
        using var server = new TestServer();
        server.Routes["/polls"] = (200, """{"code":200,"message":"ok","data":{"polls":[1,2]}}""");

        var data = await Client("tok").SendForDataAsync(HttpMethod.Get, "/polls");

        Assert.Equal("Bearer tok", Assert.Single(server.Requests).Authorization);
        // The returned element is the envelope's data, so polls is read directly from it.
        Assert.Equal(2, data.GetProperty("polls").GetArrayLength());
    }

    [Fact]
    public async Task HttpErrorStatusThrowsApiErrorWithThatStatus()
    {
        using var server = new TestServer();
        // The body is not JSON, so there is no code or message: Code falls back to the status 404,
        // and the message becomes 请求失败（404）.
        server.Routes["/pay/status"] = (404, "not found");

        var ex = await Assert.ThrowsAsync<ApiError>(() => Client("tok").SendForDataAsync(HttpMethod.Get, "/pay/status"));

        Assert.Equal(404, ex.Code);
        Assert.Contains("404", ex.Message);
    }

    [Fact]
    public async Task ManifestAndProfileMapSnakeCaseKeys()
    {
        using var server = new TestServer();
        server.Routes["/update/manifest"] = (200, """
            {"code":200,"data":{"manifest_version":7,"pack_version":"1.2",
             "files":[{"name":"a.jar","group":"new_mod","kind":"mod","sha256":"ab","url":"/f/a.jar","size":2048}],
             "removed":[{"name":"old.jar","group":"new_mod","removed_since":1700000000}]}}
            """);
        // Only some profile keys are sent, so Nickname stays null and the other properties keep
        // their defaults.
        server.Routes["/user/profile"] = (200, """{"code":200,"data":{"username":"alex","next_level_exp":500,"qq_bound":true,"exp":120}}""");
        var api = Client("tok");

        var manifest = await api.GetManifestAsync();
        var profile = await api.GetProfileAsync();

        Assert.Equal((7, "1.2"), (manifest.ManifestVersion, manifest.PackVersion));
        var file = Assert.Single(manifest.Files);
        Assert.Equal(("a.jar", "new_mod", "mod", "ab", "/f/a.jar", 2048L), (file.Name, file.Group, file.Kind, file.Sha256, file.Url, file.Size));
        var removed = Assert.Single(manifest.Removed);
        Assert.Equal(("old.jar", 1700000000L), (removed.Name, removed.RemovedSince));
        Assert.NotNull(profile);
        Assert.Equal(("alex", (string?)null, 500, true, 120), (profile.Username, profile.Nickname, profile.NextLevelExp, profile.QqBound, profile.Exp));
    }
}
