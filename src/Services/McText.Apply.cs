using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ModUpdater2.Services;

public static partial class McText
{
    /// <summary>&amp;0–&amp;f 的游戏配色。</summary>
    private static readonly string[] Palette =
    {
        "#000000", "#0000AA", "#00AA00", "#00AAAA", "#AA0000", "#AA00AA", "#FFAA00", "#AAAAAA",
        "#555555", "#5555FF", "#55FF55", "#55FFFF", "#FF5555", "#FF55FF", "#FFFF55", "#FFFFFF",
    };

    /// <summary>Replaces the block's inlines with coloured and bold runs for the text.</summary>
    public static void Apply(TextBlock target, string? s)
    {
        target.Inlines.Clear();
        var text = s ?? "";
        Brush? color = null;
        var bold = false;
        var last = 0;
        foreach (Match m in CodeRegex.Matches(text))
        {
            AddRun(text[last..m.Index]);
            last = m.Index + m.Length;
            var code = char.ToLowerInvariant(m.Groups[1].Value[0]);
            // As in the game, a colour code also ends bold; &r resets both, &k–&o other than &l
            // are accepted and drawn plain.
            if (code == 'l') bold = true;
            else if (code == 'r') { color = null; bold = false; }
            else if (code == '#' || Uri.IsHexDigit(code))
            {
                var hex = code == '#' ? m.Groups[1].Value : Palette[Convert.ToInt32(code.ToString(), 16)];
                color = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                bold = false;
            }
        }
        AddRun(text[last..]);

        void AddRun(string part)
        {
            if (part.Length == 0) return;
            var run = new Run(part);
            if (color is not null) run.Foreground = color;
            if (bold) run.FontWeight = FontWeights.Bold;
            target.Inlines.Add(run);
        }
    }
}
