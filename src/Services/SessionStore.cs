/*
 * Persists the sign-in session, free-form settings, a map of owned files and a separate skip-login
 * record as JSON files in one folder under the user's roaming application data. Each load method
 * reads its file and falls back to an empty result on any exception, including a missing file or
 * malformed JSON. Each save method creates the folder first and overwrites the whole file. The
 * session and skip-login files are independent and use different key names ("access_token" versus
 * "token"), so writing one never updates the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ModUpdater2.Services;

/// <summary>
/// Persist des Sessions-Tokens + Settings unter
/// %APPDATA%\ModUpdater2\... als JSON-Dateien.
/// </summary>
public static class SessionStore
{
    /// <summary>
    /// Resolved once at type initialization; every file path below is derived from it.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ModUpdater2");

    private static readonly string SessionPath = Path.Combine(BaseDir, "session.json");
    private static readonly string SettingsPath = Path.Combine(BaseDir, "settings.json");
    private static readonly string OwnedPath = Path.Combine(BaseDir, "owned_files.json");

    /// <summary>
    /// Case-insensitive matching lets JSON keys in any casing bind to the lowercase OwnedEntry
    /// properties when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public record SessionData(string AccessToken, string RefreshToken, string Username);

    /// <summary>
    /// With these options the JSON keys are written exactly as the property names, e.g.
    /// "baseline_sha256".
    /// </summary>
    public class OwnedEntry
    {
        public string baseline_sha256 { get; set; } = "";
        public long installed_at { get; set; }
        public string group { get; set; } = "";
    }

    public static SessionData LoadSession()
    {
        try {
            var raw = File.ReadAllText(SessionPath);
            // If any value is not a JSON string, for example a number, this throws, and the catch
            // below turns it into the empty session.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(raw, JsonOpts);
            // All three keys are required; if any one is missing, no partial session is returned.
            if (dict is not null &&
                dict.TryGetValue("access_token", out var a) &&
                dict.TryGetValue("refresh_token", out var r) &&
                dict.TryGetValue("username", out var u))
            {
                return new SessionData(a, r, u);
            }
        } catch { /* korruptes Token → neu anmelden */ }
        // Empty strings mean no usable session, whether the file is missing, malformed or lacks a
        // key.
        return new SessionData("", "", "");
    }

    public static void SaveSession(string accessToken, string refreshToken, string username)
    {
        // WriteAllText does not create folders, so this is needed on first run; unlike
        // SaveSkipLogin, write failures propagate to the caller.
        Directory.CreateDirectory(BaseDir);
        var dict = new Dictionary<string, string> {
            ["access_token"] = accessToken,
            ["refresh_token"] = refreshToken,
            ["username"] = username,
        };
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(dict, JsonOpts));
    }

    public static Dictionary<string, object> LoadSettings()
    {
        try {
            var raw = File.ReadAllText(SettingsPath);
            // Values typed as object come back from System.Text.Json as JsonElement, not as
            // strings or numbers, so readers must unwrap them.
            return JsonSerializer.Deserialize<Dictionary<string, object>>(raw, JsonOpts) ?? new();
        } catch { return new(); }
    }

    public static void SaveSettings(Dictionary<string, object> settings)
    {
        Directory.CreateDirectory(BaseDir);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOpts));
    }

    public static Dictionary<string, OwnedEntry> LoadOwned()
    {
        try {
            var raw = File.ReadAllText(OwnedPath);
            // A missing or unreadable file yields an empty map.
            return JsonSerializer.Deserialize<Dictionary<string, OwnedEntry>>(raw, JsonOpts) ?? new();
        } catch { return new(); }
    }

    public static void SaveOwned(Dictionary<string, OwnedEntry> owned)
    {
        Directory.CreateDirectory(BaseDir);
        File.WriteAllText(OwnedPath, JsonSerializer.Serialize(owned, JsonOpts));
    }

    public static void DeleteSession()
    {
        // A failed delete leaves the file in place without throwing.
        try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
    }

    // --- skip_login.dat ------------------------------------------------------
    private static readonly string SkipPath = Path.Combine(BaseDir, "skip_login.dat");

    /// <summary>
    /// Each missing key becomes an empty string on its own, so a partial tuple can be returned,
    /// unlike LoadSession.
    /// </summary>
    public static (string Username, string Token, string RefreshToken) LoadSkipLogin()
    {
        try {
            if (File.Exists(SkipPath)) {
                var raw = File.ReadAllText(SkipPath);
                var d = JsonSerializer.Deserialize<Dictionary<string, string>>(raw, JsonOpts);
                if (d is not null)
                    return (d.GetValueOrDefault("username", ""),
                            d.GetValueOrDefault("token", ""),
                            d.GetValueOrDefault("refresh_token", ""));
            }
        } catch { }
        return ("", "", "");
    }

    /// <summary>
    /// Failures are swallowed; the file is best effort and never blocks sign-in.
    /// </summary>
    public static void SaveSkipLogin(string username, string token, string refresh)
    {
        try {
            // The profile folder may not exist yet; GetDirectoryName cannot return null for this
            // combined path.
            Directory.CreateDirectory(Path.GetDirectoryName(SkipPath)!);
            // Replaces the entire file on every call.
            File.WriteAllText(SkipPath, JsonSerializer.Serialize(new Dictionary<string, string> {
                ["username"] = username, ["token"] = token, ["refresh_token"] = refresh,
            }, JsonOpts));
        } catch { }
    }

    public static void ClearSkipLogin()
    {
        try { if (File.Exists(SkipPath)) File.Delete(SkipPath); } catch { }
    }
}
