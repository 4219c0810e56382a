using System.Text.RegularExpressions;

namespace ModUpdater2.Services;

/// <summary>
/// 游戏内颜色代码：&amp;0–&amp;9、&amp;a–&amp;f 颜色，&amp;l 粗体（&amp;k–&amp;o、&amp;r 重置亦可），&amp;#rrggbb RGB。
/// 渲染到 TextBlock 的 Apply 在 McText.Apply.cs。
/// </summary>
public static partial class McText
{
    private static readonly Regex CodeRegex = new("&(#[0-9a-fA-F]{6}|[0-9a-fk-orA-FK-OR])", RegexOptions.Compiled);
    private static readonly Regex TitleChars = new(@"^[\u4e00-\u9fa5A-Za-z0-9_·×]+$", RegexOptions.Compiled);

    /// <summary>Drops every valid code; a stray &amp; stays as text.</summary>
    public static string Strip(string? s) => string.IsNullOrEmpty(s) ? "" : CodeRegex.Replace(s, "");

    public static int VisibleLength(string? s) => Strip(s).Length;

    /// <summary>
    /// At most 64 characters in all, 1 to maxLen visible, visible part only Chinese, letters,
    /// digits, _ · ×. A stray &amp; survives Strip and fails the character check.
    /// </summary>
    public static bool IsValidTitle(string? s, int maxLen)
    {
        if (string.IsNullOrEmpty(s) || s.Length > 64) return false;
        var visible = Strip(s);
        return visible.Length >= 1 && visible.Length <= maxLen && TitleChars.IsMatch(visible);
    }
}
