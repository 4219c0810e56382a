using System.Text.Json.Serialization;

namespace ModUpdater2.Models;

/// <summary>
/// GET /user/profile 与 GET /players/{name} 的 data。Playtime 以秒计。
/// </summary>
public class ProfileData
{
    public string Username { get; set; } = "";
    public string? Nickname { get; set; }
    public string Email { get; set; } = "";
    public string Role { get; set; } = "";
    public string Title { get; set; } = "";
    public string Avatar { get; set; } = "";
    public int Level { get; set; }
    public int Exp { get; set; }
    // ProfilePage reads this class with PropertyNameCaseInsensitive alone, so the snake_case keys
    // are named here.
    [JsonPropertyName("next_level_exp")]
    public int NextLevelExp { get; set; }
    public int Coins { get; set; }
    public int Points { get; set; }
    public int Playtime { get; set; }
    [JsonPropertyName("qq_bound")]
    public bool QqBound { get; set; }
}
