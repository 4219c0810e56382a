/*
 * Holds the update manifest: files on offer, each with group, kind, hash, URL and byte size, and
 * removed entries by name and group. SizeText switches to MB at 1,048,576 bytes, so 2048 gives "2
 * KB" and 1572864 gives "1.5 MB".
 */
namespace ModUpdater2.Models;

/// <summary>GET /update/manifest 的 data：在架文件与已下架记录。</summary>
public class ManifestData
{
    public int ManifestVersion { get; set; }
    public string PackVersion { get; set; } = "";
    public List<ManifestFile> Files { get; set; } = new();
    public List<RemovedFile> Removed { get; set; } = new();
}

public class ManifestFile
{
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>字节数。</summary>
    public long Size { get; set; }

    /// <summary>列表里显示的大小，例如 1.5 MB、320 KB。</summary>
    public string SizeText => Size >= 1024 * 1024 ? $"{Size / 1024.0 / 1024:F1} MB" : $"{Size / 1024.0:F0} KB";
}

public class RemovedFile
{
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    /// <summary>下架时间（Unix 秒）；0 表示未知。</summary>
    public long RemovedSince { get; set; }
}
