/*
 * One mod encyclopedia entry: display name, file name and link.
 */
namespace ModUpdater2.Models;

/// <summary>模组百科条目（GET /mods/list 的 data.items）。</summary>
public class ModWikiItem
{
    public string DisplayName { get; set; } = "";
    public string File { get; set; } = "";
    public string Url { get; set; } = "";
}
