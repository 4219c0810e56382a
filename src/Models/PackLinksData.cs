/*
 * Holds the pack version, its changelog and the download-drive entries; Links stays null when the
 * data carries no links.
 */
namespace ModUpdater2.Models;

/// <summary>网盘入口：链接、提取码、显示名。</summary>
public class PackLink
{
    public string Url { get; set; } = "";
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>GET /update/pack-links 的 data；Links 以入口键（pan_123、pan_quark）索引。</summary>
public class PackLinksData
{
    public string PackVersion { get; set; } = "";
    public string PackChangelog { get; set; } = "";
    public Dictionary<string, PackLink>? Links { get; set; }
}
