using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ModUpdater2.Services;

/// <summary>
/// 增量模组下载：流式写入临时文件 → 校验 sha256 → 旧文件移入 mods_backup → 新文件就位。
/// </summary>
public static class DownloadService
{
    public record DownloadRequest(string Name, string Url, string Sha256, string Group);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>Lowercase hex, the form the manifest uses.</summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Downloads into "name.tmp" beside the target and returns the new file's sha256. A failed
    /// check, an error or a cancel deletes the temporary file and leaves any existing file as it
    /// was.
    /// </summary>
    public static async Task<string> DownloadOneAsync(DownloadRequest req, string targetDir, IProgress<(int pct, string text)> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(targetDir);
        var target = Path.Combine(targetDir, req.Name);
        var tmp = target + ".tmp";
        try
        {
            using var resp = await Http.GetAsync(ApiClientService.ResolveUrl(req.Url), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? -1;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            await using (var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            {
                var buffer = new byte[81920];
                long done = 0, lastMark = -1;
                int read;
                while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    // Reported once per percent, or once per MiB when the size is unknown.
                    var pct = total > 0 ? (int)(done * 100 / total) : 0;
                    var mark = total > 0 ? pct : done >> 20;
                    if (mark == lastMark) continue;
                    lastMark = mark;
                    progress.Report((pct, total > 0 ? $"下载 {req.Name}：{pct}%" : $"下载 {req.Name}：{done / 1024 / 1024} MB"));
                }
            }

            var actual = Convert.ToHexStringLower(sha.GetHashAndReset());
            if (!string.IsNullOrEmpty(req.Sha256) && !string.Equals(actual, req.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"sha256 校验失败（期望 {req.Sha256}，实际 {actual}）");

            if (File.Exists(target))
            {
                // Same places as the cleanup uses: inside the mods folder for mods, beside the
                // tacz folder for tacz packs.
                var backupDir = string.Equals(req.Group, "tacz", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(targetDir)) ?? targetDir, "mods_backup")
                    : Path.Combine(targetDir, "mods_backup");
                Directory.CreateDirectory(backupDir);
                File.Move(target, Path.Combine(backupDir, req.Name), overwrite: true);
            }
            File.Move(tmp, target);
            return actual;
        }
        catch
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }
}
