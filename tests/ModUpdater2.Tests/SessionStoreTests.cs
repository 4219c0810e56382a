/*
 * Round-trips session tokens, settings, owned-file records and skip-login tokens through
 * SessionStore, and checks that a session file missing a key loads as empty.
 */
using System.Text.Json;
using ModUpdater2.Services;
using Xunit;

namespace ModUpdater2.Tests;

/// <summary>
/// Shares the settings collection so these tests do not run alongside others that write the same
/// profile files, such as TestServer saving api_base.
/// </summary>
[Collection("settings")]
public class SessionStoreTests
{
    [Fact]
    public void SessionSettingsAndOwnedFilesLoadBackAsSaved()
    {
        SessionStore.SaveSession("acc", "ref", "steve");
        SessionStore.SaveSettings(new Dictionary<string, object> { ["last_mods_dir"] = "/games/mods", ["auto_login"] = false });
        SessionStore.SaveOwned(new Dictionary<string, SessionStore.OwnedEntry>
        {
            ["a.jar"] = new() { baseline_sha256 = "abc", installed_at = 42, group = "new_mod" },
        });

        Assert.Equal(new SessionStore.SessionData("acc", "ref", "steve"), SessionStore.LoadSession());
        var settings = SessionStore.LoadSettings();
        Assert.Equal("/games/mods", settings["last_mods_dir"].ToString());
        // Settings come back as JSON elements, so the boolean is checked by its value kind rather
        // than cast to bool.
        Assert.Equal(JsonValueKind.False, ((JsonElement)settings["auto_login"]).ValueKind);
        var owned = Assert.Single(SessionStore.LoadOwned());
        Assert.Equal(("a.jar", "abc", 42L, "new_mod"), (owned.Key, owned.Value.baseline_sha256, owned.Value.installed_at, owned.Value.group));

        // The skip-login tokens stay in the per-user profile, beside session.json.
        SessionStore.SaveSkipLogin("steve", "acc", "ref");
        Assert.True(File.Exists(Path.Combine(TestProfile.AppDir, "skip_login.dat")));
        Assert.Equal(("steve", "acc", "ref"), SessionStore.LoadSkipLogin());
    }

    [Fact]
    public void SessionFileMissingAKeyLoadsAsEmptySession()
    {
        SessionStore.SaveSession("acc", "ref", "steve");
        // Replaces the saved file with one holding only two of the three fields; the session then
        // loads as wholly empty, not partly filled.
        File.WriteAllText(Path.Combine(TestProfile.AppDir, "session.json"), """{"access_token":"acc","username":"steve"}""");

        Assert.Equal(new SessionStore.SessionData("", "", ""), SessionStore.LoadSession());
    }
}
